/*
 * Backs the advanced install page for the selected printer. The constructor finds or creates that
 * printer, forces a custom queue install on its installation item and works out which print
 * systems the capabilities allow. It takes the starting print system and PDL from the printer's
 * recommendation and falls back when the recommended system is not allowed. Every Chosen* setter
 * writes straight into the installation data and the printer options, so the committed values and
 * what will be installed stay in step. The UI* values only drive the popup controls, and the AD*
 * strings are the summary labels. Changing the print system recomputes the allowed PDLs and may
 * replace the PDL.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrisaLin;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the advanced install page: print system, queue name, driver PDL, scan
    /// driver and app. Each committed choice (Chosen*) is written into the installation data;
    /// the UIChosen* values belong to the open popup until it is saved.
    /// </summary>
    public class AdvancedInstallVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;
        /// <summary>
        /// Public fields that the page reads; both are set once in the constructor.
        /// </summary>
        public IPrinterItem _selectedPrinter;
        public IInstallationItem _installationItem;

        /// <summary>
        /// An offline install started from the command line (-offlineinstall -model=) adds its
        /// model as an offline printer first; such a printer keeps the installation item made for
        /// it, every other printer gets a custom install.
        /// </summary>
        public AdvancedInstallVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            IXSSServices services = _xSSUIManager.dradaTiaServices;
            _selectedPrinter = services.GetSelectedPrinter();
            // Only an offline run looks up the command-line model. With no matching name nothing
            // is added, and the selection is read again only after an offline printer has been
            // added.
            if (_selectedPrinter == null && _xSSUIManager.CmdLineArgs.OfflineInstall)
            {
                IPrinterModel printerModel = services.Manifest.GetPrinterModels().FirstOrDefault(m => m.Name == _xSSUIManager.CmdLineArgs.Model);
                TalriraLogger.Instance.LogMessage($"AdvancedInstallVM::AdvancedInstallVM offline model {_xSSUIManager.CmdLineArgs.Model} found={printerModel != null}");
                if (printerModel != null)
                {
                    _xSSUIManager.PrinterManager.AddOfflinePrinter(printerModel);
                    _selectedPrinter = services.GetSelectedPrinter();
                }
            }
            // When the installation item already belongs to this printer and is marked as an
            // offline install, OnCustomInstall is skipped and the item's data is kept. An online
            // printer, a missing item, or an item made for another printer calls OnCustomInstall
            // first.
            if (!(services.InstallationItem?.PrinterItem == _selectedPrinter && services.InstallationItem.CurrentInstallationData.OfflineInstall))
            {
                _selectedPrinter.OnCustomInstall();
            }
            // The item is read after the possible OnCustomInstall call, so the item used is
            // whatever the services hold at that point. Both flags are then forced on, whatever
            // the item's data held before.
            _installationItem = services.InstallationItem;
            _installationItem.CurrentInstallationData.CustomInstall = true;
            _installationItem.CurrentInstallationData.InstallQueue = true;

            IInstallationCapabilitiesData capabilities = _installationItem.InstallationCapabilities;
            // V3 is offered when its capabilities list any PDL. V4 also needs the model not to be
            // limited to V3 GPD. IPP needs the services to permit IPP queues and the printer's
            // IPPQueueFoundOrIPPDisabled flag to be false.
            AllowV3 = capabilities.V3Data.SupportedPDLs.Count > 0;
            AllowV4 = !capabilities.IsOnlyV3GPD && capabilities.V4Data.SupportedPDLs.Count > 0;
            AllowIPP = services.AllowIPPQueueInstall && !_selectedPrinter.IPPQueueFoundOrIPPDisabled;
            Type3Label = TextResources.TextResources.IDS_TYPE3;
            Type4Label = TextResources.TextResources.IDS_TYPE4;
            TypeIPPLabel = TextResources.TextResources.IDS_TYPE_IPP;
            PSLabel = TextResources.TextResources.IDS_PS;
            PCL6Label = TextResources.TextResources.IDS_PCL6;
            PCLmLabel = TextResources.TextResources.IDS_PCLM;

            PlatformVersion platform = _selectedPrinter.RecommendedPlatformVersion;
            // The recommended print system is kept only when it is allowed. Otherwise the first
            // allowed of V4, V3 and IPP is used, or NONE when none is allowed. Example: a V4
            // recommendation on a model with IsOnlyV3GPD and some V3 PDLs gives V3.
            if (!((platform == PlatformVersion.V4 && AllowV4) || (platform == PlatformVersion.V3 && AllowV3) || (platform == PlatformVersion.IPP && AllowIPP)))
            {
                platform = AllowV4 ? PlatformVersion.V4 : AllowV3 ? PlatformVersion.V3 : AllowIPP ? PlatformVersion.IPP : PlatformVersion.NONE;
            }
            // The PDL is set first, because a print system that does not offer it replaces it.
            ChosenPDL = UIChosenPDL = _selectedPrinter.RecommendedPDL;
            // The ChosenPlatform setter writes the platform into the installation data and fills
            // the Allow* PDL flags. For V3 or V4 it also swaps in that system's default PDL when
            // the recommended PDL is not offered. The PDL label below reads ChosenPDL afterwards,
            // so it shows any swap.
            ChosenPlatform = UIChosenPlatform = platform;
            // With NONE the summary shows the text for not installing a new queue.
            ADPrintSystem = platform == PlatformVersion.V4 ? Type4Label : platform == PlatformVersion.V3 ? Type3Label : platform == PlatformVersion.IPP ? TypeIPPLabel : TextResources.TextResources.IDS_DO_NOT_INSTALL_NEW;
            ADDriverPDL = GetPDLLabel(ChosenPDL);

            // The scan driver and the app start as install whenever the capabilities support them;
            // their setters turn the choice into YES or NO in the installation data.
            ChosenScan = UIChosenScan = capabilities.IsScanSupported ? InstallStatus.INSTALL : InstallStatus.DO_NOT_INSTALL;
            ADScanInstall = ChosenScan == InstallStatus.INSTALL ? TextResources.TextResources.IDS_INSTALL : TextResources.TextResources.IDS_DO_NOT_INSTALL;
            ChosenStoreApp = UIChosenStoreApp = capabilities.IsStoreAppSupported ? InstallStatus.INSTALL : InstallStatus.DO_NOT_INSTALL;
            ADStoreAppInstall = ChosenStoreApp == InstallStatus.INSTALL ? TextResources.TextResources.IDS_INSTALL_RECOMMENDED : TextResources.TextResources.IDS_DO_NOT_INSTALL;

            ADPrintQueueName = ADPrintQueueNameAuto = _selectedPrinter.QueueToInstall.Name;
            // Installing a driver needs administrator rights unless the recommended one is there.
            ShieldIconVisibility = (!App.IsAppRunningAsAdmin && !_selectedPrinter.installedDriverPDLQueueData.RecommendedDriverFound) ? Visibility.Visible : Visibility.Collapsed;
            TalriraLogger.Instance.LogMessage($"AdvancedInstallVM::AdvancedInstallVM {_selectedPrinter.FriendlyName} platform={ChosenPlatform} pdl={ChosenPDL} scan={ChosenScan} app={ChosenStoreApp} queue={ADPrintQueueName}");
        }

        /// <summary>
        /// Any PDL without a label of its own falls back to the enum's name.
        /// </summary>
        private string GetPDLLabel(PDL pdl)
        {
            switch (pdl)
            {
                case PDL.PS:
                    return PSLabel;
                case PDL.PCL6:
                    return PCL6Label;
                case PDL.PCLm:
                    return PCLmLabel;
                default:
                    return pdl.ToString();
            }
        }

        /// <summary>
        /// The PDLs the chosen print system offers; the IPP class driver has its own.
        /// </summary>
        private void UpdateAllowedPDLs()
        {
            // Any system other than V3, including IPP and NONE, reads the V4 data here. Each flag
            // raises PropertyChanged, so the PDL buttons' enabled state follows the chosen system.
            IPlatformVersionData data = ChosenPlatform == PlatformVersion.V3 ? _installationItem.InstallationCapabilities.V3Data : _installationItem.InstallationCapabilities.V4Data;
            AllowPS = data.SupportedPDLs.Contains(PDL.PS);
            AllowPCL6 = data.SupportedPDLs.Contains(PDL.PCL6);
            AllowPCLM = data.SupportedPDLs.Contains(PDL.PCLm);
        }

        public void UpdateProgressRingData(ProgressRingData progressRingData)
        {
            // The value is stored and announced so the page's binding can show the progress ring.
            ProgressRingData = progressRingData;
        }

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when no name is passed, but every setter in this
        /// class passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _ADPrintSystem;
        string _ADPrintQueueName;
        string _ADDriverPDL;
        string _ADScanInstall;
        string _ADStoreAppInstall;
        PlatformVersion _ChosenPlatform;
        PlatformVersion _UIChosenPlatform;
        PDL _ChosenPDL;
        PDL _UIChosenPDL;
        InstallStatus _ChosenScan;
        InstallStatus _UIChosenScan;
        InstallStatus _ChosenStoreApp;
        InstallStatus _UIChosenStoreApp;
        bool _AllowPS;
        bool _AllowPCL6;
        bool _AllowPCLM;
        Visibility _ShieldIconVisibility;
        ProgressRingData _ProgressRingData;

        public string ADPrintSystem
        {
            get { return _ADPrintSystem; }
            set { _ADPrintSystem = value; OnPropertyChanged(nameof(ADPrintSystem)); }
        }
        public string ADPrintQueueName
        {
            get { return _ADPrintQueueName; }
            set { _ADPrintQueueName = value; OnPropertyChanged(nameof(ADPrintQueueName)); }
        }
        /// <summary>
        /// The last accepted queue name.
        /// </summary>
        public string ADPrintQueueNameAuto { get; set; }
        public string ADDriverPDL
        {
            get { return _ADDriverPDL; }
            set { _ADDriverPDL = value; OnPropertyChanged(nameof(ADDriverPDL)); }
        }
        public string ADScanInstall
        {
            get { return _ADScanInstall; }
            set { _ADScanInstall = value; OnPropertyChanged(nameof(ADScanInstall)); }
        }
        public string ADStoreAppInstall
        {
            get { return _ADStoreAppInstall; }
            set { _ADStoreAppInstall = value; OnPropertyChanged(nameof(ADStoreAppInstall)); }
        }

        /// <summary>
        /// NONE installs no new queue. A PDL the new print system does not offer gives way to its
        /// default PDL.
        /// </summary>
        public PlatformVersion ChosenPlatform
        {
            get { return _ChosenPlatform; }
            set
            {
                _ChosenPlatform = value;
                _installationItem.CurrentInstallationData.PlatformToInstall = value;
                // NONE turns off the queue install that the constructor forced on; any other value
                // turns it back on.
                _installationItem.CurrentInstallationData.InstallQueue = value != PlatformVersion.NONE;
                _selectedPrinter.PrinterOptions.SelectedPlatformVersion = value;
                UpdateAllowedPDLs();
                // The PDL check uses the Allow* flags just recomputed. Example: switching to V3
                // while ChosenPDL is PCLm and V3 lacks PCLm sets both PDL values to V3's default
                // PDL and relabels it. For IPP or NONE the PDL is left alone.
                if ((value == PlatformVersion.V3 || value == PlatformVersion.V4) && !((ChosenPDL == PDL.PS && AllowPS) || (ChosenPDL == PDL.PCL6 && AllowPCL6) || (ChosenPDL == PDL.PCLm && AllowPCLM)))
                {
                    IPlatformVersionData data = value == PlatformVersion.V3 ? _installationItem.InstallationCapabilities.V3Data : _installationItem.InstallationCapabilities.V4Data;
                    // Setting UIChosenPDL as well keeps the popup's radio buttons on the
                    // replacement PDL.
                    ChosenPDL = UIChosenPDL = data.DefaultPDL;
                    ADDriverPDL = GetPDLLabel(ChosenPDL);
                }
                OnPropertyChanged(nameof(ChosenPlatform));
            }
        }
        public PlatformVersion UIChosenPlatform
        {
            get { return _UIChosenPlatform; }
            set { _UIChosenPlatform = value; OnPropertyChanged(nameof(UIChosenPlatform)); }
        }
        public PDL ChosenPDL
        {
            get { return _ChosenPDL; }
            set
            {
                _ChosenPDL = value;
                // Every set writes to the installation data and the printer options, even when the
                // value is the same.
                _installationItem.CurrentInstallationData.PDLToInstall = value;
                _selectedPrinter.PrinterOptions.SelectedPDL = value;
                OnPropertyChanged(nameof(ChosenPDL));
            }
        }
        /// <summary>
        /// PDL has several names for one value, so its radio buttons bind to the three flags
        /// below rather than to the enum's name.
        /// </summary>
        public PDL UIChosenPDL
        {
            get { return _UIChosenPDL; }
            set
            {
                // Only the popup value changes here; nothing in this setter copies it to ChosenPDL
                // or the installation data.
                _UIChosenPDL = value;
                OnPropertyChanged(nameof(UIChosenPDL));
                // The three flags are derived from this value, so each change notifies them as
                // well.
                OnPropertyChanged(nameof(IsPSChosen));
                OnPropertyChanged(nameof(IsPCL6Chosen));
                OnPropertyChanged(nameof(IsPCLmChosen));
            }
        }
        public bool IsPSChosen
        {
            get { return UIChosenPDL == PDL.PS; }
            // A radio button that is being cleared sets false, which is ignored; only the button
            // that is turned on changes the value.
            set { if (value) { UIChosenPDL = PDL.PS; } }
        }
        public bool IsPCL6Chosen
        {
            get { return UIChosenPDL == PDL.PCL6; }
            set { if (value) { UIChosenPDL = PDL.PCL6; } }
        }
        public bool IsPCLmChosen
        {
            get { return UIChosenPDL == PDL.PCLm; }
            set { if (value) { UIChosenPDL = PDL.PCLm; } }
        }
        public InstallStatus ChosenScan
        {
            get { return _ChosenScan; }
            set
            {
                _ChosenScan = value;
                // Anything other than INSTALL maps to NO.
                _installationItem.CurrentInstallationData.ScanDriverInstallation = value == InstallStatus.INSTALL ? InstallRequestStatus.YES : InstallRequestStatus.NO;
                OnPropertyChanged(nameof(ChosenScan));
            }
        }
        public InstallStatus UIChosenScan
        {
            get { return _UIChosenScan; }
            set { _UIChosenScan = value; OnPropertyChanged(nameof(UIChosenScan)); }
        }
        public InstallStatus ChosenStoreApp
        {
            get { return _ChosenStoreApp; }
            set
            {
                _ChosenStoreApp = value;
                _installationItem.CurrentInstallationData.StoreAppInstallation = value == InstallStatus.INSTALL ? InstallRequestStatus.YES : InstallRequestStatus.NO;
                OnPropertyChanged(nameof(ChosenStoreApp));
            }
        }
        public InstallStatus UIChosenStoreApp
        {
            get { return _UIChosenStoreApp; }
            set { _UIChosenStoreApp = value; OnPropertyChanged(nameof(UIChosenStoreApp)); }
        }

        /// <summary>
        /// These read the printer on each access and raise no change notice.
        /// </summary>
        public string FriendlyName => _selectedPrinter.FriendlyName;
        public string ModelName => _selectedPrinter.ModelName;
        public string Location => _selectedPrinter.Location;

        public string Type3Label { get; }
        public string Type4Label { get; }
        public string TypeIPPLabel { get; }
        public string PSLabel { get; }
        public string PCL6Label { get; }
        public string PCLmLabel { get; }

        /// <summary>
        /// Fixed in the constructor; the page cannot change which print systems are offered.
        /// </summary>
        public bool AllowV3 { get; }
        public bool AllowV4 { get; }
        public bool AllowIPP { get; }
        public bool AllowPS
        {
            get { return _AllowPS; }
            set { _AllowPS = value; OnPropertyChanged(nameof(AllowPS)); }
        }
        public bool AllowPCL6
        {
            get { return _AllowPCL6; }
            set { _AllowPCL6 = value; OnPropertyChanged(nameof(AllowPCL6)); }
        }
        public bool AllowPCLM
        {
            get { return _AllowPCLM; }
            set { _AllowPCLM = value; OnPropertyChanged(nameof(AllowPCLM)); }
        }

        public Visibility ShieldIconVisibility
        {
            get { return _ShieldIconVisibility; }
            set { _ShieldIconVisibility = value; OnPropertyChanged(nameof(ShieldIconVisibility)); }
        }
        public ProgressRingData ProgressRingData
        {
            get { return _ProgressRingData; }
            set { _ProgressRingData = value; OnPropertyChanged(nameof(ProgressRingData)); }
        }
        #endregion

        /// <summary>
        /// Empty, so StateManager's call when the page is replaced does nothing here.
        /// </summary>
        public void OnClose()
        {
        }

        public void Refresh()
        {
        }
    }
}
