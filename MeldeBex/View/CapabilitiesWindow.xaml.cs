/*
 * Shows a small modal popup with a printer's capabilities text, host name, IP address and queue
 * names. The constructor copies each value from the given printer item into the named XAML
 * elements and collapses any element whose value is empty, so the popup only shows lines that have
 * content. Once loaded, focus moves to the title element; the mouse handlers close the popup on a
 * button press, and the key handler closes it on Escape.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using BrisaLin;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for CapabilitiesWindow.xaml
    /// </summary>
    public partial class CapabilitiesWindow : Window
    {
        private XSSUIManager _xSSUIManager = null;
        public CapabilitiesWindow(XSSUIManager xSSUIManager, IPrinterItem device)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();  // IntializeComponent will populate all  XAML elements            
            // Owner is set only after InitializeComponent has run. An owned window stays above the
            // main window, and with ShowInTaskbar false it gets no taskbar button of its own.
            Owner = Application.Current.MainWindow;
            ShowInTaskbar = false;
            // With a null device every element keeps its XAML defaults; only the Loaded hook below
            // is still attached.
            if (device != null)
            {
                // The accessible name joins two resource strings, so the title is announced as the
                // capabilities popup; the key handler later shortens it to the first string alone.
                AutomationProperties.SetName(popuptitle, TextResources.TextResources.IDS_CAPABILITIES + TextResources.TextResources.IDS_POPUP_WINDOW);
                // The title and the capabilities text share one visibility: both collapse when
                // Capabilities is null or empty.
                popuptitle.Visibility = Capabilities.Visibility = string.IsNullOrEmpty(device.Capabilities) ? Visibility.Collapsed : Visibility.Visible;
                Capabilities.Text = device.Capabilities;

                PrinterItemHostName.Text = device.deviceInfo.DNSAddress;
                PrinterItemHostName.Visibility = string.IsNullOrEmpty(device.deviceInfo.DNSAddress) ? Visibility.Collapsed : Visibility.Visible;

                PrinterItemIpAddress.Text = device.deviceInfo.IPAddress ;
                PrinterItemIpAddress.Visibility = string.IsNullOrEmpty(device.deviceInfo.IPAddress) ||  device.deviceInfo.IPAddress.Equals(device.deviceInfo.DNSAddress) ? Visibility.Collapsed : Visibility.Visible;

                QueueNames.Visibility = string.IsNullOrEmpty(device.QueueNames) ? Visibility.Collapsed : Visibility.Visible;
                QueueNames.Text = device.QueueNames;

                // The queue-names label collapses under the same test as the queue-names text, so
                // the label never appears without a value.
                PrinterItemQueueNames.Visibility = string.IsNullOrEmpty(device.QueueNames) ? Visibility.Collapsed : Visibility.Visible;
            }

            Loaded += CapabilitiesWindow_Loaded;
        }

        ///*******************************************************************************************************************
        /// <summary>
        /// - Method Name   : CapabilitiesWindow_Loaded()
        /// - Description   : Capabilities Loaded Event
        /// </summary>
        ///*******************************************************************************************************************
        private void CapabilitiesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing the title on load lets keyboard and screen reader users start on the popup
            // heading.
            popuptitle.Focus();
        }

        ///*******************************************************************************************************************
        /// <summary>
        /// - Method Name   : popup_MouseDown()
        /// - Description   : Mouse down event to close the window.
        /// </summary> 
        ///*******************************************************************************************************************
        private void popup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        ///*******************************************************************************************************************
        /// <summary>
        /// - Method Name   : popup_KeyDown()
        /// - Description   : Key down event to close the window.
        /// </summary>
        ///*******************************************************************************************************************
        private void popup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            // This runs after every key, Escape included, and drops the popup suffix from the
            // accessible name.
            AutomationProperties.SetName(popuptitle, TextResources.TextResources.IDS_CAPABILITIES);
        }

        ///*******************************************************************************************************************
        /// <summary> 
        /// - Method Name   : Window_MouseLeftButtonDown()
        /// - Description   : Event triggers on Mouse left button down Or Mouse right button down Or Mouse Wheel button down  and close capabilities window.
        /// </summary>
        ///*******************************************************************************************************************
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
