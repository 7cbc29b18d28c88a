/*
 * Validates IPv4 and IPv6 address strings with regular expressions, and converts IPv4 addresses
 * between dotted strings and 32-bit unsigned integers whose most significant byte is the first
 * octet. It also expands a gateway and subnet mask into the host addresses of that network.
 * GetIP4AddressRange turns both strings into integers and masks them to get the first and last
 * address. GetIPV4AddressRangeAsStringListAsync then converts each integer in that span back to a
 * string. The two conversion methods report bad input as an empty string or zero rather than
 * throwing.
 */
namespace PrileRen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;

    public static class IPHelper
    {
        private const string chunkIPV4 = "([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])";
        public static Regex Ipv4Pattern = new Regex(
            $"^({chunkIPV4}\\.){{3}}{chunkIPV4}$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Checks characters only: any run of hex digits and colons, optionally bracketed and
        /// padded with whitespace, matches. So "fe80::1", "abc" and an empty string all match,
        /// while anything containing a dot does not.
        /// </summary>
        public static Regex Ipv6Pattern = new Regex(
            "^\\s*([0-9a-fA-F:]*|(\\[\\s*[0-9a-fA-F:]*\\s*]))\\s*$");

        private static Regex WhiteSpace = new Regex(@"\s");

        public static bool IsIPV6Format(string address)
        {
            if (Ipv6Pattern.IsMatch(address))
            {
                return true;
            }
            return false;
        }

        public static bool IsIPV4Format(string address)
        {
            if (Ipv4Pattern.IsMatch(address))
            {
                return true;
            }
            return false;
        }

        public static bool IsV6(string address)
        {
            return !IsIPV4Format(address) && IsIPV6Format(address);
        }        

        /// <summary>
        /// Checks if the given address is IPv4 or IPv6 format 
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool isValidIP(string ipAddress)
        {
            // Regex.IsMatch throws on a null input, so a null address ends in the catch and
            // returns false.
            try
            {
                if (IsIPV4Format(ipAddress))
                {
                    return true;
                }

                if (IsIPV6Format(ipAddress))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage($"IPHelper::IsValidIP Exception Occurred. Error Message: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Convert from UInt32 to an IP4 address string.
        /// </summary>
        /// <param name="ipUInt"></param>
        /// <returns></returns>
        public static string GetIP4AddressAsString(uint ipUInt)
        {
            if (ipUInt == 0)
            {
                return "";
            }

            byte[] bytes = BitConverter.GetBytes(ipUInt);

            // Flip big-endian(network order) to little-endian
            Array.Reverse(bytes);

            string ipStr = new IPAddress(bytes).ToString();
            if (isValidIP(ipStr))
            {
                return ipStr;
            }

            return "";
        }

        /// <summary>
        /// Convert the IPStr to UInt32
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static uint GetIP4AddressAsUInt(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress) || !isValidIP(ipAddress))
            {
                return 0;
            }
            IPAddress ip;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                byte[] bytes = ip.GetAddressBytes();

                //Flip little-ending to big-endian(Network)
                Array.Reverse(bytes);
                return BitConverter.ToUInt32(bytes, 0);
            }
            return 0;
        }

        /// <summary>
        /// Get all the IPv4 address in the range as a list of string
        /// </summary>
        /// <param name="sGateway"></param>
        /// <param name="sSubnet"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        public static async Task<ConcurrentQueue<string>> GetIPV4AddressRangeAsStringListAsync(string sGateway, string sSubnet, CancellationToken cancelToken)
        {
            List<Task<string>> tempTasks = new List<Task<string>>();
            bool filterUsable = true;

            if (sSubnet.Equals("255.255.255.255"))
            {
                filterUsable = false;
            }
            else if (sSubnet.Trim().Length == 0)
            {
                // When the subnet task is added it is always first, so index 0 holds it whenever
                // the subnet was blank.
                tempTasks.Add(Task.Run(() => { return NetworkHelper.GetSubnetMask(); }, cancelToken));
            }

            if (sGateway.Trim().Length == 0)
            {
                tempTasks.Add(Task.Run(() => { return NetworkHelper.GetGatewayAddress(); }, cancelToken));
            }

            await Task.WhenAll(tempTasks);

            if (sSubnet.Trim().Length == 0)
            {
                sSubnet = tempTasks[0]?.Result;
            }

            if (sGateway.Trim().Length == 0)
            {
                // The gateway task is always the last one added
                sGateway = tempTasks[tempTasks.Count - 1]?.Result;
            }

            uint[] lstIPUInt = GetIP4AddressRange(sGateway, sSubnet, filterUsable);

            ConcurrentQueue<string> IPAddressList = new ConcurrentQueue<string>();

            // The end is bumped by one because Parallel.For excludes its upper bound. The casts to
            // int and back to uint restore each value. Iterations run in parallel, so queue order
            // need not follow address order.
            Parallel.For((int)lstIPUInt[0], (int)++lstIPUInt[1], (i, state) =>
            {
                string ipstr = GetIP4AddressAsString((uint)i);
                IPAddressList.Enqueue(ipstr);
                return;
            });        

           return IPAddressList;
        }

        /// <summary>
        ///  Get all the IPv4 address in the range as a list of UInt
        /// </summary>
        /// <param name="ipv4"></param>
        /// <param name="mask"></param>
        /// <param name="filterUsable"></param>
        /// <returns></returns>
        public static uint[] GetIP4AddressRange(string ipv4, string mask, bool filterUsable)
        {
            uint ipMaskUint = 0;

            if (mask.Contains("."))
            {
                ipMaskUint = GetIP4AddressAsUInt(mask);
            }
            else
            {
                // A bare prefix length is shifted as a ulong so that 32 yields 0xFFFFFFFF, since a
                // uint shift by 32 would shift by 0. For example, 24 gives ~0x000000FF =
                // 0xFFFFFF00.
                ipMaskUint = ~(uint)((ulong)uint.MaxValue >> Convert.ToInt32(mask));
            }

            uint ipUint = GetIP4AddressAsUInt(ipv4);
            uint ipAddrStart = (ipUint & ipMaskUint);
            uint ipAddrEnd = (ipAddrStart | (uint.MaxValue & ~ipMaskUint));

            // A full (/32) mask covers a single host, with no network or broadcast address to trim.
            if (filterUsable && ipMaskUint != uint.MaxValue)
            {
                ipAddrStart += 1;
                ipAddrEnd -= 1;
            }

            return new uint[] { ipAddrStart, ipAddrEnd };
        }
    }
}
