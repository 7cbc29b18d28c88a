/*
 * Fills the bindable properties of an update screen for the selected printer. It makes sure a
 * driver is chosen, creates the shared installation item and counts the existing queues by type.
 * It then picks one of three branches that set texts and visibilities and log a page view, and
 * some of them go straight on. UpdateRequired turns BasicPlatformToInstall, ChosenUpdate and the
 * IsUpdate/IsInstall flags into installation-data fields. It then calls one of three OnUpdate
 * forms on the printer and moves to INSTALLATION. InitializeUpdateControl has to run first, since
 * it sets _selectedPrinter and the InstallationItem that UpdateRequired reads.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using PrileRen.Enums;
using PrileRen;
using ObvoTor;
using MeldeBex.TextResources;
using BrisaLin;

namespace MeldeBex.ViewModel
{
    internal class UpdateVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;
        public IPrinterItem _selectedPrinter;
        /// <summary>
        /// Starts at V4 and becomes V3 only when the chosen driver is V4. UpdateRequired reads it
        /// to fill PlatformToInstall and UpdatingToOtherPlatform.
        /// </summary>
        PlatformVersion BasicPlatformToInstall = PlatformVersion.V4;
        /// <summary>
        /// Set by InitializeUpdateControl and never reset in this class; together they pick which
        /// OnUpdate form UpdateRequired calls.
        /// </summary>
        bool IsUpdate = false, IsInstall = false;
        public UpdateVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }
        /// <summary>
        /// Reads the backing field, so it reflects ChosenUpdate's latest value; it has to be called
        /// again after ChosenUpdate changes for the button text to follow.
        /// </summary>
        public void InstallBtnControl()
        {
            if (_ChosenUpdate == Update.NONE)
            {
                InstallBtnText = TextResources.TextResources.IDS_INSTALL;
            }
            else
            {
                InstallBtnText = TextResources.TextResources.IDS_UPDATE;
            }
        }
        public void InitializeUpdateControl()
        {
            BasicUpdatetxt = TextResources.TextResources.IDS_BASIC + " " + TextResources.TextResources.IDS_UPDATE;
            _selectedPrinter = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
            ImageLarge = _selectedPrinter.LargeImageName;
            // A driver is chosen only when the printer has none, so a driver set earlier is kept.
            if (_selectedPrinter.DriverToInstall == null)
            {
                _selectedPrinter.DriverToInstall = _xSSUIManager.dradaTiaServices.DriverSelectionService.ChooseDriver(_selectedPrinter);
            }
            IDriverItem DriverToInstall = _selectedPrinter.DriverToInstall;
            // The new item replaces the shared one on the services object; UpdateRequired and
            // later screens read CurrentInstallationData from it.
            _xSSUIManager.dradaTiaServices.InstallationItem = _xSSUIManager.dradaTiaServices.InstallationService.InitializeInstallationItem(_selectedPrinter);
            int QueuesCountV1, QueuesCountV2, QueuesCountV3, QueuesCountV4;
            bool HasPrintletBasedDriverWIN8Above;
            bool HasPrintletBasedDriverPreWIN81;
            // Fills the four per-type queue counts and the two printlet-driver flags that the
            // branches below test.
            _xSSUIManager.dradaTiaServices.QueueStatus.CountQueues(_selectedPrinter, out QueuesCountV1, out QueuesCountV2, out QueuesCountV3, out QueuesCountV4, out HasPrintletBasedDriverWIN8Above, out HasPrintletBasedDriverPreWIN81);
            //Updating to Latest
            if ((QueuesCountV1 > 0 || QueuesCountV4 > 0) && QueuesCountV3 == 0 || (QueuesCountV3 > 0 && HasPrintletBasedDriverWIN8Above) || (QueuesCountV3 == 0 && QueuesCountV1 == 0 && HasPrintletBasedDriverPreWIN81))
            {
                // The page-view event and its flush run on the thread pool, so the UI thread does
                // not wait for telemetry.
                Task.Run(() =>
                {
                    _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new System.Collections.Generic.Dictionary<string, string>() { { "ScreenNameId", "8" } });
                    _xSSUIManager.dradaTiaServices.TelemetryService.Flush();

                });
                // Every choice section is hidden because this branch offers no choice and goes
                // straight on through UpdateRequired.
                RecommendedVisibility = Visibility.Collapsed;
                RecommendedContentVisibility = Visibility.Collapsed;
                CheckboxVisibility = Visibility.Collapsed;
                BasicVisibility = Visibility.Collapsed;
                BasicContentVisibility = Visibility.Collapsed;
                UpdateContent = TextResources.TextResources.IDS_UPDATE_TO_THE_LATEST;
                InstallBtnText = TextResources.TextResources.IDS_UPDATE;

                // IsUpdate makes UpdateRequired use the two-argument OnUpdate form whatever
                // ChosenUpdate holds.
                IsUpdate = true;
                TalriraLogger.Instance.LogMessage("UpdateFlow: Update to the latest version");
                UpdateRequired(false);
            }
            else if (QueuesCountV2 > 0 && QueuesCountV1 == 0)
            {
                TalriraLogger.Instance.LogMessage("UpdateFlow: " + TextResources.TextResources.IDS_RECOMM_REPLACING_TYPE3_WITH_TYPE4);
                // Without admin rights and with a restart pending, the choice is skipped and the
                // update starts at once. Otherwise only the basic sections are hidden; the
                // recommended ones keep their field default, Visible.
                if (!App.IsAppRunningAsAdmin && _selectedPrinter.RestartRequired)
                {
                    UpdateRequired(false);
                }
                else
                {
                    Task.Run(() =>
                    {
                        _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new System.Collections.Generic.Dictionary<string, string>() { { "ScreenNameId", "6" } });
                        _xSSUIManager.dradaTiaServices.TelemetryService.Flush();

                    });
                    BasicVisibility = Visibility.Collapsed;
                    BasicContentVisibility = Visibility.Collapsed;
                    UpdateContent = TextResources.TextResources.IDS_RECOMM_REPLACING_TYPE3_WITH_TYPE4;
                }
            }
            else
            {
                // DriverToInstall may be null here; the ?. operator makes the log show an empty
                // value instead of throwing.
                TalriraLogger.Instance.LogMessage(string.Format("UpdateFlow: Recommended Update available for {0}  Platform.", DriverToInstall?.PlatformVersion));

                if (!App.IsAppRunningAsAdmin && _selectedPrinter.RestartRequired)
                {
                    UpdateRequired(false);
                    return;
                }
                // A V4 driver switches BasicPlatformToInstall to V3, while a V3 driver leaves it
                // at V4. A null driver or any other platform sets no text and leaves IsInstall
                // false.
                if (DriverToInstall != null && DriverToInstall.PlatformVersion == PlatformVersion.V4)
                {
                    Task.Run(() =>
                    {
                        _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new System.Collections.Generic.Dictionary<string, string>() { { "ScreenNameId", "6" } });
                        _xSSUIManager.dradaTiaServices.TelemetryService.Flush();

                    });
                    UpdateContent = TextResources.TextResources.IDS_RECOMM_REPLACING_TYPE3_WITH_TYPE4;
                    RecommendedDescription = TextResources.TextResources.IDS_REPLACE_V3QUEUE_TO_V4QUEUE;
                    BasicDescription = TextResources.TextResources.IDS_UPDATE_TYPE3_TO_LATEST_VERSION;

                    BasicPlatformToInstall = PlatformVersion.V3;
                    IsInstall = true;
                }
                else if (DriverToInstall != null && DriverToInstall.PlatformVersion == PlatformVersion.V3)
                {
                    Task.Run(() =>
                    {
                        _xSSUIManager.dradaTiaServices.TelemetryService.TrackEvent("Pageview", new System.Collections.Generic.Dictionary<string, string>() { { "ScreenNameId", "6" } });
                        _xSSUIManager.dradaTiaServices.TelemetryService.Flush();

                    });
                    UpdateContent = TextResources.TextResources.IDS_RECOMM_REPLACING_TYPE4_WITH_TYPE3;
                    RecommendedDescription = TextResources.TextResources.IDS_REPLACE_V4QUEUE_TO_V3QUEUE;
                    BasicDescription = TextResources.TextResources.IDS_UPDATE_TYPE4_TO_LATEST_VERSION;
                    IsInstall = true;
                }
            }
        }

        /// <summary>
        /// Every call in this class passes false for KeepOldQueue, so the middle OnUpdate form is
        /// reached only when another caller passes true after IsInstall was set.
        /// </summary>
        public void UpdateRequired(bool KeepOldQueue = false)
        {
            // For a V4 driver, BasicPlatformToInstall is V3. With NONE, UpdatingToOtherPlatform
            // becomes V4 and PlatformToInstall is untouched. With any other choice,
            // PlatformToInstall becomes V3 and UpdatingToOtherPlatform becomes NONE. For a V3
            // driver, BasicPlatformToInstall stays V4, and NONE gives UpdatingToOtherPlatform =
            // V3.
            if (BasicPlatformToInstall == PlatformVersion.V3 && ChosenUpdate != Update.NONE)
            {
                _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.PlatformToInstall = PlatformVersion.V3;
            }
            if ((BasicPlatformToInstall == PlatformVersion.V3 && ChosenUpdate == Update.NONE))
            {
                _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.UpdatingToOtherPlatform = PlatformVersion.V4;
            }
            else if ((BasicPlatformToInstall == PlatformVersion.V4 && ChosenUpdate == Update.NONE))
            {
                _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.UpdatingToOtherPlatform = PlatformVersion.V3;
            }
            else
            {
                _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.UpdatingToOtherPlatform = PlatformVersion.NONE;
            }
            //1: Update to latest
            if (IsUpdate || ChosenUpdate == Update.BASIC)
            {
                _selectedPrinter.OnUpdate(_xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData, true);
            } else if (IsInstall && KeepOldQueue)
            {
                _selectedPrinter.OnUpdate(_xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData, false, true);
            }
            else
            {
                _selectedPrinter.OnUpdate(_xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData);
            }
            // The state change comes last, after the installation data has been filled and
            // OnUpdate has been called.
            _xSSUIManager.StateManager.GoToState(DradatiaState.INSTALLATION, false);
        }
        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot leave a null to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs eventArgs = new PropertyChangedEventArgs(propertyName);
                handler(this, eventArgs);
            }
        }
        string _BasicUpdatetxt;
        string _ImageLarge;
        /// <summary>
        /// The Visibility fields start at the enum's default value, Visible; only
        /// InitializeUpdateControl collapses some of them.
        /// </summary>
        Visibility _BasicContentVisibility;
        Visibility _BasicVisibility;
        Visibility _CheckboxVisibility;
        Visibility _RecommendedContentVisibility;
        Visibility _RecommendedVisibility;
        string _UpdateContent;
        string _RecommendedDescription;
        string _BasicDescription;
        string _InstallBtnText;
        /// <summary>
        /// Holds the Update enum's zero value until set; UpdateRequired and InstallBtnControl
        /// compare it with NONE and BASIC.
        /// </summary>
        Update _ChosenUpdate;


        public string BasicUpdatetxt
        {
            get
            {
                return _BasicUpdatetxt;
            }
            set
            {
                _BasicUpdatetxt = value;
                OnPropertyChanged(nameof(BasicUpdatetxt));
            }
        }
        public string ImageLarge
        {
            get
            {
                return _ImageLarge;
            }
            set
            {
                _ImageLarge = value;
                OnPropertyChanged(nameof(ImageLarge));
            }
        }
        public Visibility BasicContentVisibility
        {
            get
            {
                return _BasicContentVisibility;
            }
            set
            {
                _BasicContentVisibility = value;
                OnPropertyChanged(nameof(BasicContentVisibility));
            }
        }
        public Visibility BasicVisibility
        {
            get
            {
                return _BasicVisibility;
            }
            set
            {
                _BasicVisibility = value;
                OnPropertyChanged(nameof(BasicVisibility));
            }
        }
        public Visibility CheckboxVisibility
        {
            get
            {
                return _CheckboxVisibility;
            }
            set
            {
                _CheckboxVisibility = value;
                OnPropertyChanged(nameof(CheckboxVisibility));
            }
        }
        public Visibility RecommendedContentVisibility
        {
            get
            {
                return _RecommendedContentVisibility;
            }
            set
            {
                _RecommendedContentVisibility = value;
                OnPropertyChanged(nameof(RecommendedContentVisibility));
            }
        }
        public Visibility RecommendedVisibility
        {
            get
            {
                return _RecommendedVisibility;
            }
            set
            {
                _RecommendedVisibility = value;
                OnPropertyChanged(nameof(RecommendedVisibility));
            }
        }
        public string UpdateContent
        {
            get
            {
                return _UpdateContent;
            }
            set
            {
                _UpdateContent = value;
                OnPropertyChanged(nameof(UpdateContent));
            }
        }
        public string RecommendedDescription
        {
            get
            {
                return _RecommendedDescription;
            }
            set
            {
                _RecommendedDescription = value;
                OnPropertyChanged(nameof(RecommendedDescription));
            }
        }
        public string BasicDescription
        {
            get
            {
                return _BasicDescription;
            }
            set
            {
                _BasicDescription = value;
                OnPropertyChanged(nameof(BasicDescription));
            }
        }
        public string InstallBtnText
        {
            get
            {
                return _InstallBtnText;
            }
            set
            {
                _InstallBtnText = value;
                OnPropertyChanged(nameof(InstallBtnText));
            }
        }
        /// <summary>
        /// Setting this raises PropertyChanged but does not refresh InstallBtnText;
        /// InstallBtnControl has to be called for that.
        /// </summary>
        public Update ChosenUpdate
        {
            get
            {
                return _ChosenUpdate;
            }
            set
            {
                _ChosenUpdate = value;
                OnPropertyChanged(nameof(ChosenUpdate));
            }
        }
        #endregion
        /// <summary>
        /// This class subscribes to nothing, so there is nothing to detach.
        /// </summary>
        public void OnClose()
        {
        }

        /// <summary>
        /// Has an empty body, so calling it changes no property.
        /// </summary>
        public void Refresh()
        {
        }
    }
}
