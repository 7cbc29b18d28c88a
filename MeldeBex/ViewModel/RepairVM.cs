/*
 * Drives the store-app stage of a printer repair screen. It copies the selected printer into
 * bindable properties and may start a quick install. It then listens for property changes on the
 * installation item and for the service's completion event, and starts the extension INF operation
 * on a background thread after two seconds. OnInstallationPropertyChanged turns each state change
 * into a progress value and status text. While associating, the bar creeps toward 90; once
 * finished or failed, it ramps quickly to 100. The completion event moves the UI to
 * INSTALL_COMPLETE on the dispatcher thread, and OnClose detaches both handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrisaLin;
using MeldeBex.TextResources;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    public class RepairVM : IViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Gives access to the services, state manager, printer manager and command-line arguments;
        /// every method here reads through it.
        /// </summary>
        XSSUIManager _xSSUIManager;
        IPrinterItem _selectedPrinter;
        IInstallationItem _InstallationItem;
        /// <summary>
        /// Created each time the associating state arrives, with a 90000 ms timeout. The completed
        /// and failed states cancel it so the creeping progress loop stops.
        /// </summary>
        CancellationTokenSource _StoreAppTaskCTS;
        /// <summary>
        /// Kept in a field so OnClose can remove this same delegate from
        /// PrinterInstallationComplete; a newly built lambda would not match it.
        /// </summary>
        EventHandler<IPrinterInstallationCompleteEventArgs> _installationComplete;

        public RepairVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }
        /// <summary>
        /// The state handler and the completion subscription are attached here, so this has to run
        /// before the item's state is expected to move. It also marks the item as processing the
        /// store app so the handler's stage test passes.
        /// </summary>
        public void InitializeControlsWithPrinterItem()
        {
            // A repeated Loaded runs this again: the handlers of the earlier run are removed
            // before they are added anew.
            OnClose();
            _selectedPrinter = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
            ImageLarge = _selectedPrinter.LargeImageName;
            FriendlyName = _selectedPrinter.FriendlyName;
            ModelName = _selectedPrinter.ModelName;
            Location = _selectedPrinter.Location;

            // A quick install starts when the previous state was printer selection, when in
            // minimal mode, or when no installation item exists yet; otherwise the existing item
            // is reused. After OnQuickInstall, the item and printer are read again from the
            // services so the fields refer to what that call left in place.
            if (_xSSUIManager.StateManager._previousState.Equals(DradatiaState.PRINTER_SELECTION)
                || _xSSUIManager.CmdLineArgs.Mode == DRADATIAMode.MINIMAL
                || _xSSUIManager.dradaTiaServices.InstallationItem == null)
            {
                _xSSUIManager.dradaTiaServices.GetSelectedPrinter().OnQuickInstall();
                _InstallationItem = _xSSUIManager.dradaTiaServices.InstallationItem;
                _selectedPrinter = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
                // On this path the queue itself is marked not to be installed, and only components
                // are flagged as installed.
                _InstallationItem.CurrentInstallationData.InstallQueue = false;
                _xSSUIManager.dradaTiaServices.InstallationService.OnlyComponentsInstalled = true;
            }
            else { _InstallationItem = _xSSUIManager.dradaTiaServices.InstallationItem; }

            // Subscribing before the two assignments below lets the handler see them, if the item
            // raises PropertyChanged for them. Stage is set before state because the handler
            // ignores state changes unless the stage is PROCESSING_STOREAPP.
            _InstallationItem.PropertyChanged += OnInstallationPropertyChanged; ;
            _InstallationItem.InstallationStage = InstallationStage.PROCESSING_STOREAPP;
            _InstallationItem.InstallationState = InstallationState.STOREAPP_INF_ASSOCIATING;

            // The UI work goes through Dispatcher.Invoke because the event can come from any
            // thread. It selects the first discovered printer, re-sorts the list and moves the
            // flow to INSTALL_COMPLETE.
            _installationComplete = new EventHandler<IPrinterInstallationCompleteEventArgs>((s, a) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _xSSUIManager.PrinterManager.SelectedPrinterItemPosition = 0;
                    _xSSUIManager.PrinterManager.SortDiscoveredPrinters();
                    _xSSUIManager.StateManager.GoToState(DradatiaState.INSTALL_COMPLETE, false);
                });
            });
            _xSSUIManager.dradaTiaServices.InstallationService.PrinterInstallationComplete += _installationComplete;
            InstallStoreAppVisibility = Visibility.Visible;

            // With auto-accept, a store-app result given on the command line is copied onto the
            // item. It must have three backslash-separated fields: integer status, version and
            // description. Any other field count is ignored, and a non-integer first field makes
            // int.Parse throw.
            if (_xSSUIManager.CmdLineArgs.AutoAccept && !string.IsNullOrEmpty(_xSSUIManager.CmdLineArgs.XPSEDetails))
            {
                TalriraLogger.Instance.LogMessage("InstallCompleteVM Relaunched XPSE infos :  " + _xSSUIManager.CmdLineArgs.XPSEDetails);
                string[] fields = _xSSUIManager.CmdLineArgs.XPSEDetails.Split('\\');
                if (fields.Length == 3)
                {
                    _InstallationItem.StoreAppStatus = (InstallationStatus)int.Parse(fields[0]);
                    _InstallationItem.StoreAppVersion = fields[1];
                    _InstallationItem.StoreAppStatusDescription = fields[2];
                }
            }

            // Runs off the UI thread. It waits two seconds, then starts the extension INF
            // operation on whatever InstallationItem the services hold at that moment; its
            // callback only writes to the console.
            Task.Run(() =>
            {
                Task.Delay(2000).Wait();
                _xSSUIManager.dradaTiaServices.InstallationService.PerformPSAExtensionINFInstallationOperation(_xSSUIManager.dradaTiaServices.InstallationItem, (_token) =>
                {
                    System.Console.WriteLine("PerformPSAExtensionINFInstallationOperation completed");
                });
            });

        }
        /// <summary>
        /// Acts only on InstallationState changes; any other property name falls through with no
        /// effect.
        /// </summary>
        private void OnInstallationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //for each event, determine which objects need to be updated on the UI
            if (e.PropertyName == "InstallationState")
            {
                // The lock object is static, so handlers of all RepairVM instances are serialized
                // with one another. The ramp loops below hold the lock while they sleep.
                lock (_lock)
                {
                    TalriraLogger.Instance.LogMessage(string.Format("RepairVM:OnInstallationPropertyChanged InstallationStage {0} InstallationState {1}", _InstallationItem.InstallationStage, _InstallationItem.InstallationState));
                    // NOT_STARTED is tested before the stage check, so it sets the not-installed
                    // text whatever the current stage is.
                    if (_InstallationItem.InstallationState == InstallationState.NOT_STARTED)
                    {
                        StoreAppProgressBarStatus = TextResources.TextResources.IDS_NOT_INSTALLED;
                        return;
                    }
                    if (_InstallationItem.InstallationStage != InstallationStage.PROCESSING_STOREAPP)
                        return;
                    switch (_InstallationItem.InstallationState)
                    {
                        case InstallationState.STOREAPP_INF_ASSOCIATING:
                            try
                            {
                                StoreAppProgressBarStatus = TextResources.TextResources.IDS_ASSOCIATING_PRINT_QUEUE;
                                // The loop counts a from 2 to 99 with a 900 ms pause each time,
                                // about 88 seconds in all, so the 90000 ms timeout can end it a
                                // little early. The value only moves forward, never passes 90, and
                                // is left alone once it is 100. Example: at a = 95 with value 89
                                // it becomes 90; at a = 40 with value 60 nothing changes.
                                _StoreAppTaskCTS = new CancellationTokenSource(90000);
                                Task.Run(() =>
                                {
                                    for (int a = 2; a < 100; a++)
                                    {
                                        if (_StoreAppTaskCTS.IsCancellationRequested)
                                        {
                                            break;
                                        }
                                        Task.Delay(900).Wait();
                                        if (StoreAppProgressBarValue != 100 && StoreAppProgressBarValue <= a)
                                        { StoreAppProgressBarValue = a > 90 ? 90 : a; }
                                    }
                                }
                               , _StoreAppTaskCTS.Token);
                            }
                            catch (OperationCanceledException) { StoreAppProgressBarValue = 100; }
                            catch (ObjectDisposedException) { StoreAppProgressBarValue = 100; }
                            break;

                        case InstallationState.STOREAPP_COMPLETED:
                            try
                            {
                                if (_StoreAppTaskCTS.Token.CanBeCanceled)
                                {
                                    _StoreAppTaskCTS.Cancel();
                                }
                                // Ramps from the current value to 100 in steps of one, every 5 ms.
                                // From 40 that is 61 steps, about 305 ms, run on the thread that
                                // raised the event while the lock is held.
                                for (double i = StoreAppProgressBarValue; i <= 100; i++)
                                {
                                    Task.Delay(5).Wait();
                                    StoreAppProgressBarValue = i;
                                }
                                StoreAppProgressBarStatus = TextResources.TextResources.IDS_INSTALLED;
                            }
                            catch (Exception ex)
                            {
                                TalriraLogger.Instance.LogMessage(string.Format("InstallationVM {0} {1}", _InstallationItem.InstallationState, ex.Message));
                            }
                            break;

                        case InstallationState.STOREAPP_FAILED:
                        case InstallationState.STOREAPP_ASSOCIATION_FAILED:
                            try
                            {
                                // Both failure states share the ramp and the failed text; only an
                                // association failure also sets ExtensionAssociationFailed on the
                                // item.
                                if (_InstallationItem.InstallationState == InstallationState.STOREAPP_ASSOCIATION_FAILED)
                                {
                                    _InstallationItem.ExtensionAssociationFailed = true;
                                }

                                if (_StoreAppTaskCTS.Token.CanBeCanceled)
                                {
                                    _StoreAppTaskCTS.Cancel();
                                }
                                for (double i = StoreAppProgressBarValue; i <= 100; i++)
                                {
                                    Task.Delay(5).Wait();
                                    StoreAppProgressBarValue = i;
                                }
                                StoreAppProgressBarStatus = TextResources.TextResources.IDS_FAILED;
                            }
                            catch (Exception ex)
                            {
                                TalriraLogger.Instance.LogMessage(string.Format("InstallationVM {0} {1}", _InstallationItem.InstallationState, ex.Message));
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
        }
        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot leave a null to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs eventArgs = new PropertyChangedEventArgs(propertyName);
                handler(this, eventArgs);
            }
        }
        string _ImageLarge;
        string _FriendlyName;
        string _ModelName;
        string _Location;
        /// <summary>
        /// Stays collapsed until InitializeControlsWithPrinterItem shows the store-app section.
        /// </summary>
        Visibility _InstallStoreAppVisibility = Visibility.Collapsed;
        double _StoreAppProgressBarValue = 0;
        string _StoreAppProgressBarStatus = TextResources.TextResources.IDS_PENDING;

        public string ImageLarge
        {
            get
            {
                return _ImageLarge;
            }
            set
            {
                _ImageLarge = value;
                OnPropertyChanged(nameof(ImageLarge));
            }
        }
        public string FriendlyName
        {
            get
            {
                return _FriendlyName;
            }
            set
            {
                _FriendlyName = value;
                OnPropertyChanged("FriendlyName");
            }
        }
        public string ModelName
        {
            get
            {
                return _ModelName;
            }
            set
            {
                _ModelName = value;
                OnPropertyChanged("ModelName");
            }
        }
        public string Location
        {
            get
            {
                return _Location;
            }
            set
            {
                _Location = value;
                OnPropertyChanged("Location");
            }
        }
        public Visibility InstallStoreAppVisibility
        {
            get { return _InstallStoreAppVisibility; }
            set
            {
                _InstallStoreAppVisibility = value;
                OnPropertyChanged(nameof(InstallStoreAppVisibility));
            }
        }
        /// <summary>
        /// Written both from the progress task's thread and from the thread that raises state
        /// changes. Each set raises PropertyChanged without comparing old and new values.
        /// </summary>
        public double StoreAppProgressBarValue
        {
            get { return _StoreAppProgressBarValue; }
            set
            {
                _StoreAppProgressBarValue = value;
                OnPropertyChanged(nameof(StoreAppProgressBarValue));
            }
        }
        public string StoreAppProgressBarStatus
        {
            get { return _StoreAppProgressBarStatus; }
            set
            {
                _StoreAppProgressBarStatus = value;
                OnPropertyChanged(nameof(StoreAppProgressBarStatus));
            }
        }
        #endregion
        /// <summary>
        /// Each removal is guarded by a null check, so calling this before the first initialization
        /// does nothing.
        /// </summary>
        public void OnClose()
        {
            if (_InstallationItem != null)
            {
                _InstallationItem.PropertyChanged -= OnInstallationPropertyChanged;
            }
            if (_installationComplete != null)
            {
                _xSSUIManager.dradaTiaServices.InstallationService.PrinterInstallationComplete -= _installationComplete;
            }
        }

        /// <summary>
        /// Has an empty body, so calling it leaves every property unchanged.
        /// </summary>
        public void Refresh()
        {
        }
        static readonly object _lock = new object();
    }
}
