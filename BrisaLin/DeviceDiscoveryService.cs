using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MiviRa;
using MiviRa.Discover;
using MiviRa.Utils;
using PrileRen;

namespace BrisaLin
{
    /// <summary>
    /// Runs MiviRa's SNMP, local-machine and USB discovery together, turns each device found into
    /// a PrinterItem for PrinterDiscovered, and raises PrinterDiscoveryComplete once all three end.
    /// </summary>
    public class DeviceDiscoveryService : IDeviceDiscoveryService
    {
        public event EventHandler<IPrinterDiscoveredEventArgs> PrinterDiscovered;
        public event EventHandler<IPrinterDiscoveryCompleteEventArgs> PrinterDiscoveryComplete;

        private IXSSServices _dradaTiaServices;
        private AutoResetEvent _autoReset;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Timeout of a single device probe during an extended search of a subnet.
        /// </summary>
        private const ushort ExtendedSearchTimeout = 500;

        public DeviceDiscoveryService(IXSSServices services)
        {
            _dradaTiaServices = services;
        }

        public bool DidDiscoveryTakePlace { get; private set; }
        public bool WasDiscoveryStarted { get; private set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Starts the discovery in the background and returns at once; false when one is already
        /// running. The event, when given, is set when the discovery ends.
        /// </summary>
        public bool Initialize(AutoResetEvent autoReset)
        {
            if (IsActive)
            {
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::Initialize discovery already active");
                return false;
            }
            _autoReset = autoReset;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            IsActive = true;
            WasDiscoveryStarted = true;
            DidDiscoveryTakePlace = false;
            TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::Initialize Start");
            Task.Run(() => Discover(token));
            return true;
        }

        private void Discover(CancellationToken token)
        {
            var tasks = new List<Task>();
            try
            {
                SNMPDiscovery snmpDiscovery = new SNMPDiscovery(DiscoveryCallback);
                snmpDiscovery.Discover(token);
                tasks.Add(Task.Run(() => snmpDiscovery.StartDiscover(), token));
                tasks.Add(new LocalMachineDeviceDiscovery(DiscoveryCallback).DiscoverAsync(token));
                tasks.Add(new USBDiscovery(DiscoveryCallback).StartDiscoverAsync(token));
                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::Discover Exception Occurred. Error Message: {ex.GetType().Name} : {ex.Message}");
            }
            // Cancel has already reported the end of a cancelled discovery.
            if (!token.IsCancellationRequested)
            {
                Complete(DiscoveryStatus.ALL_DISCOVERY_COMPLETE);
            }
        }

        private void Complete(DiscoveryStatus status)
        {
            IsActive = false;
            DidDiscoveryTakePlace = true;
            TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::Complete {status}");
            _autoReset?.Set();
            PrinterDiscoveryComplete?.Invoke(this, new PrinterDiscoveryCompleteEventArgs() { Status = status });
        }

        /// <summary>
        /// Probes every host of the given subnet ("a.b.c.0") while a discovery is running, and
        /// reports each printer that answers before the discovery ends as found in the extended
        /// network.
        /// </summary>
        public void ExtendSearch(string subnet)
        {
            CancellationTokenSource cts = _cts;
            if (!IsActive || cts == null || string.IsNullOrEmpty(subnet) || !subnet.EndsWith(".0"))
            {
                TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::ExtendSearch {subnet} skipped, discovery active:{IsActive}");
                return;
            }
            TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::ExtendSearch {subnet}");
            string prefix = subnet.Substring(0, subnet.Length - 1);
            // One host at a time, so the probes do not hold the thread pool that the rest of the
            // discovery runs on.
            for (int host = 1; host < 255 && IsActive && !cts.IsCancellationRequested; host++)
            {
                DeviceInfo device = DeviceDiscoveryHelper.GetDeviceBasicInfo(prefix + host, ExtendedSearchTimeout);
                if (device != null && IsActive && !cts.IsCancellationRequested)
                {
                    DiscoveryCallback(DiscoveryStatus.EXTENDED_NETWORK_DEVICE_FOUND, device);
                }
            }
        }

        /// <summary>
        /// Called by the MiviRa discoveries for each device; a null device is ignored.
        /// </summary>
        public void DiscoveryCallback(DiscoveryStatus eType, DeviceInfo oDeviceFound)
        {
            if (oDeviceFound == null)
            {
                return;
            }
            TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::DiscoveryCallback {eType} {oDeviceFound.Name} {oDeviceFound.IPAddress} {oDeviceFound.SysObjId}");
            PrinterDiscovered?.Invoke(this, new PrinterDiscoveredEventArgs() { PrinterItem = new PrinterItem(_dradaTiaServices, oDeviceFound) });
        }

        /// <summary>
        /// Identifies the printer at an address or host name: maps the name, asks the device and
        /// looks its model up in the manifest. The printer comes back with its installed queues
        /// and recommended driver; null with the reason in errorMessage when any step fails.
        /// </summary>
        public IPrinterItem GetManual(string searchString, out string errorMessage)
        {
            errorMessage = string.Empty;
            string hostname;
            string address;
            if (!DeviceDiscoveryHelper.MapNetworkName(searchString, out hostname, out address, false) || string.IsNullOrEmpty(address))
            {
                errorMessage = "Unable to resolve the address " + searchString;
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::GetManual " + errorMessage);
                return null;
            }

            DeviceInfo device = DeviceDiscoveryHelper.GetDeviceBasicInfo(address, 2000);
            if (device == null)
            {
                errorMessage = "No printer answered at " + address;
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::GetManual " + errorMessage);
                return null;
            }
            device.IPAddress = string.IsNullOrEmpty(device.IPAddress) ? address : device.IPAddress;
            device.DNSAddress = string.IsNullOrEmpty(device.DNSAddress) ? hostname : device.DNSAddress;

            XElement modelInfo = _dradaTiaServices.Manifest.GetPrinterDefinitionForModel(device.SysObjId, device.ModelName ?? device.ProductName);
            if (modelInfo == null)
            {
                errorMessage = "The printer model " + (device.ProductName ?? device.ModelName) + " is not supported";
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::GetManual " + errorMessage);
                return null;
            }

            PrinterItem printerItem = new PrinterItem(_dradaTiaServices, device) { ManualAddress = searchString, ManuallyDiscovered = true };
            printerItem.SetModelInfo(modelInfo, false);

            // The installed queues are known only once queue discovery has run, so it is started
            // here when no one has started it yet.
            IQueueService queueService = _dradaTiaServices.QueueService;
            if (!queueService.QueueDiscoveryCompleted && !queueService.QueueDiscoveryInProgress)
            {
                queueService.Initialize();
            }
            queueService.WaitForQueueDiscoveryToFinish();
            _dradaTiaServices.QueueStatus.AssociateQueues(printerItem, modelInfo);
            TalriraLogger.Instance.LogMessage($"DeviceDiscoveryService::GetManual {searchString} is {printerItem.ModelName} with {printerItem.AllQueues.Count} queues");
            return printerItem;
        }

        /// <summary>
        /// Stops a running discovery and reports it as cancelled by the client.
        /// </summary>
        public void Cancel()
        {
            TalriraLogger.Instance.LogMessage("DeviceDiscoveryService::Cancel");
            if (IsActive && _cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                Complete(DiscoveryStatus.DISCOVERY_CANCELLED_BY_CLIENT);
            }
        }

        public void Reset()
        {
            Cancel();
            DidDiscoveryTakePlace = false;
            WasDiscoveryStarted = false;
        }

        public void Dispose()
        {
            Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        public class PrinterDiscoveredEventArgs : EventArgs, IPrinterDiscoveredEventArgs
        {
            public IPrinterItem PrinterItem { get; set; }
        }

        public class PrinterDiscoveryCompleteEventArgs : EventArgs, IPrinterDiscoveryCompleteEventArgs
        {
            public DiscoveryStatus Status { get; set; }
        }
    }
}
