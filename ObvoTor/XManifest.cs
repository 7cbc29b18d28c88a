/*
 * Finds or downloads a printer manifest XML and answers queries from it about models, drivers,
 * images, store app packages, scan managers and download URLs. The constructor stores the running
 * app version and, outside automation mode, runs InitializeManifestDefinitions. That method picks
 * a local _Artifacts copy or downloads the file into a temp folder, parses it through
 * InitializeFromFile and InitializeFromXml, and records the outcome in ManifestStatus.
 * InitializeFromXml sets ManifestXML and derives the version fields, the sysobject/model-name
 * tuples and the store app info, and most query methods read ManifestXML directly, so a manifest
 * must be loaded before they are called. Many URL getters resolve a node's text against a base
 * directory chosen by the node's "from" attribute, and the passthrough lists and a static
 * supported-model list are cached after first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Xml.Linq;
using System.Xml.XPath;


using PrileRen;
using PrileRen.Enums;

namespace ObvoTor
{
    public class XManifest : IXManifest
    {
        /// <summary>
        /// Returns the fixed RootManifestFolder; InitializeManifestDefinitions appends
        /// "ObvoTor.xml" to it when the OBVOTOR environment variable is unset or empty.
        /// </summary>
        public string GetRootManifestFolderForDownloadFromObrefenDotCom()
        {
            return RootManifestFolder;
        }

        #region public_properties

        /// <summary>
        /// Assigned only by InitializeFromXml through GetStoreAppInfo, and null when no store app
        /// node fits the current architecture and OS.
        /// </summary>
        public IStoreApp StoreAppInfo { get; private set; }
        /// <summary>
        /// Set through UpdateIPPEnvironmentStatus; while true, GetPrinterDefinitionForModel and
        /// GetPrinterModels drop every model whose IPPQueueSupport text isn't "true".
        /// </summary>
        private bool IsIPPOnlySupportedEnv { get;  set; }
        /// <summary>
        /// Provides the url\directory to the manifest source, which is a DirectoryPath or URL formatted source.
        /// </summary>
        public string ManifestSource { get; set; }

        /// <summary>
        /// Provides the manifest version Ex: v1.16
        /// </summary>
        public string ManifestVersion { get; private set; }

        /// <summary>
        /// Provides the eConcierge URL to the Obrefen marketing template xml.
        /// </summary>
        public string MarketingTemplate { get; private set; }

        /// <summary>
        /// Provides a string representation of the current location of the temporary folder.
        /// </summary>
        private string pathToTempFolder { get; set; }

        /// <summary>
        /// Provides a string representation of the current location of the debug test manifest folder.
        /// </summary>
        private string pathToTestManifestFolder { get; set; }
        /// <summary>
        /// Provides the value of the <see cref="XDocument"/> containing the parsed manifest XML.
        /// <para>The <see cref="XDocument"/> class provides LINQ support for applicable queries on XML objects.</para>
        /// </summary>
        public XDocument ManifestXML { get; set; }

        /// <summary>
        /// Holds one (sysObjectId, lower-cased model name) tuple per id in the manifest, filled by
        /// InitializeFromXml; it stays null until a parse gets past the minimum-version check.
        /// </summary>
        private List<Tuple<string, string>> ModelNameWithSysobj
        
        {

            get;
            set;


        } 


        /// <summary>
        /// Returns the stored list itself rather than a copy, so a caller that edits it changes
        /// what later callers see.
        /// </summary>
        public List<Tuple<string, string>> GetModelNameWithSysObjectIds()
        {

            return ModelNameWithSysobj;

        }

        #endregion public_properties

        #region private_variables

        /// <summary>
        /// Provides the string const representing the attribute 'from' within the ObvoTor XML.
        /// </summary>
        private const string fromAttribute = "from";
        /// <summary>
        /// Provides the string const representing the attribute value 'altbasedir' within the ObvoTor XML.
        /// </summary>
        private const string altValue = "altbasedir";
        /// <summary>
        /// Provides the path to the BaseDir node within the ObvoTor XML.
        /// </summary>
        private const string normalBaseDir = "BaseDir";
        /// <summary>
        /// Provides the path to the AltBaseDir node within the ObvoTor XML.
        /// </summary>
        private const string altBaseDir = "AltBaseDir";

        /// <summary>
        /// The value ends with a slash, so the manifest file name can be appended by plain
        /// concatenation in InitializeManifestDefinitions.
        /// </summary>
        public string RootManifestFolder { get; } = @"https://downloads.example/pub/drivers/V4INSTALLER/drivers/win81/en/"; 

        /// <summary>
        /// Starts as Empty so GetManifestResult has a value even when no load ran, as in automation
        /// mode where the constructor skips loading.
        /// </summary>
        IManifestResult ManifestStatus = new ManifestResult { Result = ManifestParseResults.Empty };
       
        #endregion private_variables

        #region constructor

        /// <summary>
        /// In automation mode no manifest is read here, so ManifestXML stays null until a caller
        /// uses InitializeFromFile or InitializeFromXml, and the supported-model call below does
        /// nothing.
        /// </summary>
        public XManifest(System.Version AppVersion, RUNMODE mode = RUNMODE.CUSTOMER )
        {
            this.existingAppVersion = AppVersion;
            if(mode != RUNMODE.AUTOMATION )
            {
               InitializeManifestDefinitions();
            }
            // Runs after loading so the static model list can be filled from the freshly loaded
            // ManifestXML; with nothing loaded it returns at once.
            GetLexmarkSupportedModel();
        }

        #endregion constructor
        /// <summary>
        /// Lets a caller replace the stored status, for example with the result of a later
        /// InitializeFromXml call, which returns its result but does not write ManifestStatus
        /// itself.
        /// </summary>
        public void UpdateManifestResult(IManifestResult result)
        {

            this.ManifestStatus = result;

        }

        public IManifestResult GetManifestResult()
        {

            return ManifestStatus;

        }
        /// <summary>
        /// Compared with the manifest's minimum version in InitializeFromXml, which also writes it
        /// to the log.
        /// </summary>
        public System.Version existingAppVersion;

        /// <summary>
        /// Lazy caches filled on the first call to the passthrough getters and never rebuilt, so
        /// loading another manifest afterwards does not change what those getters return.
        /// </summary>
        private List<string> passthroughPatternList;
        private List<string> passthroughList;
        /// <summary>
        /// Static, so every instance shares the one list; once it holds names, later instances keep
        /// those names even if their manifest differs.
        /// </summary>
        public static List<string> LexMarkSupportedModel { get; private set; }= new List<string>();

        /// <summary>
        /// Collects the text of every Name element under any Models element, trimmed, with empty
        /// values dropped and duplicates removed in first-seen order; for example "  A ", "A" and
        /// "" give just ["A"].
        /// </summary>
        public void GetLexmarkSupportedModel()
        {


            if (ManifestXML != null)
            {

                // This early return keeps the first non-empty list for the whole process, as the
                // static property explains.
                if (LexMarkSupportedModel.Count > 0)
                {
                    return;
                }

                LexMarkSupportedModel = ManifestXML.Descendants("Models")
                                                           .Descendants("Name")
                                                           .Select(x => x.Value.Trim()).Where(x => !string.IsNullOrEmpty(x))
                                                           .Distinct().ToList();


            }

        }
        /// <summary>
        /// Checks if manifest file exisits in Specified Path
        /// </summary>
        /// <returns></returns>
        public static bool IsLocalManifestExist()
        {
           
            // Checks two places for a local file: _Artifacts\ObvoTor.xml under the current
            // directory, or the OBVOTOR environment variable read as a file path; either existing
            // gives true.
            string currentPath = System.IO.Path.Combine(Directory.GetCurrentDirectory() + @"\_Artifacts\", "ObvoTor.xml");
            var obvotorVariable = OperatingSystemHelper.GetEnvironmentVariable("OBVOTOR");
            if (File.Exists(currentPath) || (obvotorVariable != null && File.Exists(obvotorVariable)))
            {
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// Identifies all local environment locations for the Printer Definitions.
        /// </summary>
        public void InitializeManifestDefinitions()
        {
            try
            {

                string variablePath = OperatingSystemHelper.GetEnvironmentVariable("OBVOTOR");
                // The download target; it is created when missing so LoadFileFromUri has a folder
                // to write into.
                pathToTempFolder = GlobalConstants.DownloadDirectory;
                if (!Directory.Exists(pathToTempFolder))
                {
                    Directory.CreateDirectory(pathToTempFolder);
                }

                string currentFolder = Directory.GetCurrentDirectory();

                TalriraLogger.Instance.LogMessage("ObvoTor::InitializePrinterDefinitions pathToTempFolder=" + this.pathToTempFolder + " Directory=" + currentFolder);
                // The trailing backslash matters because the file name is later joined by plain
                // string concatenation rather than Path.Combine.
                pathToTestManifestFolder = currentFolder + @"\_Artifacts\";
                string manifestFile = Path.Combine(pathToTestManifestFolder, @"ObvoTor.xml");

                // The tag prefixes DebugText to show where the manifest came from: ">" for the
                // OBVOTOR source, "_" for the _Artifacts folder, and nothing for the default
                // download.
                string tag = "";

                // With an _Artifacts folder present, its manifest is used as is and no download
                // happens. Otherwise the manifest is downloaded into the temp folder, from
                // OBVOTOR if that is set and from the root download folder if not.
                if (!Directory.Exists(pathToTestManifestFolder))
                {
                    // The temp folder now serves as the manifest folder, and "ObvoTor.xml" is
                    // appended by concatenation, so any separator has to come from
                    // DownloadDirectory itself.
                    pathToTestManifestFolder = pathToTempFolder;
                    if (string.IsNullOrEmpty(variablePath))
                    {
                        ManifestSource = GetRootManifestFolderForDownloadFromObrefenDotCom() + "ObvoTor.xml";
                    }
                    else
                    {
                        tag = ">";
                        ManifestSource = variablePath;
                    }
                    // When the download fails, the status becomes FailedLocalManifest and no parse
                    // happens, so ManifestXML keeps whatever value it had, which is null on a new
                    // object.
                    if (!NetworkHelper.LoadFileFromUri(ManifestSource, pathToTestManifestFolder + @"ObvoTor.xml"))
                    {
                        TalriraLogger.Instance.LogMessage("ObvoTor::InitializePrinterDefinitions LoadFileFromUri failed");
                        ManifestStatus = new ManifestResult { Result = ManifestParseResults.FailedLocalManifest };
                        return;
                    }
                }
                else
                {
                    TalriraLogger.Instance.LogMessage("ObvoTor::InitializePrinterDefinitions _Artifacts folder found");
                    tag = "_";
                    ManifestSource = pathToTestManifestFolder + @"ObvoTor.xml";
                }

                // XDocument.Load throws on a missing or malformed file, and the catch block below
                // turns that into FailedLocalManifest.
                var result = InitializeFromFile(pathToTestManifestFolder + @"ObvoTor.xml");
                // The cast holds because InitializeFromXml returns a ManifestResult on every path;
                // a different IManifestResult type here would throw InvalidCastException.
                var tempResult = (ManifestResult)result;

                if (tempResult.Result != ManifestParseResults.Success)
                {
                    // Any result other than Success stops here when xTelemetryMode is unset or
                    // "prod" (in any case), including the pass result for a newer app; under any
                    // other mode the result gets DebugText below as well.
                    string telemetryMode = System.Environment.GetEnvironmentVariable("xTelemetryMode")?.ToLower();
                    if (telemetryMode == null || telemetryMode == "prod")
                    {
                        ManifestStatus = tempResult;
                        return;
                    }
                }

                // For example, with OBVOTOR set and a ManifestDescription of "Test", DebugText
                // becomes ">Test".
                if (!string.IsNullOrEmpty(tag))
                    tempResult.DebugText = $"{tag}{ManifestDescription()}";
                ManifestStatus = tempResult;

            }
            catch (Exception ex)
            {
                // The catch covers directory creation, the download call and the parse, and every
                // exception leaves the same FailedLocalManifest status.
                TalriraLogger.Instance.LogMessage("ObvoTor::InitializePrinterDefinitions Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
                ManifestStatus = new ManifestResult { Result = ManifestParseResults.FailedLocalManifest };
            }
        }

        /// <summary>
        /// Loads the xml from the file specified by the string.
        /// </summary>
        /// <param name="sFileName">Provides a string containing the file path.</param>
        /// <returns>Returns a ManifestParseResults Enum identifying the result of the action.</returns>
        public IManifestResult InitializeFromFile(string sFileName)
        {
            // Errors from XDocument.Load are not caught here and reach the caller as exceptions.
            return InitializeFromXml(XDocument.Load(sFileName));
        }

        /// <summary>
        /// Loads the XML from the <paramref name="xml"/> parameter provided.
        /// </summary>
        /// <param name="xml">The XDocument containing the Manifest XML.</param>
        /// <returns>Returns a ManifestParseResults Enum identifying the result of the action.</returns>
        public IManifestResult InitializeFromXml(XDocument xml)
        {
            // This replaces any earlier document, but the passthrough caches and the static model
            // list built from an earlier document are kept.
            ManifestXML = xml;

            // The ?. chains leave these properties null when the node or the uri attribute is
            // missing.
            ManifestVersion = ManifestXML.XPathSelectElement("//ManifestVersion")?.Value;               //manifest version
            MarketingTemplate = ManifestXML.XPathSelectElement("//eConcierge")?.Attribute("uri")?.Value;

            var manifestDesc = ManifestXML.XPathSelectElement("//ManifestDescription")?.Value;
            var manifestCreated = ManifestXML.XPathSelectElement("//ManifestCreated")?.Value;

            TalriraLogger.Instance.LogMessage(string.Format("{0} {1} Loaded Manifest:{2}:{3}->{4}", existingAppVersion, DateTime.Now.ToShortDateString(), manifestCreated, ManifestVersion, manifestDesc));

            //check to see if there is a minimum required version, if so is this DRADATIA version going to meet it
            var currentSmartStartVersion = ManifestXML.XPathSelectElement("//CurrentSmartStartVersion")?.Value;
            // Success is the default, and the version check below can override it or return early.
            ManifestParseResults result = ManifestParseResults.Success;
            if (currentSmartStartVersion != null)
            {
                var minAppVersion = new System.Version(currentSmartStartVersion);

                TalriraLogger.Instance.LogMessage(
                    String.Format("DRADATIA Application version --> Current Running Version : '{0}' and Manifest Recommended Released Version: '{1}'",
                    existingAppVersion, minAppVersion));
                // This early return skips the tuple list and store app setup, so both keep their
                // earlier values, which are null on a first load.
                if (existingAppVersion < minAppVersion)
                    return new ManifestResult { Result = ManifestParseResults.FailLocalManifestSmartStartVersion2 };
                if (existingAppVersion > minAppVersion)
                    result = ManifestParseResults.PassLocalManifestSmartStartVersion2; //if current dradatia version build is grater than Manifest build , this case reaches
            }
            
            
            // Every Model element needs a SysObjectIds child here, because Elements() is called on
            // the result of Element without a null check.
            ModelNameWithSysobj = GetSupportedSysObjectIdsWithModelName();
            StoreAppInfo = GetStoreAppInfo();
            return new ManifestResult { Result = result };
        }


        /// <summary>
        /// Provides the manifest description.
        /// </summary>
        /// <returns>Returns the <see cref="string"/> value contained in the ManifestDescription Node.\nIn the event that the node is not present or has no valid value, Returns an empty string.</returns>
        public string ManifestDescription()
        {
            // Returns an empty string rather than null when the description node is missing.
            return ManifestXML.XPathSelectElement("//ManifestDescription")?.Value ?? "";
        }

        #region product_definition_methods
        /// <summary>
        /// Returns the first Product that has any Name descendant equal to the model's own Name
        /// text, or null when none match; modelDef must have a Name child.
        /// </summary>
        public XElement GetProductDefinitionFromModelDefinition(XElement modelDef)
        {
            return ManifestXML.Descendants("Product").Where(a => a.Descendants("Name").Where(b => b.Value == modelDef.Element("Name").Value).Count() > 0).FirstOrDefault();
        }
        /// <summary>
        /// Returns null when no desktop node fits this machine, and otherwise the node text
        /// resolved against the base directory named by its "from" attribute.
        /// </summary>
        public string GetDesktopUrl()
        {
            var node = GetDesktopNode();
            if (node == null)
                return null;

            var fromAttribute = node.Attribute("from");

            string baseDir;
            // No "from" uses BaseDirV4 and falls back to BaseDir; "altbasedir" uses AltBaseDirV4;
            // any other value selects the BaseDir whose Name attribute equals it, so from="mirror"
            // reads //BaseDir[@Name='mirror'].
            if (fromAttribute == null)
                baseDir = ManifestXML.XPathSelectElement("//BaseDirV4")?.Value ?? ManifestXML.XPathSelectElement("//BaseDir")?.Value;
            else if (fromAttribute.Value == altValue)
                baseDir = ManifestXML.XPathSelectElement("//AltBaseDirV4")?.Value;
            else
                baseDir = ManifestXML.XPathSelectElement($"//BaseDir[@Name='{fromAttribute.Value}']")?.Value ?? "";
            // The alternate branch can give null, and this turns it into an empty string before it
            // is passed to AbsoluteUri.
            if (string.IsNullOrEmpty(baseDir)) baseDir = "";
            return UriHelper.AbsoluteUri(node.Value, baseDir);
        }

        private XElement GetDesktopNode()
        {
            IEnumerable<XElement> desktopNodes;

	        // Bitness chooses between the DesktopApplication64 and DesktopApplication32 node sets;
	        // the candidates are then tried in document order.
	        if (OperatingSystemHelper.Is64BitOS())
            {
                desktopNodes = ManifestXML.XPathSelectElements("//DesktopApplication64");
            }
            else
            {
                desktopNodes = ManifestXML.XPathSelectElements("//DesktopApplication32");
            }

            // Takes the first node with no ostype, or whose ostype is Any or the current OS type and
            // whose "min" build is absent or not above the current OS build. int.Parse throws when
            // the OS build or "min" is not numeric.
            foreach (var node in desktopNodes)
            {
                var osTypeAttrib = node.Attribute("ostype");
                if (osTypeAttrib == null)
                    return node;

                var ostype = osTypeAttrib.Value;
                
                {
                    if(OperatingSystemHelper.MapOsType(ostype) == OSTypes.Any || OperatingSystemHelper.GetCurrentOSType() == OperatingSystemHelper.MapOsType(ostype))
                    {
                        var attrib = node.Attribute("min");
                        if (attrib == null)
                            return node;

                        // The build check compares numbers, not strings: a current build "22621"
                        // against min="22000" accepts the node, and min="30000" moves on to the
                        // next candidate.
                        if(int.Parse(OperatingSystemHelper.GetCurrentOSBuild()) >= int.Parse(attrib.Value))
                        {
                            return node;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false when the OS build is empty, when there are no XPSEx64 nodes, or when every
        /// node's min_os is above the current build.
        /// </summary>
        public bool GetIPPQueueInstallationSupportStatus()
        {

            var osbuild = OperatingSystemHelper.GetCurrentOSBuild();

            if (!string.IsNullOrEmpty(osbuild))

            {
                // int.Parse throws if the OS build text isn't numeric, and the exception reaches
                // the caller.
                var currentBuild = int.Parse(osbuild);
                // True when any XPSEx64 node has no min_os or a min_os at or below the current
                // build.
                foreach (var node in ManifestXML.XPathSelectElements("//XPSEx64"))
                {
                    var attrib = node.Attribute("min_os");
                    if (attrib == null || currentBuild >= int.Parse(attrib.Value))
                    {

                        return true;

                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Returns null when GetStoreAppNode finds nothing; otherwise it builds a StoreApp from the
        /// chosen node's text and attributes.
        /// </summary>
        private  IStoreApp GetStoreAppInfo()
        {

            var store_node = GetStoreAppNode();

            if(store_node == null)
            { 
                 return null;    
            }

            var ConnectStoreAppInfo = new StoreApp();

            //Base directory setup 
            var fromAttribute = store_node.Attribute("from");

            string baseDir;
            // The base directory follows the same "from" rules as GetDesktopUrl: BaseDirV4 or
            // BaseDir, AltBaseDirV4 for "altbasedir", or a BaseDir chosen by its Name.
            if (fromAttribute == null)
                baseDir = ManifestXML.XPathSelectElement("//BaseDirV4")?.Value ?? ManifestXML.XPathSelectElement("//BaseDir")?.Value;
            else if (fromAttribute.Value == altValue)
                baseDir = ManifestXML.XPathSelectElement("//AltBaseDirV4")?.Value;
            else
                baseDir = ManifestXML.XPathSelectElement($"//BaseDir[@Name='{fromAttribute.Value}']")?.Value ?? "";
            if (string.IsNullOrEmpty(baseDir)) baseDir = "";

            // Name keeps the raw node text, and PackagePath is that text resolved against the base
            // directory.
            ConnectStoreAppInfo.Name = store_node.Value;
            ConnectStoreAppInfo.PackagePath = UriHelper.AbsoluteUri(store_node.Value, baseDir);
            var version = store_node ?.Attribute("version")?.Value;
            ConnectStoreAppInfo.AppVersion = version ?? "0.0.0.0";
             return ConnectStoreAppInfo;

        }

        /// <summary>
        /// ARM64 is checked first, then 64-bit, then 32-bit; if the OS reports neither bitness, the
        /// node name stays empty and the method returns null.
        /// </summary>
        private XElement GetStoreAppNode()
        {
            //determine if ARM, x86 or x64
            bool is_x64 = OperatingSystemHelper.Is64BitOS();
            bool is_x86 = OperatingSystemHelper.Is32BitOS();
             
            string nodename = "";
            if (OperatingSystemHelper.IsArm64Device()) {
                nodename = "//XPSEarm64";

            }
            else  {
                nodename = (is_x64) ? "//XPSEx64" : ((is_x86) ? "//XPSEx86" : "");
            }

            /*
             * read applicable nodename XPSExXX which ever is true. Is it XPSEArm64, xPSEx86, or XPSEx64
             */


            if (!string.IsNullOrEmpty(nodename)) 

            { 
            
             IEnumerable<XElement> store_appNodes = ManifestXML.XPathSelectElements(nodename);


                foreach (var node in store_appNodes)

                {   //read os type attribute and type in the node. Check against the running OS version
                    // A node without os_version is taken at once, with no OS type or build check.
                    var osVersion = node.Attribute("os_version");
                    if (osVersion == null)
                        return node;

                    var ostype = osVersion.Value;
                    // OS types are compared by the ordering of their OSTypes values, so a node
                    // that needs a higher OS type than the current one is logged and skipped.
                    if (OperatingSystemHelper.GetCurrentOSType() < OperatingSystemHelper.MapOsType(ostype))
                        {

                            TalriraLogger.Instance.LogMessage("GetStoreAppNode Current OSType not supported StoreApp. Required Windows "+ostype+".");
                            continue;
                        }

                    {
                    
                            // attrib cannot be null once past this check, so the ?. operators
                            // below never take their null branch.
                            var attrib = node.Attribute("min_os");
                            if (attrib == null)
                            return node;

                            if (int.Parse(OperatingSystemHelper.GetCurrentOSBuild()) >= int.Parse(attrib?.Value))
                            {

                            return node;
                            }

                          
                        // A node whose min_os is above the current build is logged, and the loop
                        // goes on to the next candidate.
                        TalriraLogger.Instance.LogMessage("GetStoreAppNode Current OSBuild not supported StoreApp. Required Build " + attrib?.Value + ".");
 

                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Determines if the machine architure matches the desktop drivers nodes.
        /// </summary>
        /// <param name="element">The parent <see cref="XElement"/> reference for the driver information.  
        /// <para>Specifically under the following Xpath: .//Drivers//{Vn}.</para></param>
        /// <returns></returns>
        public string GetDriverUrl(XElement element)
        {

            var node64 = element.Element("x64Driver");
            var node86 = element.Element("x86Driver");
            var nodearm64 = element.Element("Arm64Driver");
            return GetUrl(node64, node86, nodearm64, element.Name.LocalName);
        }

        /// <summary>
        /// The ARM64 check comes before the 64-bit check, so an ARM64 machine uses only the
        /// Arm64Driver node, and a missing node for the current architecture gives null even if
        /// other architectures have one.
        /// </summary>
        private string GetUrl(XElement element64, XElement element32, XElement elementarm64, string baseDirType)
        {
            XElement element = null;

            if(OperatingSystemHelper.IsArm64Device())
            {
                element = elementarm64;
            }
            else if (OperatingSystemHelper.Is64BitOS()) 
            {
                element = element64;
            }
            else
            {
                element = element32;
            }

            if (element == null)
                return null;

            var fromAttribute = element.Attribute("from");

            string baseDir;
            // With baseDirType "Scan", no "from" reads //BaseDirScan and then //BaseDir, and
            // "altbasedir" reads //AltBaseDirScan.
            if (fromAttribute == null)
                baseDir = ManifestXML.XPathSelectElement($"//BaseDir{baseDirType}")?.Value ?? ManifestXML.XPathSelectElement("//BaseDir")?.Value;
            else if (fromAttribute.Value == altValue)
                baseDir = ManifestXML.XPathSelectElement($"//AltBaseDir{baseDirType}")?.Value;
            else
                baseDir = ManifestXML.XPathSelectElement($"//BaseDir[@Name='{fromAttribute.Value}']")?.Value ?? "";
            if (string.IsNullOrEmpty(baseDir)) baseDir = "";

            return UriHelper.AbsoluteUri(element.Value, baseDir);
        }
        public string GetDesktopVersion()
        {
            var node = GetDesktopNode();

            var application = OperatingSystemHelper.Is32BitOS() ? "//DesktopApplicationVersion32" : "//DesktopApplicationVersion64";

            var version = node?.Attribute("version")?.Value ??
                ManifestXML.XPathSelectElement(application)?.Value ?? "0.0.0.0";

            return version;
        }

        public string GetPSAExtensionINFVersion()
        {
            var node = GetPSAExtensionINFNode();

            var application = "//PSAExtensionINF";

            var version = node?.Attribute("version")?.Value ??
                ManifestXML.XPathSelectElement(application)?.Value ?? "0.0.0.0";

            return version;
        }

        /// <summary>
        /// Uses the same ostype and "min" build rules as GetDesktopNode, without splitting by
        /// bitness; non-numeric build text makes int.Parse throw.
        /// </summary>
        private XElement GetPSAExtensionINFNode()
        {
            var nodes = ManifestXML.XPathSelectElements("//PSAExtensionINF");
            foreach (var node in nodes)
            {
                var attrib = node.Attribute("ostype");
                if (attrib == null)
                    return node;

                var ostype = attrib.Value; 
                if (OperatingSystemHelper.MapOsType(ostype) == OSTypes.Any || OperatingSystemHelper.GetCurrentOSType() == OperatingSystemHelper.MapOsType(ostype)) 
                {
                        attrib = node.Attribute("min");
                        if (attrib == null)
                            return node;

                        if( int.Parse(OperatingSystemHelper.GetCurrentOSBuild()) >= int.Parse(attrib.Value))
                        {
                            return node;
                        }
                    }
                        }

                return null;
        }

        /// <summary>
        /// Resolves the chosen PSAExtensionINF node's text with the same "from" base-directory
        /// rules as GetDesktopUrl, and returns null when no node fits.
        /// </summary>
        public string GetPSAExtensionINFUrl()
        {
            var node = GetPSAExtensionINFNode();
            if (node == null)
                return null;

            var fromAttribute = node.Attribute("from");

            string baseDir;
            if (fromAttribute == null)
                baseDir = ManifestXML.XPathSelectElement("//BaseDirV4")?.Value ?? ManifestXML.XPathSelectElement("//BaseDir")?.Value;
            else if (fromAttribute.Value == altValue)
                baseDir = ManifestXML.XPathSelectElement("//AltBaseDirV4")?.Value;
            else
                baseDir = ManifestXML.XPathSelectElement($"//BaseDir[@Name='{fromAttribute.Value}']")?.Value ?? "";
            if (string.IsNullOrEmpty(baseDir)) baseDir = "";

            return UriHelper.AbsoluteUri(node.Value, baseDir);
        }

        /// <summary>
        /// Every Application under PassthroughSoftware needs a Name attribute, or .Value throws
        /// NullReferenceException while the cache is being built.
        /// </summary>
        public IEnumerable<string> GetPassthroughRecommendedAppList()
        {
            if (passthroughList == null)
            {
                passthroughList = new List<string>();

                var nodes = ManifestXML.XPathSelectElements("//PassthroughSoftware/Application");

                foreach (var item in nodes)
                {
                    passthroughList.Add(item.Attribute("Name").Value);
                }

                // List.Sort with no arguments uses the default comparer, which is
                // culture-sensitive for strings.
                passthroughList.Sort();
            }

            return passthroughList;
        }
        
        /// <summary>
        /// The patterns are sorted on their own, so position i in this list generally doesn't match
        /// position i in the application-name list.
        /// </summary>
        public IEnumerable<string> GetPassthroughRecommendedPatternList()
        {
            if (passthroughPatternList == null)
            {
                passthroughPatternList = new List<string>();

                var nodes = ManifestXML.XPathSelectElements("//PassthroughSoftware/Application");

                foreach (var item in nodes)
                {
                    passthroughPatternList.Add(item.Attribute("Pattern").Value);
                }

                passthroughPatternList.Sort();
            }

            return passthroughPatternList;
        }

       
        /// <summary>
        /// Returns null when the model has no USBPnpId child.
        /// </summary>
        public string GetPnpId(XElement modelDef)
        {
            return modelDef.Element("USBPnpId")?.Value;
        }


        #endregion product_definition_methods

        /// <summary>
        /// A model's own GraphicLarge wins over its product's, and the graphics directory is then
        /// resolved against the app base directory when it is relative.
        /// </summary>
        public string GetLargeImageFromModelDefinition(string sysObjectId, string modelName)
        {

            // A model must be found here, since modelInfo is used without a null check, and the
            // product fallback also needs a matching Product.
            var modelInfo = GetPrinterDefinitionForModel(sysObjectId, modelName);
            string file;
            if (modelInfo.Element("GraphicLarge") != null)
            {
                file = modelInfo.Element("GraphicLarge").Value;
            }
            else
            {
                file = GetProductDefinitionFromModelDefinition(modelInfo).Element("GraphicLarge")?.Value;
            }
            var src = GetProductGraphicDirForDownloading();
           

            if(src.StartsWith("./")) 
            {
               // String.Replace swaps every "./" in the path, not only the leading one; for
               // example "./img/" becomes the app base directory followed by "img/".
               src = src.Replace("./", AppDomain.CurrentDomain.BaseDirectory);
            }

            if(src.StartsWith(".\\")) 
            { 
               src = src.Replace(".\\",AppDomain.CurrentDomain.BaseDirectory);
            }
            
            return UriHelper.AbsoluteUri(file, src);
        }

        /// <summary>
        /// Uses GraphicSmall from the model or its product, and falls back to GraphicLarge in the
        /// same order when that text is missing or empty.
        /// </summary>
        public string GetSmallImageFromModelDefinition(string sysObjectId, string modelName)
        {

            var modelInfo = GetPrinterDefinitionForModel(sysObjectId, modelName);

            string file;
            if (modelInfo.Element("GraphicSmall") != null)
            {
                file = modelInfo.Element("GraphicSmall").Value;
            }
            else
            {
                file = GetProductDefinitionFromModelDefinition(modelInfo).Element("GraphicSmall")?.Value;
            }
            if (string.IsNullOrEmpty(file))
            {
                if (modelInfo.Element("GraphicLarge") != null)
                {
                    file = modelInfo.Element("GraphicLarge").Value;
                }
                else
                {
                    file = GetProductDefinitionFromModelDefinition(modelInfo).Element("GraphicLarge")?.Value;
                }
            }

            var src = GetProductGraphicDirForDownloading();
            if (src.StartsWith("./"))
            {
                src = src.Replace("./", AppDomain.CurrentDomain.BaseDirectory);
            }

            if (src.StartsWith(".\\"))
            {
                src = src.Replace(".\\", AppDomain.CurrentDomain.BaseDirectory);
            }        

            return UriHelper.AbsoluteUri(file, src);
        }

        /// <summary>
        /// Keeps each DriverPdl value anywhere under the model that Enum.TryParse accepts as a PDL
        /// name, case-sensitively; unknown names are skipped, and numeric text also parses.
        /// </summary>
        public IEnumerable<PDL> GetPdlsSupportedByModel(XElement modelInfo)
        {
            var pdlList = new List<PDL>();
            foreach (var node in modelInfo.Descendants("DriverPdl"))
            {
                if (node != null && Enum.TryParse(node.Value, out PDL val))
                {
                    pdlList.Add(val);
                }
            }

            return pdlList;
        }

        /// <summary>
        /// The lookup order is RecommendedPdlForModel, then the model's RecommendedPdl, then the
        /// product's RecommendedPdl, then "PCL6"; a model with neither element and a product value
        /// "PS" gives "PS".
        /// </summary>
        public string GetRecommendedPdlFromModelDefinition(XElement modelDef)
        {
            var pdl = modelDef.Element("RecommendedPdlForModel")?.Value ??
                       modelDef.Element("RecommendedPdl")?.Value ??
                      GetProductDefinitionFromModelDefinition(modelDef)?.Element("RecommendedPdl")?.Value ?? "PCL6";
            return pdl;
        }

        /// <summary>
        /// Uses the model's RecommendedPlatform, then the product's, and "V4" when both are
        /// missing.
        /// </summary>
        public string GetRecommendedPlatformVersionFromModelDefinition(XElement modelDef)
        {
            var platform = modelDef.Element("RecommendedPlatform")?.Value ??
               GetProductDefinitionFromModelDefinition(modelDef)?.Element("RecommendedPlatform")?.Value ?? "V4";
            return platform;
        }

        /// <summary>
        /// The root element must have a BaseDirGraphics child, or .Value throws; the value is
        /// trimmed before use.
        /// </summary>
        public string GetProductGraphicDirForDownloading()
        {
            return ManifestXML.Root.Element("BaseDirGraphics").Value.Trim();
        }

        /// <summary>
        /// Returns an empty list when no manifest is loaded; every Driver element needs a Name
        /// attribute.
        /// </summary>
        public List<string> GetAlternateDriverNames()
        {
            var list = new List<string>();

            if (ManifestXML != null)
            {
                var nodes = ManifestXML.XPathSelectElements("//AlternateDriverNames/Driver");
                foreach (var node in nodes)
                {
                    list.Add(node.Attribute("Name").Value);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the document's own elements, so changes to them change ManifestXML.
        /// </summary>
        public List<XElement> GetPrinterModelDefinitionList()
        {
            return ManifestXML.Descendants("Model").ToList();
        }

        /// <summary>
        /// Provides the Model Definition for the printer to be installed.
        /// </summary>
        /// <param name="sysObjectId">Provides a string containing the System Object of the printer</param>
        /// <param name="modelName">Provides the string containing name of the printer type</param>
        /// <returns>
        /// Returns an XElement containing the Model Definition. Otherwise it returns null.
        /// </returns>
        public XElement GetPrinterDefinitionForModel(string sysObjectId, string modelName)
        {

            var modelInfo = GetPrinterDataBySysObjectId(sysObjectId);
            if (modelInfo == null)
                modelInfo = GetModelDefinitionByModelName(modelName);
            if (modelInfo == null)
                TalriraLogger.Instance.LogMessage("Unable to find PrinterDefinitionData for IPrinterItem " + modelName);

            if (IsIPPOnlySupportedEnv && modelInfo != null) 
            {
                if (!CheckIfIPPQueueSupported(modelInfo))
                    modelInfo = null;
            }

            return modelInfo;


         }

        /// <summary>
        /// A flat list of every id under every Model's SysObjectIds, used by
        /// CheckSupportedPrinterModels; each Model must have a SysObjectIds child.
        /// </summary>
        private  List<string> GetSupportedSysObjectIds()
        {       

                var sysObjectIds = new List<string>();
                var models = ManifestXML.Descendants("Model");
                 
                foreach (var item in models)
                {
                    var sysObjIds = item.Element("SysObjectIds").Elements();
                    foreach (var sysItem in sysObjIds)
                    {
                        sysObjectIds.Add(sysItem.Value);
                    }
                }        
             return sysObjectIds;          
        }

        private List<Tuple<string, string>> GetSupportedSysObjectIdsWithModelName()
        {
            var sysObjectIdsWithModelName = new List<Tuple<string, string>>();
            string modelName = "";
            var models = ManifestXML.Descendants("Model");

            foreach (var model in models)
            {
                // Each id under SysObjectIds yields one tuple, so a model with no ids yields none.
                var sysObjIds = model.Element("SysObjectIds").Elements();
                // A model without a Name still yields its tuples, with null as the name.
                modelName = model.Element("Name")?.Value;
                foreach (var sysItem in sysObjIds)
                {
                    sysObjectIdsWithModelName.Add(new Tuple<string, string>(sysItem.Value, modelName?.ToLower()));
                }
            }
            return sysObjectIdsWithModelName;
        }

        /// <summary>
        /// Returns the first model, in manifest order, whose name appears inside driverName; "Foo
        /// X500 PCL6" matches a model named "X500", but an earlier model named "X5" would win
        /// instead.
        /// </summary>
        public XElement GetModelDefinitionByDriverName(string driverName)
        {
            if (string.IsNullOrEmpty(driverName))
                return null;

            var printerModels = this.GetPrinterModelList();

            foreach (var model in printerModels)
            {
                if(driverName.Contains(model.Model))
                    return ManifestXML.Descendants("Model").Where(a => a.Element("Name").Value == model.Model).FirstOrDefault();
            }

            return null;
        }

        public XElement GetModelDefinitionByQueueName(string queueName)
        {
            if (string.IsNullOrEmpty(queueName)) return null;
            #pragma warning disable CA1416 // This call site is reachable on all platforms. GetModelDefinitionByQueueName is unsupported on: 'ios', 'maccatalyst', 'tvos'
            // Reads the queue's PnP HardwareID from the LocalMachine print registry; a missing
            // value or one that isn't a string gives null.
            var hwId = RegistryHelper.GetRegistry(Microsoft.Win32.RegistryHive.LocalMachine, $"SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\{queueName}\\PnpData", "HardwareID") as string;
            #pragma warning restore CA1416
            if (string.IsNullOrEmpty(hwId)) return null;
            var wsdPrefix = "wsdprint\\";

            // Only WSD ids are handled, and the prefix check is case-sensitive: "wsdprint\abc123"
            // is looked up as the USB PnP id "abc123", and other ids return null.
            if(hwId.StartsWith(wsdPrefix))
            {
                hwId = hwId.Substring(wsdPrefix.Length);
                return GetModelDefinitionByUsbPnpId(hwId);
            }
            return null;
        }
 
        /// <summary>
        /// An exact, case-sensitive name match is tried over all models first; only when none match
        /// does the loop below accept a substring match in either direction.
        /// </summary>
        public XElement GetModelDefinitionByModelName(string printerModelName)
        {
            if (string.IsNullOrEmpty(printerModelName))
                return null;

            var printerModels = this.GetPrinterModelList();

            foreach (var model in printerModels)
            {
                if (printerModelName.Equals( model.Model))
                    return ManifestXML.Descendants("Model").Where(a => a.Element("Name").Value == model.Model).FirstOrDefault();
            }
            //This is checking for partial name match.  Thus could be inaccurate based on sorting of printers in the printer list.
            foreach (var model in printerModels)
            {
                if (printerModelName.Contains( model.Model) || model.Model.Contains( printerModelName))
                    return ManifestXML.Descendants("Model").Where(a => a.Element("Name").Value == model.Model).FirstOrDefault();
            }
            return null;
        }

        public string SmartStartDownloadUrl
        {
            get
            {
                // Returns null when no manifest is loaded or the root has no SmartStartDownload
                // child.
                return ManifestXML?.Root.Element("SmartStartDownload")?.Value;
            }
        }

        /// <summary>
        /// The name is placed into the XPath unescaped, so a quote in it breaks the query; Version,
        /// both drivers and the three ConnectScan children must exist, or .Value throws.
        /// </summary>
        public IScanManagerInfo GetScanManager(string name)
        {
            var node = ManifestXML.XPathSelectElement($"//ScanManagers/ScanManager[@Name='{name}']");
            if (node == null)
                return null;

            return new ScanManagerInfo
            {
                Name = name,
                VersionRequired = new System.Version(node.Element("Version").Value),
                X86Driver = node.Element("x86Driver").Value,
                X64Driver = node.Element("x64Driver").Value,
                ConnectScanKey = node.Element("ConnectScanKey").Value,
                ConnectScanAddArguments = node.Element("ConnectScanAddArguments").Value,
                ConnectScanQueryArguments = node.Element("ConnectScanQueryArguments").Value
            };
        }

        public XElement GetModelDefinitionByHardwareIds(string[] hardwareIds)
        {
            foreach (var hw in hardwareIds)
            {
                // Keeps the text after the last backslash, lower-cased, so
                // "USBPRINT\VendorModel1234" becomes "vendormodel1234"; the first hardware id, in
                // array order, that matches a model wins.
                var pnpID = hw.Split('\\').Last().ToLower();
                TalriraLogger.Instance.LogMessage("checking pnpID=" + pnpID);
                var model = ManifestXML.XPathSelectElements("//Model/USBPnpId").Where(p => p.Value.ToLower() == pnpID).Select(p => p.Parent).FirstOrDefault();
                if (model != null)
                    return model;
            }
            return null;
        }

        public XElement GetModelDefinitionByUsbPnpId(string pnpid)
        {
            // A null pnpid never equals a node's lower-cased text, so the result is null.
            pnpid = pnpid?.ToLower();
            return ManifestXML.XPathSelectElements("//Model/USBPnpId").Where(p => p.Value.ToLower() == pnpid).Select(p => p.Parent).FirstOrDefault();
        }

        public string GetNameFromModelDefinition(XElement modelXml)
        {
            if (modelXml == null)
                return null;

            return modelXml.XPathSelectElement("./Name")?.Value;
        }

        public string GetSysObjectIdsFromModelDefinition(XElement modelXml)
        {
            if (modelXml == null)
                return null;

            // Returns only the first string child of SysObjectIds, even when the model lists
            // several ids.
            return modelXml.XPathSelectElement("./SysObjectIds/string")?.Value;
        }

        /// <summary>
        /// ConnectScanKey must look like "HKLM\Software\X" or "HKCU\Software\X" and contain a
        /// backslash; the text before the first backslash picks the hive, and the rest is the
        /// subkey.
        /// </summary>
        public IScannerInfo GetScannerInfo(string ScanManagerName, XElement scanManager)
        {
            var si = new ScannerInfo
            {
                Source = scanManager,
                Name = ScanManagerName,
                VersionRequired = new System.Version(scanManager.XPathSelectElement(".//Version")?.Value),
            };
            var connectScanKey = scanManager.XPathSelectElement(".//ConnectScanKey")?.Value;
            var slash_pos = connectScanKey.IndexOf(@"\");
            var firstPart = connectScanKey.Substring(0, slash_pos);
            connectScanKey = connectScanKey.Substring(slash_pos + 1);
            // The registry view follows OS bitness; a hive prefix other than HKLM or HKCU gives
            // null, and the method returns null before IsInstalled is set.
            using var reg = (firstPart == "HKLM") ? (OperatingSystemHelper.Is64BitOS() ? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                                                         :Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                                  : (firstPart == "HKCU") ? (OperatingSystemHelper.Is64BitOS() ? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)
                                                         : Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
                                  : null;
            if (reg == null)
                return null;
            using var xsmKey = reg.OpenSubKey(connectScanKey);
            if (xsmKey == null)
            {
                si.IsInstalled = false;
            }
            else
            {
                var installed_ver = xsmKey.GetValue("Version");
                if (installed_ver == null)
                {
                    si.IsInstalled = false;
                }
                else
                {                   

                    try
                      {
                        si.VersionInstalled = new System.Version(installed_ver.ToString());
                        // The unboxing cast needs "installed" to be a DWORD; a missing or
                        // differently typed value throws, and the catch marks the scanner as not
                        // installed while keeping any VersionInstalled already set.
                        si.IsInstalled = ((int)xsmKey.GetValue("installed") == 1);
                        si.Executable = xsmKey.GetValue("ConnectScanExecutable")?.ToString();
                       }
                    catch (Exception ex)
                    {
                    TalriraLogger.Instance.LogMessage("ObvoTor::GetScannerInfo Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
                    si.IsInstalled = false;
                    
                       }
                 }
                 }
            
            // DebugText is always filled and logged, either with the not-installed message or with
            // the installed and required versions.
            if (!si.IsInstalled)
            {
                si.DebugText = $"Scan Driver Application Status --> Currently Not installed";
                TalriraLogger.Instance.LogMessage(si.DebugText);
            }
            else
            {
                si.DebugText = String.Format("Scan Driver Applicatio Version Currently installed --> version: '{0}' Manifest Recommended Version '{1}'", si.VersionInstalled, si.VersionRequired);
                TalriraLogger.Instance.LogMessage(si.DebugText);
            }
            return si;
        }

        /// <summary>
        /// Adds a ScannerInfo for each manifest ScanManager whose name the model names; an entry
        /// can be null when its ConnectScanKey has an unknown hive prefix.
        /// </summary>
        public IEnumerable<IScannerInfo> ScanManagersSupported(XElement modelXml)
        {
            var ret = new List<IScannerInfo>();
            var scanManagers = ManifestXML.XPathSelectElements("//ScanManagers/ScanManager");
            foreach (var sm in scanManagers)
            {
                var name = sm.Attribute("Name")?.Value;
                if (SupportsManager(modelXml, name))
                    ret.Add(GetScannerInfo(name, sm));
            }
            return ret;
        }

        /// <summary>
        /// The first matching scan manager's driver nodes are resolved through GetUrl with the
        /// "Scan" suffix, so BaseDirScan and AltBaseDirScan apply.
        /// </summary>
        public string ScanDriverDownloadUrl(XElement modelXml)
        {
            foreach (var sm in ManifestXML.XPathSelectElements("//ScanManagers/ScanManager"))
            {
                var name = sm.Attribute("Name")?.Value?.ToLower();
                if (SupportsManager(modelXml, name))
                {
                    string baseDir = ManifestXML.XPathSelectElement("//BaseDirScan")?.Value;
                    var x64 = sm.XPathSelectElement(".//x64Driver");
                    var x86 = sm.XPathSelectElement(".//x86Driver");
                    var arm64 = sm.XPathSelectElement(".//Arm64Driver");
                    return GetUrl(x64, x86, arm64, "Scan");
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the registry-read executable of the first scan manager the model supports, or
        /// null when none match.
        /// </summary>
        public string ScanDriverInstallExecutable(XElement modelXml)
        {
            foreach (var sm in ManifestXML.XPathSelectElements("//ScanManagers/ScanManager"))
            {
                var name = sm.Attribute("Name")?.Value?.ToLower();
                if (SupportsManager(modelXml, name))
                    return GetScannerInfo(name, sm).Executable;
            }
            return null;
        }

        /// <summary>
        /// Returns the first matching manager's add arguments with placeholders filled in by
        /// MapString, an empty string when that element is missing, and null when no manager
        /// matches.
        /// </summary>
        public string ScanDriverInstallArguments(XElement modelXml, Tuple<string, string, string> printinfo)
        {
            foreach (var sm in ManifestXML.XPathSelectElements("//ScanManagers/ScanManager"))
            {
                var name = sm.Attribute("Name")?.Value?.ToLower();
                if (SupportsManager(modelXml, name))
                {
                    var arg = sm.XPathSelectElement(".//ConnectScanAddArguments")?.Value ?? "";
                    arg = MapString(arg, printinfo);
                    return arg;
                }
            }
            return null;
        }

        public string MapString(string src, Tuple<string, string, string> printinfo)
        {
            // The address comes from Item1, or from Item2 and then Item3 when Item1 is empty; for
            // example ("", "host", null) gives "host".
            var ip = printinfo.Item1;
            if (string.IsNullOrEmpty(ip))
                ip = printinfo.Item2 ?? printinfo.Item3;
            // A null src gives null; a null address makes Replace remove "{ip}", and "{win}"
            // becomes the Windows folder path.
            return src?.Replace("{ip}", ip)
                       .Replace("{win}", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        /// <summary>
        /// Indicates whether the printer model supports a particular scan manager.
        /// </summary>
        /// <param name="modelXml">The model <see cref="XElement"/>  for which support is being retrieved from.</param>
        /// <param name="ScanManagerName"></param>
        /// <returns>Returns true if this model supports the specified scan manager, else it returns false.</returns>
        public bool SupportsManager(XElement modelXml, string ScanManagerName)
        {
            // Joins all child nodes of the model's first ScanManager element and compares the
            // result case-insensitively, so <ScanManager>Abc</ScanManager> matches "abc"; a null
            // name never matches.
            var smNode = modelXml.Element("ScanManager")?.Nodes();
            if (smNode == null)
                return false;
            return string.Concat(smNode).ToLower() == ScanManagerName?.ToLower();
        }

        /// <summary>
        /// Checks for a match between the sysObjectIds from the manifest and the model's setup
        /// </summary>
        /// <param name="sysObjectId">Provides a string containing the System Object of the printer</param>
        /// <returns>Returns true if there is a match found</returns>
        public bool CheckSupportedPrinterModels(string sysObjectId)
        {
            // A manifest id also matches a printer id that goes on with a further dot-part, so
            // "1.3.6.1.4" accepts "1.3.6.1.4.1" but not "1.3.6.1.41". A printer id with trailing
            // letters still matches through StartsWith.
            foreach (var item in GetSupportedSysObjectIds())
            {
                // sysObjectId must not be null, because an id that isn't equal reaches the
                // StartsWith call below.
                if (item == sysObjectId)
                {
                    return true;
                }

                //to address alphabets in last character
                if (sysObjectId.StartsWith(item) && !char.IsDigit(sysObjectId[item.Length]))
                {
                    return true;
                }
               
            }

            return false;
        }

        public IEnumerable<IPrinterModel> GetPrinterModels(bool onlyV4 = false)
        {
            
            var printerModelList = new List<IPrinterModel>();
            foreach (var model in this.ManifestXML.Descendants("Model"))
            {
                // With onlyV4, every model needs a Drivers child, and models with no V4 element
                // under it are skipped.
                if (onlyV4 && model.Element("Drivers").Elements("V4").Count() == 0)
                    continue;
          
                if (IsIPPOnlySupportedEnv && !CheckIfIPPQueueSupported(model))
                    continue;

                // PrinterModel reads the element itself, and only models whose Name it finds
                // non-empty are kept.
                var printerModel = new PrinterModel(model);
                if (!string.IsNullOrEmpty(printerModel.Name))
                {
                    printerModelList.Add(printerModel);
                }
            }
            
            return printerModelList;
        }

        public List<IDeviceData> GetPrinterModelList()
        {
            var printerModelList = new List<IDeviceData>();
            foreach (var model in this.ManifestXML.Descendants("Model"))
            {
                var Name = model.Element("Name")?.Value;
                if (!string.IsNullOrEmpty(Name))
                {
                    var deviceData = new DeviceData { Model = Name };

                    if (model.Element("GraphicLarge") != null)
                    {
                        // The graphics directory and file name are joined by concatenation, so the
                        // directory text must end with a separator; without a GraphicLarge on the
                        // model or its parent, the path is just the directory.
                        deviceData.PrinterMimicFilename = GetProductGraphicDirForDownloading() + model.Element("GraphicLarge").Value;
                    }
                    else
                    {
                        deviceData.PrinterMimicFilename = GetProductGraphicDirForDownloading() + model.Parent.Element("GraphicLarge")?.Value;
                    }

                    printerModelList.Add(deviceData);

                }
            }
            return printerModelList;
        }

        /// <summary>
        /// Only the text "true" in any case counts, so " true " with spaces, or a missing element,
        /// gives false.
        /// </summary>
        public bool CheckIfIPPQueueSupported(XElement ModelInfo)
        {
            var ippQueueSupport = ModelInfo.XPathSelectElement("./IPPQueueSupport")?.Value;
            if (ippQueueSupport != null)
            {
                if (ippQueueSupport.ToLower().Equals("true"))
                    return true;
            }

            return false;
        }

        public void UpdateIPPEnvironmentStatus(bool IsIPPEnv)
        {
            this.IsIPPOnlySupportedEnv = IsIPPEnv;
        }

        /// <summary>
        /// Each V3 driver gives one (lower-cased pdl, name) pair, and every V3 node needs a Name.
        /// </summary>
        public List<Tuple<string, string>> GetV3DriverNamesWithPdlInfo(XElement modelInfo)
        {
            var pdlsWithDriverNames = new List<Tuple<string,string>>();            
            var matchedNodes = modelInfo.XPathSelectElements(".//Drivers/V3");
           
            foreach (var node in matchedNodes)
            {
                var driverName = node.XPathSelectElement("./Name")?.Value;

                // A name containing " PCL" or " PS" is split at its last space, so "Foo Bar PCL6"
                // gives ("pcl6", "Foo Bar"); any other name takes its pdl from DriverPdl, which
                // then must exist.
                if (driverName.Contains(" PCL") || driverName.Contains(" PS") )
                {
                   int index = driverName.LastIndexOf(" ");
                   var driverpdl = driverName.Substring(index + 1).ToLower();
                   var DriverCommonName = driverName.Substring(0,index);
                   pdlsWithDriverNames.Add(new Tuple<string, string>(driverpdl, DriverCommonName));

                }
                else
                {
                    var pdlType = node.XPathSelectElement("./DriverPdl")?.Value;
                    pdlsWithDriverNames.Add(new Tuple<string, string>(pdlType.ToLower(), driverName));
                }
            }

                return pdlsWithDriverNames;
        }

        /// <summary>
        /// Returns the first model, in manifest order, that has an id matching the printer id
        /// dot-part by dot-part over the manifest id's length.
        /// </summary>
        private XElement GetPrinterDataBySysObjectId(string printersSysObjectId)
        {
            if (string.IsNullOrEmpty(printersSysObjectId))
                return null;

            foreach (var model in this.ManifestXML.Descendants("Model"))
            {

                var sysObjectIds = model.Element("SysObjectIds").Elements();
                foreach (var item in sysObjectIds)
                {
                    bool match = true;
                    string[] manifestIdParts = item.Value.Split('.');
                    string[] printerIdParts = printersSysObjectId.Split('.');
                    // The printer id must be at least as long as the manifest id;
                    // "1.3.6.1.4.1.641" matches printer "1.3.6.1.4.1.641.2.1" but not
                    // "1.3.6.1.4.1.6412", because the last parts differ.
                    if (printersSysObjectId.Length >= item.Value.Length)
                    {
                        for (int i = 0; i < manifestIdParts.Length; i++)
                        {
                            if (manifestIdParts[i] != printerIdParts[i])
                            {
                                match = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        match = false;
                    }

                    if (match)
                    {
                        return model;
                    }
                }
            }

            return null;
        }

        public bool TryGetAlternateDriverNames(string name, out XElement value)
        {
            // Only Driver elements under the root's own AlternateDriverNames count, and the name
            // goes into the XPath unescaped.
            XElement element = ManifestXML.XPathSelectElement($"/*/AlternateDriverNames/Driver[@Name='{name}']");
            if (element == null)
            {
                value = null;
                return false;
            }
            value = element;
            return true;
        }

        public string GetRegistrationTemplate(string modelName)
        {
            // Returns the uri attribute of the first RegistrationTemplate in the document, or null
            // when the node or attribute is missing.
            return ManifestXML
                .XPathSelectElement("//RegistrationTemplate")?
                    .Attribute("uri")?.Value;
        }

        public string GetXPSEKnowledgeBaseUri()
        {
            // Returns the uri attribute of the first XPSEKnowledgeBase node, or null when the node
            // or attribute is missing.
            return ManifestXML
                .XPathSelectElement("//XPSEKnowledgeBase")?
                    .Attribute("uri")?.Value;
        }
    }
}
