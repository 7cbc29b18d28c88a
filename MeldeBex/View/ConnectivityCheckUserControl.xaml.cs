/*
 * Starts the connectivity and manifest stage when the control loads, if the shared state machine
 * is in CONNECTING_OBREFEN_NETWORK or MANIFEST_RELOAD. It picks a run mode, sizes the progress
 * ring, and then does the slow work on a background task. That work checks internet access when
 * there is no local manifest, builds the services and command-line handler on the shared UI
 * manager, and polls for a manifest result. A continuation then moves the state machine to an
 * error state, the download path or the offline path. SetViewModel has to run before Loaded fires,
 * because the handler dereferences _viewModel.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldeBex.ViewModel;
using PrileRen;
using PrileRen.Enums;
using ObvoTor;
using MeldeBex.TextResources;
using BrisaLin;

namespace MeldeBex.View
{
    public partial class ConnectivityCheckUserControl : UserControl, IView
    {
        /// <summary>
        /// Assigned only in SetViewModel and null until then. Both the Loaded handler and its
        /// background task use it.
        /// </summary>
        private ConnectivityCheckVM _viewModel;
        /// <summary>
        /// Shared manager that holds the state machine, the service instances and the
        /// internet-access flags. The background task and the UI-thread continuation both read and
        /// write it.
        /// </summary>
        private XSSUIManager _xSSUIManager;

        public ConnectivityCheckUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            // Subscribed after InitializeComponent so that named elements such as HeaderTextBlock
            // and ProgressRingControl exist when the handler runs.
            Loaded += ConnectivityCheckUserControl_Loaded;
        }

        private void ConnectivityCheckUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // In any other state the handler does nothing, so the control just stays on screen
            // with no work started.
            if (_xSSUIManager.StateManager._currentState == DradatiaState.CONNECTING_OBREFEN_NETWORK || _xSSUIManager.StateManager._currentState == DradatiaState.MANIFEST_RELOAD)
            {
                // MANIFEST_RELOAD maps to MANIFESTOVERWRITE and CONNECTING_OBREFEN_NETWORK maps to
                // APPLICATION. The captured mode is then reused inside the background task.
                RUNMODE mode = _xSSUIManager.StateManager._currentState == DradatiaState.MANIFEST_RELOAD ? RUNMODE.MANIFESTOVERWRITE : RUNMODE.APPLICATION;
                if (mode == RUNMODE.APPLICATION)
                {
                    HeaderTextBlock.Focus();
                }
                else
                {
                    HeaderTextBlock.Visibility = Visibility.Collapsed;
                }

                // Runs on the UI thread before the task starts, because it reads the ring
                // control's Width.
                _viewModel.UpdateProgressRingData(_xSSUIManager.CalculateProgressRingData(ProgressRingControl.Width));

                // Keeps the one-second polling waits below off the UI thread, so the page stays
                // responsive while they run.
                Task setupTask = Task.Run(() =>
                {
                    //When Local Manifest is not found, Download the public manifest.         
                    if (mode == RUNMODE.APPLICATION && !XManifest.IsLocalManifestExist())
                    {
                        TalriraLogger.Instance.LogMessage($"ConnectivityCheckUserControl_Loaded: PublicManifest");
                        // Set before the check because the condition below and the continuation
                        // both read this flag. The continuation uses it to choose downloads or the
                        // offline path.
                        _xSSUIManager.NeedInternetAccess = true;
                        _xSSUIManager.CanUserAccessInternet();
                    }
                    // Reduces to "internet not needed, or it is available". When it is needed but
                    // missing, nothing here runs and the task completes without a fault. The
                    // continuation then still takes the NeedInternetAccess branch.
                    if (!_xSSUIManager.NeedInternetAccess || (_xSSUIManager.NeedInternetAccess && _xSSUIManager.HasInternetAccess))
                    {
                        _viewModel.HeaderText = TextResources.TextResources.IDS_GETTING_SYSTEM_INFO;
                        // Replaces any services object from an earlier pass, built with the chosen
                        // mode and the manager's ReloadXML setting.
                        _xSSUIManager.dradaTiaServices = new DRADATIAServices(mode, _xSSUIManager.ReloadXML, TextResources.TextResources.ResourceManager);

                        //Instantiate CmdLineArgumentsHandler
                        _xSSUIManager.CmdLineArgs = new CmdLineArgumentsHandler(_xSSUIManager);
                        // Any command-line mode other than NORMAL marks the run as targeted.
                        _xSSUIManager.dradaTiaServices.IsTargeted = _xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL;

                        _xSSUIManager.dradaTiaServices.AutoAccept = _xSSUIManager.CmdLineArgs.AutoAccept;
                        // The null-conditional chain yields null when the services or their
                        // Manifest are missing. The loop treats null the same as Unknown.
                        IManifestResult manifestResult = _xSSUIManager.dradaTiaServices?.Manifest?.GetManifestResult();
                        int waitCount = 0;

                        // Polls once a second. A null or UNKNOWN result gives up after 10 checks
                        // (about 10 seconds), and the continuation then shows the error page.
                        while ((manifestResult == null || manifestResult.Result == ManifestParseResults.Unknown) && waitCount != 10)
                        {
                            TalriraLogger.Instance.LogMessage($"DownloadManifest GetManifestResult is Unkown - Recheck");
                            // Blocks the pool thread, not the UI thread, for each one-second step.
                            Task.Delay(1000).Wait();
                            waitCount++;
                            manifestResult = _xSSUIManager.dradaTiaServices?.Manifest?.GetManifestResult();
                        }
                    }

                });
                // TaskAwaiter.OnCompleted resumes on the captured UI synchronization context, so
                // the state changes below run on the UI thread.
                setupTask.GetAwaiter().OnCompleted(() =>
                {
                    // A failure while building the services goes to the same error page as a
                    // manifest that failed to load.
                    if (setupTask.IsFaulted)
                    {
                        TalriraLogger.Instance.LogMessage("ConnectivityCheckUserControl_Loaded Exception:" + setupTask.Exception.InnerException?.Message);
                        // With NeedInternetAccess true this goes to
                        // CONNECTING_OBREFEN_NETWORK_ERROR; with it false it goes to
                        // MANIFEST_ERROR.
                        _xSSUIManager.StateManager.GoToState(_xSSUIManager.NeedInternetAccess ? DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR : DradatiaState.MANIFEST_ERROR);
                        return;
                    }
                    if (_xSSUIManager.NeedInternetAccess)
                    {
                        _xSSUIManager.StartDownloadPrerequisitesFiles();
                    }
                    else
                    {
                        _xSSUIManager.ContinueWithoutInternetConnectivity();
                    }
                });
            }
        }

        #region IView implementation
        public string TypeTag => throw new System.NotImplementedException();

        public bool IsExpandedView()
        {
            throw new System.NotImplementedException();
        }

        public void ResetViewSize()
        {
            throw new System.NotImplementedException();
        }

        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (ConnectivityCheckVM)vm;
            // The anonymous object exposes properties named _viewModel and _xSSUIManager, so XAML
            // bindings must use those names as path prefixes.
            DataContext = new { _viewModel = _viewModel, _xSSUIManager = _xSSUIManager };
            // Initialize is called after DataContext is set, so bindings are already attached when
            // the view model fills its values.
            _viewModel.Initialize();
        }
        #endregion
    }
}
