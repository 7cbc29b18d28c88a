/*
 * Builds the list of installed Windows print queues that the program supports and ties each one to
 * a printer item that describes the device behind it. UpdateInstalledPrintQueues resets the run
 * state and starts a worker that reads TCP/IP printer ports through WMI. The worker then starts
 * one task per port to resolve its host address and record its subnet, and validates and processes
 * every installed queue on its own task. A network queue whose port has no resolved address yet is
 * parked in a retry queue, which the worker drains while the resolving tasks finish. The end of a
 * run is signalled through EndQueueDiscovery, called by the worker or by Cancel, and the worker
 * reaches the instance through the static qsvc.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MiviRa;
using MiviRa.Utils;
using PrileRen;
using PrileRen.Enums;
using ObvoTor;

namespace BrisaLin
{
    public class QueueService : IQueueService
    {
        /// <summary>
        /// Raised by EndQueueDiscovery with null event args, at the end of a run or on cancel.
        /// </summary>
        public event EventHandler QueueDiscoveryComplete;
        /// <summary>
        /// Raised from ProcessQueue each time a queue gets through to the end, including when that
        /// queue was already in the list from an earlier pass.
        /// </summary>
        public event EventHandler<IPrinterDiscoveredEventArgs> QueueDiscovered;
        /// <summary>
        /// Starts unset, is reset at the start of every run and is set by EndQueueDiscovery;
        /// WaitForQueueDiscoveryToFinish blocks on it.
        /// </summary>
        public ManualResetEvent QueueDiscoveryCompletedEvent { get; set; } = new ManualResetEvent(false);

        private IXSSServices _dradaTiaServices;
        private IXManifest _manifest;
        /// <summary>
        /// Queues that passed ValidateQueue and ProcessQueue. Initialize replaces it and each run
        /// clears it; access goes through queuesLock.
        /// </summary>
        private ObservableCollection<IQueueInfo> _installedSupportedPrinterQueues;
        /// <summary>
        /// Every queue name seen by ValidateQueue past its port filter, plus names added by
        /// AddNewlyInstalledPrintQueue. IsQueueNameUsedInOS checks this list first.
        /// </summary>
        private List<string> _namesOfAllPrintQueuesInOs = new List<string>();
        // Guards _installedSupportedPrinterQueues and _namesOfAllPrintQueuesInOs, which the
        // parallel queue tasks fill while other callers read them.
        private readonly object queuesLock = new object();
        /// <summary>
        /// One printer item per port name, shared by every queue on that port; cleared at the start
        /// of each run.
        /// </summary>
        private ConcurrentDictionary<string, IPrinterItem> _prediscoveredPrinters = new ConcurrentDictionary<string, IPrinterItem>();
        private ConcurrentDictionary<string, PrinterItem> printerByKey = new ConcurrentDictionary<string, PrinterItem>();
        /// <summary>
        /// PDL words that ValidateQueue accepts as whole words in a driver name.
        /// </summary>
        private string[] supportedPdls = new[] { "PS", "PCL6", "PCLm" };
        private const string WmiScope = "root\\CIMV2";
        /// <summary>
        /// Static, so one mutex serialises subnet access for all instances, while the subnets list
        /// itself belongs to each instance.
        /// </summary>
        private static Mutex subnetGuard = new Mutex();
        /// <summary>
        /// Distinct subnet strings in the form "a.b.c.0", built by InternSubnetOf.
        /// </summary>
        private readonly List<string> subnets = new List<string>();

        /// <summary>
        /// Group 1 captures the first three dotted parts with the trailing dot. Each part is digits
        /// only and may be empty, with no range check, so host names and IPv6 addresses never
        /// match.
        /// </summary>
        private static readonly Regex ipv4Pattern = new Regex("^([0-9]*\\.[0-9]*\\.[0-9]*\\.)[0-9]*$");

        // Parse the subnet from the queue ip, add the subnet to the discovery service and rebroadcast
        private bool InternSubnetOf(string ip, bool doDiscovery = true)
        {
            // Returns true only when the subnet was not known before and has now been added; null,
            // empty and non-IPv4 input return false without touching the lock.
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }
            
            Match m = ipv4Pattern.Match(ip);
            if (!m.Success)
            {
                return false;
            }
            
            string subnet = m.Groups[1].Value + "0";

            // Every exit after this point must release the mutex; the duplicate return releases it
            // just before leaving.
            subnetGuard.WaitOne();

            if (subnets.Contains(subnet))
            {
                subnetGuard.ReleaseMutex(); 
                return false;
            }

            // AddNewlyInstalledPrintQueue passes false, so it only records the subnet and never
            // starts an extended search.
            if (doDiscovery)
            {
                string subnetPrefix = PrileRen.NetworkHelper.GetGatewayAddress();
                subnetPrefix = subnetPrefix.Substring(0, subnetPrefix.LastIndexOf(".")+1);
                if (String.IsNullOrEmpty(subnetPrefix) || !subnet.Contains(subnetPrefix))
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::InternSubnetOf Add subnet to scan:{subnet} with extend search");
                    // more aggressilvely search subnet if it is different
                    Task.Run(() => { _dradaTiaServices.DeviceDiscoveryService.ExtendSearch(subnet); });
                }
            }
            
            // Added whether or not a search was started, so later calls for the same subnet take
            // the duplicate path.
            subnets.Add(subnet);
            subnetGuard.ReleaseMutex();
            return true;
        }

        public string[] GetSubnets()
        {
            // The copy is taken under subnetGuard, so it cannot run at the same time as an Add.
            subnetGuard.WaitOne();
            string[] copy = subnets.ToArray();
            subnetGuard.ReleaseMutex();
            return copy;
        }

        public QueueService(IXSSServices dradaTiaServices)
        {
            _dradaTiaServices = dradaTiaServices;
            // The manifest is read once here; ValidateQueue and ProcessQueue also read it again
            // through the services object.
            _manifest = _dradaTiaServices.Manifest;
            _installedSupportedPrinterQueues = new ObservableCollection<IQueueInfo>();
        }
        
        // Latch the io/address for a tcpip port
        // these may come in potentially multiple fashions
        private ConcurrentDictionary<string, string> addressByPortName = new ConcurrentDictionary<string,string>();
        /// <summary>
        /// Normalized address per port, written by the mapping tasks, the retry pass, ProcessQueue
        /// and AddNewlyInstalledPrintQueue; addressError marks a port whose mapping threw.
        /// </summary>
        private ConcurrentDictionary<string, string> ipByPortName = new ConcurrentDictionary<string,string>();
        public string IpAddressForPortname(string portname)
        {
            // TryGetValue leaves ip at null when the port is unknown, so callers get null rather
            // than an exception.
            string ip;
            ipByPortName.TryGetValue(portname, out ip);
            return ip;
        }
        
        // targeted for error to skip over the thing mapped to the specific portname
        private const string addressError = "<:ERROR:>"; 

        /// <summary>
        /// A new token source is made by each UpdateInstalledPrintQueues call; Cancel cancels the
        /// latest one.
        /// </summary>
        private CancellationTokenSource _cts;
        private CancellationToken cancelToken;
        /// <summary>
        /// Set to the instance that last started a run; the worker, WaitForQueueDiscoveryToFinish
        /// and Cancel all go through it, so calling those before any run leaves qsvc null.
        /// </summary>
        private static QueueService qsvc = null;

        public bool QueueDiscoveryInProgress { get; set; }
        public bool QueueDiscoveryCompleted { get; set; }

        public bool Initialize()
        {
            // The run started below is asynchronous, so the catch only covers starting it, and the
            // method returns true either way.
            _installedSupportedPrinterQueues = new ObservableCollection<IQueueInfo>();
            try
            {
                UpdateInstalledPrintQueues();
            }
            catch (Exception exception)
            {
                TalriraLogger.Instance.LogMessage($"QueueService::Initialize Exception Occurred. Error Message: {exception.GetType().Name} : {exception.Message}");
            }
            return true;
        }

        public bool IsPortUsb(string sQueuePortName)
        {
            // Matches "USB" followed by digits only, such as "USB" or "USB001", but not "USB_A" or
            // "usb001".
            return usbPortpattern.IsMatch(sQueuePortName);
        }

        /// <summary>
        /// "WSD-" followed by hex groups joined by '.' or '-', such as "WSD-1a2b-3c4d".
        /// </summary>
        private Regex patWsd = new Regex("^WSD-[0-9A-Fa-f]+([.-][0-9A-Fa-f]+)*$");
        private static Regex usbPortpattern = new Regex("^USB\\d*$");

        /// <summary>
        /// Mapping tasks keyed by task id; each task removes itself when done, and EnumerateQueues
        /// waits until this map is empty.
        /// </summary>
        private ConcurrentDictionary<int, Task> mapTasks = new ConcurrentDictionary<int, Task>();

        public void AddNewlyInstalledPrintQueue(IQueueInfo q, string address)
        {
            // The four updates happen under queuesLock so readers never see the queue without its
            // name or address. No QueueDiscovered event is raised for queues added this way.
            lock (queuesLock)
            {
                _installedSupportedPrinterQueues.Add(q);
                ipByPortName[q.QueuePortName] = NormalizeIp(address);
                // The subnet comes from the printer item's device address, not the address
                // argument, and no extended search is started.
                InternSubnetOf(q.PrinterItem.deviceInfo.IPAddress, false);
                _namesOfAllPrintQueuesInOs.Add(q.QueueName);
            }
        }

        /// <summary>
        /// Returns at once; callers that need the result follow it with
        /// WaitForQueueDiscoveryToFinish.
        /// </summary>
        public void UpdateInstalledPrintQueues()
        {
            qsvc = this;
            qsvc._cts = new CancellationTokenSource();
            qsvc.cancelToken = qsvc._cts.Token;
            qsvc.QueueDiscoveryInProgress = true;
            qsvc.QueueDiscoveryCompleted = false;
            // Reset comes before the worker is queued, so a wait that follows at once blocks until
            // this run finishes.
            qsvc.QueueDiscoveryCompletedEvent.Reset();
            // A token passed to Task.Run only stops the task from starting if it is already
            // cancelled; after that the worker checks the token itself.
            Task.Run(() => UpdateInstalledPrintQueuesWork(), qsvc.cancelToken);
        }

        /// <summary>
        /// Waits with no timeout; a run always sets the event through EndQueueDiscovery, from the
        /// worker or from Cancel.
        /// </summary>
        public bool WaitForQueueDiscoveryToFinish()
        {
            qsvc.QueueDiscoveryCompletedEvent.WaitOne();
            return true;
        }

        // only one copy of this is allowed to run
        public void UpdateInstalledPrintQueuesWork()
        {
            try
            {
                // A run cancelled before the worker starts leaves through the cancellation catch
                // below without clearing anything.
                qsvc.cancelToken.ThrowIfCancellationRequested();

                TalriraLogger.Instance.LogMessage("QueueService::UpdateInstalledPrintQueues Start");
                lock (qsvc.queuesLock)
                {
                    qsvc._installedSupportedPrinterQueues.Clear();
                    qsvc._namesOfAllPrintQueuesInOs.Clear();
                }
                // ipByPortName is a concurrent dictionary, so it is cleared outside queuesLock.
                qsvc.ipByPortName.Clear();

                // Local to this run; ValidateQueue fills it and ProcessQueue receives it.
                var queueByQueueName = new ConcurrentDictionary<string, PSObject>();
                qsvc._prediscoveredPrinters.Clear();
                
                // Must come first, because MapNetworkAddresses iterates addressByPortName and the
                // retry pass in EnumerateQueues reads it.
                qsvc.EnumeratePrinterTcpipPorts(WmiScope);
                // get address for all TCPIP ports queues by calling MapNetworkAddresses() method
                    qsvc.MapNetworkAddresses();
                qsvc.EnumerateQueues(queueByQueueName, WmiScope);
                // The steps above end early on a cancel without throwing, so a cancelled run
                // stops here and leaves the completion to Cancel.
                qsvc.cancelToken.ThrowIfCancellationRequested();
                // The run ends here, or in the catch below when it fails. On cancel, Cancel ends
                // it itself.
                qsvc.EndQueueDiscovery();
                TalriraLogger.Instance.LogMessage("QueueService::UpdateInstalledPrintQueues Stop");
            }
            catch (OperationCanceledException ex)
            {
                // No EndQueueDiscovery here, because Cancel has already called it for this run.
                TalriraLogger.Instance.LogMessage($"QueueService::UpdateInstalledPrintQueues OperationCanceledException Occurred with message: {ex.Message}");
            }
            catch (Exception ex)
            {
                // A failed run still ends, so waiters are released and the in-progress flag drops.
                TalriraLogger.Instance.LogMessage($"QueueService::UpdateInstalledPrintQueues Exception Occurred. Error Message: {ex.GetType().Name} : {ex.Message}");
                qsvc.EndQueueDiscovery();
            }
        }

        /// <summary>
        /// Marks the run as ended, releases the waiters and raises the complete event.
        /// </summary>
        private void EndQueueDiscovery()
        {
            // The flags are set before the event, so a waiter released by Set already sees
            // QueueDiscoveryCompleted as true.
            QueueDiscoveryInProgress = false;
            QueueDiscoveryCompleted = true;
            QueueDiscoveryCompletedEvent.Set();
            QueueDiscoveryComplete?.Invoke(this, null);
        }

        /// <summary>
        /// Logs one line per current queue, built through QueueStatus.QInfo wrappers over a
        /// snapshot from GetCurrentlyInstalledPrintQueues.
        /// </summary>
        private void DebugQueueDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Queue Summary:");
            foreach (var q in GetCurrentlyInstalledPrintQueues().Select(qinfo => new QueueStatus.QInfo(_dradaTiaServices, qinfo)))
            {
                sb.AppendLine($"Port={q.QueuePortName} Driver={q.DriverName} DNS={q.DeviceInfo.DNSAddress} Add={q.Address}");

            }
            TalriraLogger.Instance.LogMessage(sb.ToString());
        }

        private void EnumeratePrinterTcpipPorts(string mgmtScope)
        {
            TalriraLogger.Instance.LogMessage("QueueService::EnumeratePrinterTcpipPorts");

            // Cleared each run, so ports that no longer exist drop out of the map.
            addressByPortName.Clear();

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, @"SELECT * FROM Win32_TCPIPPrinterPort");
            using ManagementObjectCollection queryCollection = searcher.Get();
            try
            {
                // The searcher and the collection are disposed when the method returns, through
                // the using declarations above.
                foreach (ManagementObject queue in queryCollection)
                {
                    if (qsvc.cancelToken.IsCancellationRequested)
                    {
                        // The throw is caught at the end of this method, so a cancel returns
                        // normally with a partial map, and the worker's own check then stops the
                        // run.
                        qsvc.cancelToken.ThrowIfCancellationRequested();
                    }

                    var portName = queue["Name"].ToString();
                    var hostAddress = queue["HostAddress"].ToString();
                    
                    // A later port with the same name overwrites the earlier address.
                    addressByPortName[portName] = hostAddress;

                    TalriraLogger.Instance.LogMessage($"QueueService::EnumeratePrinterTcpipPorts Name={portName} address={hostAddress}");
                }
            }
            catch (OperationCanceledException ex)
            {
                TalriraLogger.Instance.LogMessage($"QueueService::EnumeratePrinterTcpipPorts OperationCanceledException Occurred with message: {ex.Message}");
            }
        }
        
        // Should be called after EnumeratePrinterTcpipPorts, requires an in order queues in addressByPortName to map 
        private void MapNetworkAddresses()
        {
            // to be populated with tcp/ip discovered printers
            try
            {
                // Tasks left over from an earlier run keep running; clearing the map only stops
                // EnumerateQueues from waiting on them.
                if (mapTasks.Count > 0)
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses !Discarding tasks-{mapTasks.Count}");
                    mapTasks.Clear();
                }

                foreach (var item in addressByPortName)
                {
                    if (qsvc.cancelToken.IsCancellationRequested)
                    {
                        qsvc.cancelToken.ThrowIfCancellationRequested();
                    }
                    // Created unstarted and added to mapTasks under its Id before Start, so the
                    // task can always find and remove its own entry when it finishes.
                    Task t = new Task(() =>
                    {
                        try
                        {
                            string sQueueAddressFromPort = item.Value;
                            string sQueuePortName = item.Key;
                            // A literal IPv4 port address records its subnet here; a host name
                            // fails the pattern and is left to the resolved addresses below.
                            InternSubnetOf(sQueueAddressFromPort, true);

                            if (DeviceDiscoveryHelper.MapNetworkName(sQueueAddressFromPort, out var hostName, out var ipAddressList, out var aliases))
                            {
                                foreach (string localIp in ipAddressList)
                                {
                                    InternSubnetOf(localIp);
                                    ipByPortName[item.Key] = NormalizeIp(localIp);
                                    TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses Port tcp/ip port:{sQueuePortName} at {localIp}={hostName}");
                                }
                            }
                            else
                            {
                                InternSubnetOf(sQueueAddressFromPort);
                                ipByPortName[sQueuePortName] = NormalizeIp(sQueueAddressFromPort);
                                TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses tcp/ip port:{sQueuePortName} at {sQueueAddressFromPort} - unable to DNS address");

                            }

                        }
                        catch (Exception e)
                        {
                            // ProcessQueue treats this marker like a missing address and drops the
                            // queue; in the retry pass the key exists, so that queue goes to
                            // ProcessQueue and is dropped there.
                            ipByPortName[item.Key] = addressError;
                            TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses Exception Occurred. Error Message: {e.GetType().Name} : {e.Message}");
                        }

                        // Inside the task body Task.CurrentId is this task's own id; -1 is used
                        // only if no id is available.
                        var key = Task.CurrentId ?? -1;
                        if (!mapTasks.TryRemove(key, out Task rt))
                        {
                            TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses error finding task-{key}");
                        }

                    }, cancelToken);

                    mapTasks[t.Id] = t;
                    t.Start();
                }

            }
            catch (OperationCanceledException ex)
            {
                TalriraLogger.Instance.LogMessage($"QueueService::MapNetworkAddresses OperationCanceledException Occurred with message: {ex.Message}");
            }
        }

        private string NormalizeIp(string address)
        {
            // Trims the address and strips IPv6 brackets, so " [fe80::1] " becomes "fe80::1". A
            // "[" with no closing "]" only loses its first character.
            address = address.Trim();
            if (address.StartsWith("["))
            {
                address = address.Substring(1);

                if (address.EndsWith("]"))
                {
                    address = address.Substring(0, address.Length - 1);
                }
                
            }
            return address;
        }
       

        private void EnumerateQueues(ConcurrentDictionary<string, PSObject> queueByQueueName, string mgmtScope)
        {
            try
            {
                var tasks = new List<Task>();

                foreach (var queue in InstallationHelper.GetInstalledPrinterQueues())
                {
                    if (qsvc.cancelToken.IsCancellationRequested)
                    {
                        qsvc.cancelToken.ThrowIfCancellationRequested();
                    }

                    // One task per installed queue, so validation and processing of queues run in
                    // parallel and share the concurrent maps and queuesLock.
                    tasks.Add(Task.Run((() =>
                    {
                        TalriraLogger.Instance.LogMessage(
                            $"QueueService::EnumerateQueues queue name={queue.Properties["NAME"].Value} found and validating");
                        if (ValidateQueue(queueByQueueName, queue))
                        {
                            ProcessQueue(queueByQueueName, queue);
                        }
                    })));
                }

                // Blocks the worker thread until every queue task ends. A throw inside a task
                // comes out as an AggregateException, which the general catch below logs, and the
                // retry loop is then skipped.
                Task.WhenAll(tasks).Wait();


                TalriraLogger.Instance.LogMessage("QueueService::EnumerateQueues Waiting for ips to be matched");
                // Keeps looping while parked queues remain or mapping tasks are still running.
                // Parked queues are drained with no pause, and each pass with only tasks left
                // sleeps one second.
                while (!queuesWithUnmatchedIps.IsEmpty || !mapTasks.IsEmpty) // mapTask until proved otherwise
                {
                    if (qsvc.cancelToken.IsCancellationRequested)
                    {
                        qsvc.cancelToken.ThrowIfCancellationRequested();
                    }

                    if (queuesWithUnmatchedIps.IsEmpty)
                    {
                        TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues Sleeping for Tasks:{mapTasks.Count()}");
                      
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues queuesWithUnmatchedIps at:{queuesWithUnmatchedIps.Count()}");
                        if (queuesWithUnmatchedIps.TryDequeue(out var queue))
                        {
                            string name = queue.Properties["Name"].Value.ToString();
                            string port = queue.Properties["PortName"].Value.ToString();
                            TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues queuesWithUnmatchedIps dequeue {name} port {port}");

                            // The mapping task for this port has finished since the queue was
                            // parked, so the normal lookup in ProcessQueue now succeeds.
                            if (ipByPortName.ContainsKey(port))
                            {
                                // check one more time that it hasn't be addressed
                                ProcessQueue(queueByQueueName, queue);
                            }
                            else if (!addressByPortName.ContainsKey(port))
                            {
                                // The port is not among the WMI TCP/IP ports, so no address can be
                                // found for it and the queue is dropped.
                                TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues Unmatchable port: {port}");
                            }
                            else
                            {
                                var hostAddress = addressByPortName[port];
                                // Resolves the port's host address on the spot instead of waiting
                                // for its mapping task; if no address comes back, the raw host
                                // address is used.
                                DeviceDiscoveryHelper.MapNetworkName(hostAddress, out var hostName, out var ipAddress, false);
                                ipByPortName[port] = NormalizeIp(ipAddress ?? hostAddress);

                                // ipByPortName now holds the port, so ProcessQueue cannot park
                                // this queue again, and each parked queue is handled at most once
                                // here.
                                ProcessQueue(queueByQueueName, queue); // only one time on the queues we weren't able to find ips for
                            }

                        }
                    }
                }

            }
            catch (OperationCanceledException ex)
            {
                TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues OperationCanceledException Occurred with message: {ex.Message}");
            }
            catch (Exception exception)
            {
                TalriraLogger.Instance.LogMessage($"QueueService::EnumerateQueues:" + exception.Message);
            }
        }

        /// <summary>
        /// Filled by ProcessQueue when a non-WSD network port has no entry in ipByPortName, and
        /// drained by the loop in EnumerateQueues.
        /// </summary>
        private ConcurrentQueue<PSObject> queuesWithUnmatchedIps =
            new ConcurrentQueue<PSObject>();

        /// <summary>
        /// Checks run in order, and the first one that decides returns. Port-filter rejects never
        /// reach the name list; every later outcome records the name first.
        /// </summary>
        private bool ValidateQueue(ConcurrentDictionary<string, PSObject> queueByQueueName, PSObject queue)
        {
            string sQueueName = queue.Properties["Name"].Value.ToString();
            string sQueuePortName = queue.Properties["PortName"].Value.ToString();

            // Rejects file, prompt and path-like ports, such as "\\server\share" or a URL port,
            // before anything about the queue is recorded.
            if (sQueuePortName.StartsWith("FILE:") || sQueuePortName.StartsWith("PORTPROMPT:") || sQueuePortName.Contains("/") || sQueuePortName.Contains("\\"))
            {
                TalriraLogger.Instance.LogMessage($"QueueService::ValidateQueue Not doing FILE: or PORTPROMPT: printers, {sQueueName} -> {sQueuePortName}");
                return false;
            }

            lock (queuesLock)
            {
                _namesOfAllPrintQueuesInOs.Add(sQueueName);
            }
            queueByQueueName[sQueueName] = queue;
            string sDriverName = queue.Properties["DriverName"].Value.ToString();

            TalriraLogger.Instance.LogMessage("ValidateQueue on Driver (" + sDriverName + ") on port " + sQueuePortName);

            
            // A WSD or USB queue on the IPP class driver is accepted only if
            // InstallationHelperService lists its name among the installed IPP queues. WSD or USB
            // queues with any other driver go on to the checks below.
            if (this.patWsd.IsMatch(sQueuePortName) || usbPortpattern.IsMatch(sQueuePortName))
            {
                if (queue.Properties["DriverName"].Value.ToString().Equals("Microsoft IPP Class Driver"))
                {
                    return _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties().Where(d => d.Key.Equals(sQueueName)).Count() > 0;
                }
            }
            // In an IPP-only environment every driver other than the IPP class driver is rejected.
            if (_dradaTiaServices.IsIPPOnlySupportedEnvironment() && !queue.Properties["DriverName"].Value.ToString().Equals("Microsoft IPP Class Driver"))
            {
                TalriraLogger.Instance.LogMessage($"QueueService::ValidateQueue Invalid, Unsupported driver {queue.Properties["DriverName"].Value}, current environment supports only IPP queues, skipped");
                return false;
            }

            XElement alternate;
            // A driver with alternate names in the manifest is accepted at once, skipping the PDL,
            // name, unsupported and port type checks.
            if (_dradaTiaServices.Manifest.TryGetAlternateDriverNames(sDriverName, out alternate))
            {
                return true;
            }

            // The PDL must be the last word of the driver name or a whole word inside it. For
            // example, "Obrefen X PCL6" passes and "Obrefen XPCL6" fails.
            if (!supportedPdls.Any(t => sDriverName.EndsWith(" " + t) || sDriverName.Contains(" " + t + " ")))
            {
                TalriraLogger.Instance.LogMessage("QueueService::ValidateQueue Invalid, Not supported PDL, skipped");
                return false;
            }

            // Case-insensitive prefix check that includes the trailing space.
            if (!sDriverName.ToLower().StartsWith("obrefen "))
            {
                TalriraLogger.Instance.LogMessage("QueueService::ValidateQueue Invalid, Not Obrefen driver, skipped");
                return false;
            }

            // Drivers that IsUnsupportedDriver flags are kept only when the port name starts with
            // "USB".
            if (IsUnsupportedDriver(sDriverName) && !CheckUsbDriver(sQueueName, sQueuePortName))
            {
                TalriraLogger.Instance.LogMessage("QueueService::ValidateQueue Invalid, Unsupported Driver, skipped");
                return false;
            }

            // A missing Type property or value gives "", which is rejected like any value other
            // than "0".
            string portType = queue.Properties["Type"]?.Value?.ToString() ?? "";
            if (portType != "0")
            {
                TalriraLogger.Instance.LogMessage("QueueService::ValidateQueue Invalid, Not Local driver, skipped");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The result depends only on the port name; the queue name plays no part.
        /// </summary>
        private bool CheckUsbDriver(string sQueueName, string portname)
        {
            if (!portname.StartsWith("USB"))
            {
                return false;
            }
            return true;
        }

        private ConcurrentQueue<PSObject> possibleWmi = new ConcurrentQueue<PSObject>();

        /// <summary>
        /// Builds device info and a model for the queue by one of two paths, USB or network. It
        /// returns early without adding the queue whenever a model or address cannot be found,
        /// except that a missing network address parks the queue for retry.
        /// </summary>
        private void ProcessQueue(ConcurrentDictionary<string, PSObject> queueByQueueName, PSObject queue)
        {
            string sQueueName = queue.Properties["Name"].Value.ToString();
            string sQueuePortName = queue.Properties["PortName"].Value.ToString();
            TalriraLogger.Instance.LogMessage("ProcessQueue " + sQueueName + " on port " + sQueuePortName);


            string sDriverName = queue.Properties["DriverName"].Value.ToString();

            string hostName = null;
            string dnsName = null;
            XElement model = null;

            string modelName = null;
            bool isFallBack = false;
            DeviceInfo deviceinfo = null;
            if (sQueuePortName.StartsWith("USB"))
            {
                // On a USB queue the port name, such as "USB001", stands in as both DNS address
                // and IP address.
                hostName = sQueuePortName;

                // Compute usb pnpid from queue, get that pnpid from the manifest to model name
                string pnpId = GetUsbPnpIdByQueueName(sQueueName);
                if (pnpId == null)
                {
                    return;
                }
                // strip any 'PSA_' prefixing
                if (pnpId.ToLower().StartsWith("psa_"))
                {
                    pnpId = pnpId.Substring(4, pnpId.Length - 4);
                }
                model = _manifest.GetModelDefinitionByUsbPnpId(pnpId);
                TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue USB pnpID={pnpId} model found status= {model != null}");
                if (model == null)
                {
                    return;
                }


                modelName = _manifest.GetNameFromModelDefinition(model);

                string sysobject = _manifest.GetSysObjectIdsFromModelDefinition(model);
                deviceinfo = USBHelper.GetDeviceBasicInfo(sQueueName);
                if (deviceinfo == null)
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue printer not found as USBHelper.GetDeviceBasicInfo returns null for Queue {sQueuePortName}");
                    return;
                }
                deviceinfo.DNSAddress = hostName;
                deviceinfo.IPAddress = hostName;
                deviceinfo.SysObjId = sysobject;
                deviceinfo.PNPID = pnpId;
            }
            else
            {
                string sQueueAddress;

                // we can no longer rely on DNS lookup by port name since enumeration came and went would not necessarily enter ips of failed unknown ports into the
                // map of unresolved ip queues that gets processed again.
                if (patWsd.IsMatch(sQueuePortName))
                {
                    var ippQueueValue = _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties().Where(d => d.Key.Equals(sQueueName)).FirstOrDefault();
                    // FirstOrDefault on pairs gives a default entry with a null Value when no match
                    // is found; that queue is looked up through the Bidi query like one without an
                    // address.
                    if (!string.IsNullOrEmpty(ippQueueValue.Value?.Item1))
                    {
                        sQueueAddress = ippQueueValue.Value.Item1;
                    }
                    else
                    {
                        sQueueAddress = NetworkHelper.GetIpOrHostNameFromBidiSchemaQuery(sQueueName);
                    }
                }
                else if (!ipByPortName.TryGetValue(sQueuePortName, out sQueueAddress))
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue sQueuePortName lookup of "+ sQueuePortName+ " failed");
                    queuesWithUnmatchedIps.Enqueue(queue);
                    return;
                }
                TalriraLogger.Instance.LogMessage("QueueService::ProcessQueue sQueuePortName lookup of " + sQueuePortName + " -> " + sQueueAddress);
                
                // Empty results and the addressError marker both drop the queue, with no retry.
                if (string.IsNullOrEmpty(sQueueAddress) || sQueueAddress == addressError)
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue No IP address found for {sQueuePortName}:{sQueueAddress}" );
                    return;
                }

                DeviceDiscoveryHelper.MapNetworkName(sQueueAddress, out hostName, out dnsName, false);
                // dnsName == null if DeviceDiscoveryHelper.MapNetworkName can't handle the address argument
                if (dnsName != null && PrileRen.IPHelper.Ipv4Pattern.IsMatch(dnsName))
                {
                    InternSubnetOf(dnsName);
                }

                ipByPortName[sQueuePortName] = NormalizeIp(sQueueAddress);
                
                deviceinfo = DeviceDiscoveryHelper.GetDeviceBasicInfo(sQueueAddress);
                // The fallback runs when there is no device info, or when SysObjId is empty and
                // the device was not found through Bonjour. Bonjour devices with no id go on to
                // the product name match below instead.
                if ((deviceinfo == null || (string.IsNullOrEmpty(deviceinfo.SysObjId) && deviceinfo.DiscoverMethod != DiscoveryTypes.BonjourPrinter)))
                {
                    string strError = deviceinfo == null ? $"device info null for {sQueueAddress}" 
                        : (String.IsNullOrEmpty(deviceinfo.SysObjId) ? $"SysObjId null for {sQueueAddress} , DiscoverMethod: {deviceinfo.DiscoverMethod}" : "");
                    TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue Unable to find the Device info details => {strError} {dnsName} {hostName}, Trying to get Model definition using driver name and queue name");
                    // Marks the printer item as built from the manifest rather than from the
                    // device; the model is looked up by queue name first, then by driver name.
                    isFallBack = true;
                    model = _dradaTiaServices.Manifest.GetModelDefinitionByQueueName(sQueueName);
                    model ??= _dradaTiaServices.Manifest.GetModelDefinitionByDriverName(sDriverName); 
                    
                    if (model == null)
                    {
                        TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue unable to identify model:{sDriverName} for Queue {sQueuePortName}");
                        return;
                    }
                    modelName = _manifest.GetNameFromModelDefinition(model);
                    string sysobject = _manifest.GetSysObjectIdsFromModelDefinition(model);
                    deviceinfo = new DeviceInfo();
                    deviceinfo.Name = modelName;
                    deviceinfo.ModelName = modelName;
                    deviceinfo.SysObjId = sysobject;
                    deviceinfo.DNSAddress = sQueueAddress;
                    deviceinfo.IPAddress = sQueueAddress;
                    deviceinfo.DiscoverMethod = DiscoveryTypes.IppDiscovery;
                }
                else
                {
                    if (deviceinfo.DiscoverMethod == DiscoveryTypes.BonjourPrinter)
                    {
                            var modelsWithSysObjectIds = _dradaTiaServices.Manifest.GetModelNameWithSysObjectIds();
                            // Compares the lowercased product name with each manifest Item2 by
                            // substring, so only lowercase Item2 values can match; the first match
                            // supplies the SysObjId from its Item1.
                            var matchingPrinters = modelsWithSysObjectIds.Where((d) => (d.Item2 != null) && deviceinfo.ProductName.ToLower().Contains(d.Item2)).ToList();

                            if (matchingPrinters.Count() > 0)
                            {
                                deviceinfo.SysObjId = matchingPrinters.First().Item1;
                            }
                            else if (modelsWithSysObjectIds.Where(d => d.Item2 == null).ToList().Count() > 0 && !_dradaTiaServices.IsIPPOnlySupportedEnvironment())
                            {
                                if (deviceinfo.ProductName.ToLower().Contains("obrefen"))
                                {
                                    deviceinfo.SysObjId = "1.3.6.1.4.1.253.8.62";
                                }
                                else if (deviceinfo.ProductName.ToLower().Contains("lexmark"))
                                {
                                    deviceinfo.SysObjId = "1.3.6.1.4.1.641";
                                }
                            }
                    }

                    string hostname;
                    string dnsaddress;
                    DeviceDiscoveryHelper.MapNetworkName(deviceinfo.IPAddress, out hostname, out dnsaddress, false);

                    // Re-resolves the device's own address: the host name goes to DNSAddress and
                    // the resolved address to IPAddress.
                    deviceinfo.DNSAddress = hostname; // its mapped whether or not address is set to the ip or the name
                    deviceinfo.IPAddress = dnsaddress; // always set
                    model = _dradaTiaServices.Manifest.GetPrinterDefinitionForModel(deviceinfo.SysObjId, deviceinfo.ModelName);
                }
                if (model == null)
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::ProcessQueue unable to identify sysobjectid={deviceinfo.SysObjId} for Queue {sQueuePortName} ProductName:{deviceinfo.ProductName} DiscoverMethod {deviceinfo.DiscoverMethod}");
                    return;
                }
            }

            IPrinterItem printerItem = null;
            // One printer item is kept per port, so several queues on the same port share it. The
            // lock makes the check and the add one step for queues processed at the same time.
            lock (_prediscoveredPrinters)
            {
                if (!_prediscoveredPrinters.TryGetValue(sQueuePortName, out printerItem))
                {
                    // Only the USB and fallback paths set modelName, so on the normal network path
                    // an empty Name stays empty.
                    if (string.IsNullOrEmpty(deviceinfo.Name))
                    {
                        deviceinfo.Name = modelName;
                    }
                    TalriraLogger.Instance.LogMessage("QueueService::ProcessQueue Prediscovered Printer " + deviceinfo.Name + " with Driver (" + sDriverName + ") on port " + sQueuePortName + ": queue (" + sQueueName + ")");

                    printerItem = new PrinterItem(_dradaTiaServices, deviceinfo);
                    printerItem.SetModelInfo(model, isFallBack);
                    _prediscoveredPrinters[sQueuePortName] = printerItem;
                }
            }

            QueueInfo newQueue;
            lock (queuesLock)
            {
                // The queue is added only once, even if it is processed both in the first pass and
                // again in the retry pass, or by two tasks at the same time.
                if (_installedSupportedPrinterQueues.Count(q => q.QueueName == sQueueName) == 0)
                {
                    TalriraLogger.Instance.LogMessage("QueueService::ProcessQueue AddNewPrinterDriver:" + sQueueName + " on " + sQueuePortName);
                    newQueue = new QueueInfo
                    {
                        QueuePortName = sQueuePortName,
                        QueueName = sQueueName,
                        DriverName = sDriverName,
                        PrinterItem = printerItem
                    };
                    _installedSupportedPrinterQueues.Add(newQueue);

                    // The status work runs while queuesLock is held, so other readers of the queue
                    // list wait until it finishes.
                    var componentStatus = _dradaTiaServices.QueueStatus.GetComponentStatus(_dradaTiaServices.Manifest.GetDesktopVersion());
                    _dradaTiaServices.QueueStatus.CalculateQueueStatus(printerItem, newQueue, componentStatus);
                }
            }

            if (printerItem != null)
            {
                // Raised outside queuesLock, once for each call that reaches this point.
                QueueDiscovered?.Invoke(this, new DeviceDiscoveryService.PrinterDiscoveredEventArgs()
                {
                    PrinterItem = printerItem
                });
            }
        }

        public string GetUsbPnpIdByQueueName(string queueName)
        {
            RegistryKey hklmRegistryKey;
            // A 64-bit or ARM64 system reads the 64-bit registry view; any other reads the 32-bit
            // view.
            if (OperatingSystemHelper.Is64BitOS() || OperatingSystemHelper.IsArm64Device())
            {
                hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            using RegistryKey hardwareIDRegistryKey =
                hklmRegistryKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + queueName + @"\PnpData");
            // The base key is closed right after opening the subkey; the subkey is still read
            // below.
            hklmRegistryKey.Close();
            if (hardwareIDRegistryKey == null)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetUsbPnpIdByQueueName No PnpData for " + queueName);
                return null;
            }
            var hardwareIDRegistryKeyValue = hardwareIDRegistryKey.GetValue("HardwareID");
            if (hardwareIDRegistryKeyValue == null)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetUsbPnpIdByQueueName No PnpData/HardwareID for " + queueName);
                return null;
            }

            // Returns the last backslash-separated part of HardwareID, lowercased; "ABC\DEF" gives
            // "def".
            return hardwareIDRegistryKeyValue.ToString().Split('\\').Last()?.ToLower();
        }

        public IEnumerable<IQueueInfo> GetCurrentlyInstalledPrintQueues()
        {
            List<IQueueInfo> currentInstalledPrintQueues;
            lock (queuesLock)
            {
                // Returns a copy made under the lock, so callers can enumerate it while the
                // discovery tasks keep adding queues.
                currentInstalledPrintQueues = new List<IQueueInfo>(_installedSupportedPrinterQueues);
            }
            return currentInstalledPrintQueues;
        }

        public bool IsQueueNameAlreadyUsed(string queueName)
        {
            return IsQueueNameUsedInOS(queueName);
        }

        public string CreateUniqueQueueName(string discoveredName, string printerModel, PDL pdlType)
        {
            // The base is the discovered name, or the model when the name is empty, plus the PDL
            // suffix. For "Office" and PDL.PCL6 it is "Office PCL6", and taken names step to
            // "Office PCL6-2", "Office PCL6-3" and so on.
            string newQueueName = string.IsNullOrEmpty(discoveredName) ? printerModel + GetPDLString(pdlType) : discoveredName + GetPDLString(pdlType);
            string truncedNewQueueName = newQueueName;
            int queueNameSuffix = 2;
            // Each check that misses the cached names enumerates the OS queues again, so every
            // step of the loop can query the system.
            while (IsQueueNameAlreadyUsed(newQueueName))
            {
                newQueueName = truncedNewQueueName + "-" + queueNameSuffix++;
            }
            TalriraLogger.Instance.LogMessage("QueueService::CreateUniqueQueueName discoveredName:" + discoveredName + " printerModel:" + printerModel + " UniqueQueueName " + newQueueName);
            return newQueueName;
        }

        public string CreateUniqueQueueNameWithUserIntendedIfRequired(string printerName)
        {
            string newQueueName = printerName;
            string truncedNewQueueName = newQueueName;
            int queueNameSuffix = 2;
            // Unlike CreateUniqueQueueName, no PDL suffix is added, and the name comes back
            // unchanged when it is free; a taken "Desk" becomes "Desk-2".
            while (IsQueueNameAlreadyUsed(printerName))
            {
                printerName = truncedNewQueueName + "-" + queueNameSuffix++;
            }
            TalriraLogger.Instance.LogMessage("QueueService::CreateUniqueQueueName printerName:" + newQueueName + " UniqueQueueName " + printerName);
            return printerName;
        }

        public IQueueItem CreateQueueItem(string name, string model, PDL pdl, QueueItemStatus status, IPrinterItem printer)
        {
            string queueName = CreateUniqueQueueName(name, model, pdl);
            // The name is made unique before the item is built; the other overload uses the name
            // as given.
            return CreateQueueItem(queueName, status, printer);
        }

        public IQueueItem CreateQueueItem(string name, QueueItemStatus status, IPrinterItem printer)
        {
            return new QueueItem(name, status, printer);
        }

        private static string GetPDLString(PDL ePDL)
        {
            // Each suffix starts with a space so it reads as a separate word after the name;
            // UNIVERSAL and any unlisted value give no suffix.
            switch (ePDL)
            {
                case PDL.PS:
                    return " PS";
                case PDL.PCL5:
                    return " PCL5";
                case PDL.PCL6:
                    return " PCL6";
                case PDL.PDF:
                    return " PDF";
                case PDL.PCLm:
                    return " PCLm";
                case PDL.UNIVERSAL:
                    return "";
                default:
                    return "";
            }
        }

        private bool IsQueueNameUsedInOS(string queueName)
        {
            bool queueNameUsed = false;
            lock (queuesLock)
            {
                // Compares without regard to case, so "Office" and "OFFICE" count as the same
                // name.
                foreach (var printQueueName in _namesOfAllPrintQueuesInOs)
                {
                    if (string.Equals(queueName, printQueueName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        queueNameUsed = true;
                        break;
                    }
                }
            }
            if (!queueNameUsed)
            {
                // catch any queues we may have missed in the first enumeration
                foreach (var queue in InstallationHelper.GetInstalledPrinterQueues())
                {
                    string printQueueName = queue.Properties["NAME"].Value.ToString();
                    if (string.Equals(queueName, printQueueName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        queueNameUsed = true;
                        break;
                    }
                }
            }
            return queueNameUsed;
        }

        public bool IsUnsupportedDriver(IQueueInfo queue)
        {
            return IsUnsupportedDriver(queue.DriverName);
        }

        public bool IsUnsupportedDriver(string name)
        {
            // Uppercases with the invariant culture and matches substrings, so "Obrefen Pull Print
            // PS" counts as unsupported.
            name = name.ToUpperInvariant();
            return name.Contains("CLASS DRIVER") || name.Contains("PULL PRINT") || name.Contains("PULLPRN") || name.Contains("MOBILE EXPRESS");
        }

        public void Cancel()
        {
            TalriraLogger.Instance.LogMessage($"QueueService:;Cancel called");
            // The null check on qsvc?.cancelToken only passes once a run has set qsvc, and a
            // repeated Cancel does nothing because the token is already cancelled.
            if (qsvc?.cancelToken != null)
            {
                if (qsvc != null && !qsvc.cancelToken.IsCancellationRequested)
                {
                    TalriraLogger.Instance.LogMessage($"QueueService::Cancel Cancelled");
                    qsvc._cts.Cancel();
                    // Ends the run at once, releasing waiters and raising the complete event,
                    // while the worker may still be stopping at its next token check.
                    qsvc.EndQueueDiscovery();
                }
            }
        }
    }
}
