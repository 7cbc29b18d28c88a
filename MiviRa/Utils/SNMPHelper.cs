using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MiviRa.Discover;
using PrileRen;

namespace MiviRa.Utils
{
    /// <summary>
    /// Static helpers sharing one process-wide DNS cache, AddressMap, used by both MapNetworkName
    /// overloads.
    /// </summary>
    public static class SNMPHelper
    {
        /// <summary>
        /// Option to make the Discovery async
        /// </summary>
        /// <param name="token"></param>
        /// <param name="ipAddress"></param>
        /// <param name="pTimeout"></param>
        /// <param name="pCommunityStr"></param>
        /// <returns></returns>
        public static Task<DeviceInfo> GetDeviceBasicInfoAsync(CancellationToken token, string ipAddress, ushort pTimeout = 1000, string pCommunityStr = "public")
        {
            try
            {
                // The token is passed to Task.Run as well, so a token already cancelled before the
                // work starts yields a cancelled task without running the probe.
                return Task.Run(() =>
                {
                    // Checked again inside the delegate for cancellation that lands between
                    // scheduling and execution. Once the probe starts it is not interrupted.
                    token.ThrowIfCancellationRequested();

                    SNMPDiscovery sd = new SNMPDiscovery(pTimeout: pTimeout, pCommunityStr: pCommunityStr);
                    // This differs from the synchronous GetDeviceBasicInfo only in the second
                    // argument, false here and true there.
                    return sd.GetDeviceBasicInfo(ipAddress, false);
                }, token);

            }
            catch (OperationCanceledException ex)
            {
               throw  ex;
        }
          
        }

        /// <summary>
        /// no option to make async
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="pTimeout"></param>
        /// <param name="pCommunityStr"></param>
        /// <returns></returns>
        public static DeviceInfo GetDeviceBasicInfo(string ipAddress, ushort pTimeout = 1000, string pCommunityStr = "public")
        {
            // A new SNMPDiscovery is built per call, so the timeout and community string apply
            // only to this probe.
            SNMPDiscovery sd = new SNMPDiscovery(pTimeout: pTimeout, pCommunityStr: pCommunityStr);
            return sd.GetDeviceBasicInfo(ipAddress, true);
        }

        /// <summary>
        /// Get the name and Sysobjectid from an address.
        /// </summary>
        /// <param name="address">IP address, IPv4, IPv6 or network name.</param>
        /// <param name="friendlyName">Device friendly name.</param>
        /// <param name="sysobjectid">Device sysobject id.</param>
        public static void IdentifyAddress(
            string address,
            out string friendlyName,
            out string sysobjectid,
            out string modelName,
            out string serialnumber)
        {
            // The stored failure record for this address is removed before probing, so an explicit
            // identification is never skipped because of an earlier failure.
            ClearLastFailedGetIdentification(address);
            var devInfo = GetDeviceBasicInfo(address);

            // All outputs start as empty strings rather than null, so callers get "" whenever the
            // device does not answer.
            friendlyName = sysobjectid = modelName = serialnumber = "";

            if (devInfo != null)
            {
                friendlyName = devInfo.Name;
                sysobjectid = devInfo.SysObjId;
                modelName = devInfo.ProductName;
                serialnumber = devInfo.SerialNumber;
            }

        }

        /// <summary>
        /// Clears the last failed get identification.
        /// </summary>
        /// <param name="address">The address.</param>
        private static void ClearLastFailedGetIdentification(string address)
        {
            try
            {
                // Registry problems are logged and swallowed, so a failure here never blocks the
                // identification that follows.
                using var baseKey =
                   RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                using var subKey =
                    baseKey.OpenSubKey(@"SOFTWARE\Obrefen\utility\LastFailedGetIdentification", true);
                // DeleteValue is called only when the value exists, which avoids the exception it
                // raises for a missing value.
                if (subKey != null && subKey.GetValue(address) != null)
                {
                    subKey.DeleteValue(address);
                }
            }
            catch (Exception ex)
            {
                // Registry access error
                 TalriraLogger.Instance.LogMessage("SNMPHelper::ClearLastFailedGetIdentification: Exception Occured. Error Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the input address.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="ipv4address">The ipv4address.</param>
        /// <param name="otherAddress">The other address.</param>
        /// <returns>True is input address was used</returns>
        private static bool UseInputAddress(string input, out string[] ipv4address, out string[] otherAddress)
        {
            // Both outputs are empty arrays, never null, even when the input is not a literal
            // address.
            ipv4address = new string[0];
            otherAddress = new string[0];

            // IPv4 is tested first, so a string matching both patterns is treated as IPv4.
            if (IPHelper.Ipv4Pattern.IsMatch(input))
            {
                ipv4address = new[] { input };
                return true;
            }

            if (IPHelper.Ipv6Pattern.IsMatch(input))
            {
                otherAddress = new[] { input };
                return true;
            }

            return false;
        }

        private static ConcurrentDictionary<string, IPHostEntry> AddressMap = new ConcurrentDictionary<string, IPHostEntry>();

        /// <summary>
        /// The dictionary is replaced rather than cleared. A caller already holding the old
        /// instance finishes against it, and later lookups start empty.
        /// </summary>
        public static void ClearCache()
        {
            AddressMap = new ConcurrentDictionary<string, IPHostEntry>();
        }
        /// <summary>
        /// Map network name (IP v4 or v6) to the appropriate IP address to use for communication based on the address received by the host.
        /// </summary>
        /// <returns>the mapped address and the full host name.</returns>
        public static bool MapNetworkName(string input,
                                   out string hostname,
                                   out string address, bool ipv4only = false)
        {
            hostname = null;
            address = null;

            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return false;
                }
                IPHostEntry map;
                // Failed lookups are cached too, as entries with an empty AddressList, so a name
                // that did not resolve skips DNS on later calls and is handled by the empty-list
                // branch.
                AddressMap.TryGetValue(input, out map);
                if (map == null)
                {
                    // AddressMap hasn't IPHostEntry for the input address
                    // Get it from .Net
                    try
                    {
                        map = Dns.GetHostEntry(input);
                        AddressMap[input] = map;
                    }
                    catch (SocketException ex)
                    {
                        // When DNS fails, the device is probed over SNMP directly. A reply with a
                        // name means the input is reachable as given.
                        TalriraLogger.Instance.LogMessage("SNMPHelper::MapNetworkName  Exception Occured. GetHostEntry failure for " + input + ". Error Message: " + ex.Message);
                        string friendlyName;
                        string sysobjectid;
                        string devModel;
                        string serialnumber;
                        IdentifyAddress(input, out friendlyName, out sysobjectid, out devModel, out serialnumber);
                        if (!string.IsNullOrEmpty(friendlyName))
                        {
                            // Only add for IP v4 addresses
                            if (ipv4only && !IPHelper.Ipv4Pattern.IsMatch(input))
                            {
                                return false;
                            }
                            // The input is cached as its own single address, so later calls
                            // resolve it without DNS or SNMP.
                            var entry = new IPHostEntry { HostName = input, Aliases = new string[] { }, AddressList = new[] { IPAddress.Parse(input) } };
                            AddressMap[input] = entry;
                            address = input;
                            hostname = input;
                            return true;
                        }
                        // The failure is cached with no addresses, so the same input is not
                        // retried until ClearCache runs.
                        var failedEntry = new IPHostEntry { HostName = input, Aliases = new string[] { }, AddressList = new IPAddress[] { } };
                        AddressMap[input] = failedEntry;
                        return false;
                    }
                }
                if (map != null)
                {
                    hostname = map.HostName;
                    if (map.AddressList.Length == 0)
                    {
                        // && binds tighter than ||, so an IPv4 literal is accepted in every case,
                        // while an IPv6 literal is accepted only when ipv4only is false.
                        if (IPHelper.Ipv4Pattern.IsMatch(input) || IPHelper.Ipv6Pattern.IsMatch(input) && !ipv4only)
                        {
                            hostname = input;
                            address = input;
                            return true;
                        }

                        return false;
                    }

                    IEnumerable<string> ipAddresses = map.AddressList.Select(e => e.ToString());
                    // If the caller already passed one of the resolved addresses, that exact
                    // address is kept, unless only IPv4 is wanted.
                    if (!ipv4only && ipAddresses.Contains(input))
                    {
                        address = input;
                        return true;
                    }

                    // Always choose an IPV4 address if available
                    address = map.AddressList.Where(e => e.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault()?.ToString();

                    // If more than one address, write it out
                    if (map.AddressList.Length > 1)
                    {
                        var addressList     = string.Join(", ", map.AddressList.Select(a => a.ToString()));
                        TalriraLogger.Instance.LogMessage("Multiple addresses:" + addressList);
                    }

                    // With ipv4only the IPv4 choice is final. False means the host has no IPv4
                    // address.
                    if (ipv4only)
                    {
                        return !string.IsNullOrEmpty(address);
                    }

                    // Choose the first address
                    address = map.AddressList.Select(e => e).FirstOrDefault()?.ToString();
                    return !string.IsNullOrEmpty(address);
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("SNMPHelper::MapNetworkName  Exception Occured. Failed to Lookup " + input + ". Error Message: " + ex.Message);
                // Any other failure is also cached as an empty entry. The input is still returned
                // in both outputs, but the result is false.
                var entry = new IPHostEntry { HostName = input, Aliases = new string[] { }, AddressList = new IPAddress[] { } };
                AddressMap[input] = entry;
                address = input;
                hostname = input;
                return false;
            }

            hostname = input;
            address = input;
            return false;
        }





        /// <summary>
        /// Map network name (IP v4 or v6) to the appropriate IP address to use for communication based on the address received by the host.
        /// </summary>
        /// <param name="input">Network name or address.</param>
        /// <param name="ipv4address">The IP v4 address to use for communication with the device.</param>
        /// <param name="otherAddress">The IP v6 (or otherwise) address to use for communication with the device.</param>
        /// <param name="hostname">The discovered hostname.</param>
        /// <returns>False if a failure occurred while trying to find the specified input.</returns>
        public static bool MapNetworkName(string input,
                                                   out string hostname,
                                                   out string[] ipv4address,
                                                   out string[] otherAddress)
        {
            ipv4address = null;
            otherAddress = null;
            hostname = null;

            try
            {
                IPHostEntry map;
                AddressMap.TryGetValue(input, out map);
                if (map == null)
                {
                    // A failed lookup here is not cached. The exception goes to the catch below,
                    // so the same name is looked up again on the next call.
                    map = Dns.GetHostEntry(input);
                    AddressMap[input] = map;
                }

                if (map == null)
                {
                    return false;
                }
                hostname = map.HostName;
                // if no addresses, use the input itself as the address
                if (map.AddressList.Select(e => e.ToString()).Count() == 0)
                {
                    // For a name that is not a literal, both arrays come back empty and the
                    // method returns false.
                    return UseInputAddress(input, out ipv4address, out otherAddress);
                }

                // retrieve all valid IP V4 address's
                ipv4address = map.AddressList.Where(e => e.AddressFamily == AddressFamily.InterNetwork)
                                                    .Select(e => e.ToString()).ToArray();

                // retrieve all valid IP V6 (or otherwise) address's
                otherAddress = map.AddressList.Where(e => e.AddressFamily != AddressFamily.InterNetwork)
                                                    .Select(e => e.ToString()).ToArray();
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage("SNMPHelper::MapNetworkName  Exception Occured. Failed to Lookup " + input + ". Error Message: " + e.Message);
                return false;
            }

            return true;
        }
    }
}
