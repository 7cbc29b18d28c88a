/*
 * Holds one queue row for a printer. Its name and status raise PropertyChanged when they change,
 * so a bound list refreshes. The driver, port, driver name and user action are plain properties
 * that whoever fills the row sets. The printer is fixed at construction, and ToString returns the
 * name, so a control that shows the item as text shows its name.
 */
using System.ComponentModel;
using ObvoTor;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// A queue shown for a printer, installed or planned, with the user's chosen action. Name and
    /// Status changes are reported through PropertyChanged.
    /// </summary>
    public class QueueItem : IQueueItem, INotifyPropertyChanged
    {
        private string _name;
        private QueueItemStatus _status;

        public event PropertyChangedEventHandler PropertyChanged;

        public QueueItem(string name, QueueItemStatus status, IPrinterItem printer)
        {
            // The constructor writes the backing fields directly, so no PropertyChanged is raised
            // for the starting name and status.
            _name = name;
            _status = status;
            Device = printer;
        }

        public IPrinterItem Device { get; }
        public IDriverItem InstalledDriver { get; set; }
        public string QueuePortName { get; set; }
        public string DriverName { get; set; }
        public UpdateType UserAction { get; set; }
        public bool UserUpdatedQueueName { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                // Setting the same value again raises nothing; strings compare by value here, so
                // an equal but distinct string counts as unchanged.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public QueueItemStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        /// <summary>
        /// A short text for the chosen action, for example "Update V3 to V4".
        /// </summary>
        public string GetUserActionString()
        {
            switch (UserAction)
            {
                case UpdateType.FULLUPDATE:
                    return "Update";
                case UpdateType.V3ToV4:
                    return "Update V3 to V4";
                case UpdateType.V4ToV3:
                    return "Update V4 to V3";
                case UpdateType.INSTALL:
                    return "Install";
                default:
                    // Any UpdateType value not listed above yields an empty string rather than a
                    // label.
                    return string.Empty;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising the event when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
