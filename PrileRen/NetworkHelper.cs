using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrileRen.Enums;

namespace PrileRen
{
    /// <summary>
    /// Downloads files, resolves names and addresses and reads this machine's network settings.
    /// Failures are logged and returned as false or an empty string.
    /// </summary>
    public static class NetworkHelper
    {
#pragma warning disable SYSLIB0014 // WebClient is the only source of the progress event types the callers take.
        /// <summary>
        /// Saves the file at uri, an http(s) address or a local file path, to path and waits for it.
        /// </summary>
        public static bool LoadFileFromUri(string uri, string path, DownloadProgressChangedEventHandler progressChanged = null)
        {
            try
            {
                if (File.Exists(uri))
                {
                    // A local source is copied; copying a file onto itself would throw.
                    if (Path.GetFullPath(uri) != Path.GetFullPath(path))
                    {
                        File.Copy(uri, path, true);
                    }
                    return true;
                }

                using (WebClient client = new WebClient())
                {
                    if (progressChanged != null)
                    {
                        client.DownloadProgressChanged += progressChanged;
                    }
                    client.DownloadFileTaskAsync(new Uri(uri), path).GetAwaiter().GetResult();
                }
                return true;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::LoadFileFromUri Exception Occurred for " + uri + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Starts downloading url to path and returns at once; the handlers report progress and the
        /// end. False when the download cannot be started.
        /// </summary>
        public static bool LoadFileFromUriAsync(string url, string path, DownloadProgressChangedEventHandler progressChanged, AsyncCompletedEventHandler completed)
        {
            try
            {
                WebClient client = new WebClient();
                if (progressChanged != null)
                {
                    client.DownloadProgressChanged += progressChanged;
                }
                if (completed != null)
                {
                    client.DownloadFileCompleted += completed;
                }
                client.DownloadFileCompleted += (sender, e) => { client.Dispose(); };
                client.DownloadFileAsync(new Uri(url), path);
                return true;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::LoadFileFromUriAsync Exception Occurred for " + url + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return false;
        }
#pragma warning restore SYSLIB0014

        /// <summary>
        /// Copies a file named by a relative path ("./" or ".\"), taken from the current folder, to
        /// path; false for any other address or when the copy fails.
        /// </summary>
        public static bool LoadFileFromRelativePath(string url, string path)
        {
            if (!UriHelper.IsRelativePath(url))
            {
                return false;
            }
            try
            {
                File.Copy(Path.Combine(Directory.GetCurrentDirectory(), url), path, true);
                return true;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::LoadFileFromRelativePath Exception Occurred for " + url + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// IPV4 or IPV6 for an address literal, NONE for anything else (a host name).
        /// </summary>
        public static IPVersion GetIpAddressFamily(string address)
        {
            IPAddress ipAddress;
            if (address != null && IPAddress.TryParse(address, out ipAddress))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork && IPHelper.IsIPV4Format(address))
                {
                    return IPVersion.IPV4;
                }
                if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return IPVersion.IPV6;
                }
            }
            return IPVersion.NONE;
        }

        /// <summary>
        /// Resolves a host name to an address, IPv4 first; empty when it does not resolve.
        /// </summary>
        public static string GetIPAddress(string hostName)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(hostName);
                IPAddress address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                return address?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::GetIPAddress Exception Occurred for " + hostName + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up the DNS name of an address; empty when there is none.
        /// </summary>
        public static string GetHostName(string address)
        {
            try
            {
                return Dns.GetHostEntry(address).HostName ?? string.Empty;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::GetHostName Exception Occurred for " + address + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// The running, non-loopback interface with an IPv4 address, preferring one with an IPv4
        /// gateway; null when there is none.
        /// </summary>
        private static IPInterfaceProperties GetActiveIPv4Interface()
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .Where(p => p.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                .ToList();
            return candidates.FirstOrDefault(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// The IPv4 default gateway of the active interface; empty when there is none.
        /// </summary>
        public static string GetGatewayAddress()
        {
            try
            {
                IPInterfaceProperties properties = GetActiveIPv4Interface();
                var gateway = properties?.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                return gateway?.Address.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::GetGatewayAddress Exception Occurred. Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// The IPv4 subnet mask of the active interface, e.g. "255.255.255.0"; empty when there is
        /// none.
        /// </summary>
        public static string GetSubnetMask()
        {
            try
            {
                IPInterfaceProperties properties = GetActiveIPv4Interface();
                var unicast = properties?.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                return unicast?.IPv4Mask?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::GetSubnetMask Exception Occurred. Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the address behind a print queue: the queue's port from Win32_Printer, then that
        /// port's host address from Win32_TCPIPPrinterPort. Empty when either is missing.
        /// </summary>
        public static string GetIpOrHostNameFromBidiSchemaQuery(string queueName)
        {
            string hostAddress = string.Empty;
            try
            {
                string portName = null;
                string wqlQueueName = (queueName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher printers = new ManagementObjectSearcher("SELECT * FROM Win32_Printer WHERE Name = '" + wqlQueueName + "'");
                foreach (ManagementBaseObject printer in printers.Get())
                {
                    portName = printer["PortName"]?.ToString();
                }
                if (string.IsNullOrEmpty(portName))
                {
                    TalriraLogger.Instance.LogMessage("NetworkHelper::GetIpOrHostNameFromBidiSchemaQuery No port found for queue " + queueName);
                    return hostAddress;
                }

                string wqlPortName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher ports = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '" + wqlPortName + "'");
                foreach (ManagementBaseObject port in ports.Get())
                {
                    hostAddress = port["HostAddress"]?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::GetIpOrHostNameFromBidiSchemaQuery Exception Occurred for " + queueName + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return hostAddress;
        }

        /// <summary>
        /// The canonical form of a printer address typed by the user: trimmed, and an IP literal
        /// written the standard way (brackets dropped from IPv6).
        /// </summary>
        public static string Canonical(string address)
        {
            string trimmed = address?.Trim() ?? string.Empty;
            IPAddress ipAddress;
            if ((IPHelper.IsIPV4Format(trimmed) || trimmed.Contains(":")) && IPAddress.TryParse(trimmed, out ipAddress))
            {
                return ipAddress.ToString();
            }
            return trimmed;
        }

        /// <summary>
        /// Deletes what the program downloaded: everything inside the download folder.
        /// </summary>
        public static void ClearDownloadDirectory()
        {
            try
            {
                DirectoryInfo downloadDirectory = new DirectoryInfo(GlobalConstants.DownloadDirectory);
                if (!downloadDirectory.Exists)
                {
                    return;
                }
                foreach (FileInfo file in downloadDirectory.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo directory in downloadDirectory.GetDirectories())
                {
                    directory.Delete(true);
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("NetworkHelper::ClearDownloadDirectory Exception Occurred. Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
