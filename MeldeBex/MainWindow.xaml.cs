/*
 * Hosts the application's main WPF window and routes user actions to an XSSUIManager according to
 * its current state. The constructor only mirrors the layout for right-to-left cultures and builds
 * the XAML. The manager, the keyboard shortcuts and the height limit are all set up when content
 * first renders, after which the splash content is hidden. Until then the manager is null, and
 * most handlers guard against that with null-conditional access. The dark or light title bar is
 * applied once the native handle exists and again whenever HandleUserPreferenceChange runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeBex.ViewModel;
using BrisaLin;
using PrileRen.Enums;

namespace MeldeBex
{
    public partial class MainWindow : Window, IContentContainer
    {
        /// <summary>
        /// Static commands shared by every instance; their Ctrl+Alt key gestures are added in
        /// MainWindow_ContentRendered, not here.
        /// </summary>
        public static RoutedCommand ReloadManifestCommand = new RoutedCommand();
        public static RoutedCommand SearchPrinterCommand = new RoutedCommand();
        public XSSUIManager dradatiaUIManager;
        /// <summary>
        /// Attribute index passed to DwmSetWindowAttribute to turn the immersive dark title bar on
        /// or off.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int SetWindowTheme(IntPtr hwnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// The bool is marshalled as a 4-byte Win32 BOOL by default, which is why
        /// UpdateTitleBarTheme passes the size of an int as attrSize.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref bool attrValue, int attrSize);

        public MainWindow()
        {
            // Checked before InitializeComponent so the whole visual tree is built already
            // mirrored.
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
            try
            {
                InitializeComponent();
                // The UI manager is created on first render rather than here, so the window's
                // content exists when the manager receives this window.
                this.ContentRendered += MainWindow_ContentRendered;
            }
            catch (Exception ex)
            {
                // Any failure while building the window is logged and ends the process with exit
                // code 1.
                PrileRen.TalriraLogger.Instance.LogMessage("MainWindow::MainWindow Exception:" + ex.Message);
                System.Environment.Exit(1);
            }
        }
        
        /// <summary>
        /// Initializes Dradatia
        /// </summary>
        public void Initialize()
        {
            // Valid only after MainWindow_ContentRendered has assigned dradatiaUIManager; a call
            // before that throws NullReferenceException.
            dradatiaUIManager.Initialize();
        }

        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            MainWindow.ReloadManifestCommand.InputGestures.Add(new KeyGesture(Key.M, ModifierKeys.Alt | ModifierKeys.Control));
            MainWindow.SearchPrinterCommand.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Alt | ModifierKeys.Control));
            // From here on the null checks in the mouse, deactivation and location handlers pass.
            dradatiaUIManager = new XSSUIManager(this);
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            // These resources must be boxed doubles, or the casts throw InvalidCastException.
            double windowHeight = (double)Application.Current.Resources["WindowDefaultHeight"];
            double windowHeightOffset = (double)Application.Current.Resources["WindowDefaultHeightOffset"];

            // Example: screen 768, default height 720 and offset 80 give 720 > 688, so Height
            // becomes 688 and Top is set to the top-margin resource. A default of 600 leaves both
            // unchanged.
            if (windowHeight > screenHeight - windowHeightOffset)
            {
                this.Height = screenHeight - windowHeightOffset;
                this.Top = (double)Application.Current.Resources["WindowDefaultTopMargin"];
            }
            Initialize();
            // The splash content is hidden only after Initialize returns.
            SplashContent.Visibility = Visibility.Collapsed;
        }

        public void ReloadManifest(object sender, ExecutedRoutedEventArgs e)
        {
            // Switches to the manifest picker only when services exist and the picker is not
            // already the current state, so repeating Ctrl+Alt+M does nothing while the picker is
            // shown.
            if (dradatiaUIManager.dradaTiaServices != null && !dradatiaUIManager.StateManager._currentState.Equals(DradatiaState.MANIFEST_PICKER))
            {
                dradatiaUIManager.StateManager.GoToState(DradatiaState.MANIFEST_PICKER, false);
            }
        }

        public void SearchPrinter(object sender, ExecutedRoutedEventArgs e)
        {
            if (dradatiaUIManager.StateManager._currentState.Equals(DradatiaState.PRINTER_SELECTION))
            {
                // Each Ctrl+Alt+F toggles the search box, and only on the printer selection
                // screen.
                dradatiaUIManager.SearchPrinter = dradatiaUIManager.SearchPrinter == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                if (dradatiaUIManager.SearchPrinter == Visibility.Collapsed)
                {
                    //ReFresh list if search textbox is closed.
                    dradatiaUIManager.SearchPrinterText = dradatiaUIManager.dradaTiaServices.SearchPrinterText = string.Empty;
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle first exists at this point, which UpdateTitleBarTheme
            // needs.
            AppIconHelper.RemoveAppIcon(this);
            UpdateTitleBarTheme();
        }

        /// <summary>
        /// Changes culture and UI culture only on the calling thread; GetCultureInfo throws
        /// CultureNotFoundException for an unknown name.
        /// </summary>
        void ChangeLanguage(string myCulture)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(myCulture);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(myCulture);
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null manager or state compares unequal to PRINTER_SELECTION, so clicks before the
            // first render are ignored.
            if (dradatiaUIManager?.StateManager?._currentState != DradatiaState.PRINTER_SELECTION)
            {
                return;
            }

            if (e.OriginalSource is TextBlock)
            {
                TextBlock textBlockSender = (TextBlock)e.OriginalSource;
                // Clicks on these three named text blocks leave any open more-info popup in place;
                // a click anywhere else closes it.
                if (textBlockSender.Name == "FriendlyNameTextBlock" || textBlockSender.Name == "ModelNameTextBlock" || textBlockSender.Name == "LocationTextBlock")
                {
                    return;
                }
            }
                

            dradatiaUIManager?.PrinterManager?.CheckAndCloseIfAnyActiveMoreInfoPopup();
        }

        public void SetContent(IView content)
        {
            // The container holds at most one view, and each call replaces it.
            ContentContainer.Children.Clear();
            ContentContainer.Children.Add(content as UIElement);
        }

        /// <summary>
        /// This member and those down to RemoveDiscoveringPrintersElements have empty bodies in
        /// this window, so calls to them have no effect.
        /// </summary>
        public void ResetContentSize()
        {
        }

        public void ProcessCloseRequest()
        {
        }

        public void UpdateDiscoveryState()
        {
        }
        public void InsertPrinterNotFoundElements()
        {
        }

        public void RemovePrinterNotFoundElements()
        {
        }

        public void InsertDiscoveringPrintersElements()
        {
        }

        public void RemoveDiscoveringPrintersElements()
        {
        }
        // On loss of focus of MainWindow
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // When the window loses focus, any open popup for the current state is closed, so
            // popups don't linger over other applications.
            if (dradatiaUIManager?.StateManager?._currentState == DradatiaState.PRINTER_SELECTION)
            {
                dradatiaUIManager.PrinterManager?.CheckAndCloseIfAnyActiveMoreInfoPopup();
            }
            if (dradatiaUIManager?.StateManager?._currentState == DradatiaState.ADVANCED_INSTALL)
            {
                dradatiaUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.NONE);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every size change writes the same fixed values, 370 for user controls and 410 for
            // the window, a 40-unit difference.
            Application.Current.Resources["UserControlMinHeight"] = 370d;
            Application.Current.Resources["WindowMinHeight"] = 410d;
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Moving the window closes the same popups as deactivation, so none is left at its old
            // screen position.
            if (dradatiaUIManager?.StateManager?._currentState == DradatiaState.PRINTER_SELECTION)
            {
                dradatiaUIManager.PrinterManager?.CheckAndCloseIfAnyActiveMoreInfoPopup();
            }
            if (dradatiaUIManager?.StateManager?._currentState == DradatiaState.ADVANCED_INSTALL)
            {
                dradatiaUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.NONE);
            }
        }
        private void UpdateTitleBarTheme()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            bool value = false;

            // The explorer theme is set in every case; only the DWM attribute below depends on
            // App.CurrentTheme.
            SetWindowTheme(hwnd, "DarkMode_Explorer", null);
            if (App.CurrentTheme == App.ThemeType.Dark)
            {
                value = true;
            }
            // Passing false for any non-dark theme turns the dark title bar off again after a
            // theme switch.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, Marshal.SizeOf(typeof(int)));
        }

        private void UpdatePrinterItemStatusIcon()
        {
            ObservableCollection<IPrinterItem> printerItems = dradatiaUIManager?.PrinterManager?.GetDiscoveredPrinters();
            if (printerItems != null)
            {
                // The shield icon source is computed once, stored on the manager and reused for
                // every item.
                var shieldIconPath = dradatiaUIManager.ShieldIconPath = dradatiaUIManager.UpdateShieldIconSource();
                foreach (IPrinterItem printerItem in printerItems)
                {
                    if (printerItem.ShowInstalledStatusIcon)
                    {
                        printerItem.PrimaryStatusIcon = Application.Current.Resources["TickIconPrimaryColor"].ToString();
                        printerItem.SecondaryStatusIcon = Application.Current.Resources["TickIconSecondaryColor"].ToString();
                    }
                    // If both flags are set, the alert colours win because they are assigned after
                    // the tick colours.
                    if (printerItem.ShowUpdateStatusIcon)
                    {
                        printerItem.PrimaryStatusIcon = Application.Current.Resources["AlertIconPrimaryColor"].ToString();
                        printerItem.SecondaryStatusIcon = Application.Current.Resources["AlertIconSecondaryColor"].ToString();
                    }
                    printerItem.ShieldIconPath = shieldIconPath;
                }
            }

        }
        /// <summary>
        /// Re-applies each theme-dependent visual: the title bar, the printer status and shield
        /// icons, the scrollbar background and the SVG sources.
        /// </summary>
        public void HandleUserPreferenceChange()
        {
            UpdateTitleBarTheme();
            UpdatePrinterItemStatusIcon();
            dradatiaUIManager?.UpdateScrollbarBackGround();
            dradatiaUIManager?.UpdateSvgSource();
        }
    }
}
