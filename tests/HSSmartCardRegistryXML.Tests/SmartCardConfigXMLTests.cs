/*
 * Tests of the registry XML parser. Each test builds a SmartCardConfigXML from a file path, an XML
 * string or an XmlNode, calls ParseXMLContent, and checks the DLL container entries, the card
 * entries and the SmartCardRegistry it builds. They also check the constructor's rejections, the
 * duplicate-ID failure, how the active applet definition is picked per ATR mode, and the cache and
 * free delegates. The static SmartCardConfigXMLUtils.OnGetActiveATRMode is shared state, so it is
 * reset after each test and the test classes run in one collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using HSSmartCardRegistryXML;
using HSUtils;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardAppletAssociations;
using SmartCardDLLAssociations;
using SmartCardInfo;
using SmartCardPlatformConfig;
using Xunit;

namespace HSSmartCardRegistryXML.Tests
{
    /// <summary>
    /// The registry's parse reads SmartCardConfigXMLUtils.ActiveATRMode, and the other tests set its statics:
    /// every test class that touches them is in this collection, so they never run in parallel.
    /// </summary>
    [CollectionDefinition(Name)]
    public class RegistryStaticsCollection
    {
        /// <summary>
        /// xUnit groups classes by this exact string: a class joins the non-parallel group by
        /// passing the same name to its Collection attribute.
        /// </summary>
        public const string Name = "SmartCardConfigXMLUtils and WinSCard statics";

        /// <summary>
        /// The registry file is read from a Data folder beside the test assembly; tests that need a
        /// changed registry edit a text copy and never the file.
        /// </summary>
        public static readonly string RegistryPath = Path.Combine(AppContext.BaseDirectory, "Data", "Registry.xml");
    }

    [Collection(RegistryStaticsCollection.Name)]
    public class SmartCardConfigXMLTests : IDisposable
    {
        private static readonly string RegistryPath = RegistryStaticsCollection.RegistryPath;

        public void Dispose()
        {
            // xUnit disposes the class instance after each test, so clearing the delegate here
            // stops an ATR mode set by one test from steering the next parse.
            SmartCardConfigXMLUtils.OnGetActiveATRMode = null;
        }

        /// <summary>
        /// Passes false to ParseXMLContent; with true, parsing fails with
        /// HS_ERROR_XML_DATA_NOT_DEFINED unless the cache and free delegates are set (see the last
        /// test).
        /// </summary>
        private static SmartCardConfigXML Parse(string xmlFilePath)
        {
            var config = new SmartCardConfigXML(xmlFilePath, SmartCardConfigOptions.XMLFILEPATH);
            Assert.Equal(CommonReturnCode.HS_ERROR_NONE, config.ParseXMLContent(false));
            return config;
        }

        private static string ActiveAlias(SmartCardConfigXML config, string uniqueId)
        {
            SCardInfo card = config.SCardInfoEntries.Find(entry => entry.UniqueId == uniqueId);
            // The cast reads the alias of the chosen definition. A missing uniqueId makes card
            // null and throws, which fails the test.
            return ((AssociatedSmartCardApplets)card.CardFeatures.ActiveAppletDefinition).UniqueID;
        }

        [Fact]
        public void FileParsesIntoDLLEntriesCardsAndRegistry()
        {
            SmartCardConfigXML config = Parse(RegistryPath);

            // The container order follows the document order.
            Assert.Equal(new[] { "PIV60", "PIV81", "CIV" }, config.SmartCardDLLContainerEntries.Select(container => container.UniqueName));
            SmartCardDLLContainerEntry piv60 = config.SmartCardDLLContainerEntries[0];
            SmartCardDLLEntry entry = Assert.Single(piv60.SmartCardDLLEntries);
            // Each DLL entry points back to the container object that holds it.
            Assert.Same(piv60, entry.ParentContainer);
            Assert.Equal(SCardInterfaceProviderType.CERTCOMMONPIV, entry.ProviderType);
            Assert.Equal(("PIV60-Entry", "piv60.dll", "Piv60Processor"), (entry.UniqueID, entry.DLLPath, entry.ClassName));
            Assert.Equal("30", entry.Settings["Timeout"]);

            SCardInfo card = config.SCardInfoEntries[0];
            Assert.Equal(("PIV-A", SCardCategory.CONTACT, "Maker A", "Series A", "Contact PIV card"),
                (card.UniqueId, card.Category, card.Manfacturer, card.CardSeriesString, card.CardSeriesDesc));
            Assert.Equal(new[] { "3B01", "3B02" }, card.CardInterfaces.Interfaces.Select(cardInterface => cardInterface.ATR));
            Assert.Equal(SCardInterfaceProviderType.CERTCOMMONPIV, card.PreferredProviderType);
            // The associations are AssociatedSmartCardDLL objects, and each one carries the ATR
            // mode it applies to.
            Assert.Equal(new[] { (ATRMode.XPA60, "PIV60"), (ATRMode.XPA81, "PIV81") },
                card.Associations.Select(assoc => (((AssociatedSmartCardDLL)assoc).ATRMode, assoc.AssociationID)));
            Assert.Equal(("100", "199"), (card.SerialStart, card.SerialEnd));
            Assert.True(card.HasCustomInformation);
            // CustomInformation holds the element's inner XML as raw text.
            Assert.Equal("<Note>n</Note>", card.CustomInformation);
            IAppletInfo applet = Assert.Single(card.CardFeatures.ActiveAppletDefinition.Applets);
            Assert.Equal((1, "PIV Applet", KeySizes.RSA2048 | KeySizes.ECC256, 4), (applet.AppletID, applet.AppletName, applet.KeySizes, applet.MaxCertificates));

            SCardInfo contactless = config.SCardInfoEntries[1];
            Assert.Equal(SCardCategory.CONTACTLESS, contactless.Category);
            // A card without associations gets null, not an empty list.
            Assert.Null(contactless.Associations);
            Assert.False(contactless.HasCustomInformation);

            Assert.NotNull(config.SmartCardRegsitry);
        }

        [Fact]
        public void ConstructorRejectsMissingFileAndDocumentThatBreaksTheSchema()
        {
            // File existence and schema validity are checked in the constructor, so these failures
            // surface as exceptions and not as ParseXMLContent return codes.
            var missing = Assert.Throws<CommonException>(() => new SmartCardConfigXML(RegistryPath + ".missing", SmartCardConfigOptions.XMLFILEPATH));
            Assert.Equal(CommonReturnCode.HS_ERROR_FILE_NOT_FOUND, missing.returnCode);

            // Dropping the Manufacturer element of one card is enough to break the schema.
            string withoutManufacturer = File.ReadAllText(RegistryPath).Replace("<Manufacturer>Maker B</Manufacturer>", "");
            var invalid = Assert.Throws<CommonException>(() => new SmartCardConfigXML(withoutManufacturer, SmartCardConfigOptions.XMLSTRING));
            Assert.Equal(CommonReturnCode.HS_ERROR_XML_INVALID, invalid.returnCode);
        }

        [Fact]
        public void RegistryLoadsFromStringLargerDocumentAndXmlNode()
        {
            var doc = new XmlDocument();
            doc.Load(RegistryPath);
            // Wraps the registry root inside an unrelated document; the INLINE flag lets the
            // string constructor load it from there.
            string larger = "<Host><Options /><Registry>" + doc.DocumentElement.OuterXml + "</Registry></Host>";

            var loaded = new[]
            {
                new SmartCardConfigXML(doc.OuterXml, SmartCardConfigOptions.XMLSTRING),
                new SmartCardConfigXML(larger, SmartCardConfigOptions.XMLSTRING | SmartCardConfigOptions.INLINE),
                new SmartCardConfigXML(doc.DocumentElement),
            };
            foreach (SmartCardConfigXML config in loaded)
            {
                Assert.Equal(CommonReturnCode.HS_ERROR_NONE, config.ParseXMLContent(false));
                Assert.Equal(new[] { "PIV-A", "PROX-B", "CIV-C" }, config.SCardInfoEntries.Select(card => card.UniqueId));
                Assert.Equal(3, config.SmartCardDLLContainerEntries.Count);
            }

            // The root's first child is not a registry root element, so the node constructor
            // rejects it with HS_ERROR_INVALID_INPUT.
            var notRegistry = Assert.Throws<CommonException>(() => new SmartCardConfigXML(doc.DocumentElement.FirstChild));
            Assert.Equal(CommonReturnCode.HS_ERROR_INVALID_INPUT, notRegistry.returnCode);
        }

        [Fact]
        public void DuplicateUniqueIDIsRejected()
        {
            // Renaming CIV-C to PIV-A gives two cards the same unique ID.
            string duplicate = File.ReadAllText(RegistryPath).Replace("<UniqueID>CIV-C</UniqueID>", "<UniqueID>PIV-A</UniqueID>");
            var config = new SmartCardConfigXML(duplicate, SmartCardConfigOptions.XMLSTRING);

            Assert.Equal(CommonReturnCode.HS_ERROR_SMARTCARD_REGISTRY_ENTRY_DUPLICATE, config.ParseXMLContent(false));
            // The duplicate fails the whole parse, and neither the card list nor the registry is
            // published.
            Assert.Null(config.SCardInfoEntries);
            Assert.Null(config.SmartCardRegsitry);
        }

        [Fact]
        public void ActiveAppletDefinitionFollowsATRModeOrPKCS11DefaultElseTheFirst()
        {
            // With XPA81 active, PROX-B takes its XPA81 definition. CIV-C gets CIVSign, which the
            // test's name ties to a PKCS11 default and not to the ATR mode.
            SmartCardConfigXMLUtils.OnGetActiveATRMode = () => ATRMode.XPA81;
            SmartCardConfigXML config = Parse(RegistryPath);
            Assert.Equal("ProxXPA81", ActiveAlias(config, "PROX-B"));
            Assert.Equal("CIVSign", ActiveAlias(config, "CIV-C"));

            SmartCardConfigXMLUtils.OnGetActiveATRMode = () => ATRMode.XPA82;
            // PROX-B has no XPA82 definition, so it falls back to ProxXPA60, which the test's name
            // calls the first definition.
            Assert.Equal("ProxXPA60", ActiveAlias(Parse(RegistryPath), "PROX-B"));
        }

        [Fact]
        public void CacheAndFreeDelegatesReceiveTheRegistry()
        {
            var config = new SmartCardConfigXML(RegistryPath, SmartCardConfigOptions.XMLFILEPATH);
            // With no delegates set, a caching parse fails with HS_ERROR_XML_DATA_NOT_DEFINED.
            Assert.Equal(CommonReturnCode.HS_ERROR_XML_DATA_NOT_DEFINED, config.ParseXMLContent(true));

            SmartCardRegistry cached = null;
            SmartCardRegistry freed = null;
            config.onCacheSmartCardProcessorDLLs = registry => { cached = registry; return CommonReturnCode.OK; };
            config.onFreeCachedSmartCardProcessorDLLs = registry => { freed = registry; return CommonReturnCode.OK; };
            Assert.Equal(CommonReturnCode.HS_ERROR_NONE, config.ParseXMLContent(true));
            // The cache delegate receives the same registry instance the config exposes, and a
            // lookup on it works.
            Assert.Same(config.SmartCardRegsitry, cached);
            SCardInfo card = config.SCardInfoEntries[0];
            Assert.Equal(CommonReturnCode.OK, cached.GetSmartCardInfoAssociationBySCardInfo(card, out _));

            // Clearing hands that registry to the free delegate and leaves SCardInfoEntries empty
            // rather than null. The lookup that succeeded before now returns ERR_NOT_FOUND, so the
            // registry's own entries are emptied as well.
            Assert.Equal(CommonReturnCode.HS_ERROR_NONE, config.ClearAllRegistryEntries());
            Assert.Same(cached, freed);
            Assert.Empty(config.SCardInfoEntries);
            Assert.Equal(CommonReturnCode.ERR_NOT_FOUND, cached.GetSmartCardInfoAssociationBySCardInfo(card, out _));
        }
    }
}
