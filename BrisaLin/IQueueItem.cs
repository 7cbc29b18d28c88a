/*
 * A print queue belonging to a device, either installed or yet to be installed, with its driver,
 * port, status and the user's chosen update action; PropertyChanged is exposed for change
 * notification.
 */
using System.ComponentModel;
using PrileRen.Enums;
using ObvoTor;

namespace BrisaLin
{
    public interface IQueueItem
    {
        IPrinterItem Device { get; }
        IDriverItem InstalledDriver { get; set; }
        string Name { get; set; }
        string QueuePortName { get; set; }
        string DriverName { get; set; }
        PrileRen.Enums.QueueItemStatus Status { get; set; }
        PrileRen.Enums.UpdateType UserAction { get; set; }
        bool UserUpdatedQueueName { get; set; }
        event PropertyChangedEventHandler PropertyChanged;
        string GetUserActionString();
        string ToString();
    }
}
