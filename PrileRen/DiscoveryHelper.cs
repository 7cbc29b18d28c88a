/*
 * Finds network IPP printers and locally attached USB printers by running PowerShell queries
 * through the shared PowerShellHelper and reading Plug and Play device properties.
 * GetRawIpOrHostName lists IPP device instances and asks GetRawIpOrHostNameByInstanceID, one
 * instance at a time, whether it matches a port name and yields a host. For USB,
 * GetLocalMachineUSBQueuesInfos pairs each printer queue on a USB port with a hub device from
 * GetUSBConnectedDeviceInfos, using GetUSBInfoByPNPID to match by port name. The USB result is
 * built once and kept in a static cache, which SetLocalMachineUSBQueuesInfos can also append to.
 * Query errors are logged and turned into an empty, null or false result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Management.Automation;
using System.Management;

namespace PrileRen
{
    public static class DiscoveryHelper
    {
        /// <summary>
        /// Set on the first call to GetLocalMachineUSBQueuesInfos before its queries run, so later
        /// calls return the cached list even if that first scan failed or found nothing; no shown
        /// code resets it.
        /// </summary>
        private static bool useCachedUSBQueueInfos = false;
        /// <summary>
        /// Tuples are (PnP device ID, four-character PID, bus-reported device description, printer
        /// name).
        /// </summary>
        private static List<(string, string, string, string)> CachedUSBQueueInfos;

        /// <summary>
        /// Wraps a value in single quotes for pasting into a PowerShell command and doubles every
        /// single-quote character, including the typographic variants PowerShell also treats as
        /// quotes, so the value cannot end the literal early. Null becomes the empty literal ''.
        /// Example: it's becomes 'it''s'.
        /// </summary>
        private static string QuotePowerShell(string value)
        {
            var builder = new StringBuilder("'");
            foreach (char c in value ?? string.Empty)
            {
                builder.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    builder.Append(c);
                }
            }
            return builder.Append('\'').ToString();
        }

        /// <summary>
        //Description: This function retrieves a printer's IP address or host name using the DeviceInstance
        /// </summary>
        
        private static bool GetRawIpOrHostNameByInstanceID(string instanceId, string port, out string ipOrHostname)
        {
            ipOrHostname = string.Empty;
            try
            {
                // First check: the instance qualifies only if some property's Data matches the
                // port name as a wildcard substring. Both operands are quoted so they stay literal
                // strings.
                string query = string.Format("Get-PnpDeviceProperty -InstanceID {0}| " +
                                   "where {{$_.Data -like {1} }}", QuotePowerShell(instanceId), QuotePowerShell("*" + port + "*"));

                var psObjects = PowerShellHelper.Instance.GetQueryResults(query);
                if ((psObjects?.Count() ?? 0) > 0)
                {
                    // Second query fetches the Data of properties holding an IPP print URI or a
                    // manufacturer tag; the check below requires a manufacturer tag before any URI
                    // is used.
                    query = string.Format("Get-PnpDeviceProperty -InstanceID {0}| " +
                                "where {{$_.Data -like \"*Ipp/print*\" -or $_.Data -like \"*MFG:Obrefen*\" -or $_.Data -like \"*MANUFACTURER:Obrefen*\"}} " +
                                " | select Data", QuotePowerShell(instanceId)
                                );
                    psObjects = PowerShellHelper.Instance.GetQueryResults(query);

                    if (psObjects != null)
                    {
                        // Instances not advertising Obrefen in MFG or MANUFACTURER are skipped
                        // even when the port matched.
                        if (psObjects.Where(d => d.ToString().Contains("MFG:Obrefen") || d.ToString().Contains("MANUFACTURER:Obrefen")).Count() > 0)
                        {
                            bool bFirst = false;

                            foreach (var psObject in psObjects)
                            {
                                var result = psObject.ToString();

                                // The first entry containing ipp/print wins and ends the method.
                                if (result.Contains("ipp/print") && !bFirst)
                                {
                                    bFirst = true;
                                    //removes the extra info from the string      
                                    //Data           : ipp://10.157.157.126/print
                                    var data = result?.Split('/')?[2];
                                    ipOrHostname = data?.Split(':')?[0];
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetRawIpOrHostNameByInstance Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            // False covers no port match, no manufacturer tag, no IPP URI, or a query error;
            // ipOrHostname is then empty.
            return false;
        }

        /// <summary>
        /// Returns the host of the first IPP device instance whose properties mention PortName, or
        /// null when none matches or a query fails. Each IPP instance costs one or two more
        /// PowerShell queries, so run time grows with the number of such devices.
        /// </summary>
        public static string GetRawIpOrHostName(string PortName)
        {
            string ipOrHostname = null;
            try
            {
                string query = string.Format("Get-PnpDevice | Where-Object {{$_.instanceid -like \"*IPP*\" }} | select Name,InstanceId"
                    );

                var psObjects = PowerShellHelper.Instance.GetQueryResults(query);
                if (psObjects != null)
                {
                    foreach (var psObject in psObjects)
                    {
                        var result = psObject.Members["InstanceId"].Value.ToString();
                        // The -like filter is case-insensitive and matches IPP anywhere; this
                        // case-sensitive check keeps only IDs with an \IPP\ path segment.
                        if (result.Contains("\\IPP\\"))
                        {
                            if (GetRawIpOrHostNameByInstanceID(result, PortName, out ipOrHostname))
                            {
                                return ipOrHostname;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetRawIpOrHostName Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Reached only without a match: ipOrHostname is null if no instance was probed, or the
            // empty string set by the last probe that returned false.
            return ipOrHostname;
        }


        /// <summary>
        /// Returns the first (PnP ID, PID, model) entry whose device properties contain portname as
        /// a substring, testing entries in list order with one query each. Returns three nulls when
        /// nothing matches, the list is empty or a query throws; callers test Item1 for null.
        /// </summary>
        public static (string, string, string) GetUSBInfoByPNPID(
            List<(string, string, string)> ConnectedUSBModels, string portname)
        {
            try
            {
                foreach (var pnpidmodel in ConnectedUSBModels)
                {
                    var pnpID = pnpidmodel.Item1;
                    string query = string.Format("Get-PnpDeviceProperty -InstanceID {0}| where-object {{$_.Data -like {1} }}", QuotePowerShell(pnpID), QuotePowerShell("*" + portname + "*"));
                    var psObjects = PowerShellHelper.Instance.GetQueryResults(query);
                    if (psObjects != null && psObjects.Count() > 0)
                    {
                        return (pnpidmodel.Item1, pnpidmodel.Item2, pnpidmodel.Item3);
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetUSBInfoByPNPID Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return (null, null, null);
        }


        public static List<(string, string, string)> GetUSBConnectedDeviceInfos()
        {
            var ConnectedUSBModels = new List<(string, string, string)>();
            try
            {
                // Lists USB hub devices whose PnP device ID contains a fixed vendor-ID fragment.
                string query = string.Format("Get-CimInstance -classname Win32_USBHub | Where-Object {{$_.pnpdeviceid -like \"*VID_0924*\" }} | " +
                    "select-object -property pnpdeviceid");

                var psObjects = PowerShellHelper.Instance.GetQueryResults(query);

                if (psObjects != null && psObjects.Count() > 0)
                {
                    foreach (var psObject in psObjects)
                    {
                        var key = psObject.Members["pnpdeviceid"].Value?.ToString();


                        // For each hub, reads its bus-reported device description, which becomes
                        // the model text.
                        string descriptionQuery = string.Format("Get-PnpDeviceProperty -InstanceID {0}| where-object {{$_.keyname -like \"*device_busreporteddeviceDesc*\"}}", QuotePowerShell(key));

                        var descriptionObjects = PowerShellHelper.Instance.GetQueryResults(descriptionQuery);

                        if (descriptionObjects != null && descriptionObjects.Count() > 0)
                        {
                            foreach (var descriptionObject in descriptionObjects)
                            {
                                var model = descriptionObject.Members["Data"].Value.ToString();
                                // The PID is the four characters after PID_: an ID like
                                // USB\VID_0000&PID_ABCD\X gives ABCD. One entry is added per
                                // description property returned, so a hub can appear more than
                                // once.
                                int length = key.IndexOf("PID_") + 4;
                                var pid = key.Substring(length, 4);
                                ConnectedUSBModels.Add((key, pid, model));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetUSNConnectDeviceInfos Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Returns the entries collected so far, possibly none, even when a later query threw.
            return ConnectedUSBModels;
        }

        /// <summary>
        /// Appends one entry to the shared cache, creating the list if needed. Entries added before
        /// the first GetLocalMachineUSBQueuesInfos call are lost, because that call replaces the
        /// list.
        /// </summary>
        public static void SetLocalMachineUSBQueuesInfos(string PnpID, string Pid, string ModelName, string QueueName)
        {
            if (CachedUSBQueueInfos == null)
            {
                CachedUSBQueueInfos = new List<(string, string, string, string)>();
            }
            CachedUSBQueueInfos.Add((PnpID, Pid, ModelName, QueueName));
        }

        public static List<(string, string, string, string)> GetLocalMachineUSBQueuesInfos()
        {
            if (useCachedUSBQueueInfos)
            {
                return CachedUSBQueueInfos;
            }

            useCachedUSBQueueInfos = true;
            CachedUSBQueueInfos = new List<(string, string, string, string)>();
            try
            {
                // Printers whose port name starts with USB; each queue's port name is then matched
                // against the hub devices' properties.
                string query = string.Format("Get-printer | Where-Object {{$_.portname -like \"USB*\" }} | select name,portname");
                var psObjects = PowerShellHelper.Instance.GetQueryResults(query);
                var connectedUSBModels = GetUSBConnectedDeviceInfos();

                if (connectedUSBModels != null && connectedUSBModels.Count() > 0
                    && psObjects != null && psObjects.Count() > 0)
                {
                    foreach (var psObject in psObjects)
                    {
                        var portname = psObject.Members["portname"].Value?.ToString();
                        var ModelName = psObject.Members["name"].Value?.ToString();
                        var usbInfo = GetUSBInfoByPNPID(connectedUSBModels, portname);
                        // Queues whose port matches no hub are skipped.
                        if (usbInfo.Item1 != null)
                        {
                            // The printer's name (held in ModelName) is stored as the fourth
                            // element, after the hub's PnP ID, PID and description.
                            CachedUSBQueueInfos.Add((usbInfo.Item1, usbInfo.Item2, usbInfo.Item3, ModelName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetLocalMachineUSBQueuesInfos Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            // The same list object is returned on every later call, so changes a caller makes to
            // it persist in the cache.
            return CachedUSBQueueInfos;
        }
    }
}
