/*
 * Identifies devices by probing them over IPP and, when allowed, SNMP, and resolves user-entered
 * names or addresses through DNS. GetDeviceBasicInfo is the shared probe: IdentifyAddress calls it
 * and turns the result into plain strings, and the single-address MapNetworkName calls
 * IdentifyAddress when DNS fails. Both MapNetworkName overloads read and write the one
 * process-wide AddressMap cache. That cache holds real DNS results and also made-up entries, so a
 * name that failed once is not looked up again until ClearCache replaces the map.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MiviRa.Discover;
using PrileRen;

namespace MiviRa.Utils
{
    public static class DeviceDiscoveryHelper
    {
        /// <summary>
        /// Keyed by the exact input string. An entry with an empty AddressList marks a lookup that
        /// failed. Entries never expire; only ClearCache drops them.
        /// </summary>
        private static ConcurrentDictionary<string, IPHostEntry> AddressMap = new ConcurrentDictionary<string, IPHostEntry>();

        /// <summary>
        /// Gets the device summary information for the input ip on a background task.
        /// </summary>
        /// <param name="ipAddress">Device Ip Address</param>
        /// <param name="pTimeout">Connection timeout</param>
        /// <param name="pCommunityStr">Snmp community string</param>
        /// <param name="discoveryMethod">IPP discovery is always attempted; with DM_AUTO SNMP is used when IPP yields nothing.</param>
        /// <returns>Returns task which invokes GetDeviceBasicInfo and returns DeviceInfo.</returns>
        /// <exception cref="OperationCanceledException"></exception>
        public static Task<DeviceInfo> GetDeviceBasicInfoAsync(CancellationToken token, string ipAddress, ushort pTimeout = 1000,
                                           string pCommunityStr = "public", DiscoveryMethod discoveryMethod = DiscoveryMethod.DM_AUTO)
        {
            try
            {
                // Passing the token to Task.Run means a token that is already cancelled stops the
                // work before it runs. Once GetDeviceBasicInfo has started, cancellation is no
                // longer checked.
                return Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return GetDeviceBasicInfo(ipAddress, pTimeout, pCommunityStr, discoveryMethod);

                }, token);
            }
            catch (OperationCanceledException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Gets the device summary information for the input ip.
        /// </summary>
        /// <param name="ipAddress">Device Ip Address</param>
        /// <param name="pTimeout">Connection timeout</param>
        /// <param name="pCommunityStr">Snmp community string</param>
        /// <param name="discoveryMethod">Discovery method to be used when querying device information.</param>
        /// <returns>Return DeviceInfo object containing device info.</returns>
        public static DeviceInfo GetDeviceBasicInfo(string ipAddress, ushort pTimeout = 1000,
                                           string pCommunityStr = "public", DiscoveryMethod discoveryMethod = DiscoveryMethod.DM_AUTO)
        {
            // IPP is always tried first, whatever discoveryMethod says; any method other than
            // DM_AUTO gets IPP only.
            IPPDiscovery ippDiscovery = new IPPDiscovery(pTimeout);
            DeviceInfo info = ippDiscovery.GetDeviceBasicInfo(ipAddress);

            // SNMP runs only when IPP returned null. A non-null IPP result is returned as it is,
            // even if some fields are empty.
            if (discoveryMethod == DiscoveryMethod.DM_AUTO && (info == null))
            {
                SNMPDiscovery snmpDiscovery = new SNMPDiscovery(null, pTimeout, pCommunityStr);
                info = snmpDiscovery.GetDeviceBasicInfo(ipAddress, false);
            }

            return info;
        }

        /// <summary>
        /// Identifies the device and provides its friendly name, sysObjectID, model name and serial number.
        /// </summary>
        /// <param name="address"></param>
        public static void IdentifyAddress(string address, out string friendlyName, out string sysobjectid, out string modelName, out string serialnumber)
        {
            // Deletes any value stored for this address under the current user's
            // LastFailedGetIdentification key before probing, whether or not the probe then
            // succeeds.
            ClearLastFailedGetIdentification(address);
            // Uses a 2000 ms timeout instead of the default 1000, with the default community
            // string and DM_AUTO, so SNMP can still answer when IPP does not.
            DeviceInfo deviceInfo = GetDeviceBasicInfo(address, 2000);
            // When no device answers, all four outputs are empty strings rather than null; fields
            // copied from a DeviceInfo may still be null.
            friendlyName = sysobjectid = modelName = serialnumber = "";
            if (deviceInfo != null)
            {
                friendlyName = deviceInfo.Name;
                sysobjectid = deviceInfo.SysObjId;
                modelName = deviceInfo.ProductName;
                serialnumber = deviceInfo.SerialNumber;
            }
        }

        /// <summary>
        /// Any registry error is logged and swallowed, so identification goes on even if the stale
        /// value cannot be removed.
        /// </summary>
        private static void ClearLastFailedGetIdentification(string address)
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                using RegistryKey subKey = root.OpenSubKey(@"SOFTWARE\Obrefen\utility\LastFailedGetIdentification", true);
                // OpenSubKey returns null when the key does not exist, and the null-conditional
                // then skips the delete. The key is opened writable because DeleteValue needs it.
                if (subKey?.GetValue(address) != null)
                {
                    subKey.DeleteValue(address);
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryHelper::ClearLastFailedGetIdentification: Exception Occured. Error Message: " + e.Message);
            }
        }

        /// <summary>
        /// Both arrays start empty rather than null, so callers get usable arrays even when the
        /// method returns false.
        /// </summary>
        private static bool UseInputAddress(string input, out string[] ipv4address, out string[] otherAddress)
        {
            ipv4address = new string[] { };
            otherAddress = new string[] { };
            if (IPHelper.Ipv4Pattern.IsMatch(input))
            {
                ipv4address = new string[] { input };
                return true;
            }
            else if (IPHelper.Ipv6Pattern.IsMatch(input))
            {
                otherAddress = new string[] { input };
                return true;
            }
            return false;
        }

        public static void ClearCache()
        {
            // Swaps in a new dictionary instead of clearing the old one; a lookup already running
            // against the old map writes its result into the discarded instance.
            AddressMap = new ConcurrentDictionary<string, IPHostEntry>();
        }

        public static bool MapNetworkName(string input, out string hostname, out string address, bool ipv4only = false)
        {
            hostname = null;
            address = null;
            try
            {
                // Null or empty input returns false with both outputs left null, unlike the other
                // false paths, which set them to input.
                if (string.IsNullOrEmpty(input))
                {
                    return false;
                }

                IPHostEntry hostEntry;

                // A cache hit skips DNS entirely, including hits on cached failures.
                if (!AddressMap.TryGetValue(input, out hostEntry))
                {
                    try {
                        hostEntry = Dns.GetHostEntry(input);
                        AddressMap[input] = hostEntry;
                    }
                    catch (SocketException e)
                    {
                        TalriraLogger.Instance.LogMessage("DeviceDiscoveryHelper::MapNetworkName  Exception Occured. GetHostEntry failure for " + input + ". Error Message: " + e.Message);
                        // When DNS fails, the device is probed directly at the input. A non-empty
                        // friendly name counts as proof that a device is reachable there.
                        IdentifyAddress(input, out string friendlyName, out string sysobjectid, out string modelName, out string serialnumber);
                        if (!string.IsNullOrEmpty(friendlyName)) //Enable access to printers configured with IPV6 static address
                        {
                            // With ipv4only, a non-IPv4 input is rejected even though a device
                            // answered. Nothing is cached, so the next call repeats both DNS and
                            // the probe.
                            if (ipv4only && !IPHelper.Ipv4Pattern.IsMatch(input))
                            {
                                return false;
                            }
                            else
                            {
                                // IPAddress.Parse throws FormatException if the input is a host
                                // name rather than an address literal. The outer catch then caches
                                // an empty entry and returns false with both outputs set to input.
                                IPHostEntry hostEntry_ipv6 = new IPHostEntry()
                                {
                                    HostName = input,
                                    Aliases = new string[] { },
                                    AddressList = new IPAddress[] { IPAddress.Parse(input) }
                                };
                                AddressMap[input] = hostEntry_ipv6;
                                address = input;
                                hostname = input;
                                return true;
                            }
                        }

                        IPHostEntry entry = new IPHostEntry() { HostName = input, Aliases = new string[] { }, AddressList = new IPAddress[] { } };
                        AddressMap[input] = entry;
                        return false;
                    }
                }

                if (hostEntry != null)
                {
                    hostname = hostEntry.HostName;
                    if (hostEntry.AddressList.Length == 0)
                    {
                        // Example: a cached empty entry for a host name returns false, while one
                        // for an IPv4 literal returns true with hostname and address both equal to
                        // the input. An IPv6 literal is accepted only when ipv4only is false.
                        if (IPHelper.Ipv4Pattern.IsMatch(input) || (IPHelper.Ipv6Pattern.IsMatch(input) && !ipv4only)) // input was address
                        {
                            hostname = input;
                            address = input;
                            return true;
                        }
                        return false;
                    }

                    var addresslist = hostEntry.AddressList.Select(e => e.ToString());
                    // If the input is itself one of the resolved addresses, it is returned
                    // unchanged, which keeps the caller's choice among several addresses.
                    if (!ipv4only && addresslist.Contains(input))
                    {
                        address = input;
                        return true;
                    }

                    // The first IPv4 address, or null when there is none. This value decides the
                    // result only on the ipv4only path.
                    address = hostEntry.AddressList.Where(e => e.AddressFamily == AddressFamily.InterNetwork)?.FirstOrDefault()?.ToString();
                    if (hostEntry.AddressList.Length > 1)
                    {
                        string addresses = string.Join(", ", hostEntry.AddressList.Select(a => a.ToString()));
                        TalriraLogger.Instance.LogMessage("Multiple addresses:" + addresses);
                    }

                    if (ipv4only)
                    {
                        return !string.IsNullOrEmpty(address);
                    }

                    address = hostEntry.AddressList.Select(e => e).FirstOrDefault()?.ToString();
                    return !string.IsNullOrEmpty(address);
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a parse error from the IPv6 path, caches an empty
                // entry and sets both outputs to the input while still returning false.
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryHelper::MapNetworkName  Exception Occured. Failed to Lookup " + input + ". Error Message: " + e.Message);
                IPHostEntry entry = new IPHostEntry() { HostName = input, Aliases = new string[] { }, AddressList = new IPAddress[] { } };
                AddressMap[input] = entry;
                address = input;
                hostname = input;
                return false;
            }

            // Reached only when the cached entry was null; the input is echoed back with a false
            // result.
            hostname = input;
            address = input;
            return false;
        }

        /// <summary>
        /// Returns every resolved address, split by family. Unlike the other overload it has no
        /// empty-input check and no device-probe fallback. A DNS failure is logged and returns
        /// false with all outputs null, and nothing is cached.
        /// </summary>
        public static bool MapNetworkName(string input, out string hostname, out string[] ipv4address, out string[] otherAddress)
        {
            ipv4address = null;
            otherAddress = null;
            hostname = null;
            try
            {
                IPHostEntry hostEntry;

                if (!AddressMap.TryGetValue(input, out hostEntry))
                {
                    hostEntry = Dns.GetHostEntry(input);
                    // Shares the cache with the other overload. Empty entries cached there lead
                    // this overload to classify the input itself by pattern.
                    AddressMap[input] = hostEntry;
                }

                if (hostEntry == null)
                {
                    return false;
                }

                hostname = hostEntry.HostName;
                // When the entry has no addresses, the input is sorted by pattern into the IPv4 or
                // other array; false is returned if it matches neither.
                if (hostEntry.AddressList.Select(e => e.ToString()).Count() == 0)
                {
                    return UseInputAddress(input, out ipv4address, out otherAddress);
                }
                else
                {
                    // IPv6 and any other non-InterNetwork family go into otherAddress. Either
                    // array may be empty while the method still returns true.
                    ipv4address = hostEntry.AddressList.Where(e => e.AddressFamily == AddressFamily.InterNetwork).Select(e => e.ToString()).ToArray();
                    otherAddress = hostEntry.AddressList.Where(e => e.AddressFamily != AddressFamily.InterNetwork).Select(e => e.ToString()).ToArray();
                }
                return true;
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage("DeviceDiscoveryHelper::MapNetworkName  Exception Occured. Failed to Lookup " + input + ". Error Message: " + e.Message);
                return false;
            }
        }
    }

}
