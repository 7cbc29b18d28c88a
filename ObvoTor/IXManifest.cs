/*
 * Declares the manifest contract: an XDocument is loaded from XML or a file, then queried for
 * model, driver, scan-manager, image and download details. Model definitions come back as raw
 * XElement values. Callers can pass those values back into members that take a model XElement,
 * such as GetPdlsSupportedByModel, ScanManagersSupported or GetPnpId. MapString and
 * ScanDriverInstallArguments both take the same three-string printinfo tuple.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using PrileRen.Enums;

namespace ObvoTor
{
    public interface IXManifest
    {
        string MarketingTemplate { get; }
        string ManifestSource { get; set; }
        string RootManifestFolder { get; }
        string SmartStartDownloadUrl { get; }
        string ManifestVersion { get; }
        XDocument ManifestXML { get; set; }
        IStoreApp StoreAppInfo { get; }

        void InitializeManifestDefinitions();
        string GetDesktopVersion();
        string GetDesktopUrl();
        string GetDriverUrl(XElement element);
        string GetRegistrationTemplate(string modelName);
        string GetXPSEKnowledgeBaseUri();

        /// <summary>
        /// The optional onlyV4 flag defaults to false when a caller leaves it out.
        /// </summary>
        IEnumerable<IPrinterModel> GetPrinterModels(bool onlyV4 = false);
        bool CheckSupportedPrinterModels(string sysObjectId);
        IEnumerable<PDL> GetPdlsSupportedByModel(XElement modelInfo);
        string GetLargeImageFromModelDefinition(string sysObjectId, string modelName);
        /// <summary>
        /// Each GetModelDefinitionBy member looks up a model definition from one kind of key and
        /// returns it as an XElement. The key is a hardware id array, a USB PnP id, or a driver,
        /// queue or model name.
        /// </summary>
        XElement GetModelDefinitionByHardwareIds(string[] hardwareIds);
        XElement GetModelDefinitionByUsbPnpId(string pnpid);
        XElement GetModelDefinitionByDriverName(string driverName);
        XElement GetModelDefinitionByQueueName(string queueName);
        XElement GetModelDefinitionByModelName(string modelName);
        string GetNameFromModelDefinition(XElement modelXml);
        IEnumerable<string> GetPassthroughRecommendedAppList();
        IEnumerable<string> GetPassthroughRecommendedPatternList();
        string GetPnpId(XElement modelDef);
        /// <summary>
        /// Several lookups here key on a sysObjectId plus model name pair rather than on an
        /// XElement.
        /// </summary>
        XElement GetPrinterDefinitionForModel(string sysObjectId, string modelName);
        List<XElement> GetPrinterModelDefinitionList();
        List<IDeviceData> GetPrinterModelList();
        XElement GetProductDefinitionFromModelDefinition(XElement modelDef);
        string GetProductGraphicDirForDownloading();
        string GetRecommendedPdlFromModelDefinition(XElement modelDef);
        string GetRecommendedPlatformVersionFromModelDefinition(XElement modelDef);
        IScanManagerInfo GetScanManager(string name);
        string GetSmallImageFromModelDefinition(string sysObjectId, string modelName);
        string GetSysObjectIdsFromModelDefinition(XElement modelXml);
        /// <summary>
        /// Both initializers return an IManifestResult, and GetManifestResult and
        /// UpdateManifestResult let callers read and replace a result after loading.
        /// </summary>
        IManifestResult InitializeFromXml(XDocument printerManifestXML);
        IManifestResult InitializeFromFile(string sFileName);
        IManifestResult GetManifestResult();
        void UpdateManifestResult(IManifestResult result);
        string ManifestDescription();
        string MapString(string src, Tuple<string,string,string> printinfo);
        string ScanDriverDownloadUrl(XElement modelXml);
        string ScanDriverInstallArguments(XElement modelXml, Tuple<string,string,string> printinfo);
        string ScanDriverInstallExecutable(XElement modelXml);
        IScannerInfo GetScannerInfo(string ScanManagerName, XElement scanManager);
        IEnumerable<IScannerInfo> ScanManagersSupported(XElement modelXml);
        bool SupportsManager(XElement modelXml, string ScanManagerName);
        /// <summary>
        /// Uses the Try shape, with a bool result alongside an out XElement.
        /// </summary>
        bool TryGetAlternateDriverNames(string name, out XElement value);
        List<Tuple<string,string>> GetV3DriverNamesWithPdlInfo(XElement modelInfo);
        List<string> GetAlternateDriverNames();
        string GetRootManifestFolderForDownloadFromObrefenDotCom();
        bool CheckIfIPPQueueSupported(XElement ModelInfo);
        /// <summary>
        /// This is one of three IPP members. CheckIfIPPQueueSupported takes a model XElement, and
        /// GetIPPQueueInstallationSupportStatus takes nothing.
        /// </summary>
        void UpdateIPPEnvironmentStatus(Boolean isIPPEnv );
        List<Tuple<string,string>> GetModelNameWithSysObjectIds();
        string GetPSAExtensionINFVersion();
        string GetPSAExtensionINFUrl();
        Boolean GetIPPQueueInstallationSupportStatus();
    }
}
