/*
 * Loads a smart card configuration from an XML file path or XML string, builds the smart card
 * registry from it, and publishes the result to a static holder and to WinSCard.ATREntries.
 * initializeSmartCardRegistry parses under _guard, and while parsing, the config object calls back
 * into createSmartCardRegistry. That method wires createSmartCardInfoAssociation into the
 * registry, which in turn wires FilterAssociationsToOne into each association, so one chain of
 * hooks decides which DLL serves a card. The active ATR mode and the filter rule can be supplied
 * from outside through static delegates. The initialize, uninitialize, create and filter methods
 * catch their own exceptions, log them through NLog and return a CommonReturnCode instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;
using NLog;
using HSWinSCard;
using System.Xml;
using SmartCardAccessProviders;
using SmartCardPlatformConfig;
using SmartCardDLLAssociations;

namespace HSSmartCardRegistryXML
{
    /// <summary>
    /// Bit flags tested with HasFlag; a valid option must include XMLFILEPATH or XMLSTRING, so
    /// INLINE on its own is rejected by initializeSmartCardRegistry.
    /// </summary>
    public enum SmartCardConfigOptions
    {
        UNKNOWN = 0,
        XMLFILEPATH = 0x01,
        XMLSTRING = 0x02,
        INLINE = 0x04,
    }

    /// <summary>
    /// Hooks behind the ActiveATRMode property; with no get hook the mode reads as Unknown, and
    /// with no set hook writes are dropped.
    /// </summary>
    public delegate ATRMode OnGetActiveATRModeDelegate();
    public delegate ATRMode OnSetActiveATRModeDelegate(ATRMode newATRMode);

    /// <summary>
    /// When assigned, replaces the built-in selection in FilterAssociationsToOne; the choice only
    /// succeeds if it returns OK and a non-null association.
    /// </summary>
    public delegate CommonReturnCode OnFilterAssociationsToOneDelegate(SCardInterfaceProviderType type, List<IDllAssociation> DllAssocs, out IDllAssociation outDllAssoc);

    /// <summary>
    /// Signatures of the hooks SmartCardConfigXML calls while caching, creating and freeing;
    /// createSmartCardRegistry below matches the create signature.
    /// </summary>
    public delegate CommonReturnCode onCacheSmartCardProcessorDLLsDelegate(SmartCardRegistry smartCardRegistry);
    public delegate CommonReturnCode onCreateSmartCardRegistryDelegate(List<SmartCardInfo.SCardInfo> inSCardEntries, SmartCardDLLEntryRegistry inDllPathRegistry, SCardInterfaceProviderType defaultPreferredType, out SmartCardRegistry outSmartCardRegistry);
    public delegate CommonReturnCode onFreeCachedSmartCardProcessorDLLsDelegate(SmartCardRegistry smartCardRegistry);


    public static class SmartCardConfigXMLUtils
    {
        /// <summary>
        /// lock guard for each data thats protected
        /// </summary>
        private static Object _guard = new Object();
        /// <summary>
        /// Public static hooks assigned by the host; ActiveATRMode invokes the first two while
        /// holding _guard, and FilterAssociationsToOne checks the third on each call.
        /// </summary>
        public static OnGetActiveATRModeDelegate OnGetActiveATRMode = null;
        public static OnSetActiveATRModeDelegate OnSetActiveATRMode = null;
        public static OnFilterAssociationsToOneDelegate OnFilterAssociationsToOne = null;

        /// <summary>
        /// This holds configuration XML file
        /// </summary>
        private static SmartCardConfigXML _smartCardConfigXML = null;

        /// <summary>
        /// this is the Selected ATR Mode
        /// Unknown, XPA60, XPA81, XPA82 etc
        /// </summary>
        public static ATRMode ActiveATRMode
        {
            // Calls the get hook while holding _guard, so a slow hook holds up every other member
            // that takes the lock; Unknown is what FilterAssociationsToOne treats as not
            // initialised.
            get
            {
                lock (_guard)
                {
                    if (OnGetActiveATRMode != null)
                    {
                        return OnGetActiveATRMode();
                    }
                    return ATRMode.Unknown;
                }
            }

            // Without a set hook the value is discarded, so a later read still returns whatever
            // the get hook reports, or Unknown.
            set
            {
                lock (_guard)
                {
                    if (OnSetActiveATRMode != null)
                    {
                        OnSetActiveATRMode(value);
                    }
                }
            }
        }


        /// <summary>
        /// Getter for Smart Card XML Config data
        /// </summary>
        public static SmartCardConfigXML smartCardConfigXML
        {
            get
            {
                lock (_guard)
                {
                    return _smartCardConfigXML;
                }
            }
            // Swaps only the held config object; it does not touch WinSCard.ATREntries, and
            // initializeSmartCardRegistry assigns the backing field directly instead of using this
            // setter.
            set
            {
                lock (_guard)
                {
                    _smartCardConfigXML = value;
                }
            }
        }

        /// <summary>
        /// Getter for smartCardRegistry
        /// </summary>
        public static SmartCardRegistry smartCardRegistry
        {
            get
            {
                lock (_guard)
                {
                    // Null while no config object is held; otherwise it is the registry the config
                    // built during parsing.
                    return _smartCardConfigXML?.SmartCardRegsitry;
                }
            }
        }

        /// <summary>
        /// initialize smart card registry
        /// </summary>
        /// <param name="xmlFilePathOrString"></param>
        /// <param name="scOptions"></param>
        /// <param name="defaultPreferredType"></param>
        public static CommonReturnCode initializeSmartCardRegistry(string xmlFilePathOrString, SmartCardConfigOptions scOptions, SCardInterfaceProviderType defaultPreferredType = SCardInterfaceProviderType.CERTCOMMONPIV,
                                                onCacheSmartCardProcessorDLLsDelegate onCacheDLLDelegate = null, onFreeCachedSmartCardProcessorDLLsDelegate  onFreeCachedDLLDelegate = null)
        {
            var commonReturnCode = CommonReturnCode.OK;
            try
            {
                if (string.IsNullOrEmpty(xmlFilePathOrString))
                {
                    throw new CommonException("The XML File Path/XML String argument is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                if (scOptions == SmartCardConfigOptions.UNKNOWN)
                {
                    throw new CommonException("The Smart Card Config Options flag is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                // Example: INLINE alone (4) passes the UNKNOWN check but has neither the 0x01 nor
                // the 0x02 bit, so it is rejected; XMLFILEPATH|INLINE (5) is accepted.
                if (!scOptions.HasFlag(SmartCardConfigOptions.XMLFILEPATH) &&
                    !scOptions.HasFlag(SmartCardConfigOptions.XMLSTRING)
                    )
                {
                    throw new CommonException("The Smart Card Config Option does not contain a setting flag for either XML File Path or XML String", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                // The whole build runs under _guard, so readers of smartCardConfigXML and
                // smartCardRegistry see either the old config or the finished new one. Callbacks
                // fired from inside ParseXMLContent can still take _guard, because a C# lock is
                // re-entrant on the same thread.
                lock (_guard)
                {
                    LogManager.GetCurrentClassLogger()?.Info("Initializing the Smart Card Registry.");
                    SmartCardConfigXML smartCardConfigXML = new SmartCardConfigXML(xmlFilePathOrString, scOptions);
                    // Must be wired before ParseXMLContent, because the parser uses this hook to
                    // turn the parsed entries into a SmartCardRegistry.
                    smartCardConfigXML.onCreateSmartCardRegistry = createSmartCardRegistry;
                    if (onCacheDLLDelegate != null)
                    {
                        smartCardConfigXML.onCacheSmartCardProcessorDLLs = onCacheDLLDelegate;
                    }
                    if (onFreeCachedDLLDelegate != null)
                    {
                        smartCardConfigXML.onFreeCachedSmartCardProcessorDLLs          = onFreeCachedDLLDelegate;
                    }
                    // The first argument is true only when a cache delegate was supplied.
                    commonReturnCode = smartCardConfigXML.ParseXMLContent(onCacheDLLDelegate!=null, defaultPreferredType);
                    if (commonReturnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("Fail to Parse Registry XML Content", commonReturnCode);
                    }

                    // Seeding WinSCard and publishing the new config happen only after a
                    // successful parse; on any earlier failure the config and ATR entries already
                    // held are left as they were.
                    WinSCard.ATREntries = smartCardConfigXML.ISCardInfoEntries;
                    _smartCardConfigXML = smartCardConfigXML;
                }
                LogManager.GetCurrentClassLogger()?.Info("Xml file successfully parsed, DLL Objects cached and Smart Card Information Entries seeded into the WinSCard information store.");
                LogManager.GetCurrentClassLogger()?.Info("Smart Card Registry is Initialized.");
            }
            catch (Exception e)
            {
                string errorString = string.Empty;
                // The exact-type test means only a plain CommonException yields its own code; a
                // subclass ends up in the else branch like any other exception.
                if (e.GetType() == typeof(CommonException))
                {
                    commonReturnCode = (e as CommonException).returnCode;
                    errorString = "Common Exception Occurred: " + e.Message;
                }
                else
                {
                    // Keeps a failing code already set, otherwise reports ERR_OPERATION_FAILED;
                    // the same pattern repeats in each method below.
                    if (commonReturnCode == CommonReturnCode.OK)
                    {
                        commonReturnCode = CommonReturnCode.ERR_OPERATION_FAILED;
                    }
                    errorString = "Exception Occurred: " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(errorString);
            }

            // No exception escapes this method, so callers must check this code.
            return commonReturnCode;
        }

        /// <summary>
        /// unitialize smart card registry
        /// </summary>
        public static CommonReturnCode uninitializeSmartCardRegistry()
        {
            var commonReturnCode = CommonReturnCode.OK;
            try
            {
                lock (_guard)
                {
                    // Reports ERR_NOT_INITIALIZED when no config has been published, and
                    // ERR_REGISTRY_EMPTY when the config holds no entry list.
                    if (_smartCardConfigXML == null)
                    {
                        throw new CommonException("Smart Card Config XML not initialized", CommonReturnCode.ERR_NOT_INITIALIZED);
                    }

                    if (_smartCardConfigXML.ISCardInfoEntries == null)
                    {
                        throw new CommonException("No Smart Card Info Entries", CommonReturnCode.ERR_REGISTRY_EMPTY);
                    }

                    // WinSCard stops seeing the ATR entries before the registry is cleared, so
                    // they stay detached even if clearing then fails.
                    WinSCard.ATREntries = null;
                    commonReturnCode = _smartCardConfigXML.ClearAllRegistryEntries();
                    if (commonReturnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("ClearAllRegistryEntries failed", commonReturnCode);
                    }
                }
                LogManager.GetCurrentClassLogger()?.Info("Successfully unloaded the DLL objects from the registry cache");
            }
            catch (Exception e)
            {
                string errorString = string.Empty;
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
        /// this method is called by SmartCardConfigXml class via onCreateSmartCardRegistry method
        /// </summary>
        /// <param name="inSCardEntries"></param>
        /// <param name="inDllPathRegistry"></param>
        /// <param name="defaultPreferredType"></param>
        /// <param name="outSmartCardRegistry"></param>
        public static CommonReturnCode createSmartCardRegistry(List<SmartCardInfo.SCardInfo> inSCardEntries, SmartCardDLLEntryRegistry inDllPathRegistry, SCardInterfaceProviderType defaultPreferredType, out SmartCardRegistry outSmartCardRegistry)
        {
            var commonReturnCode = CommonReturnCode.OK;
            // Assigned up front because an out parameter must be set on every path, including the
            // catch.
            outSmartCardRegistry = null;
            try
            {

                // Wraps the parsed card entries in their own registry, then pairs it with the DLL
                // path registry and the default preferred provider type.
                SCardInfoRegistry scInfoRegistry = new SCardInfoRegistry(inSCardEntries);
                outSmartCardRegistry = new SmartCardRegistry(scInfoRegistry, inDllPathRegistry, defaultPreferredType);
                // Lets the registry build each card's association through
                // createSmartCardInfoAssociation, which is how FilterAssociationsToOne gets
                // attached further down the chain.
                outSmartCardRegistry.OnCreateSmartCardInfoAssociation = createSmartCardInfoAssociation;
            }
            catch (Exception e)
            {
                string errorString = string.Empty;
                outSmartCardRegistry = null;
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
        /// this is the delegate implemented. just creates the instance and returns it.
        /// </summary>
        /// <param name="scinfo"></param>
        /// <param name="dllContainerEntries"></param>
        public static CommonReturnCode createSmartCardInfoAssociation(SmartCardInfo.SCardInfo scinfo, List<SmartCardDLLContainerEntry> dllContainerEntries, out SmartCardInfoAssociation outSCInfoAssoc)
        {
            var commonReturnCode = CommonReturnCode.OK;
            outSCInfoAssoc = null;
            try
            {
                outSCInfoAssoc = new SmartCardInfoAssociation(scinfo, dllContainerEntries);
                // Gives each association FilterAssociationsToOne as its hook for narrowing a list
                // of DLL associations to one.
                outSCInfoAssoc.OnFilterToOneAssociation = FilterAssociationsToOne;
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
        /// this delegate is called by SmartCardInfoAssociations if the type isn't known
        /// </summary>
        /// <param name="type"></param>
        /// <param name="DllAssocs"></param>
        /// <param name="outDllAssoc"></param>
        public static CommonReturnCode FilterAssociationsToOne(SCardInterfaceProviderType type, List<IDllAssociation> DllAssocs, out IDllAssociation outDllAssoc)
        {
            var err = CommonReturnCode.OK;
            outDllAssoc = null;
            try
            {
                // The type is validated here, but the built-in rule below does not use it; only a
                // custom OnFilterAssociationsToOne receives it.
                if (type == SCardInterfaceProviderType.UNKNOWN)
                {
                    throw new CommonException("Smart Card Provider Type is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                if (DllAssocs == null)
                {
                    throw new CommonException("DLL Association list is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
                }

                // A custom hook takes over the choice completely, and its failure code is passed
                // back as this method's result.
                if (OnFilterAssociationsToOne != null)
                {
                    err = OnFilterAssociationsToOne(type, DllAssocs, out outDllAssoc);
                    if (err != CommonReturnCode.OK)
                    {
                        throw new CommonException("OnFilterAssociationsToOne delegate failed", err);
                    }
                }
                else
                {
                    // The built-in rule needs a known ATR mode, which comes from the
                    // OnGetActiveATRMode hook.
                    if (ActiveATRMode == ATRMode.Unknown)
                    {
                        throw new CommonException("The Active ATR Mode has not been initialized", CommonReturnCode.ERR_INVALID_STATE);
                    }

                    // Takes the first non-null entry whose ATR mode equals the active mode and
                    // whose provider type has the CERTCOMMONPIV bit, so list order settles ties.
                    // Example: with active mode M and entries [CERTCOMMONPIV in another mode,
                    // CERTCOMMONPIV in M, CERTCOMMONPIV in M], the second entry wins. Each item is
                    // cast to AssociatedSmartCardDLL to read its mode, and ActiveATRMode goes
                    // through the hook again for every item.
                    foreach (var item in DllAssocs)
                    {
                        if ((item != null) &&
                            ((item as AssociatedSmartCardDLL).ATRMode == ActiveATRMode) &&
                            ((item.ProviderType & SCardInterfaceProviderType.CERTCOMMONPIV) != 0))
                        {
                            outDllAssoc = item;
                            break;
                        }
                    }                                   
                }

                // Covers an empty list, no match, and a custom hook that returned OK but no
                // association; each of these reports ERR_NOT_FOUND.
                if (outDllAssoc == null)
                {
                    throw new CommonException("Failed to find Associated Smart Card DLL", CommonReturnCode.ERR_NOT_FOUND);
                }

            }
            catch (Exception ex)
            {
                // On failure the out value is null, even if a custom hook had set one.
                outDllAssoc = null;
                string errorString = null;
                if (ex.GetType() == typeof(CommonException))
                {
                    err = (ex as CommonException).returnCode;
                    errorString = "Common Exception Occurred: " + ex.Message;
                }
                else
                {
                    if (err == CommonReturnCode.OK)
                    {
                        err = CommonReturnCode.ERR_OPERATION_FAILED;
                    }
                    errorString = "Exception Occurred: " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(errorString);

            }
            return err;
        }

        /// <summary>
        /// Dumps the card info for the reader's card, then its preferred CERTCOMMONPIV DLL entry;
        /// it reads smartCardRegistry, so the registry must be initialised first.
        /// </summary>
        public static void DumpSmartCardEntryBySCardReaderAttribs(SCardReaderAttribs attribs)
        {
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation smartCardInfoAssociation = null;
            // attribs.CardInfo is cast to SCardInfo for the association lookup.
            CommonReturnCode commonReturnCode = smartCardRegistry.GetSmartCardInfoAssociationBySCardInfo(attribs.CardInfo as SmartCardInfo.SCardInfo, out smartCardInfoAssociation);
            if (commonReturnCode == CommonReturnCode.OK)
            {           
                SmartCardInfo.DumpDetails.DumpSCardInfo(smartCardInfoAssociation.SmartCardInformation);
            }


            smartCardInfoAssociation?.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.CERTCOMMONPIV, out smartCardDLLEntry);

            // The DLL dump is gated on the association lookup's result, not on the preferred-entry
            // call above.
            if (commonReturnCode == CommonReturnCode.OK)
            {
                SmartCardInfo.DumpDetails.DumpSmartCardDLLEntry(smartCardDLLEntry);
            }

        }

    }
}
