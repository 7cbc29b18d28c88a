/*
 * Runs the manual search page through four states. Initialize resets the page to INITIAL and, for
 * a targeted run with a non-blank target address, starts the search at once.
 * CheckPrinterAvailabilityWithUserInput sets CONNECTING, searches through PrinterManager on a
 * worker thread and hands the result back to the UI thread. There, a miss sets TRY_AGAIN or
 * PRINTER_NOT_FOUND, and a hit goes to OnPrinterFound, which picks the next page. SetState is the
 * one place that turns a state into the visibility and text properties the view binds to.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the manual search page: it looks for one printer by address or host name.
    /// A targeted run (-target=) searches its target at once and goes on to the page the printer
    /// needs.
    /// </summary>
    public class ManualSearchVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;

        public ManualSearchVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }

        public void Initialize()
        {
            // Reset first so the page opens on the search box; a targeted search replaces this
            // with CONNECTING straight away.
            SetState(ManualSearchState.INITIAL);
            // Both conditions are needed: a normal run waits for the user to type, and a targeted
            // run with a blank or whitespace target stays on the empty search box.
            if (_xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL && !string.IsNullOrWhiteSpace(_xSSUIManager.CmdLineArgs.TargetDeviceIP))
            {
                CheckPrinterAvailabilityWithUserInput(_xSSUIManager.CmdLineArgs.TargetDeviceIP, true);
            }
        }

        public void UpdateProgressRingData(ProgressRingData progressRingData)
        {
            ProgressRingData = progressRingData;
        }

        /// <summary>
        /// The search runs on a worker thread and its result is handled on the UI thread.
        /// isTargetedSearch marks the search of the command line's target.
        /// </summary>
        public void CheckPrinterAvailabilityWithUserInput(string input, bool isTargetedSearch)
        {
            TalriraLogger.Instance.LogMessage($"ManualSearchVM::CheckPrinterAvailabilityWithUserInput {input} targeted={isTargetedSearch}");
            // Set before the worker starts so the connecting panel shows while the search blocks.
            SetState(ManualSearchState.CONNECTING);
            Task.Run(() =>
            {
                string errorMessage;
                IPrinterItem printerItem = _xSSUIManager.PrinterManager.SearchForSpecificDevice(input, out errorMessage);
                TalriraLogger.Instance.LogMessage($"ManualSearchVM::CheckPrinterAvailabilityWithUserInput found={printerItem != null} {errorMessage}");
                // Back on the UI thread before touching state, because SetState raises
                // PropertyChanged for bound properties and OnPrinterFound changes pages; Invoke
                // waits, so the worker ends only after this has run.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (printerItem == null)
                    {
                        // Only this exact error message gives TRY_AGAIN, which SetState pairs with
                        // the invalid-address text; any other message, null included, gives
                        // PRINTER_NOT_FOUND, and both show the same try-again panel.
                        SetState(errorMessage == "!<BadAddress>!" ? ManualSearchState.TRY_AGAIN : ManualSearchState.PRINTER_NOT_FOUND);
                        return;
                    }
                    OnPrinterFound(printerItem);
                });
            });
        }

        /// <summary>
        /// In a normal run the found printer joins the printer list. A targeted run goes on by
        /// itself: to the advanced install with -ad, to the repair with -xpse=, to the installation for a printer without
        /// queues, to the update or repair its queues need, or to the already-installed warning.
        /// </summary>
        private void OnPrinterFound(IPrinterItem printerItem)
        {
            // Flag and select the printer before any GoToState below, so every branch leaves with
            // this printer selected.
            printerItem.ManuallyDiscovered = true;
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem, null);
            if (_xSSUIManager.CmdLineArgs.Mode == DRADATIAMode.NORMAL)
            {
                // A normal run returns to the printer list without looking at the printer's queues
                // or the install flags.
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION);
                return;
            }
            // Order matters: command-line flags win over the queues, and update statuses are
            // tested before the extension-INF repair. A printer with one queue UPDATES_AVAILABLE
            // and another MISSING_EXTENSION_INF_COMPONENTS goes to UPDATE, not REPAIR; with -ad
            // set it goes to ADVANCED_INSTALL whatever its queues say.
            if (_xSSUIManager.CmdLineArgs.AdvancedInstall)
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.ADVANCED_INSTALL);
            }
            else if (!string.IsNullOrEmpty(_xSSUIManager.CmdLineArgs.XPSEDetails))
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.REPAIR);
            }
            else if (printerItem.AllQueues.Count == 0)
            {
                // Tested before the Any checks, which are both false on an empty queue list and
                // would otherwise end on the already-installed warning.
                _xSSUIManager.StateManager.GoToState(DradatiaState.INSTALLATION);
            }
            else if (printerItem.AllQueues.Any(q => q.Status == QueueItemStatus.MISSING_COMPONENTS || q.Status == QueueItemStatus.NEW_SOFTWARE_RECOMMENDED
                || q.Status == QueueItemStatus.UPDATES_AVAILABLE || q.Status == QueueItemStatus.NEW_OR_UPDATE_AVAILABLE || q.Status == QueueItemStatus.MISSING_STOREAPP_COMPONENTS))
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.UPDATE);
            }
            else if (printerItem.AllQueues.Any(q => q.Status == QueueItemStatus.MISSING_EXTENSION_INF_COMPONENTS))
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.REPAIR);
            }
            else
            {
                // Reached only with neither flag set, at least one queue, and no queue in any of
                // the six statuses tested above.
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_ALREADY_INSTALLED);
            }
        }

        /// <summary>
        /// Back to the printer list; a targeted run becomes a normal one and starts discovery,
        /// which it had not run.
        /// </summary>
        public void OnCancel()
        {
            // Mode goes back to NORMAL before the page change, so later checks such as Initialize
            // and OnPrinterFound treat the rest of the session as a normal run.
            if (_xSSUIManager.CmdLineArgs.Mode != DRADATIAMode.NORMAL)
            {
                _xSSUIManager.CmdLineArgs.Mode = DRADATIAMode.NORMAL;
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, true);
            }
            else
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, false);
            }
        }

        /// <summary>
        /// For example, TRY_AGAIN hides the search and connecting panels, shows the try-again panel
        /// and sets the invalid-address text; PRINTER_NOT_FOUND shows that panel with the not-found
        /// text. INITIAL and CONNECTING also set the not-found text, which stays unseen while that
        /// panel is collapsed.
        /// </summary>
        private void SetState(ManualSearchState state)
        {
            State = state;
            SearchVisibility = state == ManualSearchState.INITIAL ? Visibility.Visible : Visibility.Collapsed;
            ConnectingVisibility = state == ManualSearchState.CONNECTING ? Visibility.Visible : Visibility.Collapsed;
            TryAgainVisibility = (state == ManualSearchState.TRY_AGAIN || state == ManualSearchState.PRINTER_NOT_FOUND) ? Visibility.Visible : Visibility.Collapsed;
            PrinterNotFoundText = state == ManualSearchState.TRY_AGAIN ? TextResources.TextResources.IDS_INVALID_ADDRESS : TextResources.TextResources.IDS_PRINTER_NOT_FOUND;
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

        ManualSearchState _State;
        /// <summary>
        /// Left at the enum default, Visible, so the search box shows before SetState runs; the
        /// other two start collapsed.
        /// </summary>
        Visibility _SearchVisibility;
        Visibility _ConnectingVisibility = Visibility.Collapsed;
        Visibility _TryAgainVisibility = Visibility.Collapsed;
        string _PrinterNotFoundText;
        ProgressRingData _ProgressRingData;

        public ManualSearchState State
        {
            get { return _State; }
            set { _State = value; OnPropertyChanged(nameof(State)); }
        }
        public Visibility SearchVisibility
        {
            get { return _SearchVisibility; }
            set { _SearchVisibility = value; OnPropertyChanged(nameof(SearchVisibility)); }
        }
        public Visibility ConnectingVisibility
        {
            get { return _ConnectingVisibility; }
            set { _ConnectingVisibility = value; OnPropertyChanged(nameof(ConnectingVisibility)); }
        }
        public Visibility TryAgainVisibility
        {
            get { return _TryAgainVisibility; }
            set { _TryAgainVisibility = value; OnPropertyChanged(nameof(TryAgainVisibility)); }
        }
        public string PrinterNotFoundText
        {
            get { return _PrinterNotFoundText; }
            set { _PrinterNotFoundText = value; OnPropertyChanged(nameof(PrinterNotFoundText)); }
        }
        public ProgressRingData ProgressRingData
        {
            get { return _ProgressRingData; }
            set { _ProgressRingData = value; OnPropertyChanged(nameof(ProgressRingData)); }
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
