/*
 * Keeps the printer selection page's progress ring in step with discovery, and resets the search
 * filter when the search text becomes empty. The constructor subscribes to printer discovery
 * completion, queue discovery completion and the UI manager's property changes. Both discovery
 * events go into one handler, which asks the UI manager to recompute the discovery state on the UI
 * dispatcher. The ring's data is not computed here; it arrives through UpdateProgressRingData.
 * OnClose removes the same three subscriptions, so it must run when the page is left, or the
 * services keep referencing and calling this view model.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using BrisaLin;
using PrileRen;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the printer selection page. It follows the end of discovery for the
    /// progress ring and shows every printer again when the search box is cleared.
    /// </summary>
    public class DeviceSelectionVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;
        /// <summary>
        /// Both lambdas are kept in fields so OnClose can remove the same delegate instances.
        /// Removing a freshly written lambda would not match and would leave the handler attached.
        /// </summary>
        EventHandler<IPrinterDiscoveryCompleteEventArgs> _printerDiscoveryComplete;
        EventHandler _queueDiscoveryComplete;

        public DeviceSelectionVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            _printerDiscoveryComplete = (s, a) => OnDiscoveryComplete();
            _queueDiscoveryComplete = (s, a) => OnDiscoveryComplete();
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscoveryComplete += _printerDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryComplete += _queueDiscoveryComplete;
            _xSSUIManager.PropertyChanged += OnUIManagerPropertyChanged;
            // Discovery may have ended while the licence terms were shown.
            _xSSUIManager.ForceUpdateDiscoveryState();
        }

        private void OnDiscoveryComplete()
        {
            // The update goes through the dispatcher, so it runs on the UI thread whatever thread
            // raised the event. Invoke blocks the raising thread until the update has run, and
            // nothing runs when Application.Current is null.
            Application.Current?.Dispatcher.Invoke(() => _xSSUIManager.ForceUpdateDiscoveryState());
        }

        /// <summary>
        /// The search box's text is cleared when the box is closed; every printer matches then.
        /// </summary>
        private void OnUIManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property name, and any non-empty search text, is ignored here.
            if (e.PropertyName == nameof(XSSUIManager.SearchPrinterText) && string.IsNullOrEmpty(_xSSUIManager.SearchPrinterText))
            {
                foreach (IPrinterItem printerItem in _xSSUIManager.PrinterManager.GetDiscoveredPrinters())
                {
                    printerItem.IsDiscoverySearchPatternMatches = true;
                }
            }
        }

        public void UpdateProgressRingData(ProgressRingData progressRingData)
        {
            ProgressRingData = progressRingData;
        }

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        ProgressRingData _ProgressRingData;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even the same value, so the bound
        /// ring refreshes each time UpdateProgressRingData is called.
        /// </summary>
        public ProgressRingData ProgressRingData
        {
            get { return _ProgressRingData; }
            set
            {
                _ProgressRingData = value;
                OnPropertyChanged(nameof(ProgressRingData));
            }
        }
        #endregion

        /// <summary>
        /// Uses the stored delegates and the same method group, so each handler the constructor
        /// added is removed.
        /// </summary>
        public void OnClose()
        {
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscoveryComplete -= _printerDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryComplete -= _queueDiscoveryComplete;
            _xSSUIManager.PropertyChanged -= OnUIManagerPropertyChanged;
        }

        public void Refresh()
        {
        }
    }
}
