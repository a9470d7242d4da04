using System;
using System.Collections.Generic;
using HSSmartCardRegistryXML;
using HSUtils;
using NLog;
using SmartCardAccessProviders;
using SmartCardDLLAssociations;
using SmartCardInfo;

namespace SmartCardPlatformConfig
{
    /// <summary>
    /// A smart card entry together with the DLL container entries that its associations name.
    /// </summary>
    public class SmartCardInfoAssociation
    {
        /// <summary>
        /// Holds the caller's list itself, not a copy. It must be non-null before
        /// GetPreferredSmartCardDLLEntry runs, or that call returns ERR_OPERATION_FAILED.
        /// </summary>
        protected readonly List<SmartCardDLLContainerEntry> _dllContainerEntries;

        /// <summary>
        /// Creates the association of <paramref name="scInfo"/> with <paramref name="dllContainerEntries"/>.
        /// </summary>
        /// <param name="scInfo"></param>
        /// <param name="dllContainerEntries"></param>
        public SmartCardInfoAssociation(SCardInfo scInfo, List<SmartCardDLLContainerEntry> dllContainerEntries)
        {
            SmartCardInformation = scInfo;
            _dllContainerEntries = dllContainerEntries;
        }

        /// <summary>
        /// The smart card entry.
        /// </summary>
        public SCardInfo SmartCardInformation { get; }

        /// <summary>
        /// Used to pick one association when several of the card's associations serve the asked provider type;
        /// when null the first of them is taken.
        /// </summary>
        public OnFilterAssociationsToOneDelegate OnFilterToOneAssociation { get; set; }

        /// <summary>
        /// Finds the DLL entry that serves the card for the provider type <paramref name="type"/>, through the card's
        /// association of that type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="outDllEntry"></param>
        /// <returns></returns>
        public CommonReturnCode GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType type, out SmartCardDLLEntry outDllEntry)
        {
            var commonReturnCode = CommonReturnCode.OK;
            outDllEntry = null;
            try
            {
                if (type == SCardInterfaceProviderType.UNKNOWN)
                {
                    throw new CommonException("Smart Card Provider Type is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                // A match needs only one shared bit with type. A card whose Associations is null
                // gets ERR_NOT_FOUND.
                List<IDllAssociation> matches = SmartCardInformation.Associations?.FindAll(assoc => (assoc.ProviderType & type) != 0);
                if (matches == null || matches.Count == 0)
                {
                    throw new CommonException($"The Smart Card has no association of the provider type {type}", CommonReturnCode.ERR_NOT_FOUND);
                }

                // With one match, that match is used without any ATR-mode check. With two, e.g.
                // (XPA60, PIV60) and (XPA81, PIV81), the filter decides.
                IDllAssociation chosen = matches[0];
                if (matches.Count > 1 && OnFilterToOneAssociation != null)
                {
                    commonReturnCode = OnFilterToOneAssociation(type, matches, out chosen);
                    if (commonReturnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("OnFilterToOneAssociation delegate failed", commonReturnCode);
                    }
                }

                // Matches the first container whose UniqueName equals the AssociationID exactly
                // (ordinal, case-sensitive). A null chosen association fails here with
                // ERR_OPERATION_FAILED.
                SmartCardDLLContainerEntry container = _dllContainerEntries.Find(entry => entry.UniqueName == chosen.AssociationID);
                // The entry must share a bit with both the chosen association's type and the asked
                // type. A CERTCOMMONPIV entry matches a CERTCOMMONPIV association asked for
                // CERTCOMMONPIV.
                outDllEntry = container?.SmartCardDLLEntries.Find(entry => (entry.ProviderType & chosen.ProviderType & type) != 0);
                if (outDllEntry == null)
                {
                    throw new CommonException($"No Smart Card DLL entry of the provider type {chosen.ProviderType} in '{chosen.AssociationID}'", CommonReturnCode.ERR_NOT_FOUND);
                }
            }
            catch (Exception e)
            {
                string errorString = string.Empty;
                outDllEntry = null;
                if (e.GetType() == typeof(CommonException))
                {
                    commonReturnCode = (e as CommonException).returnCode;
                    errorString = "Common Exception Occurred: " + e.Message;
                }
                else
                {
                    if (commonReturnCode == CommonReturnCode.OK)
                    {
                        commonReturnCode = CommonReturnCode.ERR_OPERATION_FAILED;
                    }
                    errorString = "Exception Occurred: " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(errorString);
            }

            return commonReturnCode;
        }
    }
}
