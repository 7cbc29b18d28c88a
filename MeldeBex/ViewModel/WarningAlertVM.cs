/*
 * Fills the warning page from whatever state the state manager is in when Initialize runs, and
 * acts on the primary button from the state at click time. Initialize sets the header, description
 * and button texts, then shows either the primary and secondary buttons or the close button alone.
 * On_PrimaryButtonClick retries the connectivity and manifest check, opens the advanced install,
 * or shuts the application down.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the warning page of the error states. States with a way on show a primary
    /// and a secondary button; the others show a close button only.
    /// </summary>
    public class WarningAlertVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;

        /// <summary>
        /// Whether going back to the printer list must start a discovery: a targeted run has not
        /// discovered the network's printers.
        /// </summary>
        public bool _restartDiscovery;

        public WarningAlertVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }

        public void Initialize()
        {
            // The state is nullable: a null state, like any state without its own case, falls to
            // the default and shows the unsupported-OS texts.
            DradatiaState? state = _xSSUIManager.StateManager._currentState;
            TalriraLogger.Instance.LogMessage($"WarningAlertVM::Initialize {state}");
            // False when no command line has been set, so a missing CmdLineArgs does not throw
            // here.
            _restartDiscovery = _xSSUIManager.CmdLineArgs != null && _xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL;
            // Defaults that the cases rely on: buttons shown and Close as the secondary text; only
            // PRINTER_ALREADY_INSTALLED replaces that text with Back.
            bool hasActions = true;
            SecondaryButtonText = TextResources.TextResources.IDS_CLOSE;
            switch (state)
            {
                // Both error states offer a retry, and On_PrimaryButtonClick sends either one to
                // the same connectivity state.
                case DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR:
                    HeaderText = TextResources.TextResources.IDS_CANNOT_CONNECT;
                    DescriptionText = TextResources.TextResources.IDS_CANNOT_CONNECT_DESCRIPTION;
                    PrimaryButtonText = TextResources.TextResources.IDS_TRY_AGAIN;
                    break;
                case DradatiaState.MANIFEST_ERROR:
                    HeaderText = TextResources.TextResources.IDS_MANIFEST_ERROR;
                    DescriptionText = TextResources.TextResources.IDS_MANIFEST_ERROR_DESCRIPTION;
                    PrimaryButtonText = TextResources.TextResources.IDS_TRY_AGAIN;
                    break;
                // The one case that keeps actions and renames both buttons; More options leads to
                // the advanced install.
                case DradatiaState.PRINTER_ALREADY_INSTALLED:
                    HeaderText = TextResources.TextResources.IDS_PRINTER_ALREADY_INSTALLED;
                    DescriptionText = TextResources.TextResources.IDS_PRINTER_ALREADY_INSTALLED_DESCRIPTION;
                    PrimaryButtonText = TextResources.TextResources.IDS_MORE_OPTIONS;
                    SecondaryButtonText = TextResources.TextResources.IDS_BACK;
                    break;
                // This state, the next two and the default leave the primary and secondary texts
                // as they were last set; those buttons stay hidden because hasActions is false.
                case DradatiaState.UPDATE_REQUIRED:
                    HeaderText = TextResources.TextResources.IDS_UPDATE_REQUIRED;
                    DescriptionText = TextResources.TextResources.IDS_UPDATE_REQUIRED_DESCRIPTION;
                    hasActions = false;
                    break;
                case DradatiaState.APP_ALREADY_RUNNING:
                    HeaderText = TextResources.TextResources.IDS_APP_ALREADY_RUNNING;
                    DescriptionText = TextResources.TextResources.IDS_APP_ALREADY_RUNNING_DESCRIPTION;
                    hasActions = false;
                    break;
                case DradatiaState.UNSUPPORTED_PROCESS_TYPE:
                    HeaderText = TextResources.TextResources.IDS_UNSUPPORTED_PROCESS_TYPE;
                    DescriptionText = TextResources.TextResources.IDS_UNSUPPORTED_PROCESS_TYPE_DESCRIPTION;
                    hasActions = false;
                    break;
                default:
                    HeaderText = TextResources.TextResources.IDS_UNSUPPORTED_OS;
                    DescriptionText = TextResources.TextResources.IDS_UNSUPPORTED_OS_DESCRIPTION;
                    hasActions = false;
                    break;
            }
            // Exactly one button group is visible: hasActions true shows primary and secondary,
            // false shows only close.
            ActionButtonsVisibility = hasActions ? Visibility.Visible : Visibility.Collapsed;
            CloseButtonVisibility = hasActions ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Connection and manifest errors check again; an installed printer can still be given
        /// another queue through the advanced install.
        /// </summary>
        public void On_PrimaryButtonClick()
        {
            // The state is read again at click time, not kept from Initialize.
            switch (_xSSUIManager.StateManager._currentState)
            {
                case DradatiaState.CONNECTING_OBREFEN_NETWORK_ERROR:
                case DradatiaState.MANIFEST_ERROR:
                    // The same state XSSUIManager.Initialize enters to start the connectivity and
                    // manifest check, so a retry runs that check from the beginning.
                    _xSSUIManager.StateManager.GoToState(DradatiaState.CONNECTING_OBREFEN_NETWORK);
                    break;
                case DradatiaState.PRINTER_ALREADY_INSTALLED:
                    _xSSUIManager.StateManager.GoToState(DradatiaState.ADVANCED_INSTALL);
                    break;
                default:
                    // Any other state, including those whose primary button Initialize hides,
                    // closes the application.
                    Application.Current.Shutdown();
                    break;
            }
        }

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _HeaderText;
        string _DescriptionText;
        string _PrimaryButtonText;
        string _SecondaryButtonText;
        /// <summary>
        /// Both start as Visible, the enum default, until Initialize sets exactly one of them to
        /// Collapsed.
        /// </summary>
        Visibility _ActionButtonsVisibility;
        Visibility _CloseButtonVisibility;

        /// <summary>
        /// Each setter raises PropertyChanged on every set, whether or not the value changed.
        /// </summary>
        public string HeaderText
        {
            get { return _HeaderText; }
            set { _HeaderText = value; OnPropertyChanged(nameof(HeaderText)); }
        }
        public string DescriptionText
        {
            get { return _DescriptionText; }
            set { _DescriptionText = value; OnPropertyChanged(nameof(DescriptionText)); }
        }
        public string PrimaryButtonText
        {
            get { return _PrimaryButtonText; }
            set { _PrimaryButtonText = value; OnPropertyChanged(nameof(PrimaryButtonText)); }
        }
        public string SecondaryButtonText
        {
            get { return _SecondaryButtonText; }
            set { _SecondaryButtonText = value; OnPropertyChanged(nameof(SecondaryButtonText)); }
        }
        public Visibility ActionButtonsVisibility
        {
            get { return _ActionButtonsVisibility; }
            set { _ActionButtonsVisibility = value; OnPropertyChanged(nameof(ActionButtonsVisibility)); }
        }
        public Visibility CloseButtonVisibility
        {
            get { return _CloseButtonVisibility; }
            set { _CloseButtonVisibility = value; OnPropertyChanged(nameof(CloseButtonVisibility)); }
        }
        #endregion

        public void OnClose()
        {
        }

        public void Refresh()
        {
        }
    }
}
