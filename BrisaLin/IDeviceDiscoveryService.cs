using System;
using MiviRa;
using System.Threading;
using DeviceStatus = System.Tuple<MiviRa.IDeviceInfo, System.Collections.Generic.Dictionary<string, string>>;

namespace BrisaLin
{
    /// <summary>
    /// Supplies printers found on the network, or by a typed address or serial number, as events
    /// and lookups.
    /// </summary>
    public interface IDeviceDiscoveryService
    {
        event EventHandler<IPrinterDiscoveredEventArgs> PrinterDiscovered;
        event EventHandler<IPrinterDiscoveryCompleteEventArgs> PrinterDiscoveryComplete;

        /// <summary>
        /// Initialize the service.
        /// </summary>
        /// <param name="autoReset">AutoResetEvent for asynchronous communication</param>
        /// <returns>True if initalization succeeded, false otherwise</returns>
        bool Initialize(AutoResetEvent autoReset);

        /// <summary>
        /// DidDiscoveryTakePlace and WasDiscoveryStarted are separate flags: one tells that a
        /// search finished, the other only that it began.
        /// </summary>
        bool DidDiscoveryTakePlace { get; }
        bool WasDiscoveryStarted { get; }
        bool IsActive { get; set; }

        /// <summary>
        /// Starts a further search using the given string.
        /// </summary>
        void ExtendSearch(string subnet);
        void DiscoveryCallback(DiscoveryStatus eType, DeviceInfo oDeviceFound);

        /// <summary>
        ///     Get the manual device info.
        /// </summary>
        /// <param name="searchString">search string (IP address or Serial Number</param>
        /// <returns>PrinterItem for item if found, null otherwise.</returns>
        IPrinterItem GetManual(string searchString, out string errorMessage);

        void Dispose();
        void Reset();
        void Cancel();
    }
}
