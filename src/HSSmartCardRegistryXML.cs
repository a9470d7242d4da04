using System.Collections.Generic;
using System.Xml;
using HSUtils;
using System.IO;
using System.Xml.Schema;
using System;
using SmartCardInfo;
using SmartCardPlatformConfig;
using SmartCardAccessProviders;
using SCardCategories;
using SmartCardAppletAssociations;
using static HSSmartCardRegistryXML.SmartCardConfigXMLUtils;
using SmartCardDLLAssociations;
using NLog;

namespace HSSmartCardRegistryXML
{
    /// <summary>
    /// This class is used to read in the smart card regsitry XML file content.
    /// The smart card registry file is the backbone of the enhanced smart card middleware libraries.
    /// This file contains the information on what smart cards the library supports and what applets they contain per card.
    /// 
    /// This class takes in a XMLConfig file or a XMLNode from a XML document and through a series of Parse methods produces 
    /// a collection of smart card registry entries that can be used to determine what smart cards and applets are supported and 
    /// how they can be accessed. These parsing methods also produce collection of dictionary objects that can be used by the 
    /// core smart card middle ware to look up what smart card DLLs the core library needs to load when it needs a specific one.
    /// </summary>
    public class SmartCardConfigXML
    {
        /// <summary>
        /// This member variable is used to store an object model instance of the entire XML document which 
        /// is persisted during the lifetime of the object. This was done to allow modifications (in the future)
        /// of the SmartCardRegistry XML content. PRF-508
        /// </summary>
        protected readonly XmlDocument _xmlDoc;

        protected bool _inline;


        protected readonly XmlNode _xmlNode;

        protected SmartCardDLLEntryRegistry _DllPathRegistry;

        protected List<SCardInfo> _SCardEntries;

        protected SmartCardRegistry _smartCardRegistry;

        /// <summary>
        /// The onCreateSmartCardRegistry delegate should be set by the library that hosts this class.
        /// The purpose of the is to expose the SmartCardRegistry instance creation to the host.
        /// This enables the host to create an instance of the SmartCardRegistry class and to take advantage of the threading components
        /// and logic that the SmartCardPlatformCore.CoreManager class brings to the library. To enable this set up a host library should:
        /// 
        /// create an instance of the CoreManger class defined in SmartCardPlatformCore.dll, during its setup. Once this
        /// object is instantiated the host libary should obtain a pointer to its CreateSmartCardRegsitry method. Once they have this
        /// pointer they can set the SmartCardConfigXML.onCreateSmartCardRegistry property so this class makes its CreateRegistryDelegate callback into the host.
        /// </summary>
        protected onCreateSmartCardRegistryDelegate _onCreateSmartCardRegistry;

        /// <summary>
        /// The onCacheSmartCardProcessorDLLs delegate should be set by the library that hosts this class.
        /// The purpose of the delegate is to enable the host value to easily determineWHEN to have the 
        /// SmartCardRegistry instance cache the SmartCardProcessorDLLs that were mapped during the creation of
        /// the registry. To enable this the host library should make use of the 
        /// threading components that SmartCardPlatformCore.dll brings to the HSMiddleware.All.dll project. The host should follow this protocol:
        ///  
        /// 1.) Create an instance of the CoreManager class defined in SmartCardPlatformCore.dll, during its set up process. 
        /// 2.) Obtain a pointer to its CacheSmartCardProcessors method. 
        /// 3.) Create an instance of the SmartCardConfigXml class.
        /// 4.) Set the SmartCardConfigXML.onCacheSmartCardProcessor property so this class will use the provided reference to make its callback. 
        /// </summary>
        protected onCacheSmartCardProcessorDLLsDelegate _onCacheSmartCardProcessorDLLs;

        /// <summary>
        /// The onFreeCachedSmartCardProcessorDLLs delegate should be set by the library that hosts this class.
        /// The purpose of the delegate is to enable the host value to easily determine WHEN to have the 
        /// SmartCardRegistry instance free/remove the SmartCardProcessorDLLs that were mapped during the creation of
        /// the registry. To enable this the host library should make use of the 
        /// threading components that SmartCardPlatformCore.dll brings to the HSMiddleware.All.dll project. The host should follow this protocol:
        ///  
        /// 1.) Create an instance of the CoreManager class defined in SmartCardPlatformCore.dll, during its set up process. 
        /// 2.) Obtain a pointer to its FreeCachedSmartCardProcessors method. 
        /// 3.) Create an instance of the SmartCardConfigXml class.
        /// 4.) Set the SmartCardConfigXML.onFreeCachedSmartCardProcessors property so this class will use the provided reference to make its callback. 
        /// </summary>
        protected onFreeCachedSmartCardProcessorDLLsDelegate _onFreeCachedSmartCardProcessorDLLs;

        #region Constructors
        /// <summary>
        /// Used to validate a smart card registry XML and create an instance of <see cref="SmartCardConfigXML"/>. This constructor is called when all smart card
        /// registry XML is stored in a file.
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <param name="options"></param>
        public SmartCardConfigXML(string xmlFile, SmartCardConfigOptions options)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            // These checks repeat those in the helpers so that bad input surfaces as an exception
            // from the constructor rather than as a return code.
            if (string.IsNullOrWhiteSpace(xmlFile))
                throw new CommonException(SCardRegXMLRes.XMLFILEORSTRINGISINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);

            if (options == SmartCardConfigOptions.UNKNOWN)
                throw new CommonException(SCardRegXMLRes.XMLCONFIGOPTIONSINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);

            // Without INLINE, the whole input is validated against the schema and the registry
            // node is then selected from it. With INLINE, the registry node is first located
            // anywhere in the input and only that node is validated, so it may sit inside a larger
            // document that the schema does not describe.
            if (!options.HasFlag(SmartCardConfigOptions.INLINE))
            {
                retVal = validateSmartCardRegistryXML(xmlFile, options, out _xmlDoc);

                if (retVal != CommonReturnCode.HS_ERROR_NONE)
                    throw new CommonException("validateSmartCardRegistryXML failed", retVal);

                //select the main SmartCard Registry node.
                _xmlNode = _xmlDoc.SelectSingleNode("//" + SCardRegXMLRes.SCARDREGNODE);
            }
            else
            {
                retVal = findAndValidateSmartCardRegistryXML(xmlFile, options, out _xmlDoc, out _xmlNode);

                if (retVal != CommonReturnCode.HS_ERROR_NONE)
                    throw new CommonException("findAndValidateSmartCardRegistryXML failed", retVal);
            }

            _onCreateSmartCardRegistry = null;
            _onCacheSmartCardProcessorDLLs = null;
            _onFreeCachedSmartCardProcessorDLLs = null;
        }


        /// <summary>
        /// Used to instantiate a instance of <see cref="SmartCardConfigXML"/> from a passed in XmlNode.
        /// The passed in XmlNode is expected to be a complete fragment of the smart card registry xml document.
        /// </summary>
        /// <param name="inXmlNode"></param>
        public SmartCardConfigXML(XmlNode inXmlNode)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            if (inXmlNode == null)
                throw new CommonException(SCardRegXMLRes.XMLNODEISNULL, CommonReturnCode.HS_ERROR_INVALID_INPUT);

            // Validation works on a serialized copy, but _xmlNode keeps the caller's node. Later
            // parsing therefore reads from the caller's document, and the "//" XPaths in the parse
            // methods reach the whole of it.
            retVal = validateSmartCardRegistryXML(inXmlNode);

            if (retVal != CommonReturnCode.HS_ERROR_NONE)
                throw new CommonException("Failed to validate Smart Card Registry XML", retVal);

            // The cache and free delegates keep their default null until they are set through the
            // properties.
            _xmlNode = inXmlNode;

            _onCreateSmartCardRegistry = null;
        }
        #endregion //Constructors

        #region Public Methods
        /// <summary>
        /// This method is used to fully parse the ISO defined smart card registry xml content and caches the Smart Card Dlls if desired.
        /// </summary>
        /// <param name="cacheSmartCardDlls"></param>
        /// <returns></returns>
        public CommonReturnCode ParseXMLContent(bool cacheSmartCardDlls, SCardInterfaceProviderType defaultPreferredType = (SCardInterfaceProviderType.PROCESSOR | SCardInterfaceProviderType.PROXIMITY_PROCESSOR))
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            try
            {
                // UNKNOWN is rejected. The default value combines the PROCESSOR and
                // PROXIMITY_PROCESSOR flags.
                if (defaultPreferredType == SCardInterfaceProviderType.UNKNOWN)
                    throw new CommonException("The default preffered type can not be null", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // DLL entries and card entries must both exist before the registry is built from
                // them. The first failure throws and skips the remaining steps.
                retVal = this.ParseSmartCardDLLEntries(_xmlNode, out _DllPathRegistry);

                if (retVal != CommonReturnCode.HS_ERROR_NONE)
                    throw new CommonException("Failed to parse the Smart Card DLL entries", retVal);

                retVal = this.ParseSmartCardEntries(_xmlNode, out _SCardEntries);

                if (retVal != CommonReturnCode.HS_ERROR_NONE)
                    throw new CommonException("Failed to parse the Smart Card Detail entries", retVal);

                retVal = this.BuildSmartCardRegistry(_SCardEntries, _DllPathRegistry, defaultPreferredType, out _smartCardRegistry);

                // A build that reports success but yields no registry becomes
                // HS_ERROR_ACTION_INCOMPLETE, so this method never returns HS_ERROR_NONE with a
                // null registry.
                if (retVal != CommonReturnCode.HS_ERROR_NONE || _smartCardRegistry == null)
                    throw new CommonException("Failed to create Smart Card Registry", retVal == CommonReturnCode.HS_ERROR_NONE ? CommonReturnCode.HS_ERROR_ACTION_INCOMPLETE : retVal);

                // The caching result replaces retVal but never throws here. A failed or
                // unconfigured cache callback therefore returns its error code while the parsed
                // entries and the built registry stay in place.
                if (cacheSmartCardDlls)
                    retVal = this.CacheSmartCardInterfaceDLLsInRegistry(_smartCardRegistry);
            }
            catch (Exception Ex)
            {
                //Cleanup the member variables...

                if (_SCardEntries != null)
                {
                    // On any failure the entries, the DLL registry and the smart card registry are
                    // all dropped, so the properties return null rather than a partly built state.
                    // The XML document and node are kept, so parsing can be attempted again.
                    _SCardEntries.Clear();
                    _SCardEntries = null;
                }

                if (_DllPathRegistry != null)
                {
                    _DllPathRegistry.Clear();
                    _DllPathRegistry = null;
                }

                if (_smartCardRegistry != null)
                {
                    _smartCardRegistry = null;
                }
                // The exact type is compared, so an exception derived from CommonException takes
                // the general branch and is reported as HS_ERROR_GENERAL_EXCEPTION. Every catch
                // block in this class follows this pattern.
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method is used to cleanup the Smart Card Registry if it has been built. If any of the smart card dlls were loaded
        /// they will be called one last time to cleanup any resources they may have cached. Then the registry will be unloaded from memory.
        /// </summary>
        /// <returns></returns>
        public CommonReturnCode ClearAllRegistryEntries()
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            try
            {
                if (_smartCardRegistry != null)
                    FreeCachedSmartCardInterfaceDLLsInRegistry(_smartCardRegistry);

                _smartCardRegistry?.ClearRegistry();
                // The entry list is emptied but kept, so afterwards SCardInfoEntries and
                // ISCardInfoEntries return empty lists rather than null.
                _SCardEntries?.Clear();
            }
            catch (Exception Ex)
            {
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            return retVal;
        }
        #endregion //Public Methods

        #region Protected Methods
        /// <summary>
        /// This method is called to the registries onCacheSmartCardProcessor delegate.
        /// This method exists only to facilitate the possibility of testing the deleaget callbacks.
        /// </summary>
        /// <param name="scReg"></param>
        /// <returns></returns>
        protected CommonReturnCode CacheSmartCardInterfaceDLLsInRegistry(SmartCardRegistry scReg)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            try
            {
                if (scReg == null)
                    throw new CommonException("Smart Card Registry argument is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // A missing delegate is reported as HS_ERROR_XML_DATA_NOT_DEFINED and is not
                // thrown to the caller. Exceptions from the delegate itself are caught and mapped
                // the same way.
                if (_onCacheSmartCardProcessorDLLs == null)
                    throw new CommonException("onCacheSmartCardProcessor delegate is not initalized", CommonReturnCode.HS_ERROR_XML_DATA_NOT_DEFINED);

                retVal = _onCacheSmartCardProcessorDLLs.Invoke(scReg);
            }
            catch (Exception Ex)
            {
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }

            return retVal;
        }


        /// <summary>
        /// This method is called to invoke the Smart Card Registries onFreeCachedSmartCardProcessor delegate function.
        /// This method exists solely to enable the testing of the delegated callbacks. 
        /// </summary>
        /// <param name="scReg"></param>
        /// <returns></returns>
        protected CommonReturnCode FreeCachedSmartCardInterfaceDLLsInRegistry(SmartCardRegistry scReg)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            try
            {
                if (scReg == null)
                    throw new CommonException("Smart Card Registry argument is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // A missing free delegate is handled the same way, so clearing can go on without
                // one.
                if (_onFreeCachedSmartCardProcessorDLLs == null)
                    throw new CommonException("onFreeCachedSmartCardProcessor delegate is not initalized", CommonReturnCode.HS_ERROR_XML_DATA_NOT_DEFINED);

                retVal = _onFreeCachedSmartCardProcessorDLLs.Invoke(scReg);
            }
            catch (Exception Ex)
            {
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            return retVal;
        }
        #endregion //Protected Methods


        #region Properties
        /// <summary>
        /// Used to set the onCreateSmartCardRegistry delegate
        /// </summary>
        public onCreateSmartCardRegistryDelegate onCreateSmartCardRegistry
        { set => _onCreateSmartCardRegistry = value; }

        /// <summary>
        /// Used to set the onCacheSmartCardProcessorDLLs delegate
        /// </summary>
        public onCacheSmartCardProcessorDLLsDelegate onCacheSmartCardProcessorDLLs
        { set => _onCacheSmartCardProcessorDLLs = value; }

        /// <summary>
        /// Used to set the onFreeCachedSmartCardProcessorDLLs delegate
        /// </summary>
        public onFreeCachedSmartCardProcessorDLLsDelegate onFreeCachedSmartCardProcessorDLLs
        { set => _onFreeCachedSmartCardProcessorDLLs = value; }

        /// <summary>
        /// Used to access the member variable to obtain the XmlNode that was used to build
        /// this instance.
        /// </summary>
        public XmlNode SCardRegistryXMLNode { get => _xmlNode; }

        /// <summary>
        /// Used to access the member variable to obtain a list of the Smart Card Dll Container
        /// entreies.
        /// </summary>
        public List<SmartCardDLLContainerEntry> SmartCardDLLContainerEntries { get => _DllPathRegistry; }

        /// <summary>
        /// Used to access the information stored in the member variable to obtain 
        /// the collection of ISCardInfo entries. This method creates a new list and uses the 
        /// upcasting feature to fill the list with ISCardInfo items. 
        /// </summary>
        public List<ISCardInfo> ISCardInfoEntries
        {
            get
            {
                if (_SCardEntries != null)
                {
                    // Each call returns a new list, so changes to the list do not affect the
                    // stored entries. The SCardInfo objects inside are the same instances.
                    return new List<ISCardInfo>(_SCardEntries);
                }

                return null;
            }
        }
        /// <summary>
        /// Used to access the member variable to obtain the collecton of smart card info entries.
        /// </summary>
        public List<SCardInfo> SCardInfoEntries { get => _SCardEntries; }

        /// <summary>
        /// Used to access the member variable to obtain the systems smart card registry information.
        /// </summary>
        public SmartCardRegistry SmartCardRegsitry { get => _smartCardRegistry; }

        #endregion //Properties

        #region Protected Methods
        /// <summary>
        /// This method does the overall validation of the XML schema and contents.
        /// </summary>
        /// <param name="inXMLStringOrFile"></param>
        /// <returns></returns>
        protected CommonReturnCode validateSmartCardRegistryXML(string xmlFilePathOrXmlContent, SmartCardConfigOptions options, out XmlDocument outXmlDoc)
        {
            bool validXML = true;
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            XmlDocument xdoc = null;
            XmlNodeList nodeList = null;

            try
            {
                if (string.IsNullOrWhiteSpace(xmlFilePathOrXmlContent))
                    throw new CommonException(SCardRegXMLRes.XMLFILEORSTRINGISINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                if (options == SmartCardConfigOptions.UNKNOWN)
                    throw new CommonException(SCardRegXMLRes.XMLCONFIGOPTIONSINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);


                // The options must say whether the input is a path or XML text; INLINE on its own
                // is rejected.
                if (!options.HasFlag(SmartCardConfigOptions.XMLFILEPATH) && !options.HasFlag(SmartCardConfigOptions.XMLSTRING))
                    throw new CommonException(SCardRegXMLRes.XMLCONFIGOPTIONSMISSING, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                //validate the XML schema & content
                xdoc = new XmlDocument();

                // When both XMLFILEPATH and XMLSTRING are set, the input is treated as a file
                // path.
                if (options.HasFlag(SmartCardConfigOptions.XMLFILEPATH))
                    xdoc.Load(xmlFilePathOrXmlContent);
                else if (options.HasFlag(SmartCardConfigOptions.XMLSTRING))
                    xdoc.LoadXml(xmlFilePathOrXmlContent);


                // The schema comes from a resource string. XmlSchemaSet.Add reads it at once, so
                // the reader can be disposed before validation runs.
                using (XmlReader reader = XmlReader.Create(new StringReader(SCardRegXMLRes.SCARDREGSCHEMA)))
                {
                    xdoc.Schemas.Add(null, reader);

                    // Because a handler is supplied, Validate does not throw on schema problems.
                    // Every reported event is logged and clears validXML, so all problems are
                    // logged before the single failure below.
                    xdoc.Validate((sender, e) =>
                    {
                        LogManager.GetCurrentClassLogger()?.Error("Failed to validate XML file: " + e.Message);
                        validXML = false;
                    });
                }
                if (!validXML)
                    throw new CommonException(SCardRegXMLRes.SCARDXMLINVALID, CommonReturnCode.HS_ERROR_XML_INVALID);

                //check associations
                nodeList = xdoc.SelectNodes(SCardRegXMLRes.SCARDDLLENTRYXPATH);

                if (nodeList.Count > 0)
                {
                    foreach (XmlNode testNode in nodeList)
                    {
                        // Entries whose provider type is MIDDLEWARE, PKCS11 CSP processor or
                        // PKCS11 CIV processor are checked for a class name. Every entry, whatever
                        // its type, must carry a non-blank unique ID.
                        if (testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.MIDDLEWARE ||
                            testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.PKCS11CSPPROCESSOR ||
                            testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.PKCS11CIVPROCESSOR)
                        {
                            if (testNode.SelectNodes(SCardRegXMLRes.CLASSNAMEATTRIB) == null)
                                throw new CommonException(string.Format(SCardRegXMLRes.CLASSNAMEMISSING, testNode.ParentNode.Attributes[SCardRegXMLRes.UNIQUENAMEATTRIB].Value), CommonReturnCode.HS_ERROR_XML_INVALID);
                        }

                        if (string.IsNullOrWhiteSpace(testNode.Attributes[SCardRegXMLRes.UNIQUEID]?.Value))
                            throw new CommonException(SCardRegXMLRes.UNIQUEIDINVALID, CommonReturnCode.HS_ERROR_XML_INVALID);
                    }
                }
                outXmlDoc = xdoc;
            }
            catch (Exception Ex)
            {
                outXmlDoc = null;
                validXML = false;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (Ex.GetType() == typeof(FileNotFoundException) ||
                        Ex.GetType() == typeof(DirectoryNotFoundException))
                        retVal = CommonReturnCode.HS_ERROR_FILE_NOT_FOUND;
                    // Example: a missing file or folder first sets HS_ERROR_FILE_NOT_FOUND, which
                    // this check leaves in place. Any other exception that is not a
                    // CommonException becomes HS_ERROR_GENERAL_EXCEPTION.
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            return retVal;
        }


        /// <summary>
        /// This method is used internally to validate the smart card registry XML node.
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        protected CommonReturnCode validateSmartCardRegistryXML(XmlNode xmlNode)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            bool validXML = true;
            XmlDocument xdoc = null;
            XmlNodeList nodeList = null;


            try
            {
                //check for null!
                if (xmlNode == null)
                    throw new CommonException(SCardRegXMLRes.XMLNODEISNULL, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                //make sure the node name matches the correct node registry name
                if (xmlNode.Name != SCardRegXMLRes.SCARDREGNODE)
                    throw new CommonException(SCardRegXMLRes.NOTSCARDREGNODE, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                //create the XMLReaderSettings
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    ValidationType = ValidationType.Schema,
                    ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                                XmlSchemaValidationFlags.ProcessSchemaLocation |
                                                XmlSchemaValidationFlags.ReportValidationWarnings |
                                                XmlSchemaValidationFlags.AllowXmlAttributes
                };

                //create the xmlreader that contains the SmartCardRegistry XML Schema.
                using (XmlReader schemaReader = XmlReader.Create(new StringReader(SCardRegXMLRes.SCARDREGSCHEMA)))
                {
                    settings.Schemas.Add(null, schemaReader);

                    // ReportValidationWarnings sends warnings to this handler as well, and the
                    // handler does not check severity, so a warning alone marks the node invalid.
                    // ProcessInlineSchema and ProcessSchemaLocation let schemas referenced from
                    // the content join the set.
                    settings.ValidationEventHandler += delegate (object sender, ValidationEventArgs e)
                    {
                        LogManager.GetCurrentClassLogger()?.Error("Failed to validate XML file: " + e.Message);
                        validXML = false;
                    };
                }

                // The node is serialized with OuterXml and re-parsed through a validating reader,
                // so it is validated as a standalone document. The caller's node is left
                // untouched, and the validated copy is used only for the association checks below.
                using (XmlReader xsdValidReader = XmlReader.Create(new StringReader(xmlNode.OuterXml), settings))
                {
                    //Load the XmlNode into an XmlDoc
                    xdoc = new XmlDocument();
                    xdoc.Load(xsdValidReader);
                }

                // Validation events fire while Load reads the content, so validXML is only
                // meaningful after Load has returned.
                if (!validXML)
                    throw new CommonException(SCardRegXMLRes.SCARDXMLINVALID, CommonReturnCode.HS_ERROR_XML_INVALID);

                //check associations
                nodeList = xdoc.SelectNodes(SCardRegXMLRes.SCARDDLLENTRYXPATH);

                if (nodeList.Count > 0)
                {
                    foreach (XmlNode testNode in nodeList)
                    {
                        if (testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.MIDDLEWARE ||
                            testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.PKCS11CSPPROCESSOR ||
                            testNode.Attributes[SCardRegXMLRes.PROVIDERTYPEATTRIB]?.Value == SCardRegXMLRes.PKCS11CIVPROCESSOR)
                        {
                            if (testNode.SelectNodes(SCardRegXMLRes.CLASSNAMEATTRIB) == null)
                                throw new CommonException(string.Format(SCardRegXMLRes.CLASSNAMEMISSING, testNode.ParentNode.Attributes[SCardRegXMLRes.UNIQUENAMEATTRIB].Value), CommonReturnCode.HS_ERROR_XML_INVALID);
                        }
                        if (string.IsNullOrWhiteSpace(testNode.Attributes[SCardRegXMLRes.UNIQUEID]?.Value))
                            throw new CommonException(SCardRegXMLRes.UNIQUEIDINVALID, CommonReturnCode.HS_ERROR_XML_INVALID);
                    }
                }

            }
            catch (Exception Ex)
            {
                validXML = false;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method is used internally to validate the smart card registry xml file.
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <param name="options"></param>
        /// <param name="outXmlDoc"></param>
        /// <param name="outXmlNode"></param>
        /// <returns></returns>
        protected CommonReturnCode findAndValidateSmartCardRegistryXML(string xmlFile, SmartCardConfigOptions options, out XmlDocument outXmlDoc, out XmlNode outXmlNode)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            XmlDocument xdoc = null;
            XmlNode xNode = null;
            outXmlDoc = null;
            outXmlNode = null;
            try
            {
                if (string.IsNullOrWhiteSpace(xmlFile))
                    throw new CommonException(SCardRegXMLRes.XMLFILEORSTRINGISINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                if (options == SmartCardConfigOptions.UNKNOWN)
                    throw new CommonException(SCardRegXMLRes.XMLCONFIGOPTIONSINVALID, CommonReturnCode.HS_ERROR_INVALID_INPUT);

                if (!options.HasFlag(SmartCardConfigOptions.XMLFILEPATH) && !options.HasFlag(SmartCardConfigOptions.XMLSTRING))
                    throw new CommonException(SCardRegXMLRes.XMLCONFIGOPTIONSMISSING, CommonReturnCode.HS_ERROR_INVALID_INPUT);


                //Create the XmlDoc
                xdoc = new XmlDocument();

                if (options.HasFlag(SmartCardConfigOptions.XMLFILEPATH))
                    xdoc.Load(xmlFile);
                else if (options.HasFlag(SmartCardConfigOptions.XMLSTRING))
                    xdoc.LoadXml(xmlFile);

                // Only the first registry element in document order is taken. Any further ones are
                // neither validated nor returned.
                xNode = xdoc.SelectSingleNode("//" + SCardRegXMLRes.SCARDREGNODE);

                if (xNode == null)
                    throw new CommonException(SCardRegXMLRes.XMLNODECONTENTINVALID, CommonReturnCode.HS_ERROR_XML_INVALID);

                retVal = validateSmartCardRegistryXML(xNode);

                // The outputs are set only on success. A validation failure returns its code with
                // both outputs null, and the constructor turns that into an exception.
                if (retVal == CommonReturnCode.HS_ERROR_NONE)
                {
                    outXmlDoc = xdoc;
                    outXmlNode = xNode;
                }
            }
            catch (Exception Ex)
            {
                outXmlDoc = null;
                outXmlNode = null;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);

                }
            }

            return retVal;
        }

        /// <summary>
        /// This method parses smart card registry xml content that defines the smart card provider assemblies/dlls
        /// and packs them into the dotNET object model hierarchy represented as a 'SmartCardDLLEntryRegistry'
        /// object instance.
        /// </summary>
        /// <param name="inputXmlNode"></param>
        /// <param name="outSCDllEntReg"></param>
        /// <returns></returns>
        protected CommonReturnCode ParseSmartCardDLLEntries(XmlNode inputXmlNode, out SmartCardDLLEntryRegistry outSCDllEntReg)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            outSCDllEntReg = null;
            try
            {
                XmlNode attrib = null;
                List<SmartCardDLLEntry> SCardSupportedDLLEntries = null;
                SmartCardDLLEntryRegistry DLLEntryRegistry = null;

                if (inputXmlNode == null)
                    throw new CommonException("XmlNode argument is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                DLLEntryRegistry = new SmartCardDLLEntryRegistry();
                // The XPath starts with "//", so it searches the whole document that owns the
                // node, not only the subtree below it. Every SmartCardDLLContainerEntry in that
                // document is collected, in document order.
                XmlNodeList parentNodes = inputXmlNode.SelectNodes("//SmartCardDLLContainerEntry");

                // Having no containers at all counts as an incomplete action rather than an empty
                // registry.
                if (parentNodes == null || parentNodes.Count <= 0)
                    throw new CommonException("XmlNodeList does not contain any 'SmartCardDLLContainerEntry' Node entries", CommonReturnCode.HS_ERROR_ACTION_INCOMPLETE);

                foreach (XmlNode parentNode in parentNodes)
                {
                    SCardSupportedDLLEntries = null; //This is set to null so while walking the Registry Entries each iteration results in a new collection.

                    //first get uniqueName of the smartCardDLLContainerEntry
                    XmlNodeList SCardEntries;
                    SmartCardDLLContainerEntry itParentNode = new SmartCardDLLContainerEntry();
                    attrib = parentNode.Attributes.GetNamedItem("uniqueName");

                    itParentNode.UniqueName = attrib.Value;
                    SCardEntries = parentNode.SelectNodes("SmartCardDLLEntry");

                    // SelectNodes yields an empty list, not null, for a container without
                    // SmartCardDLLEntry children. Such a container is still added, with its entry
                    // list left null, because the list is only created when the first entry
                    // appears.
                    if (SCardEntries != null)
                    {
                        foreach (XmlNode itEntry in SCardEntries)
                        {
                            SmartCardDLLEntry newItem = null;

                            Dictionary<string, string> tempSettings = null;
                            newItem = new SmartCardDLLEntry();
                            // Each entry points back to its container. The ProviderType text is
                            // upper-cased before enum conversion, and the ProviderType and
                            // uniqueID attributes are required.
                            newItem.ParentContainer = itParentNode;

                            //Register the SCard Entry with its parent.

                            newItem.ProviderType = itEntry.Attributes.GetNamedItem("ProviderType").Value.ToUpper().ToEnum<SCardInterfaceProviderType>();

                            newItem.UniqueID = itEntry.Attributes.GetNamedItem("uniqueID").Value;
                            newItem.DLLPath = itEntry.SelectSingleNode("DLLPath")?.InnerText;
                            newItem.ClassName = itEntry.SelectSingleNode("ClassName")?.InnerText;
                            foreach (XmlNode itSetting in itEntry.SelectNodes("Settings/Setting"))
                            {
                                string settingName = itSetting.Attributes.GetNamedItem("SettingName").Value;
                                string settingValue = itSetting.InnerText;

                                // Settings with an empty name or an empty value are skipped. A
                                // repeated setting name makes Dictionary.Add throw
                                // ArgumentException, which fails the whole DLL parse as a general
                                // exception.
                                if (!string.IsNullOrEmpty(settingName) && !string.IsNullOrEmpty(settingValue))
                                {
                                    if (tempSettings == null)
                                        tempSettings = new Dictionary<string, string>();
                                    tempSettings.Add(settingName, settingValue);
                                }
                            }
                            // Settings is only assigned when at least one setting was kept, so an
                            // entry without settings keeps the value SmartCardDLLEntry starts
                            // with.
                            if (tempSettings != null)
                            {
                                newItem.Settings = tempSettings;
                            }

                            if (SCardSupportedDLLEntries == null)
                                SCardSupportedDLLEntries = new List<SmartCardDLLEntry>();

                            SCardSupportedDLLEntries.Add(newItem);
                        }
                        //Now assign the SmartCardDLLEntryList to the itParentNode.SmartCardDLLEntries
                        itParentNode.SmartCardDLLEntries = SCardSupportedDLLEntries;

                        //Then add the ParentNode to the DLLEntryRegistry.
                        //adds the parent node to the registry
                        DLLEntryRegistry.Add(itParentNode);
                    }
                }
                outSCDllEntReg = DLLEntryRegistry;
            }
            catch (Exception Ex)
            {
                outSCDllEntReg = null;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method parses smart card registry xml that contains the information on the actual 
        /// smart cards the middleware supports and encodes them into a collection of dotNET 
        /// objects represented by the 'SmartCardEntries' object instance.
        /// </summary>
        /// <param name="inputXmlNode"></param>
        /// <param name="outSCardEntries"></param>
        /// <returns></returns>
        protected CommonReturnCode ParseSmartCardEntries(XmlNode inputXmlNode, out List<SCardInfo> outSCardEntries)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            List<SCardInfo> entries = null;
            outSCardEntries = null;

            try
            {
                if (inputXmlNode == null)
                    throw new CommonException("XmlNode argument is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // The same "//" rule applies here. SmartCard elements are collected from anywhere
                // in the owning document, at any depth below any SmartCardDetails element.
                XmlNodeList parentNodes = inputXmlNode.SelectNodes("//SmartCardDetails//SmartCard");

                // Having no SmartCard elements at all likewise counts as an incomplete action.
                if (parentNodes == null || parentNodes.Count <= 0)
                    throw new CommonException("XmlNodeList does not contain any 'SmartCard' Node entries", CommonReturnCode.HS_ERROR_ACTION_INCOMPLETE);

                foreach (XmlNode parentNode in parentNodes)
                {
                    SCardInfoInitializer SCInfoInit = new SCardInfoInitializer();

                    List<IDllAssociation> theAssocations = null;
                    ICardInterfaces parsedCardInterfaces = null;
                    SCardInterfaceProviderType parsedPreferredType = SCardInterfaceProviderType.UNKNOWN;
                    SCardFeatures SCardFeaturesDefinition = null;

                    string serialStart = String.Empty;
                    string serialEnd = String.Empty;


                    // Category, UniqueID, Manufacturer, CardSeries and CardSeriesDescription are
                    // required elements. A missing one throws NullReferenceException, which is
                    // reported as a general exception. Category is upper-cased before enum
                    // conversion.
                    SCInfoInit.Category = parentNode.SelectSingleNode("Category").InnerText.ToUpper().ToEnum<SCardCategory>();

                    SCInfoInit.UniqueId = parentNode.SelectSingleNode("UniqueID").InnerText;

                    SCInfoInit.Associations = null;

                    // Associations must be parsed before card features because ParseCardFeatures
                    // takes the preferred provider type read here and rejects UNKNOWN. A card with
                    // no Associations element, or with no PreferredProviderType attribute,
                    // therefore fails the whole parse.
                    retVal = ParseAssociations(parentNode, out theAssocations, out parsedPreferredType);
                    if (retVal != CommonReturnCode.HS_ERROR_NONE)
                        throw new CommonException("ParseAssociations failed", retVal);

                    SCInfoInit.PreferredProviderType = parsedPreferredType;

                    SCInfoInit.Associations = theAssocations;

                    retVal = ParseCardInterfaces(parentNode, out parsedCardInterfaces);
                    if (retVal != CommonReturnCode.HS_ERROR_NONE)
                        throw new CommonException("ParseCardInterfaces failed", retVal);

                    SCInfoInit.CardInterfaces = parsedCardInterfaces;

                    SCInfoInit.Manfacturer = parentNode.SelectSingleNode("Manufacturer").InnerText;

                    SCInfoInit.CardSeriesString = parentNode.SelectSingleNode("CardSeries").InnerText;

                    SCInfoInit.CardSeriesDesc = parentNode.SelectSingleNode("CardSeriesDescription").InnerText;

                    retVal = ParseCardFeatures(parentNode, parsedPreferredType, out SCardFeaturesDefinition);
                    if (retVal != CommonReturnCode.HS_ERROR_NONE)
                        throw new CommonException("ParseCardFeatures failed", retVal);

                    SCInfoInit.CardFeatures = SCardFeaturesDefinition;

                    retVal = ParseSerialDetails(parentNode, out serialStart, out serialEnd);
                    if (retVal != CommonReturnCode.HS_ERROR_NONE)
                        throw new CommonException("ParseSerialDetails failed", retVal);

                    SCInfoInit.SerialStart = serialStart;
                    SCInfoInit.SerialEnd = serialEnd;

                    //customizations
                    SCInfoInit.CustomInformation = parentNode.SelectSingleNode("CustomInformation")?.InnerXml;

                    // The InnerXml of an empty CustomInformation element is an empty string, not
                    // null, so the element's presence alone sets HasCustomInformation.
                    if (SCInfoInit.CustomInformation != null)
                        SCInfoInit.HasCustomInformation = true;
                    else
                        SCInfoInit.HasCustomInformation = false;

                    if (entries == null)
                        entries = new List<SCardInfo>();

                    // Unique IDs must be distinct across all cards. The first repeat aborts the
                    // parse with the duplicate code and no entries are returned. Each check scans
                    // all entries added so far.
                    if (entries.Find(entry => entry.UniqueId == SCInfoInit.UniqueId) != null)
                        throw new CommonException($"An SCardInfo Entry with the unique ID of '{SCInfoInit.UniqueId}'", CommonReturnCode.HS_ERROR_SMARTCARD_REGISTRY_ENTRY_DUPLICATE);

                    entries.Add(new SCardInfo(SCInfoInit));

                }

                // Entries keep document order.
                outSCardEntries = entries;
            }
            catch (Exception Ex)
            {
                outSCardEntries = null;

                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }

            return retVal;
        }


        /// <summary>
        /// This method is used to parse the Card Interfaces <see cref="SmartCardInfo.ICardInterfaces"/> object from the 
        /// incoming <paramref name="scardNode"/> parameter.
        /// </summary>
        /// <param name="scardNode">The XPath node element node that contains the card interface definition</param>
        /// <param name="outCardInterfaces">The parsed card interface object</param>
        /// <returns></returns>
        private CommonReturnCode ParseCardInterfaces(XmlNode scardNode, out ICardInterfaces outCardInterfaces)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            ICardInterfaces cardInterfaces = null;
            List<ICardInterface> _Interfaces = null;
            try
            {
                if (scardNode == null)
                    throw new CommonException("Smart Card Node is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                XmlNodeList cardNodeInterfaces = scardNode.SelectNodes("CardInterfaces/CardInterface");

                if (cardNodeInterfaces != null)
                {
                    foreach (XmlNode itInterface in cardNodeInterfaces)
                    {
                        // ATR and InterfaceDetails are required in every CardInterface; a missing
                        // one fails the card's parse.
                        string itATR = itInterface.SelectSingleNode("ATR").InnerText;
                        string itInterfaceDetails = itInterface.SelectSingleNode("InterfaceDetails").InnerText;

                        if (_Interfaces == null)
                            _Interfaces = new List<ICardInterface>();

                        _Interfaces.Add(new SCardInterface(itATR, itInterfaceDetails));
                    }
                    // A card with no CardInterface elements returns success with null interfaces,
                    // not an empty collection.
                    if (_Interfaces != null)
                    {
                        cardInterfaces = new SCardInterfaces() { Interfaces = _Interfaces };
                    }
                }
            }

            catch (Exception Ex)
            {
                cardInterfaces = null;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            finally
            {
                outCardInterfaces = cardInterfaces;
            }

            return retVal;
        }


        /// <summary>
        /// This methods parses out of the incoming <paramref name="scardNode"/> the operating system and/or smart card communication stack selection associations 
        /// determining from the stack selection associations what the preferred smart card communications must be and as a class represented as proximity or contact based smart card and the preferred interface. The DLL Association list <see cref="AssociatedSmartCardDLL"/> instances are also created based on the incoming scardNode syntax.
        /// </summary>
        /// <param name="scardNode">The XML node element that contains xml associations child element under the xml child element of AssociatedSmartCardDLL </param>
        /// <param name="outDllAssociations">The list of dll associations that this class provides for the smart card definition. The imported information is used during mapping inside the smart card platform library</param>
        /// <param name="outPrefProvType">Represents whether the smart card is a proximity card, a contact based card or unknown at the time of parsing.</param>
        /// <returns></returns>
        protected CommonReturnCode ParseAssociations(XmlNode scardNode, out List<IDllAssociation> outDllAssociations, out SCardInterfaceProviderType outPrefProvType)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            XmlNode attrib = null;
            XmlNodeList associationNode = null;
            SCardInterfaceProviderType PrefProvType = SCardInterfaceProviderType.UNKNOWN;
            List<IDllAssociation> dllAssociationEntries = null;

            try
            {
                if (scardNode == null)
                    throw new CommonException("Smart Card Node is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                attrib = scardNode.SelectSingleNode("Associations");

                // Associations is optional. Without it, the card gets UNKNOWN and a null
                // association list with success, and ParseCardFeatures then rejects the UNKNOWN
                // type.
                if (attrib != null)
                {
                    if (attrib?.Attributes?.GetNamedItem("PreferredProviderType")?.Value != null)
                        PrefProvType = (attrib.Attributes.GetNamedItem("PreferredProviderType").Value.ToUpper().ToEnum<SCardInterfaceProviderType>());

                    associationNode = scardNode.SelectNodes("Associations/AssociatedSmartCardDLL");


                    if (associationNode != null)
                    {
                        foreach (XmlNode itNode in associationNode)
                        {
                            attrib = null;
                            ATRMode mode = ATRMode.DEFAULT;
                            SCardInterfaceProviderType itProviderType = SCardInterfaceProviderType.UNKNOWN;

                            attrib = itNode.Attributes.GetNamedItem("ATRMode");

                            // ATRMode is optional and defaults to DEFAULT. Its text is converted
                            // as written, while ProviderType is upper-cased first.
                            if (attrib != null)
                                mode = attrib.Value.ToEnum<ATRMode>();

                            // ProviderType is required on every AssociatedSmartCardDLL element.
                            // The element's text is passed to the association along with the mode
                            // and type.
                            itProviderType = (itNode.Attributes.GetNamedItem("ProviderType").Value.ToUpper().ToEnum<SCardInterfaceProviderType>());

                            if (dllAssociationEntries == null)
                                dllAssociationEntries = new List<IDllAssociation>();

                            dllAssociationEntries.Add(new AssociatedSmartCardDLL(mode, itProviderType, itNode.InnerText));
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                dllAssociationEntries = null;
                PrefProvType = SCardInterfaceProviderType.UNKNOWN;

                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            finally
            {
                // The finally block assigns the outputs on both paths. After a failure they are
                // UNKNOWN and null.
                outPrefProvType = PrefProvType;
                outDllAssociations = dllAssociationEntries;
            }

            return retVal;
        }


        /// <summary>
        /// This method is used to parse out the card features information from the card definition entry identified by <paramref name="SCardNode"/> 
        /// and populate a new instance of <see cref="SCardInfo.SCardFeatures"/> which represents all of the applet options supported based on the associations
        /// present in the card entry.
        /// </summary>
        /// <param name="SCardNode">The XML element node that contains the target Smart Card entry information</param>
        /// <param name="prefferedProvider">Whether the smart card entry is a proximity or contact based smart card</param>
        /// <param name="outFeatures"></param>
        /// <returns></returns>
        protected CommonReturnCode ParseCardFeatures(XmlNode SCardNode, SCardInterfaceProviderType prefferedProvider, out SCardFeatures outFeatures)
        {
            AppletDefinitions availableAppletDefinitions;
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            SCardFeatures cardFeatures = null;
            XmlNodeList definitionNodes = null;
            outFeatures = null;
            try
            {
                if (SCardNode == null)
                    throw new CommonException("Smart Card Node is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // Reached with the preferred type parsed from the card's Associations, so a card
                // without one stops here.
                if (prefferedProvider == SCardInterfaceProviderType.UNKNOWN)
                    throw new CommonException("Invalid Preffered Provider type", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                definitionNodes = SCardNode.SelectNodes("CardFeatures/AppletDefinitions");

                if (definitionNodes == null)
                    throw new CommonException("AppletDefinitions not found", CommonReturnCode.HS_ERROR_ACTION_INCOMPLETE);


                availableAppletDefinitions = null;


                retVal = ParseAppletDefinitions(definitionNodes, out availableAppletDefinitions);

                if (retVal != CommonReturnCode.HS_ERROR_NONE)
                    throw new CommonException("ParseAppletDefinitions failed", retVal);

                cardFeatures = new SCardFeatures();

                cardFeatures.AvailableAppletDefinitions = availableAppletDefinitions;

                //as it stands the only way the framework should be calling the parsexml method without passing in the defaultPrefferedType
                //is when the provider has been set to 'SYSTEM_DEFAULT' PRF-621.
                if (availableAppletDefinitions.Count > 1)
                {

                    // Find returns the first match. A proximity processor picks the first
                    // definition whose ATR mode equals ActiveATRMode. The two PKCS11 processor
                    // types pick the definition whose UniqueID equals the PKCS11Default name.
                    // Example: with three definitions, preferred type PKCS11CSP_PROCESSOR and
                    // PKCS11Default naming the second, the second becomes active.
                    ISupportedApplets systemDefinition = availableAppletDefinitions.Find(itAplt =>
                    {
                        AssociatedSmartCardApplets apltDef = itAplt as AssociatedSmartCardApplets;

                        if (apltDef == null) return false;

                        //Checks if the Object is a CNG PROXIMITY TOKEN
                        if ((apltDef.ATRMode == SmartCardConfigXMLUtils.ActiveATRMode) && (prefferedProvider == SCardInterfaceProviderType.PROXIMITY_PROCESSOR))
                            return true;
                        //Checks if the Object is a PKCS11Compliant token
                        if (((prefferedProvider == SCardInterfaceProviderType.PKCS11CIV_PROCESSOR) || (prefferedProvider == SCardInterfaceProviderType.PKCS11CSP_PROCESSOR)) && availableAppletDefinitions.PKCS11DefaultAppletDefinition == apltDef.UniqueID)
                            return true;

                        return false;
                    });

                    // Any other preferred type, or no match, falls back to the first definition in
                    // document order and logs a warning.
                    if (systemDefinition == null)
                    {
                        cardFeatures.ActiveAppletDefinition = availableAppletDefinitions[0];
                        LogManager.GetCurrentClassLogger()?.Warn("Unable to identify what the active applet definitions should be so the default is the first entry.");
                    }
                    else
                    {
                        cardFeatures.ActiveAppletDefinition = systemDefinition;
                    }
                }
                else
                {
                    // With a single definition no search runs. An empty collection makes this
                    // index throw, which is reported as a general exception, so at least one
                    // Applets element is required.
                    cardFeatures.ActiveAppletDefinition = availableAppletDefinitions[0];
                }

                outFeatures = cardFeatures;
            }
            catch (Exception Ex)
            {
                outFeatures = null;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            return retVal;
        }


        /// <summary>
        /// This methods parses the XML nodelist collection of smartcard applet definitions into a 'AppletDefinitions' collection
        /// in which one or more AssociatedSmartCardApplet instances are stored representing the container applet / alias / ATR combination
        /// of a smart card that contains one or more card services applets, certificates stores, PKCS11 definitions, etc.
        /// </summary>
        /// <param name="nodeList"></param>
        /// <param name="outAvailableApplets"></param>
        /// <returns></returns>
        protected CommonReturnCode ParseAppletDefinitions(XmlNodeList nodeList, out AppletDefinitions outAvailableApplets)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;

            AppletDefinitions appletDefinitions = null;

            try
            {
                if (nodeList == null)
                    throw new CommonException("Node List argument is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);
                if (appletDefinitions == null)
                {
                    // PKCS11Default is read from the first AppletDefinitions element only. A blank
                    // or absent value leaves the PKCS11 default unset, so no definition matches it
                    // later.
                    string PKCS11SelectedIndexUniqueName = nodeList[0]?.Attributes["PKCS11Default"]?.Value;
                    appletDefinitions = new AppletDefinitions();

                    if (!string.IsNullOrWhiteSpace(PKCS11SelectedIndexUniqueName))
                        appletDefinitions.PKCS11DefaultAppletDefinition = PKCS11SelectedIndexUniqueName;
                }

                // Only the first AppletDefinitions element is read, both for its PKCS11Default
                // attribute above and for its Applets children. Later AppletDefinitions elements
                // are not parsed.
                nodeList = nodeList[0]?.SelectNodes("Applets");

                AssociatedSmartCardApplets asc_applets = null;

                foreach (XmlNode parentNode in nodeList)
                {
                    //the Applets element contains one important XML element identifier and can contain another.
                    //The AliasName is the first technically the only required attribute that must be present.
                    //The ATRMode element attribute can optionally be present.
                    //--

                    asc_applets = null;

                    //assumes the AliasName attribute is present
                    string itAppletName = parentNode.Attributes.GetNamedItem("AliasName").Value;

                    // ATRMode is only looked for when the element has more than one attribute.
                    // With AliasName alone, or with other attributes but no ATRMode, the
                    // single-argument constructor is used.
                    if (parentNode.Attributes.Count > 1)
                    {
                        XmlNode attrib = parentNode.Attributes.GetNamedItem("ATRMode");

                        if (attrib != null)
                        {
                            ATRMode itAtrMode = attrib.Value.ToEnum<ATRMode>();
                            asc_applets = new AssociatedSmartCardApplets(itAppletName, itAtrMode);
                        }
                    }

                    if (asc_applets == null)
                        asc_applets = new AssociatedSmartCardApplets(itAppletName);

                    //process the applets.. the container contains an AppletID, an optional applet alias and an optional applet name.
                    foreach (XmlNode itNode in parentNode.SelectNodes("Applet"))
                    {
                        XmlNodeList keySizeNodes = itNode.SelectNodes("KeySizes/KeySize");
                        KeySizes keySizes = 0;

                        foreach (XmlNode itKeySizeNode in keySizeNodes)
                        {
                            // Key sizes are combined by bitwise OR of their integer texts. For
                            // example, texts "1" and "4" give 5, and a repeated value adds
                            // nothing. A non-numeric text throws FormatException, which fails the
                            // whole parse as a general exception.
                            keySizes |= (KeySizes)Convert.ToInt32(itKeySizeNode.InnerText);
                        }

                        // appletID and maxCertificates are required integer attributes and
                        // AppletName is a required child. A missing or non-numeric one throws and
                        // fails the parse.
                        SCardApplet theApplet = new SCardApplet(
                            Convert.ToInt32(itNode.Attributes.GetNamedItem("appletID").Value),
                            itNode.SelectSingleNode("AppletName").InnerText,
                            keySizes,
                            Convert.ToInt32(itNode.Attributes.GetNamedItem("maxCertificates").Value));

                        asc_applets.Applets.Add(theApplet);

                    }
                    // Definitions keep document order, which decides the fallback choice in
                    // ParseCardFeatures.
                    appletDefinitions.Add(asc_applets);
                }
                retVal = CommonReturnCode.HS_ERROR_NONE;
            }
            catch (Exception Ex)
            {
                appletDefinitions = null;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            finally
            {
                outAvailableApplets = appletDefinitions;
            }

            return retVal;
        }


        /// <summary>
        /// This method it used to parse the optional serial range definition that can exist in the incoming <paramref name="SCardNode"/> definition.
        /// Serial ranges are used to assist the core library and the mapping thereof with the Multiple Serial Number and Multiple Certificate PKI authentication module weakness workaround.
        /// Incoming start and end values are just simple text strings.
        /// </summary>
        /// <param name="SCardNode">The Smart CardNode entry element</param>
        /// <param name="start">The start of the to-be parsed serial number range</param>
        /// <param name="end">The end of the to-be parsed serial numer range</param>
        /// <returns></returns>
        protected CommonReturnCode ParseSerialDetails(XmlNode SCardNode, out string start, out string end)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            XmlNode node = null;
            start = string.Empty;
            end = string.Empty;
            try
            {
                if (SCardNode == null)
                    throw new CommonException("SCardNode is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                node = SCardNode.SelectSingleNode("Serial");

                // Serial is optional, and without it both values are empty strings. When Serial is
                // present, Start is required and End is optional.
                if (node != null)
                {
                    XmlNode childNode = node.SelectSingleNode("Start");

                    if (childNode == null)
                        throw new CommonException("Failed to find XPath Serial/Start", CommonReturnCode.HS_ERROR_ACTION_INCOMPLETE);

                    start = childNode.InnerText;

                    childNode = node.SelectSingleNode("End");

                    if (childNode != null)
                        end = childNode.InnerText;
                }
            }
            catch (Exception Ex)
            {
                // On failure both outputs are reset to empty strings, never null.
                start = string.Empty;
                end = string.Empty;
                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }

            }
            return retVal;
        }


        /// <summary>
        /// This method is used to build the SmartCardRegistry. This is the main out come of ensuring everything has been parsed
        /// in the SmartCardEntries, SmartCardDLLPathEntries.
        /// </summary>
        /// <param name="inSCardEntries"></param>
        /// <param name="inDllPathRegistry"></param>
        /// <param name="outSmartCardRegistry"></param>
        /// <returns></returns>
        protected CommonReturnCode BuildSmartCardRegistry(List<SCardInfo> inSCardEntries, SmartCardDLLEntryRegistry inDllPathRegistry,
                                                                        SCardInterfaceProviderType defaultPreferredType, out SmartCardRegistry outSmartCardRegistry)
        {
            CommonReturnCode retVal = CommonReturnCode.HS_ERROR_NONE;
            outSmartCardRegistry = null;
            try
            {
                if (inSCardEntries == null)
                    throw new CommonException("Smart Card Information list is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                if (inDllPathRegistry == null)
                    throw new CommonException("Smart Card DLL Entry Registry is invalid", CommonReturnCode.HS_ERROR_INVALID_INPUT);

                // A host callback, when set, takes over construction; otherwise the registry is
                // built directly. Both paths wrap the same entry list in a new SCardInfoRegistry.
                if (_onCreateSmartCardRegistry != null)
                {
                    // A callback that returns success must also set the registry, because
                    // ParseXMLContent treats a null result as incomplete.
                    retVal = _onCreateSmartCardRegistry(new SCardInfoRegistry(inSCardEntries), inDllPathRegistry, defaultPreferredType, out outSmartCardRegistry);

                    if (retVal != CommonReturnCode.HS_ERROR_NONE)
                        throw new CommonException("onCreateSmartCardRegistry delegate failed", retVal);
                }
                else
                {
                    outSmartCardRegistry = new SmartCardRegistry(new SCardInfoRegistry(inSCardEntries), inDllPathRegistry, defaultPreferredType);
                }
            }
            catch (Exception Ex)
            {
                outSmartCardRegistry = null;

                if (Ex.GetType() == typeof(CommonException))
                {
                    retVal = ((Ex as CommonException).returnCode);
                    LogManager.GetCurrentClassLogger()?.Error("Common Exception occcurred - " + Ex.Message);
                }
                else
                {
                    if (retVal == CommonReturnCode.HS_ERROR_NONE)
                        retVal = CommonReturnCode.HS_ERROR_GENERAL_EXCEPTION;
                    LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + Ex.Message);
                }
            }
            return retVal;
        }
        #endregion
    }
}
