/*
 * Runs and displays one printer installation. The constructor only shows the first two bars.
 * InitializeControlsWithPrinterItem must then be called once: it reads the selected printer, may
 * relaunch elevated and stop, and chooses or prepares the installation item. It then subscribes to
 * the item's property changes and the service's completion event, and starts the update or install
 * operation. Each item property change is mapped, under a lock, onto one of six
 * InstallProgressData bars. When the completion event reports this item, the page re-sorts the
 * printer list and moves to install complete on the UI thread; OnClose removes both subscriptions.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the installation page. It starts the installation (quick, advanced or
    /// update, after the page it came from), follows the installation item's states on one
    /// progress bar per component and moves on to install complete when the service reports the
    /// end.
    /// </summary>
    public class InstallationVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;
        IPrinterItem _selectedPrinter;
        /// <summary>
        /// Assigned only after the relaunch check, so it stays null when this copy relaunches;
        /// OnClose checks for that.
        /// </summary>
        IInstallationItem _installationItem;
        /// <summary>
        /// Kept so OnClose can remove the same delegate; it is null until
        /// InitializeControlsWithPrinterItem subscribes.
        /// </summary>
        EventHandler<IPrinterInstallationCompleteEventArgs> _installationComplete;

        public InstallationVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            // ReadyTo and Driver start visible. The other bars stay collapsed until their
            // component's first Start or Finish, except Queue, whose visibility
            // InitializeControlsWithPrinterItem sets directly.
            ReadyTo.Visibility = Visibility.Visible;
            Driver.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A non-elevated copy whose printer needs administrator rights starts again elevated
        /// with the printer's relaunch arguments instead.
        /// </summary>
        public void InitializeControlsWithPrinterItem()
        {
            _selectedPrinter = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
            // The names are copied before the elevation check, so they are filled in even when the
            // method relaunches and returns.
            FriendlyName = _selectedPrinter.FriendlyName;
            ModelName = _selectedPrinter.ModelName;
            Location = _selectedPrinter.Location;

            if (!App.IsAppRunningAsAdmin && _selectedPrinter.RestartRequired)
            {
                TalriraLogger.Instance.LogMessage("InstallationVM::InitializeControlsWithPrinterItem relaunching as admin: " + _selectedPrinter.RelaunchArguments);
                // Returns right after asking for the elevated copy. In that case no item is
                // chosen, nothing is subscribed and nothing is installed by this copy.
                App.RunAsAdmin(_selectedPrinter.RelaunchArguments);
                return;
            }

            // A null previous state fails both comparisons below and so takes the quick install
            // path.
            DradatiaState? previousState = _xSSUIManager.StateManager._previousState;
            // The advanced install and update pages have prepared the installation item; any
            // other way here is a quick install, which always installs a queue.
            if (previousState != DradatiaState.UPDATE && (previousState != DradatiaState.ADVANCED_INSTALL || _xSSUIManager.dradaTiaServices.InstallationItem == null))
            {
                // From UPDATE nothing is prepared here. From ADVANCED_INSTALL the existing item is
                // used unless it is null. For example, arriving from ADVANCED_INSTALL with no
                // prepared item still runs OnQuickInstall and forces the queue on.
                _selectedPrinter.OnQuickInstall();
                _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.InstallQueue = true;
            }
            _installationItem = _xSSUIManager.dradaTiaServices.InstallationItem;
            // The queue bar is shown up front only when a queue will be installed. Otherwise it
            // stays collapsed unless a queue state later calls Start or Finish on it.
            Queue.Visibility = _installationItem.CurrentInstallationData.InstallQueue ? Visibility.Visible : Visibility.Collapsed;
            TalriraLogger.Instance.LogMessage($"InstallationVM::InitializeControlsWithPrinterItem {FriendlyName} from {previousState} queue={_installationItem.CurrentInstallationData.InstallQueue} custom={_installationItem.CurrentInstallationData.CustomInstall}");

            // Subscribed before either operation starts, so the first state changes reach the
            // bars.
            _installationItem.PropertyChanged += OnInstallationPropertyChanged;
            _installationComplete = (s, a) =>
            {
                // The service event can carry another item; only this page's item moves the page
                // on.
                if (a.InstalledItem != _installationItem)
                {
                    return;
                }
                // Invoke runs the page change on the UI thread and blocks the thread that raised
                // the event until it is done. The list position is reset to 0 and the list
                // re-sorted before install complete is shown.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _xSSUIManager.PrinterManager.SelectedPrinterItemPosition = 0;
                    _xSSUIManager.PrinterManager.SortDiscoveredPrinters();
                    _xSSUIManager.StateManager.GoToState(DradatiaState.INSTALL_COMPLETE);
                });
            };
            _xSSUIManager.dradaTiaServices.InstallationService.PrinterInstallationComplete += _installationComplete;

            if (previousState == DradatiaState.UPDATE)
            {
                // An update runs on the calling thread with no callback, unlike the installation
                // below, which goes to a worker task.
                _xSSUIManager.dradaTiaServices.InstallationService.PerformUpdateOperation(_installationItem);
                return;
            }
            // The service waits for the whole installation, so it runs off the UI thread.
            Task.Run(() =>
            {
                // The callback only logs; the page moves on through the completion event, not
                // through this callback.
                _xSSUIManager.dradaTiaServices.InstallationService.PerformInstallationOperation(_installationItem, (_token) =>
                {
                    TalriraLogger.Instance.LogMessage("InstallationVM PerformInstallationOperation completed");
                });
            });
        }

        /// <summary>
        /// Maps the item's states and progress onto the component bars: the driver, queue and
        /// app states share InstallationState (the stage tells whose progress value it is), the
        /// desktop application and the scan driver have their own.
        /// </summary>
        private void OnInstallationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // _lock is static, so the handlers of every InstallationVM instance take turns on it.
            // This keeps a bar's read-then-write steps, such as Advance's Math.Max, from
            // interleaving when events come from different threads.
            lock (_lock)
            {
                // Names are compared as plain strings; any other property name matches no case and
                // changes nothing.
                switch (e.PropertyName)
                {
                    case "InstallationState":
                        OnInstallationState(_installationItem.InstallationState);
                        break;
                    case "InstallationStateDesktop":
                        OnDesktopState(_installationItem.InstallationStateDesktop);
                        break;
                    case "InstallationStateScan":
                        OnScanState(_installationItem.InstallationStateScan);
                        break;
                    case "InstallationProgressValue":
                    case "InstallationProgressStatus":
                        // The shared progress goes to whichever of Driver, Queue or StoreApp the
                        // current stage names. In any other stage GetStageProgress returns null
                        // and the update is dropped.
                        GetStageProgress()?.Advance(_installationItem.InstallationProgressValue, _installationItem.InstallationProgressStatus);
                        break;
                    case "InstallationProgressValueDesktop":
                    case "InstallationProgressStatusDesktop":
                        Desktop.Advance(_installationItem.InstallationProgressValueDesktop, _installationItem.InstallationProgressStatusDesktop);
                        break;
                    case "InstallationProgressValueScan":
                    case "InstallationProgressStatusScan":
                        Scan.Advance(_installationItem.InstallationProgressValueScan, _installationItem.InstallationProgressStatusScan);
                        break;
                }
            }
        }

        /// <summary>
        /// For example, during PROCESSING_QUEUE a shared progress of 40 goes to the Queue bar; any
        /// stage not listed gives null.
        /// </summary>
        private InstallProgressData GetStageProgress()
        {
            switch (_installationItem.InstallationStage)
            {
                case InstallationStage.PROCESSING_DRIVER:
                    return Driver;
                case InstallationStage.PROCESSING_QUEUE:
                    return Queue;
                case InstallationStage.PROCESSING_STOREAPP:
                    return StoreApp;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Finished states are checked before running ones: Enums.cs gives some running and
        /// finished states one value, and a later finished state corrects the bar.
        /// </summary>
        private void OnInstallationState(InstallationState state)
        {
            TalriraLogger.Instance.LogMessage($"InstallationVM::OnInstallationState {_installationItem.InstallationStage} {state}");
            // Each finished state sets its bar to 100, gives it a text and marks it finished.
            // After that, Start and Advance leave its value and text alone.
            if (state == InstallationState.DRIVER_INSTALL_COMPLETED || state == InstallationState.DRIVER_NOT_REQUIRED)
            {
                Driver.Finish(TextResources.TextResources.IDS_INSTALLED);
            }
            else if (state == InstallationState.DRIVER_INSTALL_FAILED)
            {
                Driver.Finish(FailedText(_installationItem.DriverFailureStatusDesc));
            }
            else if (state == InstallationState.QUEUE_CREATION_COMPLETED || state == InstallationState.QUEUE_UPDATED)
            {
                Queue.Finish(TextResources.TextResources.IDS_INSTALLED);
            }
            else if (state == InstallationState.QUEUE_CREATION_FAILED)
            {
                Queue.Finish(FailedText(_installationItem.QueueFailureStatusDesc));
            }
            else if (state == InstallationState.STOREAPP_COMPLETED)
            {
                StoreApp.Finish(TextResources.TextResources.IDS_INSTALLED);
            }
            else if (state == InstallationState.STOREAPP_ASSOCIATION_FAILED)
            {
                // The install complete page offers the repair for this.
                _installationItem.ExtensionAssociationFailed = true;
                StoreApp.Finish(FailedText(_installationItem.StoreAppFailureStatusDesc));
            }
            else if (state == InstallationState.STOREAPP_FAILED)
            {
                StoreApp.Finish(FailedText(_installationItem.StoreAppFailureStatusDesc));
            }
            else if (state == InstallationState.DRIVER_VERIFYING)
            {
                // DRIVER_VERIFYING closes the ReadyTo bar and opens the driver bar; the remaining
                // running states only open their own bar.
                ReadyTo.Finish(TextResources.TextResources.IDS_INSTALLED);
                Driver.Start();
            }
            else if (state == InstallationState.DRIVER_DOWNLOADING || state == InstallationState.DRIVER_EXTRACTING || state == InstallationState.DRIVER_ADDINGTO_STORE
                || state == InstallationState.DRIVER_INSTALLING || state == InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ADDED)
            {
                Driver.Start();
            }
            else if (state == InstallationState.QUEUE_CREATING || state == InstallationState.QUEUE_UPDATING)
            {
                // Queue creation and queue update share the Queue bar.
                Queue.Start();
            }
            else if (state == InstallationState.STOREAPP_DOWNLOADING || state == InstallationState.STOREAPP_INSTALLING || state == InstallationState.STOREAPP_REMOVING
                || state == InstallationState.INSTALLATION_SUMMARY_INSTALLING_PSA_EXTENSION_INSTALLING || state == InstallationState.INSTALLATION_SUMMARY_PSA_EXTENSION_DOWNLOADING_INF
                || state == InstallationState.STOREAPP_ASSOCIATING || state == InstallationState.STOREAPP_INF_ASSOCIATING)
            {
                // Download, install, removal and association states of the store app, including
                // the extension ones, all drive the one StoreApp bar.
                StoreApp.Start();
            }
        }

        /// <summary>
        /// The service raises a failed state before it fills the failure text in, and the text
        /// starts empty, so an empty text falls back to IDS_FAILED.
        /// </summary>
        private static string FailedText(string failureStatusDesc)
        {
            // A null or empty description gives IDS_FAILED; any other text is shown unchanged.
            return string.IsNullOrEmpty(failureStatusDesc) ? TextResources.TextResources.IDS_FAILED : failureStatusDesc;
        }

        /// <summary>
        /// Driven by InstallationStateDesktop alone, so DESKTOP_INSTALLING_SCAN counts as desktop
        /// progress, not as a scan state.
        /// </summary>
        private void OnDesktopState(InstallationState state)
        {
            if (state == InstallationState.DESKTOP_APP_COMPLETED || state == InstallationState.DESKTOP_APP_NOT_REQUIRED)
            {
                Desktop.Finish(TextResources.TextResources.IDS_INSTALLED);
            }
            else if (state == InstallationState.DESKTOP_APP_FAILED)
            {
                Desktop.Finish(FailedText(_installationItem.DesktopAppFailureStatusDesc));
            }
            else if (state == InstallationState.DESKTOP_APP_VERIFYING || state == InstallationState.DESKTOP_APP_DOWNLOADING
                || state == InstallationState.DESKTOP_APP_INSTALLING || state == InstallationState.DESKTOP_INSTALLING_SCAN)
            {
                Desktop.Start();
            }
        }

        /// <summary>
        /// A failed scanner install and a failed scan download both finish the Scan bar with the
        /// scan failure text. Waiting for the driver unlock counts as running.
        /// </summary>
        private void OnScanState(InstallationState state)
        {
            if (state == InstallationState.SCANNER_INSTALL_COMPLETED)
            {
                Scan.Finish(TextResources.TextResources.IDS_INSTALLED);
            }
            else if (state == InstallationState.SCANNER_INSTALL_FAILED || state == InstallationState.SCAN_DOWNLOAD_FAILED)
            {
                Scan.Finish(FailedText(_installationItem.ScanFailureStatusDesc));
            }
            else if (state == InstallationState.SCANNER_VERIFYING || state == InstallationState.SCANNER_DRIVER_DOWNLOADING || state == InstallationState.SCANNER_INSTALLING
                || state == InstallationState.SCANNER_CONNECTING || state == InstallationState.SCAN_AWAITING_DRIVER_UNLOCK)
            {
                Scan.Start();
            }
        }

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _FriendlyName;
        string _ModelName;
        string _Location;

        public string FriendlyName
        {
            get { return _FriendlyName; }
            set { _FriendlyName = value; OnPropertyChanged(nameof(FriendlyName)); }
        }
        public string ModelName
        {
            get { return _ModelName; }
            set { _ModelName = value; OnPropertyChanged(nameof(ModelName)); }
        }
        public string Location
        {
            get { return _Location; }
            set { _Location = value; OnPropertyChanged(nameof(Location)); }
        }

        /// <summary>
        /// The six bars are get-only and created once, so bindings to them stay valid; only their
        /// own properties change.
        /// </summary>
        public InstallProgressData ReadyTo { get; } = new InstallProgressData();
        public InstallProgressData Driver { get; } = new InstallProgressData();
        public InstallProgressData Scan { get; } = new InstallProgressData();
        public InstallProgressData Queue { get; } = new InstallProgressData();
        public InstallProgressData StoreApp { get; } = new InstallProgressData();
        public InstallProgressData Desktop { get; } = new InstallProgressData();
        #endregion

        public void OnClose()
        {
            // Either subscription is missing when the method returned early to relaunch or was
            // never called, hence the null checks.
            if (_installationItem != null)
            {
                _installationItem.PropertyChanged -= OnInstallationPropertyChanged;
            }
            if (_installationComplete != null)
            {
                _xSSUIManager.dradaTiaServices.InstallationService.PrinterInstallationComplete -= _installationComplete;
            }
        }

        public void Refresh()
        {
        }

        static readonly object _lock = new object();

        /// <summary>
        /// One component's bar: it shows once the component's first state arrives and stays at
        /// 100 once the component has finished.
        /// </summary>
        public class InstallProgressData : INotifyPropertyChanged
        {
            /// <summary>
            /// A new bar starts at 0, collapsed, with IDS_PENDING as its text.
            /// </summary>
            double _Value;
            string _Status = TextResources.TextResources.IDS_PENDING;
            Visibility _Visibility = Visibility.Collapsed;

            /// <summary>
            /// Only Finish sets this, and nothing resets it, so a bar instance serves one
            /// installation.
            /// </summary>
            public bool IsFinished { get; private set; }

            public double Value
            {
                get { return _Value; }
                set { _Value = value; OnPropertyChanged(nameof(Value)); }
            }
            public string Status
            {
                get { return _Status; }
                set { _Status = value; OnPropertyChanged(nameof(Status)); }
            }
            public Visibility Visibility
            {
                get { return _Visibility; }
                set { _Visibility = value; OnPropertyChanged(nameof(Visibility)); }
            }

            /// <summary>
            /// Start always makes the bar visible and lifts a value below 2 to 2 with a progress
            /// text. A finished bar, or one already past 2, keeps its value and text; for example,
            /// Start after Advance to 30 leaves 30.
            /// </summary>
            public void Start()
            {
                Visibility = Visibility.Visible;
                if (!IsFinished && Value < 2)
                {
                    Value = 2;
                    Status = TextResources.TextResources.IDS_INSTALL_PROGRESS + "...";
                }
            }

            /// <summary>
            /// A running bar never moves back, and keeps its text when no new one is given.
            /// </summary>
            public void Advance(double value, string status)
            {
                if (!IsFinished)
                {
                    // For example, Advance with 20 after 35 leaves 35, while 50 moves the bar to
                    // 50; values are not limited to 100 here.
                    Value = Math.Max(Value, value);
                    if (!string.IsNullOrEmpty(status))
                    {
                        Status = status;
                    }
                }
            }

            /// <summary>
            /// Finish overrides any earlier state, even an earlier Finish, and shows the bar even
            /// if Start never ran.
            /// </summary>
            public void Finish(string status)
            {
                Visibility = Visibility.Visible;
                IsFinished = true;
                Value = 100;
                Status = status;
            }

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
}
