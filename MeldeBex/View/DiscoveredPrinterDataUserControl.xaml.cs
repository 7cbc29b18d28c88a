/*
 * Hosts the list of discovered printers and binds it to a view model that is built on each load
 * from the main window's shared manager. Whenever the list scrolls to a non-zero offset, that
 * offset is saved in the manager's PrinterManager, and the next load restores it, so returning to
 * this view keeps the list where the user left it. Clicking a "more info" text, or pressing Space
 * or Enter on it, opens a modal CapabilitiesWindow for the bound printer. After the popup closes,
 * the printer is passed to AddSelectedPrinter. Scrolling clears ShowMoreInfo on the printer
 * returned by GetSelectedPrinter, and hover handlers tint the row panel.
 */
#region c#

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeldeBex.ViewModel;
using BrisaLin;

#endregion

namespace MeldeBex.View
{
    public partial class DiscoveredPrinterDataUserControl : UserControl, IView
    {
        private DiscoveredPrinterDataVM _viewModel = null;
        private XSSUIManager _xSSUIManager = null;

        #region Constructor

        public DiscoveredPrinterDataUserControl()
        {
            // The manager comes from the application's main window, so that window must already
            // exist and be a MainWindow; otherwise the cast yields null and the next line throws.
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            _xSSUIManager = mainWindow.dradatiaUIManager;
            InitializeComponent();
            Loaded += DiscoveredPrinterDataUserControl_Loaded;
        }

        private void DiscoveredPrinterDataUserControl_Loaded(object sender, RoutedEventArgs e)
        {          
            // A new view model is created on every Loaded event, so the control rebinds to fresh
            // data each time it is shown again.
            SetViewModel(new DiscoveredPrinterDataVM(_xSSUIManager));      
            double selectedPrinterItemPosition = _xSSUIManager.PrinterManager.SelectedPrinterItemPosition;
            // Zero counts as "nothing saved". The scroll handler never stores zero, so scrolling
            // back to the top leaves the last non-zero offset in place.
            if (selectedPrinterItemPosition != 0)
            {
                DiscoveredPrintersScrollViewer.ScrollToVerticalOffset(selectedPrinterItemPosition);
            }
        }

        private void MoreInfo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;
            IPrinterItem printerItem = textBlock?.DataContext as BrisaLin.IPrinterItem;
            // p is the screen origin expressed in window coordinates, i.e. the window's screen
            // offset negated; subtracting it turns the window-relative mouse point into a screen
            // point. Example: window at (100,50), mouse at (20,30) in the window gives p =
            // (-100,-50), Top = 80, Left = 120.
            Point p = Application.Current.MainWindow.PointFromScreen(new Point(0, 0));
            Point pWin = Mouse.GetPosition(Application.Current.MainWindow);

            CapabilitiesWindow capabilitiesWindow = new CapabilitiesWindow(_xSSUIManager, printerItem)
            {
                Top = pWin.Y - p.Y,
                Left = pWin.X - p.X
            };
            // ShowDialog blocks until the popup closes, so the printer reaches AddSelectedPrinter
            // only afterwards.
            capabilitiesWindow.ShowDialog();
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem); ;
        }
        private void MoreInfo_KeyDown(object sender, KeyEventArgs e)
        {                      
            // Key.Enter and Key.Return are the same enum value, so this accepts Space or Enter.
            if (e.Key ==Key.Space || e.Key == Key.Enter || e.Key == Key.Return)
            {
                TextBlock textBlock = sender as TextBlock;
                IPrinterItem printerItem = (sender as TextBlock)?.DataContext as BrisaLin.IPrinterItem;
                // With no mouse position to use, the popup is placed at the text block's own
                // screen position, because PointFromScreen of the origin gives that position
                // negated.
                Point p = textBlock.PointFromScreen(new Point(0, 0));

                CapabilitiesWindow capabilitiesWindow = new CapabilitiesWindow(_xSSUIManager, printerItem)
                {
                    Top = 0 - p.Y,
                    Left = 0 - p.X
                };
                capabilitiesWindow.ShowDialog();
                _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem);
            }
        }
        private void DiscoveredPrintersScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalOffset != 0)
            {
                // Offset zero is never stored here; see the check in the Loaded handler.
                _xSSUIManager.PrinterManager.SelectedPrinterItemPosition = e.VerticalOffset;
            }

            // Any scroll, including a horizontal one, collapses the more-info flag on the
            // currently selected printer if there is one.
            BrisaLin.IPrinterItem selectedPrinterItem = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
            if (selectedPrinterItem != null)
                selectedPrinterItem.ShowMoreInfo = false;
        }
        #endregion

        #region Other UI Events
        ///*******************************************************************************************************************
        /// <summary>
        /// - Method Name   : DeviceInfos_MouseEnter()
        /// - Description   : To update the color of the button background when mouse is hovering over.
        /// </summary>
        ///********************************************************************************************************************
        private void DeviceInfos_MouseEnter(object sender, MouseEventArgs e)
        {
            StackPanel hoverButton = sender as StackPanel;
            // The hover colour is read from the application resources by key and parsed from its
            // string form, so that resource must be text the BrushConverter can read as a colour.
            BrushConverter bc = new BrushConverter();
            if (hoverButton != null)
                hoverButton.Background = (SolidColorBrush)bc.ConvertFrom(App.Current.Resources["MouseHoverPrinterListColor"].ToString());
        }

        ///*****************************************************************************************************************
        /// <summary>
        /// - Method Name   : DeviceInfos_MouseLeave()
        /// - Description   : To update the back ground color to default of the button background when mouse hovering is completed.
        /// </summary>
        ///*****************************************************************************************************************
        private void DeviceInfos_MouseLeave(object sender, MouseEventArgs e)
        {
            StackPanel hoverButton = sender as StackPanel;
            if (hoverButton != null)
                hoverButton.Background = new SolidColorBrush(Colors.Transparent);
        }
        #endregion

        /// <summary>
        /// Sets the view model and uses it as the data context.
        /// </summary>
        /// <param name="vm"></param>
        public void SetViewModel(ViewModel.IViewModel vm)
        {
            // The cast throws InvalidCastException if any other IViewModel type is passed in.
            _viewModel = (DiscoveredPrinterDataVM)vm;
            this.DataContext = _viewModel;
        }
    }
}
