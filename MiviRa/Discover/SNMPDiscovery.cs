using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrileRen;
using PrileRen.Enums;

namespace MiviRa.Discover
{
    /// <summary>
    /// Finds devices by SNMP v2 broadcast, or by direct query of one host, and keeps only devices
    /// whose sysObjectID falls under the Obrefen or Brivotix enterprise prefixes.
    /// </summary>
    public class SNMPDiscovery
    {
        #region Protected Members

        /// <summary>
        /// Get SNMP timeout
        /// </summary>
        private ushort m_Timeout;

        /// <summary>
        /// Get Community Strings
        /// </summary>
        private string m_CommunityString;

        private Discoverer discoverer;
        private CancellationToken m_ct;

        #endregion Protected Members

        #region Private Members

        /// <summary>
        /// Call Back method called whenever devices are discovered.
        /// </summary>
        private event DeviceDiscovererCallbackDelegate DeviceFound;

        /// <summary>
        /// SNMP Get timeout for SNMP Walk in milliseconds.
        /// </summary>
        private const int SNMP_GET_TIMEOUT = 1000;

        /// <summary>
        /// SNMP Get timeout for SNMP Ping in milliseconds.
        /// </summary>
        private int SNMP_GET_PING_TIMEOUT = 100;

        #endregion Private Members

        /// <summary>
        /// Returns Discovery Type
        /// </summary>
        public DiscoveryTypes GetDiscoveryType
        {
            get
            {
                return DiscoveryTypes.DT_SNMP;
            }
        }

        /// <summary>
        /// Constructor for SNMP Discovery
        /// </summary>
        /// <param name="pTimeout">SNMP Timeout</param>
        /// <param name="pCommunityStr">SNMP Get Community Strings</param>
        /// <param name="pDeviceFoundEvent">Call back method register for device discovery</param>
        public SNMPDiscovery(DeviceDiscovererCallbackDelegate pDeviceFoundEvent = null, ushort pTimeout = 6000, string pCommunityStr = "public")
        {
            if (pDeviceFoundEvent != null)
            {
                this.DeviceFound += pDeviceFoundEvent;
            }
            this.m_Timeout = pTimeout;
            this.m_CommunityString = pCommunityStr;
        }
        /// <summary>
        /// Only prepares the discoverer and stores the token; StartDiscover or StartDiscoverAsync
        /// must follow, or they dereference a null discoverer.
        /// </summary>
        public void Discover(CancellationToken ct)
        {
            discoverer = new Discoverer();
            discoverer.AgentFound += this.DiscovererAgentFound;
            m_ct = ct;
        }
        /// <summary>
        /// This method starts SNMP broadcast discovery on the local network.
        /// </summary>
        public void StartDiscover()
        {
            // Broadcasts (or sends to DRADATIA_SNMP) to UDP 161 and waits m_Timeout ms (6000 by default) for agents to answer.
            discoverer.Discover(VersionCode.V2, new IPEndPoint(GetDiscoveryAddress(), 161), new OctetString(m_CommunityString), m_Timeout);
        }

        public Task StartDiscoverAsync()
        {
            return Task.Run(() =>
            {
                // The library call's task is returned, so the returned task finishes when the
                // discovery does.
                return discoverer.DiscoverAsync(VersionCode.V2, new IPEndPoint(GetDiscoveryAddress(), 161), new OctetString(m_CommunityString), m_Timeout);
            },m_ct);
            
        }

        /// <summary>
        /// This method implements Agent found method from SNMP DLL, called when discovery found any printer.
        /// </summary>
        /// <param name="sender">Contain Source object</param>
        /// <param name="e">Contain info object of serch device</param>
        private void DiscovererAgentFound(object sender, AgentFoundEventArgs e)
        {
            // Each agent is probed on its own task so slow hosts do not block the discoverer's
            // event thread; callbacks may therefore arrive concurrently and in any order.
            Task.Run(() =>
            {
                // Get the device Basic info via SNMP
                DeviceInfo printerInfo = this.GetDeviceBasicInfo(e.Agent.Address.ToString(), false);
                if (printerInfo != null)
                {
                    DeviceFound?.Invoke(DiscoveryStatus.LOCAL_NETWORK_DEVICE_FOUND, printerInfo);
                }
            },m_ct);
        }

        /// <summary>
        /// This method gets basic device infor and returns new device object.
        /// </summary>
        /// <param name="ipAddrOrHostName">devices IP/Hostname</param>
        /// <returns>Basic device with information.</returns>
        public DeviceInfo GetDeviceBasicInfo(string ipAddrOrHostName, bool useDefaultTimeout = false)
        {
            try
            {
                // Only the empty string is rejected here; null reaches the address-family lookup.
                if (ipAddrOrHostName == string.Empty)
                {
                    return null;
                }
                string printerIpAddress = string.Empty;

                // Create a new device object to discover data
                DeviceInfo printerInfo;
                string deviceIpAddress = ipAddrOrHostName;
                IPVersion ipType = PrileRen.NetworkHelper.GetIpAddressFamily(ipAddrOrHostName);

                // Hostname case, change to IP address
                if (ipType == IPVersion.NONE)
                {
                    printerIpAddress = PrileRen.NetworkHelper.GetIPAddress(ipAddrOrHostName);

                    // Could not resolve hostname, return null
                    if (printerIpAddress == string.Empty)
                    {
                        return null;
                    }

                    // Hostname to ip address
                    ipType = IPVersion.IPV4;
                    deviceIpAddress = printerIpAddress;
                }

                // End point for printer
                IPEndPoint printerIPEndPoint = new IPEndPoint(IPAddress.Parse(deviceIpAddress), 161);

                // Check if device is SNMP Brivotix or Obrefen device.
                var oidSysObjId = this.Get(SnmpConstants.SNMP_PING_OID, ref printerIPEndPoint, useDefaultTimeout ? SNMP_GET_TIMEOUT : SNMP_GET_PING_TIMEOUT);
                // Devices not answering sysObjectID, or outside both enterprise prefixes, are
                // dropped, so this method returns null for other printers.
                if (oidSysObjId == string.Empty ||
                   (!oidSysObjId.Contains(SnmpConstants.SNMP_IS_TALRIRA_PRINTER) &&
                   !oidSysObjId.Contains(SnmpConstants.SNMP_IS_BRIVOTIX_PRINTER)))
                {
                    return null;
                }
                printerInfo = new DeviceInfo(DiscoveryTypes.DT_SNMP);
                printerInfo.SysObjId = oidSysObjId;
                printerInfo.IPAddress = deviceIpAddress;
                // Query system basic print variables
                List<string> lstValues = new List<string>();
                lstValues.Add(SnmpConstants.SNMP_DEVICE_NAME);
                lstValues.Add(SnmpConstants.SNMP_PRODUCT_NAME);
                lstValues.Add(SnmpConstants.SNMP_LOCATION);
                lstValues.Add(SnmpConstants.SNMP_SERIAL_NO);

                // The four values are read in one request; GetList drops NoSuch replies, so any
                // missing value leaves fewer than four results and the device is rejected. This
                // keeps the index order below valid.
                var snmpResponse = this.GetList(lstValues, ref printerIPEndPoint);

                // Incomplete response, return null.
                if (snmpResponse == null || snmpResponse.Count < lstValues.Count)
                {
                    return null;
                }

                // Fill the printer details
                printerInfo.Name = snmpResponse[0].ToString();
                printerInfo.ProductName = snmpResponse[1].ToString();
                printerInfo.Location = snmpResponse[2].ToString();
                printerInfo.SerialNumber = snmpResponse[3].ToString();
                printerInfo.ModelName = printerInfo.Name;
                // For an address input the DNS name is looked up in reverse; for a host-name input
                // the given name is kept as is.
                if (printerIpAddress == string.Empty)
                {
                    printerInfo.DNSAddress = PrileRen.NetworkHelper.GetHostName(ipAddrOrHostName);
                }
                else
                {
                    printerInfo.DNSAddress = ipAddrOrHostName;
                }
                printerInfo.IPAddressFamily = ipType;
                // GetCapabilities
                if (oidSysObjId.Contains(SnmpConstants.SNMP_IS_BRIVOTIX_PRINTER))
                { 
                    // Colour is detected when any marker colorant name contains cyan, yellow or
                    // magenta; otherwise the printer is reported as mono.
                    List<string> lstColorIndicator = new List<string>();
                    lstColorIndicator.Add("cyan");
                    lstColorIndicator.Add("yellow");
                    lstColorIndicator.Add("magenta");

                    var snmpResult = this.Walk(SnmpConstants.SNMP_OID_COLOR_PRINTER, ref printerIPEndPoint, SNMP_GET_TIMEOUT);
                    bool isColor = lstColorIndicator.Any(item => snmpResult.Contains(item));

                    snmpResult = this.Walk(SnmpConstants.SNMP_OID_DUPLEX, ref printerIPEndPoint, SNMP_GET_TIMEOUT);
                    // Duplex is assumed when any walked value equals "Duplexor", ignoring case.
                    bool isDuplexer = snmpResult.Any(item => item.Equals("Duplexor", StringComparison.CurrentCultureIgnoreCase));

                    var lstPunch = new List<string>();
                    lstPunch.Add("28672");
                    lstPunch.Add("24576");
                    lstPunch.Add("20480");
                    lstPunch.Add("4096");
                    lstPunch.Add("8192");
                    lstPunch.Add("16384");

                    snmpResult = this.Walk(SnmpConstants.SNMP_OID_PUNCH, ref printerIPEndPoint, SNMP_GET_TIMEOUT);
                    // Contains on the list tests exact value matches, so a value must equal one of
                    // these numbers exactly to count.
                    bool canPunch = lstPunch.Any(item => snmpResult.Contains(item));

                    var lstFold = new List<string>();
                    lstFold.Add("49152");
                    lstFold.Add("36864");
                    lstFold.Add("4096");
                    lstFold.Add("16384");
                    snmpResult = this.Walk(SnmpConstants.SNMP_OID_FOLD, ref printerIPEndPoint, SNMP_GET_TIMEOUT);
                    bool isFolder = lstFold.Any(item => snmpResult.Contains(item));

                    var lstStapler = new List<string>();
                    lstStapler.Add("32768");
                    snmpResult = this.Walk(SnmpConstants.SNMP_OID_STAPLE, ref printerIPEndPoint, SNMP_GET_TIMEOUT);
                    bool isStapler = lstStapler.Any(item => snmpResult.Contains(item));

                    // Capabilities is a newline-terminated list that always starts with Color or
                    // Mono Printing, e.g. "Color Printing\n2-Sided Printing\nStapling\n".
                    printerInfo.Capabilities = isColor ? "Color Printing" + "\n" : "Mono Printing" + "\n";
                    printerInfo.Capabilities += isDuplexer ? "2-Sided Printing"  + "\n" : "";
                    printerInfo.Capabilities += isStapler ? "Stapling" + "\n" : "";
                    printerInfo.Capabilities += canPunch ? "Hole Punching" + "\n" : "";
                    printerInfo.Capabilities += isFolder ? "Folding" + "\n" : "";
                }
                return printerInfo;
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, so callers see unreachable and failing
                // devices the same way.
                TalriraLogger.Instance.LogMessage("Exception in SNMPDiscovery.GetDeviceBasicInfo(), Message : " + ex.Message);
            }
            return null;
        }


        #region Private Methods

        /// <summary>
        /// Address the discovery request goes to: DRADATIA_SNMP when set, else the broadcast address.
        /// </summary>
        private static IPAddress GetDiscoveryAddress()
        {
            string snmpVariable = OperatingSystemHelper.GetEnvironmentVariable("DRADATIA_SNMP");
            return string.IsNullOrEmpty(snmpVariable) ? IPAddress.Broadcast : IPAddress.Parse(snmpVariable);
        }

        /// <summary>
        /// Execute a SNMP Get command and handle exceptions if any.
        /// </summary>
        /// <param name="oid">The snmp command OID</param>
        /// <param name="printerIPEndPoint">Printer's IP Address</param>
        /// <param name="timeout">SNMP Get timeout value</param>
        /// <returns>Get printer's data</returns>
        private string Get(string oid, ref IPEndPoint printerIPEndPoint, int timeout = SNMP_GET_TIMEOUT)
        {
            // Returns an empty string on any error or NoSuch reply; callers test for empty rather
            // than null.
            string result = "";

            try
            {
                // Execute SNMP Get Command
                IList<Variable> variables = Messenger.Get(VersionCode.V2, printerIPEndPoint, new OctetString(m_CommunityString), new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, timeout);

                if (variables.Count >= 1)
                {
                    string tempResult = variables[0].Data.ToString();

                    // Filter the result
                    if (tempResult != "NoSuchInstance" && tempResult != "NoSuchObject")
                        result = tempResult;
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException e)
            {
                // The formatted message is discarded, so Get failures leave no log entry.
                string.Format("SNMP::Get() - IP={0}, OID={1}, TimeoutException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (ErrorException e)
            {
                string.Format("SNMP::Get() - IP={0}, OID={1}, ErrorException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (SnmpException e)
            {
                string.Format("SNMP::Get() - IP={0}, OID={1}, SnmpException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (SocketException e)
            {
                string.Format("SNMP::Get() - IP={0}, OID={1} SocketException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (Exception e)
            {
                string.Format("SNMP::Get() - IP={0}, OID={1} Exception={2}", printerIPEndPoint.Address, oid, e.Message);
            }

            return result;
        }

        /// <summary>
        /// This method executes SGet and returns value result list of OID
        /// </summary>
        /// <param name="oid">object identifer</param>
        /// <param name="printerIPEndPoint">Printer's IP Address</param>
        /// <returns>List of data.</returns>
        private List<string> GetList(List<string> oid, ref IPEndPoint printerIPEndPoint)
        {
            // A malformed OID string throws here, outside the try, and propagates to the caller.
            List<Variable> listVariable = new List<Variable>();
            for (int index = 0; index < oid.Count; index++)
            {
                Variable variable = new Variable((new ObjectIdentifier(oid[index])));
                listVariable.Add(variable);
            }
            // Return list of strings for results
            var results = new List<string>();

            try
            {
                // Execute SNMP Get
                IList<Variable> variables = Messenger.Get(VersionCode.V2, printerIPEndPoint, new OctetString(m_CommunityString), listVariable, this.m_Timeout);

                // Filtered replies shift later values down, so positions only line up with the
                // request when none are dropped.
                for (int i = 0; i < variables.Count; i++)
                {
                    string result = variables[i].Data.ToString();
                    // Filter the result
                    if (result != "NoSuchInstance" && result != "NoSuchObject")
                        results.Add(result);
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException e)
            {
                string printerInfoResult = string.Format("SNMP::GetList() - IP={0}, TimeoutException={1}", printerIPEndPoint.Address, e.Message);
                TalriraLogger.Instance.LogMessage(printerInfoResult);
            }
            catch (ErrorException e)
            {
                string printerInfoResult = string.Format("SNMP::GetList() - IP={0}, ErrorException={1}", printerIPEndPoint.Address, e.Message);
                TalriraLogger.Instance.LogMessage(printerInfoResult);
            }
            catch (SnmpException e)
            {
                string printerInfoResult = string.Format("SNMP::GetList() - IP={0}, SnmpException={1}", printerIPEndPoint.Address, e.Message);
                TalriraLogger.Instance.LogMessage(printerInfoResult);
            }
            catch (Exception e)
            {
                string printerInfoResult = string.Format("SNMP::GetList() - IP={0}, Exception={1}", printerIPEndPoint.Address, e.Message);
                TalriraLogger.Instance.LogMessage(printerInfoResult);
            }

            return results;
        }

        /// <summary>
        /// Execute a SNMP Walk command and handle exceptions if any.
        /// </summary>
        /// <remarks>SNMP walk is used to find version info from the nodes.</remarks>
        /// <param name="oid">The snmp command OID</param>
        /// <param name="printerIPEndPoint">Printer's IP Address</param>
        /// <param name="timeout">SNMP Get timeout value</param>
        /// <returns>Get printer's data</returns>
        private List<string> Walk(string oid, ref IPEndPoint printerIPEndPoint, int timeout = SNMP_GET_TIMEOUT)
        {
            // Return list of strings for results
            var results = new List<string>();

            try
            {
                // Walks only within the subtree of oid; an error part way through discards the
                // whole result and yields an empty list.
                List<Variable> variables = new List<Variable>();

                //Execute SNMP Walk
                Messenger.Walk(VersionCode.V2, printerIPEndPoint, new OctetString(m_CommunityString), new ObjectIdentifier(oid), variables, timeout, WalkMode.WithinSubtree);

                foreach (Variable variable in variables)
                {
                    string tempResult = variable.Data.ToString();
                    if (tempResult != "NoSuchInstance" && tempResult != "NoSuchObject")
                        results.Add(tempResult);
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException e)
            {
                string.Format("SNMP::Walk() - IP={0}, OID={1}, TimeoutException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (ErrorException e)
            {
                string.Format("SNMP::Walk() - IP={0}, OID={1}, ErrorException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (SnmpException e)
            {
                string.Format("SNMP::Walk() - IP={0}, OID={1}, SnmpException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (SocketException e)
            {
                string.Format("SNMP::Walk() - IP={0}, OID={1} SocketException={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            catch (Exception e)
            {
                string.Format("SNMP::Walk() - IP={0}, OID={1} Exception={2}", printerIPEndPoint.Address, oid, e.Message);
            }
            return results;
        }

        #endregion Private Methods
    }
}
