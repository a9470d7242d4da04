/*
 * Exercises SmartCardConfigXMLUtils against a registry XML file: it initializes the registry,
 * resolves preferred DLL entries per card and provider type, and checks the log dump. Each test
 * seeds the shared static WinSCard.ATREntries by initializing, and steers selection through the
 * static OnGetActiveATRMode and OnFilterAssociationsToOne hooks. Dispose undoes that shared state
 * after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HSSmartCardRegistryXML;
using HSUtils;
using HSWinSCard;
using NLog;
using NLog.Config;
using NLog.Targets;
using SmartCardAccessProviders;
using SmartCardDLLAssociations;
using SmartCardPlatformConfig;
using Xunit;

namespace HSSmartCardRegistryXML.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time. These tests mutate static registry
    /// state and hooks, so running them in parallel would let them overwrite each other.
    /// </summary>
    [Collection(RegistryStaticsCollection.Name)]
    public class SmartCardConfigXMLUtilsTests : IDisposable
    {
        private static readonly string RegistryPath = RegistryStaticsCollection.RegistryPath;

        /// <summary>
        /// xUnit calls Dispose after each test. Without this reset, a mode hook, filter hook or
        /// logging target set in one test would carry into the next.
        /// </summary>
        public void Dispose()
        {
            SmartCardConfigXMLUtils.uninitializeSmartCardRegistry();
            SmartCardConfigXMLUtils.OnGetActiveATRMode = null;
            SmartCardConfigXMLUtils.OnFilterAssociationsToOne = null;
            LogManager.Configuration = null;
        }

        /// <summary>
        /// The hook captures activeATRMode. Tests can replace the hook later to switch modes
        /// without initializing again.
        /// </summary>
        private static void Initialize(ATRMode activeATRMode)
        {
            SmartCardConfigXMLUtils.OnGetActiveATRMode = () => activeATRMode;
            Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.initializeSmartCardRegistry(RegistryPath, SmartCardConfigOptions.XMLFILEPATH));
        }

        /// <summary>
        /// Looks up the seeded card by UniqueId and asserts that its association exists. It returns
        /// only the code from GetPreferredSmartCardDLLEntry, so callers' error assertions target
        /// that step alone.
        /// </summary>
        private static CommonReturnCode PreferredEntry(string uniqueId, SCardInterfaceProviderType type, out SmartCardDLLEntry entry)
        {
            var card = (SmartCardInfo.SCardInfo)WinSCard.ATREntries.Find(info => info.UniqueId == uniqueId);
            Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationBySCardInfo(card, out SmartCardInfoAssociation association));
            return association.GetPreferredSmartCardDLLEntry(type, out entry);
        }

        [Fact]
        public void InitializeSeedsATREntriesAndUninitializeClearsThem()
        {
            Initialize(ATRMode.XPA60);
            // The seeded order matters: the dump test reads index 0 as PIV-A and index 2 as CIV-C.
            Assert.Equal(new[] { "PIV-A", "PROX-B", "CIV-C" }, WinSCard.ATREntries.Select(entry => entry.UniqueId));

            Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.uninitializeSmartCardRegistry());
            // Uninitializing leaves ATREntries null, not an empty list.
            Assert.Null(WinSCard.ATREntries);
        }

        [Fact]
        public void InitializeRejectsEmptyPathAndOptionsWithoutFileOrString()
        {
            Assert.Equal(CommonReturnCode.ERR_INVALID_PARAMETERS, SmartCardConfigXMLUtils.initializeSmartCardRegistry("", SmartCardConfigOptions.XMLFILEPATH));
            // Both an empty path and the INLINE option given a file path are expected to return
            // ERR_INVALID_PARAMETERS.
            Assert.Equal(CommonReturnCode.ERR_INVALID_PARAMETERS, SmartCardConfigXMLUtils.initializeSmartCardRegistry(RegistryPath, SmartCardConfigOptions.INLINE));
        }

        [Fact]
        public void PreferredDLLEntryFollowsTheActiveATRMode()
        {
            Initialize(ATRMode.XPA60);
            Assert.Equal(CommonReturnCode.OK, PreferredEntry("PIV-A", SCardInterfaceProviderType.CERTCOMMONPIV, out SmartCardDLLEntry entry));
            Assert.Equal("PIV60-Entry", entry.UniqueID);

            // Only the hook changes, yet the chosen entry moves from PIV60-Entry to PIV81-Entry.
            // This shows the mode is read at lookup time.
            SmartCardConfigXMLUtils.OnGetActiveATRMode = () => ATRMode.XPA81;
            Assert.Equal(CommonReturnCode.OK, PreferredEntry("PIV-A", SCardInterfaceProviderType.CERTCOMMONPIV, out entry));
            Assert.Equal("PIV81-Entry", entry.UniqueID);

            Assert.Equal(CommonReturnCode.OK, PreferredEntry("CIV-C", SCardInterfaceProviderType.PKCS11CIV_PROCESSOR, out entry));
            Assert.Equal("CIV-Entry", entry.UniqueID);
        }

        [Fact]
        public void OnFilterAssociationsToOneOverridesTheATRMode()
        {
            Initialize(ATRMode.XPA60);
            // The filter picks the last association. Under XPA60 the mode alone gives PIV60-Entry,
            // so getting PIV81-Entry shows the filter takes precedence.
            SmartCardConfigXMLUtils.OnFilterAssociationsToOne = (SCardInterfaceProviderType type, List<IDllAssociation> assocs, out IDllAssociation chosen) =>
            {
                chosen = assocs.Last();
                return CommonReturnCode.OK;
            };

            Assert.Equal(CommonReturnCode.OK, PreferredEntry("PIV-A", SCardInterfaceProviderType.CERTCOMMONPIV, out SmartCardDLLEntry entry));
            Assert.Equal("PIV81-Entry", entry.UniqueID);
        }

        [Fact]
        public void PreferredDLLEntryErrors()
        {
            // With ATRMode.Unknown, PIV-A's CERTCOMMONPIV lookup expects ERR_INVALID_STATE, while
            // the other card and type pairs expect ERR_NOT_FOUND.
            Initialize(ATRMode.Unknown);
            Assert.Equal(CommonReturnCode.ERR_INVALID_STATE, PreferredEntry("PIV-A", SCardInterfaceProviderType.CERTCOMMONPIV, out _));
            Assert.Equal(CommonReturnCode.ERR_NOT_FOUND, PreferredEntry("CIV-C", SCardInterfaceProviderType.CERTCOMMONPIV, out _));
            Assert.Equal(CommonReturnCode.ERR_NOT_FOUND, PreferredEntry("PROX-B", SCardInterfaceProviderType.PROXIMITY_PROCESSOR, out _));
            Assert.Equal(CommonReturnCode.ERR_NOT_FOUND, PreferredEntry("CIV-C", SCardInterfaceProviderType.PROCESSOR, out SmartCardDLLEntry entry));
            // On ERR_NOT_FOUND the out entry is expected to be null.
            Assert.Null(entry);
        }

        [Fact]
        public void DumpWritesTheCardAndItsEntryToTheLog()
        {
            // The ${message} layout keeps only the message text, and the rule captures Info level
            // alone, so the assertions match plain strings.
            var memory = new MemoryTarget("memory") { Layout = "${message}" };
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Info, memory);
            LogManager.Configuration = config;
            Initialize(ATRMode.XPA81);

            SmartCardConfigXMLUtils.DumpSmartCardEntryBySCardReaderAttribs(new SCardReaderAttribs { CardInfo = WinSCard.ATREntries[0] });
            string log = string.Join("\n", memory.Logs);
            Assert.Contains("'PIV-A'", log);
            Assert.Contains("ATR 3B02", log);
            // With XPA81 active, the dump is expected to list the CERTCOMMONPIV association naming
            // 'PIV60' and also the 'PIV81-Entry' line.
            Assert.Contains("Association CERTCOMMONPIV -> 'PIV60'", log);
            Assert.Contains("Applet 1 'PIV Applet'", log);
            Assert.Contains("'PIV81-Entry' in 'PIV81'", log);
            Assert.Contains("Timeout = 60", log);

            memory.Logs.Clear();
            SmartCardConfigXMLUtils.DumpSmartCardEntryBySCardReaderAttribs(new SCardReaderAttribs { CardInfo = WinSCard.ATREntries[2] });
            // For CIV-C, the third seeded card, the last logged line is expected to be the
            // no-entry message.
            Assert.Equal("No Smart Card DLL entry.", memory.Logs.Last());
        }
    }
}
