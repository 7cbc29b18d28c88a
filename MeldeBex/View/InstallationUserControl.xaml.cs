/*
 * Code-behind for the installation screen. It exposes the view model and UI manager to bindings as
 * VM and SM, and on its first Loaded event it asks the view model to fill the controls from the
 * printer item.
 */
using System.Windows;
using System.Windows.Controls;
using MeldeBex;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for InstallationUserControl.xaml
    /// </summary>
    public partial class InstallationUserControl : UserControl, IView
    {
        private readonly XSSUIManager _xSSUIManager;
        private InstallationVM _viewModel;
        private bool _isFirstLoad = true;

        public InstallationUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            Loaded += InstallationUserControl_Loaded;
        }

        private void InstallationUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the control re-enters the visual tree, and the flag
            // limits the initialisation to the first load.
            if (_isFirstLoad)
            {
                _viewModel.InitializeControlsWithPrinterItem();
            }
            _isFirstLoad = false;
        }

        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (InstallationVM)vm;
            this.DataContext = new
            {
                VM = _viewModel,
                SM = _xSSUIManager
            };
        }
        
    }
}
