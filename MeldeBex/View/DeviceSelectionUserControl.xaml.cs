/*
 * Hosts the device-selection screen. It binds an anonymous DataContext that exposes the view model
 * as VM and the UI manager as SM, hands progress-ring sizing to the view model on load, and
 * filters the discovered-printer list as the user types. SetViewModel has to run before the Loaded
 * event, because the Loaded handler calls the view model directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using MeldeBex;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using BrisaLin;
using PrileRen.Enums;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for DeviceSelectionUserControl.xaml
    /// </summary>
    public partial class DeviceSelectionUserControl : UserControl, IView
    {
        private DeviceSelectionVM _viewModel;
        private readonly XSSUIManager _xSSUIManager;

        public DeviceSelectionUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            Loaded += DeviceSelectionUserControl_Loaded;
        }
        private void DeviceSelectionUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DiscoveryStatusButton.Focus();
            _viewModel.UpdateProgressRingData(
                _xSSUIManager.CalculateProgressRingData(ProgressRingControl.Width)
                );
        }

        public void SetViewModel(IViewModel vm)
        {
            _viewModel = (DeviceSelectionVM)vm;
            this.DataContext = new
            {
                VM = _viewModel,
                SM = _xSSUIManager
            };
        }

        private void On_DontSeeButton(object sender, RoutedEventArgs e)
        {
            _xSSUIManager.StateManager.GoToState(DradatiaState.MANUAL_SEARCH);
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking anywhere on the grid closes an open more-info popup, if there is one, so
            // the popup is dismissed by clicking outside it.
            _xSSUIManager.PrinterManager.CheckAndCloseIfAnyActiveMoreInfoPopup();
        }

        private void FilterTextBlock_Changed(object sender, TextChangedEventArgs e)
        {
            // The items control is looked up by name in the application's main window rather than
            // in this control, so the filter reaches that list wherever it sits in the main
            // window's logical tree.
            var itemsControl = LogicalTreeHelper.FindLogicalNode(Application.Current.MainWindow, "DiscoveredPrintersItemsControl") as ItemsControl;
            // The lowered text is stored on both the UI manager and the services object, so other
            // code reads the same filter the list was matched against.
            var filterText = _xSSUIManager.SearchPrinterText = _xSSUIManager.dradaTiaServices.SearchPrinterText = FilterTextBlock.Text?.ToLower();
            // With an empty filter, Contains("") is true for every name, so clearing the box marks
            // every printer as matching.
            foreach (var item in itemsControl.Items)
            {
                var printerItem = item as IPrinterItem;
                if (item != null)
                {
                    // Matching is case-insensitive across friendly name, model name and location,
                    // and a hit in any one of them is enough. Printers found from installed queues
                    // and offline printers have no location.
                    printerItem.IsDiscoverySearchPatternMatches = (printerItem.FriendlyName.ToLower().Contains(filterText)
                        || printerItem.ModelName.ToLower().Contains(filterText)
                        || (printerItem.Location ?? string.Empty).ToLower().Contains(filterText)
                        );
                }
            }
        }
        private void FullTextbox_Focus(object sender, RoutedEventArgs e)
        {
            // Selecting all text on focus lets the user type over the previous entry in one go.
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.SelectAll();
            }
        }
    }
}
