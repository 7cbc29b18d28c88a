using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MiviRa.Utils;
using PrileRen;
using static PrileRen.DiscoveryHelper;

namespace MiviRa.Discover
{
    /// <summary>
    /// This class is responsible for getting the list of printers which are directly connected to windows machine from
    /// windows spooler using PowerShell.
    /// </summary>
    ///
    public class LocalMachineDeviceDiscovery
    {
        #region Private Data Members

        /// <summary>
        /// Call Back method called whenever devices are discovered.
        /// </summary>
        ///
        private event DeviceDiscovererCallbackDelegate DeviceFound;

        /// <summary>
        /// Matches port names made of "WSD-" and hex groups joined by dots or dashes. Such ports
        /// carry no TCP/IP port record, so the host is taken from the port name instead of from
        /// WMI.
        /// </summary>
        private Regex patternWsd = new Regex(@"^WSD-[0-9A-Fa-f]+([.-][0-9A-Fa-f]+)*$");

        #endregion Private Data Members

        #region Constructor

        /// <summary>
        /// This constructor initializes corresponding members
        /// </summary>
        /// <param name="deviceFoundEvent">Callback delegate whenever devices are discovered</param>
        ///
        public LocalMachineDeviceDiscovery(DeviceDiscovererCallbackDelegate deviceFoundEvent)
        {
            // The callback is only added when given, and is invoked with a null check, so a null
            // delegate leaves discovery running silently.
            this.DeviceFound += deviceFoundEvent;
        }

        #endregion Constructor

        /// <summary>
        /// Returns Discovery Type
        /// </summary>
        ///
        public DiscoveryTypes GetDiscoveryType => DiscoveryTypes.DT_LOCAL;

        /// <summary>
        /// Performs the discovery of all the printers connected directly to a windows machine
        /// </summary>
        ///
        public async Task DiscoverAsync(CancellationToken ct, bool USBOnly = false)
        {
            // Both branches log and rethrow, so cancellation and failures still reach the caller
            // after being logged.
            try
            {
                var DiscoverTasks = new List<Task>();
                // With USBOnly set, only the USB queue task runs and network queues are skipped
                // entirely.
                if (!USBOnly)
                {
                    // Network queues are only those using the IPP class driver or a Obrefen
                    // driver, excluding ports whose names start with USB; USB queues are reported
                    // by the second task.
                    DiscoverTasks.Add(Task.Run(async () =>
                    {
                        // Get all the the locally installed devices
                        string strPSQuery = @"Get-Printer | Where-Object {($_.DriverName -like ""Microsoft IPP Class Driver"" -or $_.DriverName -like ""*Obrefen*"") -and $_.portname -notlike ""USB*""}";

                        var results = PowerShellHelper.Instance.GetQueryResults(strPSQuery);
                        foreach (var currentObj in results)
                        {
                            var printerInfo = new DeviceInfo(DiscoveryTypes.DT_LOCAL);
                            // PortName is dereferenced without a null check, so a queue lacking a
                            // port name throws and ends this task.
                            string portName = (currentObj.Properties["PortName"].Value).ToString();
                            string localQueue = currentObj.Properties["Name"]?.Value?.ToString();
                            string ipAddrOrHostName = null;
                            ct.ThrowIfCancellationRequested();

                            // Get the Printer IP Address or Host Name from the Port Name.
                            if (patternWsd.IsMatch(portName))
                            {
                                // A queue without a name yields no address here, so it is skipped
                                // below.
                                ipAddrOrHostName = (localQueue == null ? null : DiscoveryHelper.GetRawIpOrHostName(portName));
                            }
                            else
                            {
                                // Backslashes and single quotes are escaped so the port name stays
                                // inside the quoted WQL literal, for example "a\b" becomes "a\\b".
                                string wqlPortName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
                                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort where Name LIKE '" + wqlPortName + "'");
                                using var hostAddress = searcher.Get();
                                // If several ports match the LIKE, the last one's host address
                                // wins.
                                foreach (var mo in hostAddress)
                                {
                                    ipAddrOrHostName = mo.Properties["HostAddress"].Value.ToString();
                                }
                            }
                            ct.ThrowIfCancellationRequested();

                            // Queues with no resolvable address are skipped and never reported.
                            if (ipAddrOrHostName == null)
                            {
                                printerInfo = null;
                                localQueue = null;
                                ipAddrOrHostName = null;
                                continue;
                            }

                            // Discover the device and get the details
                            DeviceInfo tempDevInfo = await DeviceDiscoveryHelper.GetDeviceBasicInfoAsync(ct,ipAddrOrHostName, 1000, "public", DiscoveryMethod.DM_AUTO);
                            if (tempDevInfo != null)
                            {
                                printerInfo = tempDevInfo;
                            }

                            // Queue-derived fields overwrite whatever the SNMP probe returned, and
                            // DiscoverMethod is forced to DT_LOCAL even when the probe built a
                            // DT_SNMP record.
                            printerInfo.IPAddress = ipAddrOrHostName;
                            printerInfo.DriverName = currentObj.Properties["DriverName"].Value.ToString();
                            printerInfo.LocalQueueName = localQueue;
                            printerInfo.Location = currentObj.Properties["Location"]?.Value?.ToString();
                            printerInfo.DiscoverMethod = DiscoveryTypes.DT_LOCAL;

                            DeviceFound?.Invoke(DiscoveryStatus.LOCAL_MACHINE_DEVICE_FOUND, printerInfo);
                            printerInfo = null;
                            localQueue = null;
                            ipAddrOrHostName = null;
                        }
                    }, ct));
                }
                // Runs alongside the network task; each tuple supplies PNP id, PID, model (also
                // used as product name) and queue name, in that order.
                DiscoverTasks.Add(Task.Run(() =>
                {
                    // Get USB Device Print QueueInfo

                    List<(string, string, string, string)> usbDeviceInfos = GetLocalMachineUSBQueuesInfos();
                    foreach (var usbDevice in usbDeviceInfos)
                    {
                        ct.ThrowIfCancellationRequested();
                        var devInfo = new DeviceInfo(DiscoveryTypes.DT_USB);
                        devInfo.PNPID = usbDevice.Item1;
                        devInfo.PID = usbDevice.Item2;
                        devInfo.ModelName = usbDevice.Item3;
                        devInfo.ProductName = usbDevice.Item3;
                        devInfo.LocalQueueName = usbDevice.Item4;
                        DeviceFound?.Invoke(DiscoveryStatus.LOCAL_MACHINE_DEVICE_FOUND, devInfo);
                    }
                }, ct));

                
                // block until both tasks are completed.
                await Task.WhenAll(DiscoverTasks);
            }
            catch (OperationCanceledException ex)
            {
                TalriraLogger.Instance.LogMessage($"LocalMachineDiscovery::DiscoverAsync OperationCanceledException Occured. Error Message: {ex.Message}");
                // "throw ex" resets the stack trace to this method.
                throw ex;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage($"LocalMachineDiscovery::DiscoverAsync Exception Occured. Error Message: {ex.Message}");
                throw ex;
            }

        }
    }
}
