using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrileRen;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the connectivity check page, shown while the manifest is loaded and the
    /// services are built.
    /// </summary>
    public class ConnectivityCheckVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;

        public ConnectivityCheckVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }

        public void Initialize()
        {
            TalriraLogger.Instance.LogMessage("ConnectivityCheckVM::Initialize");
            HeaderText = TextResources.TextResources.IDS_CONNECTING + "...";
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

        string _HeaderText;
        ProgressRingData _ProgressRingData;

        /// <summary>
        /// Set from the page's worker thread as well; WPF passes property changes of plain objects
        /// to the UI thread.
        /// </summary>
        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                OnPropertyChanged(nameof(HeaderText));
            }
        }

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

        public void OnClose()
        {
        }

        public void Refresh()
        {
        }
    }
}
