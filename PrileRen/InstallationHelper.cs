/*
 * Reads which printer software is installed on this machine and helps pick a free port name.
 * Driver versions come straight from the print driver registry tree and are normalized to four
 * dotted parts. They can be packed into a 64-bit number with 16 bits per part, highest part first,
 * so versions compare numerically; GetVersionfromUlong unpacks that form. Installed drivers and
 * queues are listed through PowerShell, installed applications through WMI, and TCP/IP port names
 * are probed through WMI until an unused one is found. Most methods log errors and return null,
 * zero or a fallback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Linq;
using System.Management;
using System.Management.Automation;

namespace PrileRen
{
    public class InstallationHelper
    {
        //gets an 4-part version from a 64bit ulong
        public static Version GetVersionfromUlong(ulong version)
        {
            byte[] bytes = BitConverter.GetBytes(version);
            return new Version(
                BitConverter.ToUInt16(bytes, 6).ToString() + '.' +
                BitConverter.ToUInt16(bytes, 4).ToString() + '.' +
                BitConverter.ToUInt16(bytes, 2).ToString() + '.' +
                BitConverter.ToUInt16(bytes, 0).ToString()
                );
        }

        /// <summary>
        /// Puts input[3] in the lowest two bytes and input[0] in the highest, so the first part
        /// dominates comparisons. Needs at least four elements: fewer throws, and extra ones are
        /// ignored.
        /// </summary>
        private static ulong VersionFromUshortsToUInt64(ushort[] input)
        {
            List<byte> result = new List<byte>();
            for (int i = 3; i >= 0; --i)
            {
                byte[] partBytes = BitConverter.GetBytes(input[i]);
                result.Add(partBytes[0]);
                result.Add(partBytes[1]);
            }
            return BitConverter.ToUInt64(result.ToArray(), 0);
        }

        //Gets the Driver Version directly from the Registry
        public static string GetInstalledVersion(string driverId)
        {
            string versionNumber = null;

            try
            {
                // Only the text before the first comma is looked up as the driver name. The search
                // walks every print environment, every Version-N key under its Drivers key and
                // each driver key, and stops at the first name match.
                string regKeyName = driverId.Split(',')[0];

                RegistryKey baseKey = Registry.LocalMachine;
                bool noKeyFound = true;

                using RegistryKey printEnviron = baseKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Environments");
                foreach (string driverType in printEnviron.GetSubKeyNames())
                {
                    using RegistryKey driversKey = printEnviron.OpenSubKey(driverType + "\\Drivers");
                    foreach (string version in driversKey.GetSubKeyNames())
                    {
                        using RegistryKey versionKey = driversKey.OpenSubKey(version);

                        foreach (string printerDriverName in versionKey.GetSubKeyNames())
                        {
                            if (printerDriverName == regKeyName)
                            {
                                using RegistryKey driverKey = versionKey.OpenSubKey(printerDriverName);
                                // If the match has no DriverVersion value, ToString throws and the
                                // catch leaves versionNumber null.
                                versionNumber = driverKey.GetValue("DriverVersion").ToString();

                                // Version-3 Obrefen drivers store a packed form that is rewritten:
                                // "5401.3720" becomes 5.401.37.20.
                                if (version == "Version-3" && regKeyName.ToLowerInvariant().Contains("obrefen"))
                                {
                                    string[] versionComponents = versionNumber.Split('.');
                                    int versionHalf;
                                    // A non-numeric second part parses as 0, giving x.y.0.0. A
                                    // value with no dot throws here, and the catch returns the
                                    // unconverted string.
                                    int.TryParse(versionComponents[1], out versionHalf);
                                    versionNumber = versionComponents[0][0].ToString() + '.' + versionComponents[0].Substring(1) + '.' + (versionHalf / 100).ToString() + '.' + (versionHalf % 100).ToString(); ;
                                }

                                // The flag also makes the two outer loops break.
                                noKeyFound = false;   //success in finding version
                                break;
                            }

                        }
                        versionKey.Close();

                        if (!noKeyFound)
                        {
                            break;
                        }

                    }
                    driversKey.Close();
                    if (!noKeyFound)
                    {
                        break;
                    }

                }
                printEnviron.Close();
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("InstallationHelper:GetInstalledDriverVersion Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);

            }

            return versionNumber;
        }
        /// <summary>
        /// Returns 0 when the driver is not found or its version cannot be packed, for example a
        /// part above 65535, a non-numeric part or fewer than four parts; callers cannot tell these
        /// cases from a real zero.
        /// </summary>
        public static ulong GetInstalledVersionAsUlong(string driverId)
        {
            string version = "";
            try
            {
                version = GetInstalledVersion(driverId);
                if (string.IsNullOrEmpty(version))
                {
                    return 0;
                }
                else
                {
                    return VersionFromUshortsToUInt64(version.Split('.').Select((p) => { return ushort.Parse(p); }).ToArray<ushort>());
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("InstallationHelper:GetInstalledVersionAsUlong  Exception Occurred. Bad version: "
                    + version + " for driver " + driverId + ".Error Message: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }

        public static Collection<PSObject> GetInstalledPrinterDriver()
        {
            string query = string.Format("Get-PrinterDriver");

            return PowerShellHelper.Instance.GetQueryResults(query);
        }

        public static Collection<PSObject> GetInstalledPrinterQueues()
        {
            string query = string.Format("Get-Printer");

            return PowerShellHelper.Instance.GetQueryResults(query);
        }


        /// <summary>
        /// Each tuple is (driver name, packed registry version or 0, whether the PowerShell Version
        /// property is exactly 4). There is no catch here, so a null query result makes the foreach
        /// throw to the caller.
        /// </summary>
        public static List<Tuple<string, ulong, bool>> GetInstalledPrinterDriversList()
        {
            var drivers = new List<Tuple<string, ulong, bool>>();

            foreach (var driver in GetInstalledPrinterDriver())
            {
                string Name = driver.Properties["Name"].Value.ToString();
                string DriverPath = driver.Properties["DriverPath"].Value.ToString();
                var version = GetInstalledVersionAsUlong(Name);
                TalriraLogger.Instance.LogMessage(
                    string.Format("InstallationHelper:GetInstalledPrinterDrivers: {0} has version {1}", Name, version));
                string versionString = driver.Properties["Version"].Value.ToString();
                drivers.Add(new Tuple<string, ulong, bool>(Name, version, versionString.CompareTo("4") == 0));
            }
            return drivers;
        }

        /// <summary>
        /// Returns the Version of the first Win32_Product entry whose Name contains appName as a
        /// case-sensitive substring, or null if none matches or the query fails.
        /// </summary>
        public static string GetInstalledApplicationVersion(string appName)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product");

                foreach (ManagementObject product in searcher.Get())
                {
                    if (product["Name"] != null && product["Name"].ToString().Contains(appName))
                    {
                        return product["Version"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("InstallationHelper:GetInstalledApplicationVersion Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Returns baseName if no TCP/IP printer port has that name, otherwise the first free name
        /// of the form baseName_1, baseName_2 and so on; if P and P_1 exist, P_2 is returned.
        /// IsSuccessful is only ever set to false, on failure, so callers must start it at true.
        /// </summary>
        public static string GetPortName(string baseName, ref bool IsSuccessful, ref string errormsg)
        {
            string portName = baseName;
            try
            {

                int i = 0;

                //Generate the portName 
                while (true)
                {
                    // Backslashes and single quotes are escaped so the name stays inside the WQL
                    // string literal.
                    string escapedPortName = (portName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                    using ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                    "SELECT * FROM Win32_TCPIPPrinterPort WHERE Name='" + escapedPortName + "'");
                    using (ManagementObjectCollection found = searcher.Get())
                    {
                        if (found.Count == 0)
                        {
                            break;
                        }
                    }

                    i++;
                    //this gives us names like PortName_2 if it's not the first port name created
                    portName = string.Format("{0}_{1}", baseName, i);
                }
                return portName;
            }
            catch (Exception ex)
            {
                errormsg = "get-printerport failed:" + ex.Message;
                IsSuccessful = false;
                TalriraLogger.Instance.LogMessage("InstallationHelper:GetPortName Exception Occurred while adding port : " + portName + " with Error Message: " + ex.Message);
                // On error the unprobed baseName is returned, so callers should check IsSuccessful
                // before using it.
                return baseName;
            }


        }

    }


}
