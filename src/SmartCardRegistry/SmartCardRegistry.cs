using System;
using System.Collections.Generic;
using HSUtils;
using NLog;
using SmartCardAccessProviders;
using SmartCardInfo;

namespace SmartCardPlatformConfig
{
    /// <summary>
    /// Creates the association of a smart card entry with its DLL container entries.
    /// </summary>
    public delegate CommonReturnCode OnCreateSmartCardInfoAssociationDelegate(SCardInfo scinfo, List<SmartCardDLLContainerEntry> dllContainerEntries, out SmartCardInfoAssociation outSCInfoAssoc);

    /// <summary>
    /// The smart card entries of the registry.
    /// </summary>
    public class SCardInfoRegistry : List<SCardInfo>
    {
        /// <summary>
        /// Creates the registry holding <paramref name="entries"/>.
        /// </summary>
        /// <param name="entries"></param>
        public SCardInfoRegistry(List<SCardInfo> entries) : base(entries)
        {
        }
    }

    /// <summary>
    /// The smart card registry: the smart card entries and the DLL container entries that serve them.
    /// </summary>
    public class SmartCardRegistry
    {
        protected readonly SCardInfoRegistry _sCardInfoRegistry;

        protected readonly SmartCardDLLEntryRegistry _dllEntryRegistry;

        /// <summary>
        /// Creates the registry from its smart card entries, its DLL container entries and the default preferred provider type.
        /// </summary>
        /// <param name="sCardInfoRegistry"></param>
        /// <param name="dllEntryRegistry"></param>
        /// <param name="defaultPreferredType"></param>
        public SmartCardRegistry(SCardInfoRegistry sCardInfoRegistry, SmartCardDLLEntryRegistry dllEntryRegistry, SCardInterfaceProviderType defaultPreferredType)
        {
            _sCardInfoRegistry = sCardInfoRegistry;
            _dllEntryRegistry = dllEntryRegistry;
            DefaultPreferredType = defaultPreferredType;
        }

        /// <summary>
        /// The provider type the registry was built for.
        /// </summary>
        public SCardInterfaceProviderType DefaultPreferredType { get; }

        /// <summary>
        /// Used to create the associations that GetSmartCardInfoAssociationBySCardInfo hands out; when null they are created directly.
        /// </summary>
        public OnCreateSmartCardInfoAssociationDelegate OnCreateSmartCardInfoAssociation { get; set; }

        /// <summary>
        /// Looks up the registry's entry of <paramref name="scInfo"/> by its unique ID and associates it with the
        /// DLL container entries that its associations name.
        /// </summary>
        /// <param name="scInfo"></param>
        /// <param name="outSCInfoAssoc"></param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardInfoAssociationBySCardInfo(SCardInfo scInfo, out SmartCardInfoAssociation outSCInfoAssoc)
        {
            var commonReturnCode = CommonReturnCode.OK;
            outSCInfoAssoc = null;
            try
            {
                if (scInfo == null)
                {
                    throw new CommonException("Smart Card Info argument is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                SCardInfo card = _sCardInfoRegistry.Find(entry => entry.UniqueId == scInfo.UniqueId);
                if (card == null)
                {
                    throw new CommonException($"No Smart Card Info entry with the unique ID of '{scInfo.UniqueId}'", CommonReturnCode.ERR_NOT_FOUND);
                }

                List<SmartCardDLLContainerEntry> containers = _dllEntryRegistry.FindAll(container =>
                    card.Associations != null && card.Associations.Exists(assoc => assoc.AssociationID == container.UniqueName));

                if (OnCreateSmartCardInfoAssociation != null)
                {
                    commonReturnCode = OnCreateSmartCardInfoAssociation(card, containers, out outSCInfoAssoc);
                    if (commonReturnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("OnCreateSmartCardInfoAssociation delegate failed", commonReturnCode);
                    }
                }
                else
                {
                    outSCInfoAssoc = new SmartCardInfoAssociation(card, containers);
                }
            }
            catch (Exception e)
            {
                string errorString = string.Empty;
                outSCInfoAssoc = null;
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

        /// <summary>
        /// Empties the registry's smart card entries and DLL container entries.
        /// </summary>
        public void ClearRegistry()
        {
            _sCardInfoRegistry.Clear();
            _dllEntryRegistry.Clear();
        }
    }
}
