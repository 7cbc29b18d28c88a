/*
 * Fills the top header bar each time it loads. When a local manifest exists, it can show a
 * manifest description line and set the shared header height. It then picks a title text from the
 * state manager's current state and focuses the title when it is shown. The shared manager comes
 * from the application's MainWindow at construction. Clicking the logo opens a modal about dialog.
 */
#region C#

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeBex.TextResources;
using MeldeBex.ViewModel;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;
using ObvoTor;

#endregion

namespace MeldeBex.View
{
    public partial class HeaderBarUserControl : UserControl
    {
        private XSSUIManager _xSSUIManager = null;

        #region Constructor

        public HeaderBarUserControl()
        {
            // The cast requires the main window to already exist as a MainWindow; otherwise the
            // next line throws.
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            _xSSUIManager = mainWindow.dradatiaUIManager;
            InitializeComponent();
            this.Loaded += HeaderBarUserControl_Loaded;
        }

        #endregion

        #region Other UI Events

        private void HeaderBarUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With a local manifest, the height becomes 100 and the text is set only when the
            // description is non-empty. Otherwise the height is left unchanged and the description
            // element is not collapsed.
            if (XManifest.IsLocalManifestExist())
            {
                string name = _xSSUIManager?.dradaTiaServices?.Manifest?.ManifestDescription();
                if (!string.IsNullOrEmpty(name))
                {
                    ManifestDes.Text = "Manifest: " + name;
                    _xSSUIManager.HeaderBarHeight = 100;
                }
            }
            else
            {
                // Without a local manifest the bar uses height 90 and hides the description line.
                _xSSUIManager.HeaderBarHeight = 90;
                ManifestDes.Visibility = Visibility.Collapsed;
            }

            // With no current state, or no manager, the title is hidden.
            if (_xSSUIManager?.StateManager._currentState != null)
            {
                switch (_xSSUIManager.StateManager._currentState.Value)
                {
                    case DradatiaState.ADVANCED_INSTALL:
                        IPrinterItem advInstallPrinter = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
                        // The title reads IDS_MORE_OPTIONS when the selected printer has at least
                        // one queue whose status is neither NONE nor ADVANCED. Example: statuses
                        // [NONE, ADVANCED] count 0 and give IDS_ADVANCED_INSTALL; adding one other
                        // status gives IDS_MORE_OPTIONS. With no selected printer the title is
                        // IDS_ADVANCED_INSTALL.
                        if ((advInstallPrinter != null) && (advInstallPrinter.AllQueues.Where(q => q.Status != QueueItemStatus.NONE && q.Status != QueueItemStatus.ADVANCED).Count() > 0))
                        {
                            HeaderBarTitle.Text = TextResources.TextResources.IDS_MORE_OPTIONS;
                        }
                        else
                        {
                            HeaderBarTitle.Text = TextResources.TextResources.IDS_ADVANCED_INSTALL;
                        }                       
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;

                    case DradatiaState.MANUAL_SEARCH:
                        HeaderBarTitle.Text = TextResources.TextResources.IDS_FIND_PRINTER;
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;

                    case DradatiaState.OFFLINE_MODEL_SELECTION:
                        HeaderBarTitle.Text = TextResources.TextResources.IDS_INSTALL_OFFLINE;
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;

                    case DradatiaState.INSTALLATION:
                        HeaderBarTitle.Text = TextResources.TextResources.IDS_INSTALL_PROGRESS;
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;                   

                    case DradatiaState.REPAIR:
                        HeaderBarTitle.Text = TextResources.TextResources.IDS_REPAIR_PROGRESS;
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;
                    case DradatiaState.UPDATE:
                        HeaderBarTitle.Text = TextResources.TextResources.IDS_RECOMMENDED_UPDATE_AVAILABLE;
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;
                    case DradatiaState.INSTALL_COMPLETE:
                        // In both branches, UpdateExistingQueues chooses the update wording over
                        // the install wording.
                        if (_xSSUIManager.dradaTiaServices.InstallationItem?.InstallationState == InstallationState.COMPLETED_WITH_ERRORS)
                        {
                            HeaderBarTitle.Text = _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.UpdateExistingQueues ? TextResources.TextResources.IDS_UPDATE_INCOMPLETE : TextResources.TextResources.IDS_INSTALL_INCOMPLETE;
                            
                        }
                        else
                        {
                            HeaderBarTitle.Text = _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.UpdateExistingQueues ? TextResources.TextResources.IDS_UPDATE_COMPLETE : TextResources.TextResources.IDS_INSTALL_COMPLETE;                            
                        }
                        HeaderBarTitle.Visibility = Visibility.Visible;
                        break;
                    default:
                        // Any state not listed above hides the title.
                        HeaderBarTitle.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            else
            {
                HeaderBarTitle.Visibility = Visibility.Collapsed;
            }

            // Focus is given only when the title is visible, since a collapsed element cannot take
            // focus.
            if (HeaderBarTitle.Visibility == Visibility.Visible)
            {
                HeaderBarTitle.Focus();
            }
        }        

        private void HeaderLogo_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from routing further up to parent elements.
            e.Handled = true;
            AboutPageDialog aboutPageDialog = new AboutPageDialog(_xSSUIManager);
            // ShowDialog blocks until the about dialog closes.
            aboutPageDialog.ShowDialog();            
        } 
        
        #endregion
    }
}
