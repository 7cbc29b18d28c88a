/*
 * Code-behind for an advanced install settings panel with popups for queue name, print system
 * platform, driver PDL, scan install, store app install and a pass-through info panel. A mouse
 * click or an Enter, Return or Space key opens a popup: the handler copies the committed
 * view-model value into a UI-side staging property, sets the popup header's automation name,
 * passes the popup's PopupContext to the manager and focuses the header. Save handlers copy the
 * staged value back, map it to a display label, clear the manager's matching PopupOpen flag and
 * return focus to the edit control; Escape clears the flag without copying. SetViewModel must run
 * before the control loads. Install may record relaunch arguments on the selected printer before
 * moving the state manager to INSTALLATION, and Cancel returns to PRINTER_SELECTION.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using PrileRen.Enums;

namespace MeldeBex.View
{
    using TextResources = MeldeBex.TextResources.TextResources;

    /// <summary>
    /// Interaction logic for AdvancedInstallUserControl.xaml
    /// </summary>
    public partial class AdvancedInstallUserControl : UserControl, IView
    {
        /// <summary>
        /// Shared with the XAML through the anonymous DataContext; it also holds the popup-open
        /// flags, the services, the command-line arguments and the state manager that every handler
        /// here relies on.
        /// </summary>
        private readonly XSSUIManager _xSSUIManager;
        /// <summary>
        /// Set only by SetViewModel, so it stays null until that call and every handler below
        /// dereferences it without a check.
        /// </summary>
        private AdvancedInstallVM _viewModel;

        /// <summary>
        /// The Loaded handler is attached here, so it runs each time the control enters the visual
        /// tree, not once per instance.
        /// </summary>
        public AdvancedInstallUserControl(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            Loaded += AdvancedInstallUserControl_Loaded;
        }

        /// <summary>
        /// The IView members carry no behaviour: an empty tag, never expanded, and no size to
        /// reset.
        /// </summary>
        public string TypeTag { get => string.Empty; }

        /// <summary>
        /// Explicit implementation forwards to FrameworkElement.DataContext, so a value set through
        /// IView reaches the bindings exactly as one set in SetViewModel does.
        /// </summary>
        object IView.DataContext
        {
            get { return base.DataContext; }
            set { base.DataContext = value; }
        }

        public bool IsExpandedView()
        {
            return false;
        }

        public void ResetViewSize()
        {
        }

        /// <summary>
        /// Must be called before the control is loaded, because the Loaded handler dereferences
        /// _viewModel. The anonymous DataContext exposes the view model as "viewModel" and the manager
        /// as "uiManager", which are the prefixes the XAML bindings use.
        /// </summary>
        public void SetViewModel(IViewModel vm)
        {
            // The cast throws InvalidCastException for any other IViewModel type, so this view
            // accepts only AdvancedInstallVM.
            _viewModel = (AdvancedInstallVM)vm;
            DataContext = new { viewModel = _viewModel, uiManager = _xSSUIManager };
        }

        private void AdvancedInstallUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The ring data comes from the explicit Width property of the ring control as set at
            // load time, not from its rendered size.
            _viewModel.UpdateProgressRingData(_xSSUIManager.CalculateProgressRingData(ProgressRingControl.Width));
            // The three resource strings are joined with no separator, so any spacing in the
            // spoken name must already be inside the resources.
            AutomationProperties.SetName(PostScriptPassThrough, TextResources.IDS_MORE_INFO + TextResources.IDS_ABOUT_WO_ELLIPSIS + TextResources.IDS_POSTSCRIPT_PASS_THROUGH);
        }

        private void QueueNameEdit_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The text box is reseeded from the committed name on every open, so text left from an
            // abandoned edit is discarded.
            QueueNamePopupTextBox.Text = _viewModel.ADPrintQueueName;
            AutomationProperties.SetName(QueueNamePopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PRINT_QUEUE_NAME);
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.QUEUE_NAME);
            QueueNamePopupHeader.Focus();
        }
        private void PlatformEdit_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // UIChosenPlatform is the staging value the popup edits; ChosenPlatform changes only
            // in PlatformSave_Click, so closing with Escape leaves the committed choice untouched.
            _viewModel.UIChosenPlatform = _viewModel.ChosenPlatform;
            AutomationProperties.SetName(PlatformpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PRINT_SYSTEM);
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.PLATEFORM);
            PlatformpopupHeader.Focus();
        }

        private void ScanEdit_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.UIChosenScan = _viewModel.ChosenScan;
            AutomationProperties.SetName(ScanpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_TWWI_SCAN_DRIVERS);
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.SCAN);
            ScanpopupHeader.Focus();
        }

        private void StoreAppEdit_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.UIChosenStoreApp = _viewModel.ChosenStoreApp;
            AutomationProperties.SetName(StoreApppopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_XPSE);
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.STOREAPP);
            StoreApppopupHeader.Focus();
        }

        private void PDLEdit_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.UIChosenPDL = _viewModel.ChosenPDL;
            AutomationProperties.SetName(PDLpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PDL_PAGE_DESCRIPTION_LANGUAGE);
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.PDL);
            PDLpopupHeader.Focus();
        }

        /// <summary>
        /// Acts as a toggle: a click while the pass-through panel is open closes it and returns
        /// focus to the link. Unlike the other openers, it opens by setting the flag directly
        /// rather than through a PopupContext call.
        /// </summary>
        private void PassThrough_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_xSSUIManager.PassThroughPopupOpen)
            {
                _xSSUIManager.PassThroughPopupOpen = false;
                PostScriptPassThrough.Focus();
                return;
            }
            AutomationProperties.SetName(PlatformpasspopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_POSTSCRIPT_PASS_THROUGH);
            _xSSUIManager.PassThroughPopupOpen = true;
            PlatformpasspopupHeader.Focus();
        }
        private void Advanced_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {

            // ScrollChanged also fires when the extent or viewport changes, not only on user
            // scrolling, and each such event passes the NONE context to the manager.
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.NONE);

        }
        private void PlatformSave_Click(object sender, RoutedEventArgs e)
        {
            // Commits the staged choice, then maps it to the display text. For example, V3 gives
            // Type3Label, while NONE takes the IDS_DO_NOT_INSTALL_NEW resource instead of a
            // view-model label. A value outside these four cases commits the choice but leaves
            // ADPrintSystem unchanged.
            _viewModel.ChosenPlatform = _viewModel.UIChosenPlatform;
            switch (_viewModel.UIChosenPlatform)
            {
                case PlatformVersion.V4:
                    _viewModel.ADPrintSystem = _viewModel.Type4Label;
                    break;
                case PlatformVersion.V3:
                    _viewModel.ADPrintSystem = _viewModel.Type3Label;
                    break;
                case PlatformVersion.NONE:
                    _viewModel.ADPrintSystem = TextResources.IDS_DO_NOT_INSTALL_NEW;
                    break;
                case PlatformVersion.IPP:
                    _viewModel.ADPrintSystem = _viewModel.TypeIPPLabel;
                    break;
            }
            // Closing the popup and then focusing the edit control keeps keyboard focus on the row
            // that opened it.
            _xSSUIManager.PlatformPopupOpen = false;
            PlatformEdit.Focus();
        }

        private void PDLSave_Click(object sender, RoutedEventArgs e)
        {
            // Same commit-then-label pattern with three cases; any other PDL value leaves
            // ADDriverPDL as it was.
            _viewModel.ChosenPDL = _viewModel.UIChosenPDL;
            switch (_viewModel.UIChosenPDL)
            {
                case PDL.PS:
                    _viewModel.ADDriverPDL = _viewModel.PSLabel;
                    break;
                case PDL.PCL6:
                    _viewModel.ADDriverPDL = _viewModel.PCL6Label;
                    break;
                case PDL.PCLm:
                    _viewModel.ADDriverPDL = _viewModel.PCLmLabel;
                    break;
            }
            _xSSUIManager.PDLPopupOpen = false;
            PDLEdit.Focus();
        }

        private void ScanSave_Click(object sender, RoutedEventArgs e)
        {
            // For scan, INSTALL maps to the plain IDS_INSTALL text.
            _viewModel.ChosenScan = _viewModel.UIChosenScan;
            switch (_viewModel.UIChosenScan)
            {
                case InstallStatus.INSTALL:
                    _viewModel.ADScanInstall = TextResources.IDS_INSTALL;
                    break;
                case InstallStatus.DO_NOT_INSTALL:
                    _viewModel.ADScanInstall = TextResources.IDS_DO_NOT_INSTALL;
                    break;
            }
            _xSSUIManager.ScanPopupOpen = false;
            ScanEdit.Focus();
        }
        private void StoreAppSave_Click(object sender, RoutedEventArgs e)
        {
            // Unlike scan, INSTALL here maps to IDS_INSTALL_RECOMMENDED, while DO_NOT_INSTALL uses
            // the same text as scan.
            _viewModel.ChosenStoreApp = _viewModel.UIChosenStoreApp;
            switch (_viewModel.UIChosenStoreApp)
            {
                case InstallStatus.INSTALL:
                    _viewModel.ADStoreAppInstall = TextResources.IDS_INSTALL_RECOMMENDED;
                    break;
                case InstallStatus.DO_NOT_INSTALL:
                    _viewModel.ADStoreAppInstall = TextResources.IDS_DO_NOT_INSTALL;
                    break;
            }
            _xSSUIManager.StoreAppPopupOpen = false;
            // Focus returns to ObrefenPrintandScanExperienceEdit, the element the store app
            // popup's Escape path also targets.
            ObrefenPrintandScanExperienceEdit.Focus();
        }
        private void QueueNameEdit_savebtn(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the duplicate check, so the queue name popup closes in
            // both branches. On a duplicate, the duplicate-name popup is shown in its place.
            _xSSUIManager.QueueNamePopupOpen = false;
            string queueName = QueueNamePopupTextBox.Text;
            // The check receives the raw text, including any surrounding whitespace.
            if (_xSSUIManager.dradaTiaServices.QueueService.IsQueueNameAlreadyUsed(queueName))
            {
                AutomationProperties.SetName(QueueNameDuplicatePopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_DUPLICATE_NAME);
                // The typed name is the single argument to string.Format, inserted into the
                // localized duplicate description.
                QueueNameDuplicatePopupDec.Text = string.Format(TextResources.IDS_DUPLICATE_NAME_DESCRIPTION, QueueNamePopupTextBox.Text);
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.DUPLICATE_QUEUENAME);
                QueueNameDuplicatePopupHeader.Focus();
            }
            else
            {
                // Blank text commits nothing but still returns focus to the edit control.
                if (!string.IsNullOrWhiteSpace(QueueNamePopupTextBox.Text))
                {
                    // Writes the name to both ADPrintQueueName and ADPrintQueueNameAuto, because
                    // the duplicate-popup close paths restore the text box from the Auto copy. It
                    // also marks the queue as user-named and sets the install data to install the
                    // queue.
                    _viewModel.ADPrintQueueName = queueName;
                    _viewModel.ADPrintQueueNameAuto = queueName;
                    _viewModel._selectedPrinter.QueueToInstall.Name = queueName;
                    _viewModel._selectedPrinter.QueueToInstall.UserUpdatedQueueName = true;
                    _viewModel._installationItem.CurrentInstallationData.InstallQueue = true;
                }
                QueueNameEdit.Focus();
            }
        }

        private void QueueNamePopupTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null-conditional treats a missing text box as blank, so Save is disabled
            // whenever the text is null, empty or only whitespace.
            if (string.IsNullOrWhiteSpace(QueueNamePopupTextBox?.Text))
            {
                QueueNameSave.IsEnabled = false;
            }
            else
            {
                QueueNameSave.IsEnabled = true;
            }
        }

        private void QueueNamePopupTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Space on the Save button repeat the click path.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                // Blank text is rejected before the popup flag is cleared, so Enter on an empty
                // box keeps the popup open. On the click path, Save is already disabled for blank
                // text.
                if (string.IsNullOrWhiteSpace(QueueNamePopupTextBox.Text))
                {
                    return;
                }
               
                _xSSUIManager.QueueNamePopupOpen = false;
                string queueName = QueueNamePopupTextBox.Text;
                if (_xSSUIManager.dradaTiaServices.QueueService.IsQueueNameAlreadyUsed(queueName))
                {
                    AutomationProperties.SetName(QueueNameDuplicatePopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_DUPLICATE_NAME);
                    QueueNameDuplicatePopupDec.Text = string.Format(TextResources.IDS_DUPLICATE_NAME_DESCRIPTION, QueueNamePopupTextBox.Text);
                    _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.DUPLICATE_QUEUENAME);
                    QueueNameDuplicatePopupHeader.Focus();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(QueueNamePopupTextBox.Text))
                    {
                        _viewModel.ADPrintQueueName = queueName;
                        _viewModel.ADPrintQueueNameAuto = queueName;
                        _viewModel._selectedPrinter.QueueToInstall.Name = queueName;
                        _viewModel._selectedPrinter.QueueToInstall.UserUpdatedQueueName = true;
                        _viewModel._installationItem.CurrentInstallationData.InstallQueue = true;
                    }

                    QueueNameEdit.Focus();
                }
            }

            // Escape closes the popup without committing, and the committed name stays as it was.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.QueueNamePopupOpen = false;
                QueueNameEdit.Focus();
            }
        }

        /// <summary>
        /// Closing the duplicate popup reopens the queue name editor with the last accepted name
        /// (ADPrintQueueNameAuto), not the rejected one, and resets the header's automation name to
        /// its popup-window form.
        /// </summary>
        private void On_DuplicatePopUpClose(object sender, RoutedEventArgs e)
        {
            AutomationProperties.SetName(QueueNamePopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PRINT_QUEUE_NAME);
            QueueNamePopupTextBox.Text = _viewModel.ADPrintQueueNameAuto;
            _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.QUEUE_NAME);
            QueueNamePopupHeader.Focus();
        }

        private void QueueNameDuplicatePopupHeader_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape on the duplicate popup follows the same restore-and-reopen path as its
                // close button.
                QueueNamePopupTextBox.Text = _viewModel.ADPrintQueueNameAuto;
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.QUEUE_NAME);
                QueueNamePopupHeader.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                // Tab drops the popup-window prefix, so assistive technology announces the prefix
                // only on first focus and afterwards reads the plain title. The same pattern
                // appears in the option key handlers below.
                AutomationProperties.SetName(QueueNameDuplicatePopupHeader, TextResources.IDS_DUPLICATE_NAME);
            }
        }

        private void On_Cancel(object sender, RoutedEventArgs e)
        {
            // In NORMAL mode this goes back with false. In any other mode the mode is reset to
            // NORMAL first and the transition is made with true.
            if (_xSSUIManager.CmdLineArgs.Mode is DRADATIAMode.NORMAL)
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, false);
            }
            else
            {
                _xSSUIManager.CmdLineArgs.Mode = DRADATIAMode.NORMAL;
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, true);
            }
        }

        private void On_Install(object sender, RoutedEventArgs e)
        {
           
            // Relaunch data is built only when the process is not elevated and the view model
            // shows the shield icon; otherwise control goes straight to the INSTALLATION state.
            if (!App.IsAppRunningAsAdmin && _viewModel.ShieldIconVisibility == Visibility.Visible)
            {
                string restartArgs = null;
                bool isOfflineInstall = _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.OfflineInstall;
                // The screen id is "2" for a manually discovered printer and "1" otherwise, and it
                // is forced to "2" in the non-NORMAL branch.
                string screennameid = _xSSUIManager.dradaTiaServices.InstallationItem.PrinterItem.ManuallyDiscovered ? "2" : "1";
                if (_xSSUIManager.CmdLineArgs.Mode is DRADATIAMode.NORMAL)
                {
                    // DNSAddress wins over IPAddress. For example, with DNSAddress null and
                    // IPAddress X this gives "-target=X -mode=targeted -autoaccept -ad". Offline
                    // installs append " -offlineinstall -model=\"...\"" with inner quotes
                    // backslash-escaped: a model My "A" becomes -model="My \"A\"", and a null name
                    // gives -model="".
                    restartArgs = $"-target={_viewModel._selectedPrinter.deviceInfo.DNSAddress ?? _viewModel._selectedPrinter.deviceInfo.IPAddress} -mode=targeted -autoaccept -ad";
                    restartArgs += isOfflineInstall ? $" -offlineinstall -model=\"{_viewModel._selectedPrinter.deviceInfo.Name?.Replace("\"", "\\\"")}\"" : "";
                }
                else
                {
                    screennameid = "2";
                    string args = null;
                    // Non-NORMAL modes rebuild the arguments from the current process command
                    // line. args starts as null, and null plus a string yields that string, so if
                    // every argument is dropped the result is just "-autoaccept". For example,
                    // [app.exe, -mode=targeted, -autoaccept] becomes "-mode=targeted -autoaccept"
                    // when QuoteArgument leaves the middle argument unquoted.
                    string[] commandLineArgs = Environment.GetCommandLineArgs();
                    foreach (string arg in commandLineArgs)
                    {
                        // Drops the executable path, detected by ".exe" anywhere in the argument,
                        // and any existing -autoaccept, so the flag appears exactly once after the
                        // append below. Arguments are joined with single spaces, each quoted
                        // where it needs it.
                        if (!(arg.Contains(".exe") || arg.Equals("-autoaccept")))
                        {
                            args += App.QuoteArgument(arg);
                            args += " ";
                        }
                    }
                    
                    args += "-autoaccept";
                    restartArgs = args;
                }

                // The telemetry task runs on the thread pool and is not awaited, so the state
                // change below does not wait for TrackEvent or Flush to finish.
                _ = Task.Run(()=> {
                    _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new Dictionary<string, string> { { "UserActionId", "133" }, { "ScreenNameId", screennameid } });
                    _xSSUIManager.dradaTiaServices.TelemetryService.Flush();
                });
                
                // This method starts no process itself; it only records the restart flag and
                // arguments on the selected printer before the state change.
                _viewModel._selectedPrinter.RestartRequired = true;
                _viewModel._selectedPrinter.RelaunchArguments = restartArgs;
            }

            // Reached on every path, whether or not relaunch data was recorded.
            _xSSUIManager.StateManager.GoToState(DradatiaState.INSTALLATION, false);
        }


        /// <summary>
        /// Keyboard counterpart of QueueNameEdit_MouseDown, with the manager call made before the
        /// automation name is set; both happen before focus moves to the header.
        /// </summary>
        private void QueuenameGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                QueueNamePopupTextBox.Text = _viewModel.ADPrintQueueName;
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.QUEUE_NAME);
                AutomationProperties.SetName(QueueNamePopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PRINT_QUEUE_NAME);
                QueueNamePopupHeader.Focus();
            }
        }

        /// <summary>
        /// Keyboard counterpart of PlatformEdit_MouseDown, restaging the committed platform each
        /// time the popup opens.
        /// </summary>
        private void PrintSystemGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                _viewModel.UIChosenPlatform = _viewModel.ChosenPlatform;
                AutomationProperties.SetName(PlatformpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PRINT_SYSTEM);
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.PLATEFORM);
                PlatformpopupHeader.Focus();
            }
        }
        /// <summary>
        /// Keyboard counterpart of PDLEdit_MouseDown.
        /// </summary>
        private void DriverPdlGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                _viewModel.UIChosenPDL = _viewModel.ChosenPDL;
                AutomationProperties.SetName(PDLpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_PDL_PAGE_DESCRIPTION_LANGUAGE);
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.PDL);
                PDLpopupHeader.Focus();
            }
        }
        /// <summary>
        /// Keyboard counterpart of ScanEdit_MouseDown.
        /// </summary>
        private void ScanGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                _viewModel.UIChosenScan = _viewModel.ChosenScan;
                AutomationProperties.SetName(ScanpopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_TWWI_SCAN_DRIVERS);
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.SCAN);
                ScanpopupHeader.Focus();
            }
        }
        /// <summary>
        /// Keyboard counterpart of StoreAppEdit_MouseDown.
        /// </summary>
        private void StoreAppEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                _viewModel.UIChosenStoreApp = _viewModel.ChosenStoreApp;
                AutomationProperties.SetName(StoreApppopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_XPSE);
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.STOREAPP);
                StoreApppopupHeader.Focus();
            }
        }
        private void PassThrough_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                // The flag is read before the manager call, so the decision to focus the header
                // rests on the state when the key was pressed. The header is focused only when the
                // panel was closed, that is, when this key opens it.
                bool setFocusToPopUpHeader = false;
                if (!_xSSUIManager.PassThroughPopupOpen)
                {
                    setFocusToPopUpHeader = true;
                }
                _xSSUIManager.CheckAndCloseIfAnyActiveAdvancedInstallInfoPopup(PopupContext.PASSTHROUGH);
                if (setFocusToPopUpHeader)
                {
                    AutomationProperties.SetName(PlatformpasspopupHeader, TextResources.IDS_POPUP_WINDOW + TextResources.IDS_POSTSCRIPT_PASS_THROUGH);
                    PlatformpasspopupHeader.Focus();
                }
            }
            // Escape closes the pass-through panel first when it is open. Only when it is already
            // closed does Escape close the platform popup and focus PlatformEdit.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (_xSSUIManager.PassThroughPopupOpen)
                {
                    _xSSUIManager.PassThroughPopupOpen = false;
                    PostScriptPassThrough.Focus();
                    return;
                }
                _xSSUIManager.PlatformPopupOpen = false;
                PlatformEdit.Focus();
            }
        }

        /// <summary>
        /// Same Tab and Escape handling as PassThrough_KeyDown, applied to keys pressed inside the
        /// pass-through panel itself.
        /// </summary>
        private void PassThroughpopup_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(PlatformpasspopupHeader, TextResources.IDS_POSTSCRIPT_PASS_THROUGH);
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (_xSSUIManager.PassThroughPopupOpen)
                {
                    _xSSUIManager.PassThroughPopupOpen = false;
                    PostScriptPassThrough.Focus();
                    return;
                }
                _xSSUIManager.PlatformPopupOpen = false;
                PlatformEdit.Focus();
            }
        }

        /// <summary>
        /// Escape in the queue name options closes that popup without saving and focuses
        /// QueueNameEdit.
        /// </summary>
        private void PrintQueueOptionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.QueueNamePopupOpen = false;
                QueueNameEdit.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(QueueNamePopupHeader, TextResources.IDS_PRINT_QUEUE_NAME);
            }
        }

        /// <summary>
        /// Escape closes the platform popup without copying UIChosenPlatform back, so the committed
        /// platform is unchanged.
        /// </summary>
        private void PrintSystemOptionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.PlatformPopupOpen = false;
                PlatformEdit.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(PlatformpopupHeader, TextResources.IDS_PRINT_SYSTEM);
            }
        }

        /// <summary>
        /// Escape closes the PDL popup without committing the staged PDL.
        /// </summary>
        private void DriverPDLOptionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.PDLPopupOpen = false;
                PDLEdit.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(PDLpopupHeader, TextResources.IDS_PDL_PAGE_DESCRIPTION_LANGUAGE);
            }
        }
        /// <summary>
        /// Escape closes the scan popup without committing the staged scan choice.
        /// </summary>
        private void ScanOptionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.ScanPopupOpen = false;
                ScanEdit.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(ScanpopupHeader, TextResources.IDS_TWWI_SCAN_DRIVERS);
            }
        }

        /// <summary>
        /// Escape closes the store app popup without committing, focusing the same element as
        /// StoreAppSave_Click.
        /// </summary>
        private void StoreAppOptionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _xSSUIManager.StoreAppPopupOpen = false;
                ObrefenPrintandScanExperienceEdit.Focus();
            }
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                AutomationProperties.SetName(StoreApppopupHeader, TextResources.IDS_XPSE);
            }
        }

        /// <summary>
        /// Selects the whole text when a text box gains focus, so typing replaces it; a sender that
        /// is not a TextBox makes tb null and nothing happens.
        /// </summary>
        private void FullTextbox_Focus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            tb?.SelectAll();
        }
    }


}
