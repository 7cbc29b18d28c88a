/*
 * Drives page navigation. GoToState records the previous and current state, builds the page and
 * view model for the new state, closes the old view model and puts the new page into the host
 * window. Several states share one page type; for example, every error or refusal state uses the
 * warning page. The manifest-picker state is not a page: it opens a file dialog and, when a file
 * loads, re-enters GoToState with the reload state. Printer selection can restart discovery, and
 * the advanced install state can divert to offline model selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using MeldeBex.View;
using MeldeBex.ViewModel;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex
{
    /// <summary>
    /// Keeps the current and the previous state and shows the page of each state in the main
    /// window.
    /// </summary>
    public class StateManager
    {
        private XSSUIManager _xSSUIManager;
        private IContentContainer _contentContainer;
        /// <summary>
        /// The view model of the page on screen; it receives OnClose when the next page replaces
        /// it.
        /// </summary>
        private IViewModel _currentViewModel;

        /// <summary>
        /// Both are null until the first GoToState call that reaches the assignments below.
        /// </summary>
        public DradatiaState? _currentState { get; private set; }
        public DradatiaState? _previousState { get; private set; }

        public StateManager(XSSUIManager xSSUIManager, IContentContainer contentContainer)
        {
            _xSSUIManager = xSSUIManager;
            _contentContainer = contentContainer;
        }

        /// <summary>
        /// restartDiscovery starts a new printer discovery when the printer list is shown.
        /// </summary>
        public void GoToState(DradatiaState state, bool restartDiscovery = false)
        {
            TalriraLogger.Instance.LogMessage($"StateManager::GoToState {_currentState} -> {state} restartDiscovery={restartDiscovery}");
            // This is handled before the state fields change, so choosing a manifest never becomes
            // the current or previous state. When a file loads, the nested call to MANIFEST_RELOAD
            // records the states itself.
            if (state == DradatiaState.MANIFEST_PICKER)
            {
                PickManifest();
                return;
            }

            // States are recorded before the page is built, so a state that falls to the default
            // branch still becomes current while the old page stays on screen.
            _previousState = _currentState;
            _currentState = state;

            IView view = null;
            IViewModel viewModel = null;
            switch (state)
            {
                case DradatiaState.CONNECTING_OBREFEN_NETWORK:
                case DradatiaState.MANIFEST_RELOAD:
                    view = new ConnectivityCheckUserControl(_xSSUIManager);
                    viewModel = new ConnectivityCheckVM(_xSSUIManager);
                    break;
                case DradatiaState.APP_ALREADY_RUNNING:
                case DradatiaState.UNSUPPORTED_PROCESS_TYPE:
                case DradatiaState.UNSUPPORTED_OS:
                case DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR:
                case DradatiaState.MANIFEST_ERROR:
                case DradatiaState.UPDATE_REQUIRED:
                case DradatiaState.PRINTER_ALREADY_INSTALLED:
                    view = new WarningAlertUserControl(_xSSUIManager);
                    viewModel = new WarningAlertVM(_xSSUIManager);
                    break;
                case DradatiaState.EULA:
                    view = new EulaUserControl(_xSSUIManager);
                    viewModel = new EulaVM(_xSSUIManager);
                    break;
                case DradatiaState.PRINTER_SELECTION:
                    // The search indicator is hidden every time the list page is shown, whether or
                    // not discovery restarts.
                    _xSSUIManager.SearchPrinter = Visibility.Collapsed;
                    if (restartDiscovery)
                    {
                        // A discovery still running would refuse the restart after the list is emptied.
                        _xSSUIManager.PrinterManager.StopDiscovery();
                        _xSSUIManager.PrinterManager.StartDeviceDiscovery();
                        _xSSUIManager.UpdateDiscoveryState(true);
                    }
                    view = new DeviceSelectionUserControl(_xSSUIManager);
                    viewModel = new DeviceSelectionVM(_xSSUIManager);
                    break;
                case DradatiaState.MANUAL_SEARCH:
                    view = new ManualSearchUserControl(_xSSUIManager);
                    viewModel = new ManualSearchVM(_xSSUIManager);
                    break;
                case DradatiaState.OFFLINE_MODEL_SELECTION:
                    view = new OfflineModelSelectionUserControl(_xSSUIManager);
                    viewModel = new OfflineModelSelectionVM(_xSSUIManager);
                    break;
                case DradatiaState.ADVANCED_INSTALL:
                    // An offline install whose -model= the manifest does not know lets the user
                    // choose the model.
                    if (_xSSUIManager.dradaTiaServices.GetSelectedPrinter() == null && !_xSSUIManager.dradaTiaServices.Manifest.GetPrinterModels().Any(m => m.Name == _xSSUIManager.CmdLineArgs.Model))
                    {
                        // The nested call records OFFLINE_MODEL_SELECTION as current and
                        // ADVANCED_INSTALL as previous, because the outer call already set the
                        // fields. The outer call then returns without building a page.
                        GoToState(DradatiaState.OFFLINE_MODEL_SELECTION, restartDiscovery);
                        return;
                    }
                    view = new AdvancedInstallUserControl(_xSSUIManager);
                    viewModel = new AdvancedInstallVM(_xSSUIManager);
                    break;
                case DradatiaState.INSTALLATION:
                    view = new InstallationUserControl(_xSSUIManager);
                    viewModel = new InstallationVM(_xSSUIManager);
                    break;
                case DradatiaState.INSTALL_COMPLETE:
                    view = new InstallCompleteUserControl(_xSSUIManager);
                    viewModel = new InstallCompleteVM(_xSSUIManager);
                    break;
                case DradatiaState.UPDATE:
                    view = new UpdateUserControl(_xSSUIManager);
                    viewModel = new UpdateVM(_xSSUIManager);
                    break;
                case DradatiaState.REPAIR:
                    view = new RepairUserControl(_xSSUIManager);
                    viewModel = new RepairVM(_xSSUIManager);
                    break;
                default:
                    // INITIAL has no page.
                    return;
            }

            // The old view model is closed only once a page for the new state exists; paths that
            // return earlier leave it open and still shown.
            _currentViewModel?.OnClose();
            _currentViewModel = viewModel;
            // The view model is set before the page joins the window, because the pages' Loaded
            // handlers use it.
            view.SetViewModel(viewModel);
            _contentContainer.SetContent(view);
        }

        /// <summary>
        /// Lets the user choose a manifest file; the manifest is then loaded again from that file
        /// (through OBVOTOR, where XManifest looks for it) in the reload state. Cancelling leaves
        /// the current page as it is.
        /// </summary>
        private void PickManifest()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Manifest (*.xml)|*.xml";
            // ShowDialog returns a nullable bool, and only true means a file was chosen; false and
            // null both leave everything unchanged.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // Loading first means a file that is not well-formed XML throws here, before
                // ReloadXML, the environment variable or discovery are touched.
                XDocument xml = XDocument.Load(dialog.FileName);
                _xSSUIManager.ReloadXML = new ManifestInfo
                {
                    Name = Path.GetFileName(dialog.FileName),
                    Location = dialog.FileName,
                    Xml = xml,
                    Text = xml.ToString()
                };
                // The variable is set for this process only.
                Environment.SetEnvironmentVariable("OBVOTOR", dialog.FileName);
                // Discovery is halted before the switch to the reload state.
                _xSSUIManager.PrinterManager.StopDiscovery();
                GoToState(DradatiaState.MANIFEST_RELOAD, false);
            }
            catch (Exception ex)
            {
                // Any exception in this block, including one from GoToState, is logged and not
                // rethrown.
                TalriraLogger.Instance.LogMessage("StateManager::PickManifest " + ex.Message);
            }
        }
    }
}
