/*
 * Loads the licence terms in the background and exposes them, a header and a loaded flag for
 * binding. Initialize sets placeholder texts at once. A worker task then downloads the terms and
 * replaces the placeholder with either the terms or a not-available message. IsEulaLoaded becomes
 * true only when a non-empty text arrives, so a failed or empty download leaves it false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PrileRen;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the licence terms page: it downloads the terms and shows them.
    /// </summary>
    public class EulaVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;

        public EulaVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }

        /// <summary>
        /// The download runs on a worker thread; the agree button is enabled once the terms are
        /// shown.
        /// </summary>
        public void Initialize()
        {
            HeaderText = TextResources.TextResources.IDS_EULA_HEADER;
            EulaText = TextResources.TextResources.IDS_CONNECTING + "...";
            // The task is not awaited, so Initialize returns at once and the properties change
            // later from the worker thread. Each call starts its own download, and whichever
            // finishes last sets EulaText.
            Task.Run(() =>
            {
                string eula = EulaDownloadHelper.DownloadEula();
                // Logs only whether a value came back. An empty string logs true, yet it still
                // takes the not-available branch below.
                TalriraLogger.Instance.LogMessage($"EulaVM::Initialize EULA downloaded: {eula != null}");
                if (string.IsNullOrEmpty(eula))
                {
                    EulaText = TextResources.TextResources.IDS_EULA_NOT_AVAILABLE;
                    return;
                }
                EulaText = eula;
                IsEulaLoaded = true;
            });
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
        string _EulaText;
        bool _IsEulaLoaded;

        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                OnPropertyChanged(nameof(HeaderText));
            }
        }

        public string EulaText
        {
            get { return _EulaText; }
            set
            {
                _EulaText = value;
                OnPropertyChanged(nameof(EulaText));
            }
        }

        /// <summary>
        /// Only ever set to true in this class; nothing here resets it.
        /// </summary>
        public bool IsEulaLoaded
        {
            get { return _IsEulaLoaded; }
            set
            {
                _IsEulaLoaded = value;
                OnPropertyChanged(nameof(IsEulaLoaded));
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
