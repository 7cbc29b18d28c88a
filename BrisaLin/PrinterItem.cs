using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using MiviRa;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// A printer found on the network, from an installed queue or added from a model, with its
    /// manifest model data, its queues and the driver and queue chosen for installing.
    /// </summary>
    public class PrinterItem : IPrinterItem, INotifyPropertyChanged
    {
        private IXSSServices _dradaTiaServices;
        private string _queueNames;
        private string _statusWithFriendlyName;
        private string _primaryStatusIcon;
        private string _secondaryStatusIcon;
        private bool _showMoreInfo;
        private bool _showUpdateStatusIcon;
        private bool _showInstalledStatusIcon;
        private bool _isDiscoverySearchPatternMatches = true;
        private bool _isQueueDiscoveryCompleted;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Until SetModelInfo runs, the model and friendly names are the device's own.
        /// </summary>
        public PrinterItem(IXSSServices services, IDeviceInfo deviceInfo)
        {
            _dradaTiaServices = services;
            this.deviceInfo = deviceInfo;
            ModelName = deviceInfo?.ModelName;
            FriendlyName = deviceInfo?.Name;
            Location = deviceInfo?.Location;
            PrinterOptions = new PrinterOptions();
            installedDriverPDLQueueData = new installedDriverPDLQueueData();
            AllQueues = new ObservableCollection<IQueueItem>();
            AllQueues.CollectionChanged += (s, e) => OnPropertyChanged(nameof(QueueNames));
        }

        public IDeviceInfo deviceInfo { get; set; }
        public IPrinterModel printerModel { get; set; }
        public IQueueItem QueueToInstall { get; set; }
        public IDriverItem DriverToInstall { get; set; }
        public IPrinterOptions PrinterOptions { get; set; }
        public IinstalledDriverPDLQueueData installedDriverPDLQueueData { get; set; }
        public ObservableCollection<IQueueItem> AllQueues { get; }
        public XElement PrinterModelInfoFromManifest { get; set; }
        public PDL RecommendedPDL { get; set; }
        public PlatformVersion RecommendedPlatformVersion { get; set; }
        public bool ManuallyDiscovered { get; set; }
        public bool IPPQueueFoundOrIPPDisabled { get; set; }
        public bool Offline { get; set; }
        public bool PopupPlacementMouse { get; set; }
        public string ShieldIconPath { get; set; }
        public bool ScanDriverMissing { get; set; }
        public string ModelName { get; set; }
        public string FriendlyName { get; set; }
        public string Location { get; set; }
        public string SmallImageName { get; set; }
        public string LargeImageName { get; set; }
        public string ManualAddress { get; set; }
        public string VersionedDriverName { get; set; }
        public string Capabilities { get; set; }
        public string RelaunchArguments { get; set; }
        public bool RestartRequired { get; set; }

        /// <summary>
        /// The serial number identifies the device; without one the address stands in for it.
        /// </summary>
        public string PrinterId
        {
            get { return _printerId ?? (string.IsNullOrEmpty(deviceInfo?.SerialNumber) ? deviceInfo?.IPAddress : deviceInfo.SerialNumber); }
            set { _printerId = value; }
        }
        private string _printerId;

        public bool ShowMoreInfo
        {
            get { return _showMoreInfo; }
            set { _showMoreInfo = value; OnPropertyChanged(nameof(ShowMoreInfo)); }
        }

        public bool ShowUpdateStatusIcon
        {
            get { return _showUpdateStatusIcon; }
            set { _showUpdateStatusIcon = value; OnPropertyChanged(nameof(ShowUpdateStatusIcon)); }
        }

        public bool ShowInstalledStatusIcon
        {
            get { return _showInstalledStatusIcon; }
            set { _showInstalledStatusIcon = value; OnPropertyChanged(nameof(ShowInstalledStatusIcon)); }
        }

        public string PrimaryStatusIcon
        {
            get { return _primaryStatusIcon; }
            set { _primaryStatusIcon = value; OnPropertyChanged(nameof(PrimaryStatusIcon)); }
        }

        public string SecondaryStatusIcon
        {
            get { return _secondaryStatusIcon; }
            set { _secondaryStatusIcon = value; OnPropertyChanged(nameof(SecondaryStatusIcon)); }
        }

        public string StatusWithFriendlyName
        {
            get { return _statusWithFriendlyName; }
            set { _statusWithFriendlyName = value; OnPropertyChanged(nameof(StatusWithFriendlyName)); }
        }

        public bool IsDiscoverySearchPatternMatches
        {
            get { return _isDiscoverySearchPatternMatches; }
            set { _isDiscoverySearchPatternMatches = value; OnPropertyChanged(nameof(IsDiscoverySearchPatternMatches)); }
        }

        public bool IsQueueDiscoveryCompleted
        {
            get { return _isQueueDiscoveryCompleted; }
            set { _isQueueDiscoveryCompleted = value; OnPropertyChanged(nameof(IsQueueDiscoveryCompleted)); }
        }

        /// <summary>
        /// Each queue name on its own line after "- ", like Capabilities; null when the printer
        /// has no queue, unless a value was set.
        /// </summary>
        public string QueueNames
        {
            get { return _queueNames ?? (AllQueues.Count == 0 ? null : string.Concat(AllQueues.ToArray().Select(q => "- " + q.Name + "\n"))); }
            set { _queueNames = value; OnPropertyChanged(nameof(QueueNames)); }
        }

        /// <summary>
        /// The manifest's registration template with the printer's address filled in; empty when
        /// the manifest has none.
        /// </summary>
        public string RegistrationUri
        {
            get
            {
                string template = _dradaTiaServices.Manifest?.GetRegistrationTemplate(ModelName);
                if (string.IsNullOrEmpty(template))
                {
                    return string.Empty;
                }
                return _dradaTiaServices.Manifest.MapString(template, new Tuple<string, string, string>(ManualAddress, deviceInfo?.IPAddress, deviceInfo?.DNSAddress));
            }
        }

        public string ScanManager => PrinterModelInfoFromManifest?.Element("ScanManager")?.Value;

        public List<PDL> SupportedPDLs
        {
            get
            {
                if (PrinterModelInfoFromManifest == null)
                {
                    return new List<PDL>();
                }
                return _dradaTiaServices.Manifest.GetPdlsSupportedByModel(PrinterModelInfoFromManifest).Distinct().ToList();
            }
        }

        /// <summary>
        /// Takes the model name, pictures, recommended PDL, platform and driver, capabilities and
        /// the installed-driver data from the manifest definition; a null definition changes
        /// nothing. A printer set up offline stays offline when it is listed again with false, and
        /// it carries the queue service's state, so one listed after queue discovery is not left
        /// waiting for it.
        /// </summary>
        public void SetModelInfo(XElement modelInfo, bool offline = false)
        {
            if (modelInfo == null)
            {
                TalriraLogger.Instance.LogMessage("PrinterItem::SetModelInfo no model definition for " + ModelName);
                return;
            }
            IXManifest manifest = _dradaTiaServices.Manifest;
            PrinterModelInfoFromManifest = modelInfo;
            printerModel = new PrinterModel(modelInfo);
            ModelName = manifest.GetNameFromModelDefinition(modelInfo);
            Offline = offline || Offline;
            IsQueueDiscoveryCompleted = _dradaTiaServices.QueueService.QueueDiscoveryCompleted;
            if (string.IsNullOrEmpty(FriendlyName))
            {
                FriendlyName = ModelName;
            }
            StatusWithFriendlyName = FriendlyName;
            Location = deviceInfo.Location;

            PDL pdl;
            PlatformVersion platform;
            Enum.TryParse(manifest.GetRecommendedPdlFromModelDefinition(modelInfo), true, out pdl);
            Enum.TryParse(manifest.GetRecommendedPlatformVersionFromModelDefinition(modelInfo), true, out platform);
            RecommendedPDL = pdl;
            RecommendedPlatformVersion = platform;
            PrinterOptions.SelectedPDL = pdl;
            PrinterOptions.SelectedPlatformVersion = platform;
            // Queue status is worked out against the driver the printer would get.
            DriverToInstall = _dradaTiaServices.DriverSelectionService.ChooseDriver(this);

            SmallImageName = manifest.GetSmallImageFromModelDefinition(deviceInfo.SysObjId, ModelName);
            LargeImageName = manifest.GetLargeImageFromModelDefinition(deviceInfo.SysObjId, ModelName);
            SetCapabilityVal(modelInfo);
            installedDriverPDLQueueData = _dradaTiaServices.InstallationHelperService.GetInstalledDriverPDLAndQueueData(ModelName, modelInfo, deviceInfo.DiscoverMethod);
            TalriraLogger.Instance.LogMessage($"PrinterItem::SetModelInfo {ModelName} at {deviceInfo.IPAddress} recommends {RecommendedPlatformVersion} {RecommendedPDL}");
        }

        /// <summary>
        /// Lists the device's reported capabilities, one per line after "- ", and adds scanning
        /// when the model has a scan manager.
        /// </summary>
        public void SetCapabilityVal(XElement modelInfo)
        {
            string capabilities = string.Empty;
            foreach (string line in (deviceInfo?.Capabilities ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                capabilities += "- " + line.Trim() + "\n";
            }
            if (!string.IsNullOrEmpty(modelInfo?.Element("ScanManager")?.Value))
            {
                capabilities += "- Scanning\n";
            }
            Capabilities = capabilities;
        }

        /// <summary>
        /// A queue already listed under the same name is not added twice.
        /// </summary>
        public void AddQueue(IQueueItem item)
        {
            if (item == null || AllQueues.Any(q => q.Name == item.Name))
            {
                return;
            }
            AllQueues.Add(item);
        }

        public void OnQuickInstall()
        {
            PrepareInstallation(false);
        }

        public void OnCustomInstall()
        {
            PrepareInstallation(true);
        }

        public void OnAdvancedWorkflow()
        {
            PrepareInstallation(true);
        }

        /// <summary>
        /// Makes this printer the selection, with the given update choices in the installation
        /// data of the services' installation item.
        /// </summary>
        public void OnUpdate(IInstallationData installationData, bool updateExisting = false, bool keepOldQueues = false)
        {
            _dradaTiaServices.AddSelectedPrinter(this, null);
            if (_dradaTiaServices.InstallationItem?.PrinterItem != this)
            {
                _dradaTiaServices.InstallationItem = _dradaTiaServices.InstallationService.InitializeInstallationItem(this);
            }
            installationData.UpdateOperation = true;
            installationData.UpdateExistingQueues = updateExisting;
            installationData.KeepOldQueues = keepOldQueues;
            _dradaTiaServices.InstallationItem.CurrentInstallationData = installationData;
            if (QueueToInstall == null)
            {
                QueueToInstall = updateExisting && AllQueues.Count > 0 ? AllQueues.First() : _dradaTiaServices.QueueService.CreateQueueItem(deviceInfo.Name, ModelName, installationData.PDLToInstall, QueueItemStatus.NONE, this);
            }
        }

        /// <summary>
        /// Selects this printer, builds a fresh installation item for it on the services and
        /// gives it a queue to install, named from the device and the chosen PDL unless one was
        /// already chosen.
        /// </summary>
        private void PrepareInstallation(bool customInstall)
        {
            _dradaTiaServices.AddSelectedPrinter(this, null);
            _dradaTiaServices.InstallationItem = _dradaTiaServices.InstallationService.InitializeInstallationItem(this);
            _dradaTiaServices.InstallationItem.CurrentInstallationData.CustomInstall = customInstall;
            if (QueueToInstall == null)
            {
                QueueToInstall = _dradaTiaServices.QueueService.CreateQueueItem(deviceInfo.Name, ModelName, _dradaTiaServices.InstallationItem.CurrentInstallationData.PDLToInstall, QueueItemStatus.NONE, this);
            }
            TalriraLogger.Instance.LogMessage($"PrinterItem::PrepareInstallation {ModelName} custom:{customInstall} queue:{QueueToInstall.Name}");
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return ModelName + " - " + deviceInfo?.IPAddress;
        }
    }
}
