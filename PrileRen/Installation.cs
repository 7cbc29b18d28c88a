using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace PrileRen
{
    /// <summary>
    /// Static helpers that install drivers, ports and print queues through pnputil, WMI, PowerShell
    /// and the spooler API; failures are logged and surfaced as return codes or booleans rather
    /// than thrown, except in AddPrinterDriver and AddQueue.
    /// </summary>
    public class Installation
    {
        #region Public Constants

        /// <summary>
        /// The device has Administer-level access to the printer. This information is stored as an Access Control Entry (ACE) in the printer object's discretionary access control list (DACL). Client applications can add or remove printers, add printer drivers, set printer properties, enumerate printers, or fax to printers to which the user has been granted this display right or inherited it from a higher-level container.
        /// </summary>
        public const uint PRINTER_ACCESS_ADMINISTER = 0x00000004;

        /// <summary>
        /// Combines the DELETE, READ_CONTROL, WRITE_DAC, and WRITE_OWNER access rights.
        /// </summary>
        public const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;

        /// <summary>
        /// The device has Use-level access to the printer. This information is stored as an Access Control Entry (ACE) in the printer object's discretionary access control list (DACL). Client applications can enumerate printers and fax to printers to which the user has been granted this display right or inherited it from a higher-level container.
        /// </summary>

        public const uint PRINTER_ACCESS_USE = 0x00000008;

        /// <summary>
        /// Combines all possible access rights for a printer.
        /// </summary>
        public const uint PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

        #endregion Public Constants


        #region Interop Structures and Constants

        /// <summary>
        /// The IPP_PRINTER_DEFAULTS structure contains information for a printer data type, device mode, and access control.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class IPP_PRINTER_DEFAULTS
        {
            /// <summary>
            /// Indicates the name of the data type that is used when setting or getting print queue properties. 
            /// </summary>
            public string pDatatype;
            /// <summary>
            /// Because this is a class, the marshaller passes it by reference, so OpenPrinter
            /// receives a pointer to these three fields in this order.
            /// </summary>
            public IntPtr pDevMode;
            /// <summary>
            /// Indicates the access rights for a printer. 
            /// </summary>
            public int DesiredAccess;
        }

        /// <summary>
        /// The PRINTER_DEFAULTS structure passed to OpenPrinter when opening a print queue.
        /// </summary>
        public struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// The field order must match the native PRINTER_DEFAULTS layout, because AddQueue
            /// copies this struct byte for byte into unmanaged memory.
            /// </summary>
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 7;

        /// <summary>
        /// The disable and revert calls work as a pair on the calling thread; only the revert is
        /// used in this file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64RevertWow64FsRedirection(ref IntPtr ptr);

        /// <summary>
        /// Sends a named command to a port monitor through a handle opened on an ",XcvMonitor" name
        /// rather than on a print queue.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        static extern bool XcvData(IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)]string pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pwdStatus);

        /// <summary>
        /// This ANSI overload takes the defaults as a class by reference, while the Unicode
        /// overload below takes a raw pointer that the caller allocates and frees.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string pPrinterName, ref IntPtr phPrinter, IPP_PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string pPrinterName, out IntPtr phPrinter, IntPtr pDefaults);

        [DllImport("winspool.Drv", EntryPoint = "SetPrinterDataExW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPrinterDataExW(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPWStr)]string KeyName, [MarshalAs(UnmanagedType.LPWStr)] string ValueName, Int32 Type, IntPtr pData, Int32 cbData);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int ClosePrinter(IntPtr hPrinter);

        #endregion

        #region Public Methods
        /// <summary>
        /// Installs the desktop application
        /// </summary>
        /// <param name="desktopAppFileName"></param>
        /// <param name="desktopAppPath"></param>
        /// <returns></returns>
        public static int InstallDesktopApplication(string desktopAppFileName, string desktopAppPath)
        {
            return ProcessHelper.GetProcessResult("/qn", desktopAppFileName, true, false, desktopAppPath);
        }

        /// <summary>
        /// Adds the given driver to driver store
        /// </summary>
        /// <param name="infFileName"></param>
        /// <param name="disableRedirection"></param>
        /// <returns></returns>
        public static int AddDriverToStore(string infFileName, bool disableRedirection, bool bInstallRequired = false)
        {
            // The INF path is quoted so paths with spaces reach pnputil as one argument; -a stages
            // the driver in the store, and adding -i also installs it on matching devices.
            string arg = $"-a \"{infFileName}\"";

            if (bInstallRequired == true)
            {
                arg = $"-i -a \"{infFileName}\"";
            }

            int exitCode = ProcessHelper.GetProcessResult(arg, "pnputil", false, true, null);

            // This reverts WOW64 file system redirection that the caller turned off before
            // calling, so later file access in this process is redirected again.
            if (disableRedirection)
            {
                //Enable Redirection
                IntPtr oldValue = new IntPtr();
                Wow64RevertWow64FsRedirection(ref oldValue);
            }
            return exitCode;
        }

        /// <summary>
        /// The Windows Management Instrumentation (WMI) method of the Win32_PrinterDriver class is used to install print queue driver
        /// </summary>
        /// <param name="name"></param>
        /// <param name="version"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static uint AddPrinterDriver(string name, int version, string path)
        {
            // Default ConnectionOptions connect to the local machine as the current user.
            ConnectionOptions options = new ConnectionOptions();
            ManagementClass managementClass = new ManagementClass(new ManagementScope(@"\root\cimv2", options), new ManagementPath("Win32_PrinterDriver"), null);

            ManagementObject driverObj = managementClass.CreateInstance();
            driverObj["Name"] = name;
            driverObj["Version"] = version;
            driverObj["InfName"] = path;
            // FilePath is the folder that holds the INF, taken from the same path.
            driverObj["FilePath"] = Path.GetDirectoryName(path);
            ManagementBaseObject inParams = managementClass.GetMethodParameters("AddPrinterDriver");
            inParams["DriverInfo"] = driverObj;
            ManagementBaseObject outParams = managementClass.InvokeMethod("AddPrinterDriver", inParams, null);
            // The names of the output properties are logged to help diagnose WMI results that
            // differ between machines.
            string properties = string.Join(", ", outParams.Properties.Cast<PropertyData>().Select(q => q.Name));
            TalriraLogger.Instance.LogMessage($"Installation:AddPrinterDriver: properties: {properties}");
            // The WMI status code is returned unchanged, with 0 meaning success.
            return (uint)outParams.Properties["ReturnValue"].Value;
        }

        /// <summary>
        ///  Add printer drivers using powershell in companion process
        /// </summary>
        /// <param name="drPdl"></param>
        /// <param name="drVersion"></param>
        /// <returns>
        /// Returns the inf path of printer driver
        /// </returns>
        public static string AddPrinterDriverUsingScript(string drPdl, string drVersion)
        {
            try
            {

                // A drPdl of "PS" selects one INF file name, and any other value, including null,
                // selects the other; each match produces an object with Name and Version members,
                // which the loop below reads.
                string script = drPdl == "PS"
                    ? "Get-ChildItem \"C:\\Windows\\System32\\DriverStore\\FileRepository\" -Recurse -File -Filter 'x3UNIVP.inf' | ForEach-Object {\r\n$fileContent = Get-Content $_.FullName\r\n$dirverVer = ($fileContent | Select-String -SimpleMatch 'Obrefen_UPD_1=') -replace '.*=(.*)','$1'\r\nNew-Object -TypeName psobject -Property @{\r\n    Name = $_.FullName\r\n    Version = $dirverVer\r\n    }\r\n}"
                    : "Get-ChildItem \"C:\\Windows\\System32\\DriverStore\\FileRepository\" -Recurse -File -Filter 'x3UNIVX.inf' | ForEach-Object {\r\n$fileContent = Get-Content $_.FullName\r\n$dirverVer = ($fileContent | Select-String -SimpleMatch 'Obrefen_UPD_1=') -replace '.*=(.*)','$1'\r\nNew-Object -TypeName psobject -Property @{\r\n    Name = $_.FullName\r\n    Version = $dirverVer\r\n    }\r\n}";

                // drVersion must parse as a System.Version, otherwise the exception is caught
                // below and null is returned.
                Version drv = new Version(drVersion);

                string infPath = string.Empty;

                using (var proc = new System.Management.Automation.Runspaces.PowerShellProcessInstance())
                {

                    // A 32-bit process would start PowerShell from SysWOW64, where redirection
                    // hides the real System32 driver store, so the path is switched to the
                    // sysnative alias. Lower-casing first lets the Replace match whatever case the
                    // path had.
                    string fileName = proc.Process.StartInfo.FileName.ToLowerInvariant();
                    fileName = fileName.Replace("\\syswow64\\", "\\sysnative\\");

                    proc.Process.StartInfo.FileName = fileName;

                    using (var run = System.Management.Automation.Runspaces.RunspaceFactory.CreateOutOfProcessRunspace(null, proc))
                    {
                        run.Open();

                        using (var ps = System.Management.Automation.PowerShell.Create())
                        {
                            ps.Runspace = run;
                            ps.AddScript(script);

                            var results = ps.Invoke();

                            foreach (var result in results)
                            {
                                var path = Convert.ToString(result.Members["Name"].Value);
                                var verStr = Convert.ToString(result.Members["Version"].Value);

                                TalriraLogger.Instance.LogMessage($"AddPrinterDriverUsingScript Found version {verStr}");

                                // Only version strings containing "V5." are compared; any other
                                // match is logged and skipped.
                                if (verStr.Contains("V5."))
                                {
                                    int vIndex = verStr.IndexOf("V5.");

                                    // "V5.111.151.0.0\0"
                                    verStr = verStr.Substring(vIndex + 1, verStr.Length - vIndex - 2);
                                    // The Substring drops the leading 'V' and the final character,
                                    // which is the trailing null shown above; only the first four
                                    // parts are compared, as Version takes at most four.
                                    Version curVersion = new Version(string.Join(".", verStr.Split('.').Take(4)));

                                    // The first exact match wins. An empty string means no match,
                                    // while null means an exception occurred.
                                    if (curVersion == drv)
                                    {
                                        TalriraLogger.Instance.LogMessage(FormattableString.Invariant($"AddPrinterDriverUsingScript Using INF path {path}"));
                                        infPath = path;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                return infPath;
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"AddPrinterDriverUsingScript Exception ocurred {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// AddPort is used to add a port for the printer on client machine
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public static bool AddPort(string portName, string address, out string errorMessage)
        {
            try
            {
                errorMessage = null;
                ConnectionOptions options = new ConnectionOptions();
                ManagementClass managementClass = new ManagementClass(new ManagementScope(@"\root\cimv2", options), new ManagementPath("Win32_TCPIPPrinterPort"), null);

                // Create instance of the object.
                ManagementObject objPort = managementClass.CreateInstance();
                objPort["Name"] = portName;
                objPort["HostAddress"] = address;
                // Port 9100 with Protocol 1 gives a RAW TCP port, and SNMP status polling is
                // turned off.
                objPort["PortNumber"] = 9100;
                objPort["Protocol"] = 1;
                objPort["SNMPCommunity"] = "public";
                objPort["SNMPEnabled"] = false;
                objPort["SNMPDevIndex"] = 1;

                // UpdateOrCreate overwrites an existing port of the same name instead of failing.
                objPort.Put(new PutOptions { Type = PutType.UpdateOrCreate });
                return true;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                TalriraLogger.Instance.LogMessage($"Installation:AddPort Error Add PrinterPort {portName}:{e.Message}");
                return false;
            }
        }

        /// <summary>
        /// This method calls ways to add an IPP port and print queue for WD printers
        /// </summary>
        /// <param name="IPorHostname"></param>
        /// <returns></returns>
        public static int AddIPPPort(string IPorHostname)
        {
            IPP_PRINTER_DEFAULTS PrinterDefault = new IPP_PRINTER_DEFAULTS();
            PrinterDefault.pDatatype = null;
            PrinterDefault.pDevMode = (IntPtr)0;
            PrinterDefault.DesiredAccess = 1;

            IntPtr ptrPrinter = new IntPtr();

            // The ",XcvMonitor WSD Port" name opens a monitor handle for XcvData rather than a
            // print queue. A return of 0 means failure, and the Win32 error is returned in place
            // of a status.
            if (OpenPrinter(",XcvMonitor WSD Port", ref ptrPrinter, PrinterDefault) == 0)
            {
                return Marshal.GetLastWin32Error();
            }

            // IPv6 literals must already be bracketed by the caller, as AddIPPPrintQueue does, for
            // this URL to be valid.
            string PrinterAddress = "ipp://" + IPorHostname + ":631/ipp/print";
            if (!PrinterAddress.EndsWith("\0"))
            {
                PrinterAddress = PrinterAddress + "\0"; //must be null terminated
            }
            uint input_size = (uint)(PrinterAddress.Length * 2);
            IntPtr pInput = Marshal.AllocHGlobal((int)input_size);
            Marshal.Copy(PrinterAddress.ToCharArray(), 0, pInput, PrinterAddress.Length);

            // Only the monitor status in Status is reported; the BOOL that XcvData returns is not
            // checked.
            XcvData(ptrPrinter, "AssocIppDirected", pInput, input_size, IntPtr.Zero, 0, out uint needed, out uint Status);

            // The buffer is freed and the handle closed on every path after OpenPrinter succeeds.
            Marshal.FreeHGlobal(pInput);
            ClosePrinter(ptrPrinter);

            return (int)Status;
        }

        /// <summary>
        /// This method tries to add an IPP print queue
        /// </summary>
        /// <param name="ipOrHostName"></param>
        public static void AddIPPPrintQueue(string ipOrHostName)
        {
            // Backticks are escaped first so that the backticks added for quotes and '$' are not
            // doubled again; this keeps the host from ending or expanding the double-quoted
            // PowerShell string.
            if (ProcessHelper.IsAppRunningAsAdmin())
            {
                string escapedHost = ipOrHostName?.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
                string script = string.Format("Add-Printer -IppURL \"{0}\"", escapedHost);
                PowerShellHelper.Instance.GetQueryResults(script);
            }
            else
            {
                // Without admin rights, the queue is created through the WSD port monitor, and an
                // IPv6 literal needs brackets inside the URL.
                if (IPHelper.IsV6(ipOrHostName))
                {
                    ipOrHostName = "[" + ipOrHostName + "]";
                }

                int status = AddIPPPort(ipOrHostName);

                // A status of 0 means the monitor accepted the association.
                if (status == 0)
                {
                    // Print Queues are random chance of being visible seconds after they are installed
                    // so giving 5 sec of extra processing time 
                    Task.Delay(5000).Wait();
                }
                else
                {
                    TalriraLogger.Instance.LogMessage($"AddIPPPrintQueue: AddIPPPort failed with error code {status}");
                }
            }
        }

        public static bool AddQueue(string queueName, string driverName, string portName, string pnpId)
        {
            ConnectionOptions options = new ConnectionOptions();
            ManagementClass managementClass = new ManagementClass(new ManagementScope(@"\root\cimv2", options), new ManagementPath("Win32_Printer"), null);
            // Create instance of the object.
            ManagementObject objPrinter = managementClass.CreateInstance();
            // DeviceID becomes the queue name, which OpenPrinter uses below.
            objPrinter["DeviceID"] = queueName;
            objPrinter["DriverName"] = driverName;
            objPrinter["PortName"] = portName;
            objPrinter.Put(new PutOptions { Type = PutType.UpdateOrCreate });

            PRINTER_DEFAULTS printerDefaults = new PRINTER_DEFAULTS();
            printerDefaults.pDatatype = IntPtr.Zero;
            printerDefaults.pDevMode = IntPtr.Zero;
            // Full access is needed so the handle can write printer data with SetPrinterDataExW.
            printerDefaults.DesiredAccess = PRINTER_ALL_ACCESS;

            IntPtr intPtrPrinterDefaults = Marshal.AllocHGlobal(Marshal.SizeOf(printerDefaults));

            Marshal.StructureToPtr(printerDefaults, intPtrPrinterDefaults, false);

            // A nonzero result means success; only then are the PnPData values written.
            if (OpenPrinter(queueName, out IntPtr phPrinter, intPtrPrinterDefaults) != 0)
            {
                //WSDPORT PnPData Data
                string hardwareId = @"wsdprint\" + pnpId;
                IntPtr ptrhardwareId = Marshal.StringToHGlobalUni(hardwareId);
                string mfr = @"Obrefen";
                IntPtr ptrmfr = Marshal.StringToHGlobalUni(mfr);
                string oemurl = @"http://www.obrefen.com";
                IntPtr ptroemurl = Marshal.StringToHGlobalUni(oemurl);

                // cbData counts the terminating null, so it is (length + 1) * 2 bytes. For
                // example, a 14-character hardware ID takes 30 bytes.
                SetPrinterDataExW(phPrinter, "PnPData", "HardWareId", (Int32)RegistryValueKind.String, ptrhardwareId, ((hardwareId.Length + 1) * 2));
                SetPrinterDataExW(phPrinter, "PnPData", "Manufacturer", (Int32)RegistryValueKind.String, ptrmfr, ((mfr.Length + 1) * 2));
                SetPrinterDataExW(phPrinter, "PnPData", "OEM URL", (Int32)RegistryValueKind.String, ptroemurl, ((oemurl.Length + 1) * 2));

                Marshal.FreeHGlobal(ptrhardwareId);
                Marshal.FreeHGlobal(ptrmfr);
                Marshal.FreeHGlobal(ptroemurl);
            }
            // The handle is closed and true is returned even when OpenPrinter failed; a WMI
            // failure from Put throws before this point.
            ClosePrinter(phPrinter);
            Marshal.FreeHGlobal(intPtrPrinterDefaults);
            return true;

        }

        public static void SetPrinterAsDefault(string createdQueue)
        {
            try
            {
                ManagementObjectSearcher printerSearcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Printer");
                foreach (ManagementObject printer in printerSearcher.Get())
                {
                    // The name match is exact and case-sensitive, and only the first matching
                    // queue is changed.
                    if (printer["name"].ToString() == createdQueue)
                    {
                        printer.InvokeMethod("SetDefaultPrinter", new object[] { createdQueue });
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage($"InstallationHelper::SetPrinterAsDefault Exception Occurred. Failed to set printer default: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the print driver for an already installed queue.
        /// </summary>
        /// <param name="driverName"></param>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public static bool UpdatePrintQueueDriver(string driverName, string queueName, string modelname)
        {
            // The result is false only when WMI throws; a queue name that is not found still
            // returns true.
            bool updateSupported = true;

            try
            {
                ManagementObjectSearcher printerSearcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Printer");

                foreach (ManagementObject printer in printerSearcher.Get())
                {
                    if (printer["name"].ToString() == queueName)
                    {
                        printer["DriverName"] = driverName;
                        var options = new PutOptions { Type = PutType.UpdateOrCreate };
                        // Queues on a port whose name contains "USB" are also renamed to modelname
                        // in the same Put.
                        if (printer["PortName"].ToString().Contains("USB"))
                            printer["Name"] = modelname;
                        printer.Put(options);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                updateSupported = false;
            }

            return updateSupported;
        }

        /// <summary>
        /// Deletes the given print queue
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public static bool DeleteQueue(string queueName)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(@"\root\cimv2", options);
                SelectQuery query = new SelectQuery();
                // Backslashes are escaped before quotes so the backslashes added for quotes are
                // not escaped again in the WQL string literal.
                query.QueryString = "SELECT * FROM Win32_Printer WHERE Name = '" + queueName?.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                ManagementObjectCollection objects = searcher.Get();

                // Only the first matching queue is deleted. False means no match or an exception,
                // and both cases look the same to the caller.
                if (objects.Count != 0)
                {
                    foreach (ManagementObject printer in objects)
                    {
                        printer.Delete();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        #endregion Public Methods
    }
}
