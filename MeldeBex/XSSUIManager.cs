using System;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;
using BrisaLin;
using MeldeBex.ViewModel;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex
{
    /// <summary>
    /// Joins the main window, the pages and the services: it holds the services, the state
    /// manager, the printer list, the command line and the flags the pages bind to.
    /// </summary>
    public class XSSUIManager : INotifyPropertyChanged
    {
        private IContentContainer _contentContainer;

        public XSSUIManager(IContentContainer contentContainer)
        {
            _contentContainer = contentContainer;
            StateManager = new StateManager(this, contentContainer);
            PrinterManager = new PrinterManager(this);
            ShieldIconPath = UpdateShieldIconSource();
        }

        public IXSSServices dradaTiaServices { get; set; }
        public StateManager StateManager { get; }
        public PrinterManager PrinterManager { get; }
        public CmdLineArgumentsHandler CmdLineArgs { get; set; }

        /// <summary>
        /// The manifest chosen through the manifest picker; null until one is chosen.
        /// </summary>
        public ManifestInfo ReloadXML { get; set; }

        public bool NeedInternetAccess { get; set; }
        public bool HasInternetAccess { get; set; }

        /// <summary>
        /// Starts the program: an unsupported Windows version gets its warning, otherwise the
        /// connectivity and manifest check runs.
        /// </summary>
        public void Initialize()
        {
            TalriraLogger.Instance.LogMessage("XSSUIManager::Initialize");
            if (OperatingSystemHelper.GetCurrentOSType() == OSTypes.Unsupported)
            {
                StateManager.GoToState(DradatiaState.UNSUPPORTED_OS);
                return;
            }
            StateManager.GoToState(DradatiaState.CONNECTING_OBREFEN_NETWORK);
        }

        /// <summary>
        /// Sets HasInternetAccess from whether any network connection is up.
        /// </summary>
        public void CanUserAccessInternet()
        {
            HasInternetAccess = NetworkInterface.GetIsNetworkAvailable();
            TalriraLogger.Instance.LogMessage($"XSSUIManager::CanUserAccessInternet {HasInternetAccess}");
        }

        /// <summary>
        /// Runs after the connectivity check when the public manifest had to be downloaded.
        /// </summary>
        public void StartDownloadPrerequisitesFiles()
        {
            if (!HasInternetAccess)
            {
                StateManager.GoToState(DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR);
                return;
            }
            ContinueWithoutInternetConnectivity();
        }

        /// <summary>
        /// Decides the page that follows the connectivity check from the manifest result: the
        /// manifest warnings, or discovery and the licence terms (skipped with -autoaccept), or
        /// after a manifest reload the printer list.
        /// </summary>
        public void ContinueWithoutInternetConnectivity()
        {
            IManifestResult manifestResult = dradaTiaServices?.Manifest?.GetManifestResult();
            TalriraLogger.Instance.LogMessage($"XSSUIManager::ContinueWithoutInternetConnectivity manifest {manifestResult?.Result}");
            // The services cannot be built from a manifest that failed to load: a downloaded one
            // is a connection error, a local one a manifest error.
            if (dradaTiaServices == null || manifestResult == null)
            {
                StateManager.GoToState(NeedInternetAccess ? DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR : DradatiaState.MANIFEST_ERROR);
                return;
            }
            switch (manifestResult.Result)
            {
                case ManifestParseResults.Success:
                case ManifestParseResults.ProdManifest:
                case ManifestParseResults.PassLocalManifestSmartStartVersion2:
                    break;
                case ManifestParseResults.MANIFEST_WARN_INVALID_VERSION:
                case ManifestParseResults.MANIFEST_ERROR_INVALID_VERSION:
                    StateManager.GoToState(DradatiaState.UPDATE_REQUIRED);
                    return;
                default:
                    StateManager.GoToState(DradatiaState.MANIFEST_ERROR);
                    return;
            }

            if (StateManager._currentState == DradatiaState.MANIFEST_RELOAD)
            {
                StateManager.GoToState(DradatiaState.PRINTER_SELECTION, true);
                return;
            }

            // Only a normal run lists the network's printers; a targeted run searches its target.
            if (CmdLineArgs.Mode == DRADATIAMode.NORMAL)
            {
                PrinterManager.StartDeviceDiscovery();
                UpdateDiscoveryState(true);
            }

            if (!CmdLineArgs.AutoAccept)
            {
                StateManager.GoToState(DradatiaState.EULA);
            }
            else if (CmdLineArgs.Mode == DRADATIAMode.NORMAL)
            {
                StateManager.GoToState(DradatiaState.PRINTER_SELECTION);
            }
            else if (CmdLineArgs.OfflineInstall)
            {
                StateManager.GoToState(DradatiaState.ADVANCED_INSTALL);
            }
            else
            {
                StateManager.GoToState(DradatiaState.MANUAL_SEARCH);
            }
        }

        /// <summary>
        /// Sizes a progress ring for a control of the given width.
        /// </summary>
        public ProgressRingData CalculateProgressRingData(double width)
        {
            if (double.IsNaN(width) || width <= 0)
            {
                width = 48;
            }
            double diameter = width / 8;
            return new ProgressRingData
            {
                Width = width,
                EllipseDiameter = diameter,
                Radius = (width - diameter) / 2,
                EllipseOffset = diameter / 2
            };
        }

        #region Discovery state

        bool _isDiscoveryInProgress;

        /// <summary>
        /// True while printer or queue discovery runs; the printer list shows its progress ring
        /// then, and its "don't see your printer" button otherwise.
        /// </summary>
        public bool IsDiscoveryInProgress
        {
            get { return _isDiscoveryInProgress; }
            set
            {
                _isDiscoveryInProgress = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DiscoveryProgressVisibility));
                OnPropertyChanged(nameof(DiscoveryCompletedVisibility));
            }
        }

        public Visibility DiscoveryProgressVisibility => IsDiscoveryInProgress ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DiscoveryCompletedVisibility => IsDiscoveryInProgress ? Visibility.Collapsed : Visibility.Visible;

        public void UpdateDiscoveryState(bool isDiscoveryInProgress)
        {
            IsDiscoveryInProgress = isDiscoveryInProgress;
            _contentContainer.UpdateDiscoveryState();
        }

        /// <summary>
        /// Reads the discovery state again from the services.
        /// </summary>
        public void ForceUpdateDiscoveryState()
        {
            bool active = dradaTiaServices != null && (dradaTiaServices.DeviceDiscoveryService.IsActive || dradaTiaServices.QueueService.QueueDiscoveryInProgress);
            UpdateDiscoveryState(active);
        }

        #endregion

        #region Printer search box

        Visibility _searchPrinter = Visibility.Collapsed;
        string _searchPrinterText = string.Empty;

        public Visibility SearchPrinter
        {
            get { return _searchPrinter; }
            set
            {
                _searchPrinter = value;
                OnPropertyChanged();
            }
        }

        public string SearchPrinterText
        {
            get { return _searchPrinterText; }
            set
            {
                _searchPrinterText = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Theme

        string _shieldIconPath;
        double _headerBarHeight = 90;

        /// <summary>
        /// The file of the shield icon shown on buttons that need an administrator password.
        /// </summary>
        public string ShieldIconPath
        {
            get { return _shieldIconPath; }
            set
            {
                _shieldIconPath = value;
                OnPropertyChanged();
            }
        }

        public double HeaderBarHeight
        {
            get { return _headerBarHeight; }
            set
            {
                _headerBarHeight = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes Windows' shield icon to a file in the temporary folder once and returns its
        /// path; empty when it cannot be written.
        /// </summary>
        public string UpdateShieldIconSource()
        {
            string path = Path.Combine(Path.GetTempPath(), "MeldeBexShield.png");
            try
            {
                if (!File.Exists(path))
                {
                    using (System.Drawing.Bitmap bitmap = System.Drawing.SystemIcons.Shield.ToBitmap())
                    {
                        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("XSSUIManager::UpdateShieldIconSource " + ex.Message);
                return string.Empty;
            }
            return path;
        }

        /// <summary>
        /// Scroll bars take their background from the control brush, so it follows the theme's
        /// page background.
        /// </summary>
        public void UpdateScrollbarBackGround()
        {
            object background = Application.Current.Resources["UsercontrolBackgroundColor"];
            if (background != null)
            {
                Application.Current.Resources[SystemColors.ControlBrushKey] = background;
            }
        }

        /// <summary>
        /// Makes every binding to this object read its value again after a theme change.
        /// </summary>
        public void UpdateSvgSource()
        {
            OnPropertyChanged(string.Empty);
        }

        #endregion

        #region Advanced install popups

        bool _queueNamePopupOpen;
        bool _queueNameDuplicatePopupOpen;
        bool _platformPopupOpen;
        bool _passThroughPopupOpen;
        bool _pdlPopupOpen;
        bool _scanPopupOpen;
        bool _storeAppPopupOpen;

        public bool QueueNamePopupOpen { get { return _queueNamePopupOpen; } set { _queueNamePopupOpen = value; OnPropertyChanged(); } }
        public bool QueueNameDuplicatePopupOpen { get { return _queueNameDuplicatePopupOpen; } set { _queueNameDuplicatePopupOpen = value; OnPropertyChanged(); } }
        public bool PlatformPopupOpen { get { return _platformPopupOpen; } set { _platformPopupOpen = value; OnPropertyChanged(); } }
        public bool PassThroughPopupOpen { get { return _passThroughPopupOpen; } set { _passThroughPopupOpen = value; OnPropertyChanged(); } }
        public bool PDLPopupOpen { get { return _pdlPopupOpen; } set { _pdlPopupOpen = value; OnPropertyChanged(); } }
        public bool ScanPopupOpen { get { return _scanPopupOpen; } set { _scanPopupOpen = value; OnPropertyChanged(); } }
        public bool StoreAppPopupOpen { get { return _storeAppPopupOpen; } set { _storeAppPopupOpen = value; OnPropertyChanged(); } }

        /// <summary>
        /// Closes the advanced install popups and opens the one of the context (NONE opens none).
        /// The pass-through popup lies on the print system popup: its context toggles it and
        /// leaves the print system popup open.
        /// </summary>
        public void CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext context)
        {
            if (context == PopupContext.PASSTHROUGH)
            {
                PassThroughPopupOpen = !PassThroughPopupOpen;
                return;
            }
            QueueNamePopupOpen = context == PopupContext.QUEUE_NAME;
            QueueNameDuplicatePopupOpen = context == PopupContext.DUPLICATE_QUEUENAME;
            PlatformPopupOpen = context == PopupContext.PLATEFORM;
            PassThroughPopupOpen = false;
            PDLPopupOpen = context == PopupContext.PDL;
            ScanPopupOpen = context == PopupContext.SCAN;
            StoreAppPopupOpen = context == PopupContext.STOREAPP;
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
