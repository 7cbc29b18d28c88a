/*
 * Code-behind for the install-complete screen. Each click or key handler forwards to the matching
 * InstallCompleteVM action, and the view model and UI manager reach the XAML bindings as VM and SM
 * through an anonymous DataContext. SetViewModel must be called before any handler fires, since
 * every handler uses the stored view model.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeBex;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for InstallCompleteUserControl.xaml
    /// </summary>
    public partial class InstallCompleteUserControl : UserControl, IView
    {
        private XSSUIManager _xSSUIManager;
        private InstallCompleteVM _viewModel;

        public InstallCompleteUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();

            // Screen readers get the resource text plus the link suffix as the accessible name, so
            // these text elements are announced as links.
            AutomationProperties.SetName(RegisterThisDeviceTxt, TextResources.TextResources.IDS_REGISTER_DEVICE + TextResources.TextResources.IDS_LINK);

            AutomationProperties.SetName(ViewObrefenKnowledge, TextResources.TextResources.IDS_VIEW_KNOWLEDGE_BASE + TextResources.TextResources.IDS_LINK);
        }

        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (InstallCompleteVM)vm;
            this.DataContext = new
            {
                VM = _viewModel,
                SM = _xSSUIManager
            };
        }

        private void OnDone(object sender, RoutedEventArgs e)
        {
            // The wait cursor is set application-wide before OnDone runs, so the pointer shows
            // busy while the view model's completion work runs, and this handler does not restore
            // it.
            Mouse.OverrideCursor = Cursors.Wait;
            _viewModel.OnDone();
        }

        private void OnRegisterDevice(object sender, MouseButtonEventArgs e)
        {
           _viewModel.OnRegisterDevice();
        }

        private void RegisterDevicebtn_KeyDown(object sender, KeyEventArgs e)
        {

                // Return and Space give keyboard users the same register action the mouse handler
                // offers.
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    _viewModel.OnRegisterDevice();
                }
                   
        }

        private void OnPrintTestPage(object sender, RoutedEventArgs e)
        {
            _viewModel.OnPrintTestPage();
        }

        private void OnInstallAnotherDevice(object sender, RoutedEventArgs e)
        {
            _viewModel.OnInstallAnotherDevice();
        }

        private void OnViewObrefenKnowledge(object sender, MouseButtonEventArgs e)
        {
            _viewModel.OnViewObrefenKnowledge();
        }

        /// <summary>
        /// Return and Space give keyboard users the same knowledge-base action as the mouse
        /// handler.
        /// </summary>
        private void ViewObrefenKnowledge_KeyDown(object sender, KeyEventArgs e)
        {
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    _viewModel.OnViewObrefenKnowledge();
                }
            
        }

        private void OnRepair(object sender, RoutedEventArgs e)
        {
            _viewModel.OnRepair();
        }
    }
}
