/*
 * Shows a warning page whose text and actions come from WarningAlertVM. On load it focuses the
 * header, and in the UPDATE_REQUIRED state it sends a page-view telemetry event from a background
 * task. The secondary button returns to printer selection from PRINTER_ALREADY_INSTALLED and shuts
 * the application down in every other state. The primary button is handled entirely by the view
 * model.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for WarningAlertUserControl.xaml
    /// </summary>
    public partial class WarningAlertUserControl : UserControl, IView
    {
        /// <summary>
        /// Set by SetViewModel. The secondary button passes this view model's _restartDiscovery
        /// flag on to the state machine.
        /// </summary>
        public WarningAlertVM _viewModel;
        private XSSUIManager _xSSUIManager;

        public WarningAlertUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();

            Loaded += WarningAlertUserControl_Loaded;
        }

        private void WarningAlertUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            HeaderTextBlock.Focus();
            if (_xSSUIManager.StateManager._currentState == DradatiaState.UPDATE_REQUIRED)
            {
                // Runs on the thread pool so that sending and flushing telemetry does not hold up
                // the UI thread.
                Task.Run(() =>
                {
                    _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new System.Collections.Generic.Dictionary<string, string> { { "ScreenNameId", "5" } });
                    // Flush follows TrackEvent so the page view is pushed out rather than left
                    // buffered.
                    _xSSUIManager.dradaTiaServices.TelemetryService.Flush();
                });
            }
        }

        public void On_SecondaryButtonClick(object sender, RoutedEventArgs e)
        {
            if (_xSSUIManager.StateManager._currentState == DradatiaState.PRINTER_ALREADY_INSTALLED)
            {
                // Back on the printer list a targeted run becomes a normal one, as when the other
                // targeted pages are left for it.
                _xSSUIManager.CmdLineArgs.Mode = DRADATIAMode.NORMAL;
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, _viewModel._restartDiscovery);
            }
            else
            {
                TalriraLogger.Instance.LogMessage("User clicked close button. Application will be existed.");
                // Every state except PRINTER_ALREADY_INSTALLED ends the whole application here.
                Application.Current.Shutdown();
            }
        }

        public void On_PrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            _viewModel.On_PrimaryButtonClick();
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
            _viewModel = (WarningAlertVM)vm;
            // Unlike a wrapper object, the view model itself is the DataContext, so XAML binds
            // straight to its properties.
            DataContext = _viewModel;
            _viewModel.Initialize();
        }
        #endregion
    }
}
