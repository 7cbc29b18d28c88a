/*
 * Tracks one printer's installation: the user's choices and the state, progress and result of each
 * part, with separate tracks for the general, desktop and scan work. The constructor builds the
 * capability data and the default choices, then builds the current choices from the defaults. It
 * turns off the scan driver for printers found over WSD and, unless the environment is IPP-only,
 * picks a driver and records its PDL and platform. Most state, progress and download properties
 * raise PropertyChanged only when the value really changes, so bound views refresh without
 * redundant events. The plain status and description properties raise no event.
 */
namespace BrisaLin
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using PrileRen.Enums;

    public class InstallationItem : IInstallationItem
    {
        /// <summary>
        /// Parent services, used for driver selection, queue naming and the IPP-only check; set
        /// once in the constructor.
        /// </summary>
        private IXSSServices _dradaTiaServices;
        /// <summary>
        /// The printer this item installs for; PrinterItem exposes this same object.
        /// </summary>
        private IPrinterItem _Printer;

        private IInstallationCapabilitiesData _installationCapabilities;

        /// <summary>
        /// Three separate state tracks (general, desktop, scan) so each part can advance on its
        /// own; each has matching stage, progress text and progress value properties.
        /// </summary>
        private InstallationState _state;
        private InstallationState _stateDesktop;
        private InstallationState _stateScan;

        private string _ProgressStatus;
        private string _ProgressStatusDesktop;
        private string _ProgressStatusScan;

        private double _ProgressValue;
        private DownloadStatus _downloadStatus;
        private double _ProgressValueDesktop;
        private DownloadStatus _downloadStatusDesktop;
        private double _ProgressValueScan;
        private DownloadStatus _downloadStatusScan;
        /// <summary>
        /// The extension track has a download status only, with no state, progress text or progress
        /// value of its own.
        /// </summary>
        private DownloadStatus _downloadStatusExtension;

        /// <summary>
        /// The user's current choices; rebuilt from _defaultInstallationData by
        /// ResetCurrentInstallationData and replaceable through CurrentInstallationData.
        /// </summary>
        private IInstallationData _currentInstallationData;
        /// <summary>
        /// Grows only through AddInstallationOperation and is never cleared here, so it holds every
        /// operation recorded during this item's lifetime.
        /// </summary>
        private List<IInstallationOperation> _InstallationOperations = new List<IInstallationOperation>();

        private InstallationStatus _QueueStatus;
        private bool _SetupScanTo;
        /// <summary>
        /// Baseline choices from the driver selection service; kept so the current choices can be
        /// reset to them later.
        /// </summary>
        private IInstallationData _defaultInstallationData;

        public InstallationItem(IXSSServices services, IPrinterItem printerItem)
        {
            _dradaTiaServices = services;
            _Printer = printerItem;
            // Any PropertyChanged raised by these setters (QueueStatus notifies) reaches no
            // handler, since nothing can have subscribed to the event yet.
            this.DesktopAppStatus = InstallationStatus.Unknown;
            this.StoreAppStatus = InstallationStatus.Unknown;
            this.DriverStatus = InstallationStatus.Unknown;
            this.QueueStatus = InstallationStatus.Unknown;
            this.WSDAStatus = InstallationStatus.Unknown;
            this.ScanStatus = InstallationStatus.Unknown;
            this.ScanConnectStatus = InstallationStatus.Unknown;

            // Descriptions start as empty strings rather than null; ErrorCode, PSPassThrough and
            // the installed driver, queue, version and scanner strings are not set here and stay
            // null until assigned.
            this.DesktopAppStatusDescription = string.Empty;
            this.DesktopAppFailureStatusDesc = string.Empty;
            this.QueueFailureStatusDesc = string.Empty;
            this.ScanFailureStatusDesc = string.Empty;
            this.DriverFailureStatusDesc = string.Empty;
            this.StoreAppStatusDescription = string.Empty;
            this.DriverStatusDescription = string.Empty;
            this.StoreAppFailureStatusDesc = string.Empty;
            this.ExtensionAssociationFailed = false;
            this.DesktopAppFileName = string.Empty;
            this.DesktopAppFilePath = string.Empty;

            this.QueueStatusDescription = string.Empty;
            this.WSDAStatusDescription = string.Empty;
            this.ScanStatusDescription = string.Empty;
            this.ScanConnectStatusDescription = string.Empty;

            // Capabilities are assigned before the defaults are requested, because
            // GetDefaultInstallationData hands this still-incomplete item to the driver selection
            // service; at that point _currentInstallationData is still null.
            this._installationCapabilities = this.GetInstallationCapabilities(services, printerItem);
            this._defaultInstallationData = this.GetDefaultInstallationData(services);

            // The current choices are built from the defaults, so both start with the same values
            // until the user changes something.
            this._currentInstallationData = new InstallationData(this._defaultInstallationData);

            // If ScanSetupInstallation is enabled, but the printer was discovered using WSD then TWAIN installation should be disabled.
            if (printerItem.deviceInfo.DiscoverMethod == MiviRa.DiscoveryTypes.WSD)
            {
                // Both the defaults and the current choices are changed, so a later
                // ResetCurrentInstallationData still keeps the scan driver off for a
                // WSD-discovered printer.
                this._defaultInstallationData.ScanDriverInstallation = InstallRequestStatus.NotDefined;
                this._currentInstallationData.ScanDriverInstallation = InstallRequestStatus.NotDefined;
            }

            // If its an IPP Only environment, don't choose the driver
            if (!_dradaTiaServices.IsIPPOnlySupportedEnvironment())
            {
                // Runs only outside an IPP-only environment; there DriverToInstall, PDLToInstall
                // and PlatformToInstall are left as the defaults made them.
                var driverItem = services.DriverSelectionService.ChooseDriver(printerItem);

                // PrinterItem returns _Printer, which was set from printerItem above, so the
                // chosen driver is stored on the same printer object.
                this.PrinterItem.DriverToInstall = driverItem;
                this._currentInstallationData.PDLToInstall = driverItem.DriverPdl;
                // Example: if the MS IPP driver has been installed and IPPQueueFoundOrIPPDisabled
                // is false, the platform is forced to UPD even when the chosen driver reports
                // another platform; otherwise the driver's own platform is used.
                if (printerItem.installedDriverPDLQueueData.HasMSIPPBeenInstalled && !printerItem.IPPQueueFoundOrIPPDisabled)
                {
                    this._currentInstallationData.PlatformToInstall = PlatformVersion.UPD;
                }
                else
                {
                    this._currentInstallationData.PlatformToInstall = driverItem.PlatformVersion;
                }
            }
        }

        /// <summary>
        /// Get the Printer Item associated with the installation item.
        /// </summary>
        public IPrinterItem PrinterItem => _Printer;

        /// <inheritdoc />
        public IInstallationCapabilitiesData InstallationCapabilities
        {
            get
            {
                return this._installationCapabilities;
            }

            private set
            {
                this._installationCapabilities = value;
            }
        }

        /// <summary>
        /// The stage properties are plain auto-properties and raise no PropertyChanged, unlike the
        /// matching state properties.
        /// </summary>
        public InstallationStage InstallationStage { get; set; }

        /// <summary>
        /// Installation State for the <see cref="IInstallationItem"/>
        /// </summary>
        public InstallationState InstallationState
        {
            get
            {
                return this._state;
            }

            set
            {
                // The equality check keeps the event from firing when the same state is set again,
                // e.g. setting the current state twice raises one event, not two.
                if (_state != value)
                {
                    _state = value;
                    this.OnPropertyChanged("InstallationState");
                }
            }
        }

        public InstallationStage InstallationStageDesktop { get; set; }

        /// <summary>
        /// Installation State for the <see cref="IInstallationItem"/>
        /// </summary>
        public InstallationState InstallationStateDesktop
        {
            get
            {
                return this._stateDesktop;
            }

            set
            {
                if (_stateDesktop != value)
                {
                    _stateDesktop = value;
                    this.OnPropertyChanged("InstallationStateDesktop");
                }
            }
        }

        public InstallationStage InstallationStageScan { get; set; }

        /// <summary>
        /// Installation State for the <see cref="IInstallationItem"/>
        /// </summary>
        public InstallationState InstallationStateScan
        {
            get
            {
                return this._stateScan;
            }

            set
            {
                if (_stateScan != value)
                {
                    _stateScan = value;
                    this.OnPropertyChanged("InstallationStateScan");
                }
            }
        }

        /// <summary>
        /// The current status message of the installation item.
        /// </summary>
        public string InstallationProgressStatus
        {
            get
            {
                return _ProgressStatus;
            }

            set
            {
                // String comparison here is by value, so assigning an equal string raises no
                // event; setting null over a non-null status does raise one.
                if (_ProgressStatus != value)
                {
                    _ProgressStatus = value;
                    this.OnPropertyChanged("InstallationProgressStatus");
                }
            }
        }

        public string InstallationProgressStatusDesktop
        {
            get
            {
                return _ProgressStatusDesktop;
            }

            set
            {
                if (_ProgressStatusDesktop != value)
                {
                    _ProgressStatusDesktop = value;
                    this.OnPropertyChanged("InstallationProgressStatusDesktop");
                }
            }
        }

        public string InstallationProgressStatusScan
        {
            get
            {
                return _ProgressStatusScan;
            }

            set
            {
                if (_ProgressStatusScan != value)
                {
                    _ProgressStatusScan = value;
                    this.OnPropertyChanged("InstallationProgressStatusScan");
                }
            }
        }

        public double InstallationProgressValue
        {
            get
            {
                return _ProgressValue;
            }

            set
            {
                // Doubles are compared exactly, so any tiny change in progress raises an event,
                // while reassigning the same number raises none.
                if (_ProgressValue != value)
                {
                    _ProgressValue = value;
                    this.OnPropertyChanged("InstallationProgressValue");
                }
            }
        }

        public DownloadStatus ApplicationDownloadStatus
        {
            get
            {
                return _downloadStatus;
            }

            set
            {
                // Same change-only notification as the progress properties; the desktop, scan and
                // extension download statuses below follow the same pattern, each with its own
                // property name.
                if (_downloadStatus != value)
                {
                    _downloadStatus = value;
                    this.OnPropertyChanged("ApplicationDownloadStatus");
                }
            }
        }

        public double InstallationProgressValueDesktop
        {
            get
            {
                return _ProgressValueDesktop;
            }

            set
            {
                if (_ProgressValueDesktop != value)
                {
                    _ProgressValueDesktop = value;
                    this.OnPropertyChanged("InstallationProgressValueDesktop");
                }
            }
        }

        public DownloadStatus ApplicationDownloadStatusDesktop
        {
            get
            {
                return _downloadStatusDesktop;
            }

            set
            {
                if (_downloadStatusDesktop != value)
                {
                    _downloadStatusDesktop = value;
                    this.OnPropertyChanged("ApplicationDownloadStatusDesktop");
                }
            }
        }

        public double InstallationProgressValueScan
        {
            get
            {
                return _ProgressValueScan;
            }

            set
            {
                if (_ProgressValueScan != value)
                {
                    _ProgressValueScan = value;
                    this.OnPropertyChanged("InstallationProgressValueScan");
                }
            }
        }

        public DownloadStatus ApplicationDownloadStatusScan
        {
            get
            {
                return _downloadStatusScan;
            }

            set
            {
                if (_downloadStatusScan != value)
                {
                    _downloadStatusScan = value;
                    this.OnPropertyChanged("ApplicationDownloadStatusScan");
                }
            }
        }

        public DownloadStatus ApplicationDownloadStatusExtension
        {
            get
            {
                return _downloadStatusExtension;
            }

            set
            {
                if (_downloadStatusExtension != value)
                {
                    _downloadStatusExtension = value;
                    this.OnPropertyChanged("ApplicationDownloadStatusExtension");
                }
            }
        }

        /// <summary>
        /// Data based upon users installation choices.
        /// </summary>
        public IInstallationData CurrentInstallationData
        {
            get
            {
                return _currentInstallationData;
            }

            set
            {
                // Replacing the current data raises no PropertyChanged, and the new object is used
                // as given, without building it from the defaults.
                _currentInstallationData = value;
            }
        }

        /// <inheritdoc />
        public InstallationStatus DesktopAppStatus { get; set; }

        /// <inheritdoc />
        public InstallationStatus StoreAppStatus { get; set; }

        /// <inheritdoc />
        public InstallationStatus DriverStatus { get; set; }

        /// <inheritdoc />
        public InstallationStatus QueueStatus
        {
            get
            {
                return _QueueStatus;
            }

            set
            {
                // Among the InstallationStatus properties, only QueueStatus notifies listeners;
                // DesktopAppStatus, DriverStatus, ScanStatus and the others change silently.
                if (_QueueStatus != value)
                {
                    _QueueStatus = value;
                    this.OnPropertyChanged("QueueStatus");
                }
            }
        }

        /// <inheritdoc />
        public InstallationStatus WSDAStatus { get; set; }

        /// <inheritdoc />
        public InstallationStatus ScanStatus { get; set; }

        /// <inheritdoc />
        public InstallationStatus ScanConnectStatus { get; set; }

        /// <inheritdoc />
        public string DesktopAppStatusDescription { get; set; }

        /// <inheritdoc />
        public string DesktopAppFailureStatusDesc { get; set; }

        /// <inheritdoc />
        public string QueueFailureStatusDesc { get; set; }

        /// <inheritdoc />
        public string StoreAppStatusDescription { get; set; }

        /// <inheritdoc />
        public string StoreAppFailureStatusDesc { get; set; }

        /// <inheritdoc />
        public string DesktopAppFileName { get; set; }

        /// <inheritdoc />
        public string DesktopAppFilePath { get; set; }

        /// <inheritdoc />
        public string DriverStatusDescription { get; set; }

        /// <inheritdoc />
        public string DriverFailureStatusDesc { get; set; }

        /// <inheritdoc />
        public string QueueStatusDescription { get; set; }

        /// <inheritdoc />
        public string WSDAStatusDescription { get; set; }

        /// <inheritdoc />
        public string ScanStatusDescription { get; set; }

        /// <inheritdoc />
        public string ScanFailureStatusDesc { get; set; }

        /// <inheritdoc />
        public string ScanConnectStatusDescription { get; set; }

        /// <inheritdoc />
        public string ErrorCode { get; set; }

        /// <summary>
        /// Flag used to determine if any failures or extension associations failed during install.
        /// For informational purposes only.
        /// </summary>
        public bool ExtensionAssociationFailed { get; set; }

        /// <summary>
        /// Plain values with no notification; unlike the description strings, the constructor does
        /// not set them, so they are null until assigned.
        /// </summary>
        public string InstalledDriver { get; set; }
        public string CreatedQueue { get; set; }
        public string DesktopVersion { get; set; }
        public string StoreAppVersion { get; set; }
        public string InstalledScanner { get; set; }
        public string InstalledScannerVersion { get; set; }

        /// <summary>
        /// Set scan to instance
        /// </summary>
        public bool SetupScanTo
        {
            // Backed by a field so that only real changes raise PropertyChanged.
            get
            {
                return _SetupScanTo;
            }

            set
            {
                if (_SetupScanTo != value)
                {
                    _SetupScanTo = value;
                    this.OnPropertyChanged("SetupScanTo");
                }
            }
        }
        /// <summary>
        /// Plain auto-properties, not set in the constructor: false, null and the enum's default
        /// value until assigned.
        /// </summary>
        public bool TelemetryInprogress { get; set; }
        public string PSPassThrough { get; set; }
        public InstallationStatus PushScanStatus { get; set; }

        /// <summary>
        /// List of <see cref="InstallationOperation"/> performed during install.
        /// For informational purposes only.
        /// </summary>
        public IEnumerable<IInstallationOperation> InstallationOperations => _InstallationOperations;
        /// <summary>
        /// Plain string, not set in the constructor, so null until assigned.
        /// </summary>
        public string DefaultInstallFlagForTelemetry { get; set; }

        /// <summary>
        /// Reset the user choices for installation.
        /// </summary>
        public void ResetCurrentInstallationData()
        {
            // Builds a fresh InstallationData from the stored defaults, dropping any user changes,
            // including a CurrentInstallationData assigned from outside; the default object itself
            // is not replaced.
            _currentInstallationData = new InstallationData(_defaultInstallationData);
        }

        /// <summary>
        /// Determine if device supports postscript
        /// </summary>
        /// <returns>true if supported
        /// false if not</returns>
        public bool DoesDeviceSupportPostscript()
        {
            // Checks the printer's own list of supported PDLs; the installation choices are not
            // consulted.
            return _Printer.SupportedPDLs.Contains(PDL.Postscript);
        }

        /// <summary>
        /// Get the <see cref="InstallationCapabilitiesData"/> based upon the device and service capabilities.
        /// </summary>
        /// <param name="dradaTia">Parent <see cref="IXSSServices"/></param>
        /// <param name="printerItem"><see cref="PrinterItem"/> associated to this installation item.</param>
        /// <returns>A new <see cref="InstallationCapabilitiesData"/>.</returns>
        private InstallationCapabilitiesData GetInstallationCapabilities(IXSSServices dradaTia, IPrinterItem printerItem)
        {
            // Takes the services and printer as arguments because it runs in the constructor,
            // where it supplies the initial value of _installationCapabilities.
            return new InstallationCapabilitiesData(dradaTia, printerItem);
        }

        /// <summary>
        /// Primarily for debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string ItemString;
            // Uses the model name when it has text; otherwise falls back to the device IP address,
            // e.g. an empty model name gives the IP address followed by " - " and the state name.
            if (this._Printer.ModelName != null && this._Printer.ModelName.Length > 0)
            {
                ItemString = this._Printer.ModelName;
            }
            else
            {
                ItemString = this._Printer.deviceInfo.IPAddress;
            }
            // Appends the general InstallationState only; the desktop and scan states are not
            // shown.
            ItemString += " - " + this.InstallationState.ToString();
            return ItemString;
        }

        /// <summary>
        /// Update the queue name and make sure its unique.
        /// </summary>
        /// <param name="name">If name is null, queue name will not be unique, but was user selection of queue name.</param>
        public void UpdateQueueName(string name = null)
        {
            // Null and empty are treated alike: both mean the caller supplied no name.
            if (string.IsNullOrEmpty(name))
            {
                if (!this.PrinterItem.QueueToInstall.UserUpdatedQueueName)
                {                   
                    // The generated name is built from the device name, model name and the
                    // currently chosen PDL, so it reflects CurrentInstallationData at the time of
                    // the call.
                    this.PrinterItem.QueueToInstall.Name = _dradaTiaServices.QueueService.CreateUniqueQueueName(_Printer.deviceInfo.Name, this._Printer.ModelName, this.CurrentInstallationData.PDLToInstall);
                }
            }
            else
            {
               // With an explicit name, the queue service decides whether the user's name must be
               // altered to stay unique; UserUpdatedQueueName is neither checked nor changed here.
               this.PrinterItem.QueueToInstall.Name = _dradaTiaServices.QueueService.CreateUniqueQueueNameWithUserIntendedIfRequired(name);
            }           
        }

        /// <summary>
        /// Get the default installation options.
        /// </summary>
        /// <param name="service">Parent <see cref="IXSSServices"/>.</param>
        /// <returns>a new default <see cref="IInstallationData"/>.</returns>
        private IInstallationData GetDefaultInstallationData(IXSSServices service)
        {
            // Passes this item, still under construction, to the service; only the printer, the
            // services and the capability data have been set when this runs.
            return service.DriverSelectionService.GetDefaultInstallationData(this);
        }

        /// <summary>
        /// Event raised when a property on this object is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Property Name, when null, effective raises an event for every property on the class</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Reading the event into a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // Each call allocates new event args carrying the property name given by the
                // setter, so listeners can tell which property changed.
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Add an <see cref="InstallationOperation"/> to the list of performed operations on this installation item.
        /// </summary>
        /// <param name="op"><see cref="InstallationOperation"/> that has occured during installation.</param>
        public void AddInstallationOperation(IInstallationOperation op)
        {
            // No null or duplicate check; operations are kept in the order added. Adding an
            // InstallationOperation struct boxes a copy, so later changes to the caller's struct
            // variable do not alter the stored entry.
            this._InstallationOperations.Add(op);
        }
        /// <summary>
        /// <see cref="InstallationOperation"/> is a utility class that records what operations happened
        /// during installation.  An example might be an extension installation.
        /// </summary>
        public struct InstallationOperation : IInstallationOperation
        {
            /// <summary>
            /// Operation that occured
            /// </summary>
            /// <seealso cref="PrileRen.Enums.OperationType"/>
            public OperationType OperationType { get; set; }

            /// <summary>
            /// The status of the operation that occured
            /// </summary>
            /// <seealso cref="PrileRen.Enums.InstallationStatus"/>
            public InstallationStatus OperationStatus { get; set; }

            /// <summary>
            /// A text description of the operation that has happened.
            /// </summary>
            public string Text { get; set; }
            /// <summary>
            /// A version of the item if applicable.
            /// </summary>
            public string Version { get; set; }
        }
    }
}
