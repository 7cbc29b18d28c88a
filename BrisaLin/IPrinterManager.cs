/*
 * Manages the printer list: starts and stops device and queue discovery, returns and sorts the
 * discovered printers, and searches for one device by a search string, returning an error message
 * through an out parameter. It also adds offline printers and closes any open more-info popup.
 */
using System.Collections.ObjectModel;
using ObvoTor;

namespace BrisaLin
{
    public interface IPrinterManager
    {
        double SelectedPrinterItemPosition { get; set; }
        void StartDeviceDiscovery();
        void StopDiscovery();
        void InitiateDeviceDiscoveryAsync();
        void InitiateQueueDiscovery();
        ObservableCollection<IPrinterItem> GetDiscoveredPrinters();
        IPrinterItem SearchForSpecificDevice(string searchString, out string errorMessage);
        void ClearAllPrinters();
        void TrackUserEulaAction();
        void CheckAndCloseIfAnyActiveMoreInfoPopup();
        void AddOfflinePrinter(IPrinterModel printerModel);
        void SortDiscoveredPrinters();
    }
}
