/*
 * Collects the print-related state of the local machine and installs print queues for printers
 * picked elsewhere in the program. The constructor starts background work that fills shared static
 * caches through PowerShell queries and registry reads: protected print mode, the presence of the
 * inbox IPP class driver INF, matching printer drivers, IPP and USB queues, the desktop
 * application version and the store package. Getters read these caches, and several of them first
 * wait on in-progress flags. The driver checks turn the cached driver list into platform and PDL
 * flags for a model. The two install methods create queues, refresh the caches, and record each
 * outcome as an operation on the installation item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Management;
using System.Text;
using System.Xml.Linq;
using MiviRa;
using MiviRa.Utils;
using PrileRen;
using PrileRen.Enums;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace BrisaLin
{
    /// <summary>
    /// Most cached state is static, so all instances share it. Each new instance's constructor
    /// starts the queries again, and those queries clear and refill the same static list and
    /// dictionary.
    /// </summary>
    public class InstallationHelperService : IInstallationHelperService
    {
        /// <summary>
        /// Holds the DisplayVersion text of the matching uninstall entry. It is null when no entry
        /// was found, on Windows 7 or 8.1, or while the background query is still running.
        /// SetInstalledDesktopApplicationVersion replaces it after an install.
        /// </summary>
        private static string _desktopApplicationVersion = null;
        /// <summary>
        /// Readable status text for the desktop application check, logged and returned as is. Each
        /// path of the check and the setter overwrites it.
        /// </summary>
        private static string _desktopApplicationDebugtext = null;
        /// <summary>
        /// Only the protected-mode check sets this, and it only ever sets it to true. Once the
        /// policy value has been seen as "1", the flag stays true for the life of the process.
        /// </summary>
        private static bool _WPPModeStatus = false;
        /// <summary>
        /// Set true when an inbox IPP class driver INF is found in the driver store.
        /// GetInstalledDriverPDLAndQueueData reads it to decide whether an IPP class queue counts
        /// as available.
        /// </summary>
        private static bool _MSIPPDriverFound = false;
        /// <summary>
        /// Item1 is the package's Version text and Item2 the package object returned by
        /// Get-AppxPackage. It is null while the query runs, when the package is absent, and after
        /// a failed query.
        /// </summary>
        private static Tuple<string, PSObject> _installedStoreAppInfo = null;
        /// <summary>
        /// One entry per matching installed driver: Item1 name, Item2 PDL label ("PCLm", "PCL6" or
        /// "PS"), Item3 MajorVersion text such as "3" or "4", Item4 the packed driver version as a
        /// ulong.
        /// </summary>
        private static List<Tuple<string, string, string, ulong>> _InstalledObrefenPrinterDrivers = new List<Tuple<string, string, string, ulong>>();
        /// <summary>
        /// Maps a queue name to two strings. Network IPP queues map to (address, model).
        /// USB-matched devices map to (device name, PID), and USB queues found by port map to (port
        /// name, PID). The parallel fill locks this object.
        /// </summary>
        private static Dictionary<string, Tuple<string, string>> InstalledObrefenIPPPrintQueueProperties = new Dictionary<string, Tuple<string, string>>();
        private IXSSServices _dradaTiaServices;
        /// <summary>
        /// Raised before the driver task starts and lowered in its continuation. ContinueWith
        /// without options runs whether the task completed or faulted, so a failed query still
        /// releases the waiting getters.
        /// </summary>
        private bool _installedDriverQueryInprogress = false;
        private bool _installedStoreAppQueryInprogress = false;
        /// <summary>
        /// Cached result of the passthrough check. It is meaningful only once usePublishingcache is
        /// true.
        /// </summary>
        public static bool usePublishing = false;
        public static bool usePublishingcache = false;
        /// <summary>
        /// Written only by CheckIfRequiredDriversInstalled. It keeps its previous value when a
        /// later check finds no matching driver.
        /// </summary>
        private InstalledDriverTypes _installedDriverTypes = InstalledDriverTypes.None;
        public InstallationHelperService(DRADATIAServices services)
        {
            _dradaTiaServices = services;
            // The three start-up checks run in the background so the constructor returns at once.
            // Getters that read their results poll the in-progress flags for up to about 11
            // seconds and then return whatever has been gathered so far. The flags are raised
            // before the tasks start, so a getter called at once waits too.
            _installedDriverQueryInprogress = true;
            // The steps in this task run in a fixed order because later steps read earlier
            // results. The IPP class driver search and the driver list both skip their work when
            // _WPPModeStatus is true, so the protected-mode check must run first.
            Task.Run(() =>
            {
                CheckAndUpdateWindowsProtectedModeStatus();
                CheckAndUpdateMSIPPDriverAvailabilityStatus();
                GetInstalledObrefenPrinterDriversList();
                CheckAndUpdateInstalledObrefenIPPPrintQueueProperties();

            }).ContinueWith(a =>
            {
                TalriraLogger.Instance.LogMessage("InstallationHelperService Completed Checking on installed driver status");
                _installedDriverQueryInprogress = false;
            });

            // The desktop version query has no in-progress flag. Its getters can therefore return
            // null, or the preset debug text, until this task finishes.
            Task.Run(() =>
            {
                CheckAndUpdateDesktopApplicationVersion();

            });

            _installedStoreAppQueryInprogress = true;
            Task.Run(() =>
            {
                CheckAndUpdateStoreAppVersion();

            }).ContinueWith(a =>
            {
                _installedStoreAppQueryInprogress = false;
                TalriraLogger.Instance.LogMessage("InstallationHelperService Completed checking on installed storeapp status");
            });
        }

        public DesktopApplicationStatus? DesktopStatus { get; set; } = null;
        public string GetInstalledDesktopApplicationVersion()
        {
            return _desktopApplicationVersion;
        }

        public string GetInstalledDesktopApplicationDebugtext()
        {
            return _desktopApplicationDebugtext;
        }

        /// <summary>
        /// Builds the status text from the old value before overwriting it. With no earlier version
        /// and "2.0", the text reports a fresh install of '2.0'. With an earlier "1.0", it reports
        /// '1.0' updated to '2.0'.
        /// </summary>
        public void SetInstalledDesktopApplicationVersion(string version)
        {
            if (string.IsNullOrEmpty(_desktopApplicationVersion))
            {
                _desktopApplicationDebugtext = "Desktop application Status: No previous version found and Version '" + version + "' installed successfully.";
            }
            else
            {
                _desktopApplicationDebugtext = "Desktop application Status: Previous version '" + _desktopApplicationVersion + "' successfully updated to '" + (version) + "'.";
            }
            _desktopApplicationVersion = version;
        }

        private void CheckAndUpdateDesktopApplicationVersion()
        {
            var OSType = OperatingSystemHelper.GetCurrentOSType();
            // On these systems the version is cleared and the registry query below is skipped.
            if (OSType == OSTypes.Windows81 || OSType == OSTypes.Windows7)
            {
                _desktopApplicationDebugtext = "Desktop Application Status --> Windows 7 and 8 OSs does not support";
                _desktopApplicationVersion = null;
                return;
            }

            try
            {
                // This "not installed" text is set before the query. It stays in place when the
                // query returns nothing or only blank output.
                _desktopApplicationDebugtext = "CheckAndUpdateDesktopApplicationVersion Desktop Application: Unable to get Application details from Uninstall registry path. Hence Desktop application is not installed";
                // The script reads every entry under the 64-bit HKLM uninstall key, keeps the
                // first whose DisplayName matches the wildcard, and emits its DisplayVersion. When
                // none matches it emits an empty string, so the caller gets blank text rather than
                // no output.
                string PsCommand = @"$version = Get-ChildItem -Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall'| Get-ItemProperty |
                     Where-Object { $_.DisplayName -like 'Obrefen Desktop Print Experience*' } | Select-Object -First 1 -ExpandProperty DisplayVersion
                     if ($version) { $version } else { '' }
                     ";

                Collection<PSObject> PowershellQueryResults = PowerShellHelper.Instance.GetQueryResults(PsCommand);
                // Both checks are needed. The script emits '' when nothing matches, so a result
                // can exist and still be blank.
                if (PowershellQueryResults.Count >=1 && !string.IsNullOrWhiteSpace(PowershellQueryResults[0].BaseObject.ToString()))
                {
                    _desktopApplicationVersion = PowershellQueryResults[0].BaseObject.ToString();
                    // new Version throws on text that is not a version. In that case the version
                    // field is already set, and the catch replaces only the debug text with the
                    // exception details.
                    _desktopApplicationDebugtext = string.Format("Desktop Application Version Currently installed --> Version: '{0}' Manifest Recommended Version '{1}'", new Version(_desktopApplicationVersion), _dradaTiaServices.Manifest.GetDesktopVersion());
                    TalriraLogger.Instance.LogMessage(string.Format("CheckAndUpdateDesktopApplicationVersion Desktop Application: Get-Package returned {0} entry and version {1}", PowershellQueryResults.Count, _desktopApplicationVersion));
                }


            }
            catch (Exception ex)
            {
                _desktopApplicationDebugtext = "Desktop Application Status --> ManagementObjectSearcher failed with exception=" + ex.GetType().Name + " : " + ex.Message;
            }
            // Logs on every path except the early Windows 7/8.1 return.
            TalriraLogger.Instance.LogMessage(_desktopApplicationDebugtext);
        }

        public bool GetWindowsProtectedModeStatus()
        {
            return _WPPModeStatus;
        }

        /// <summary>
        /// Reads the machine policy key. A missing key or value leaves the flag unchanged. The
        /// value is compared as text, so a DWORD 1 formatted by ToString as "1" matches.
        /// </summary>
        public void CheckAndUpdateWindowsProtectedModeStatus()
        {
            try
            {
                using RegistryKey WPPModeRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Printers\WPP");

                if (WPPModeRegKey != null)
                {
                    string WPPModeRegpath = WPPModeRegKey.GetValue("WindowsProtectedPrintMode")?.ToString();
                    if (!string.IsNullOrEmpty(WPPModeRegpath) && WPPModeRegpath.Equals("1"))
                    {
                        _WPPModeStatus = true;
                    }
                }

            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("InstallationHelper:GetInstalledDriverVersion Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public bool GetMSIPPDriverAvailabilityStatus()
        {
            return _MSIPPDriverFound;
        }

        private void CheckAndUpdateMSIPPDriverAvailabilityStatus()
        {
            // The driver store search is skipped under protected print mode and on 32-bit Windows,
            // and in both cases the flag stays false.
            if (!_WPPModeStatus && !PrileRen.OperatingSystemHelper.Is32BitOS())
            {
                // Get-ChildItem returns FileInfo objects, and the loop below reads their Name
                // property. The -Filter wildcard narrows the search, and the regex then requires
                // digits after the prefix.
                var psCommand = "Get-ChildItem \"C:\\Windows\\System32\\DriverStore\\FileRepository\\\" -Recurse -File -Filter \"prnms*.inf\"";
                Collection<PSObject> PsOutput = PowerShellHelper.Instance.GetQueryResults(psCommand);
                // With no matching files the method returns early and leaves _MSIPPDriverFound
                // false.
                if (PsOutput ==null || PsOutput.Count <=0)
                {
                    return;
                }

                // The file's name, not its full path, is matched from its start and without regard
                // to case, so file names such as "prnms009.inf" match.
                Regex reg = new Regex(@"^prnms[0-9]+.Inf", RegexOptions.IgnoreCase);
                foreach (PSObject output in PsOutput)
                {
                    if (reg.Match(output.Properties["Name"].Value.ToString()).Success)
                    {
                        _MSIPPDriverFound = true;
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Waits while the store query runs, then reports whether the package info was cached. If
        /// the wait runs out first, it returns false even though the query may still find the
        /// package.
        /// </summary>
        public bool IsXPSEFoundOnStore()
        {
            var maxRetry = 0;
            while (_installedStoreAppQueryInprogress && maxRetry <= 10)
            {
                TalriraLogger.Instance.LogMessage(string.Format("InstallationHelper::IsXPSEFoundOnStore waiting.. _installedStoreAppQueryInprogress {0}", _installedStoreAppQueryInprogress));
                maxRetry++;
                Task.Delay(1000).Wait();
            }

            if (_installedStoreAppInfo != null)
            {
                return true;
            }

            return false;
        }

        public bool IsXPSEOnStoreIsUpToDate()
        {
            var maxRetry = 0;
            while (_installedStoreAppQueryInprogress && maxRetry <= 10)
            {
                TalriraLogger.Instance.LogMessage(string.Format("InstallationHelper::IsXPSEOnStoreIsUpToDate waiting.. _installedStoreAppQueryInprogress {0}", _installedStoreAppQueryInprogress));
                maxRetry++;
                Task.Delay(1000).Wait();
            }

            if (_installedStoreAppInfo != null && _dradaTiaServices.Manifest.StoreAppInfo != null  && new Version(_installedStoreAppInfo.Item1) >= new Version(_dradaTiaServices.Manifest.StoreAppInfo.AppVersion))
            {
                TalriraLogger.Instance.LogMessage("InstallationHelper:: IsXPSEOnStoreIsUpToDate True");
                return true;
            }

            TalriraLogger.Instance.LogMessage("InstallationHelper:: IsXPSEOnStoreIsUpToDate False");
            return false;
        }

        /// <summary>
        /// Returns the cached (version, package) tuple, or null if the package was not found or the
        /// wait ran out before the query finished.
        /// </summary>
        public Tuple<string, PSObject> GetInstalledStoreAppVersion()
        {
            var maxRetry = 0;
            while (_installedStoreAppQueryInprogress && maxRetry <= 10)
            {
                TalriraLogger.Instance.LogMessage(string.Format("InstallationHelper::GetInstalledStoreAppVersion waiting.. _installedStoreAppQueryInprogress {0}", _installedStoreAppQueryInprogress));
                maxRetry++;
                Task.Delay(1000).Wait();
            }

            return _installedStoreAppInfo;
        }

        public void CheckAndUpdateStoreAppVersion()
        {
            try
            {
                // Cleared first, so readers see null during the query and after any failure rather
                // than a stale result.
                _installedStoreAppInfo = null;
                PSObject xpseStoreAppInfo = null;
                string psCommand = "Get-AppxPackage -Name ObrefenCorp.PrintExperience";
                Collection<PSObject> PowershellQueryResults = PowerShellHelper.Instance.GetQueryResults(psCommand);

                // Keeps the last object returned. When several packages match, the last one
                // enumerated wins.
                foreach (PSObject printObj in PowershellQueryResults)
                {
                    xpseStoreAppInfo = printObj;
                }

                // An empty first result triggers a second attempt in a separate PowerShell
                // process. The same query can return nothing in the current host while a 64-bit
                // PowerShell sees the package.
                if (xpseStoreAppInfo == null)
                {
                    TalriraLogger.Instance.LogMessage("CheckAndUpdateStoreAppVersion Unable to get storeApp version using Get-AppxPackage, calling again");
                    using (PowerShellProcessInstance instance = new PowerShellProcessInstance())
                    {
                        string path = instance.Process.StartInfo.FileName;
                        // In a 32-bit process the PowerShell path points into SysWOW64. Windows
                        // maps Sysnative to the real 64-bit System32 for 32-bit processes, so the
                        // child runs 64-bit PowerShell. The whole path is lowercased, which
                        // Windows paths tolerate.
                        path = path.ToLowerInvariant().Replace("\\syswow64\\", "\\sysnative\\");
                        instance.Process.StartInfo.FileName = path;
                        using (Runspace runspace = RunspaceFactory.CreateOutOfProcessRunspace(null, instance))
                        {
                            runspace.Open();
                            using (PowerShell finalPsObj = PowerShell.Create())
                            {
                                finalPsObj.Runspace = runspace;
                                finalPsObj.AddScript("Get-AppxPackage -Name ObrefenCorp.PrintExperience");
                                foreach (PSObject printObj in finalPsObj.Invoke())
                                {
                                    xpseStoreAppInfo = printObj;
                                }
                            }
                        }
                    }
                }

                if (xpseStoreAppInfo != null)
                {
                    // Version is the package version text that IsXPSEOnStoreIsUpToDate later
                    // parses.
                    string Version = xpseStoreAppInfo.Properties["Version"].Value.ToString();
                    _installedStoreAppInfo = new Tuple<string, PSObject>(Version, xpseStoreAppInfo);
                    TalriraLogger.Instance.LogMessage("StoreApp Version Currently installed --> version: '" + Version + "' Manifest Recommended Version '" + _dradaTiaServices.Manifest.StoreAppInfo?.AppVersion + "'");
                }
                else
                {
                    TalriraLogger.Instance.LogMessage("Store App Status --> Currently Not installed");
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("CheckAndUpdateStoreAppVersion Exception occurred: Error Message: " + ex.GetType().Name + " : " + ex.Message);
            }
        }

        public Version GetInstalledPSAExtensionINFVersion()
        {
            try
            {

                // For each INF the script emits an object with the file name and the text after
                // '=' on its DriverVer line. That value holds a date, a comma and a version.
                var psFilter = @"Get-ChildItem ""C:\Windows\System32\DriverStore\FileRepository"" -Recurse -File -Filter 'Obrefen_PSA*.inf' | ForEach-Object {
$fileContent = Get-Content $_.FullName
$dirverVer = ($fileContent | Select-String -SimpleMatch 'DriverVer') -replace '.*=(.*)','$1'
New-Object -TypeName psobject -Property @{
    Name = $_.Name
    Version = $dirverVer
    }
            }";

                var highestVersion = new Version("0.0.0.0");
                using (PowerShellProcessInstance instance = new PowerShellProcessInstance())
                {
                    string path = instance.Process.StartInfo.FileName;
                    path = path.ToLowerInvariant().Replace("\\syswow64\\", "\\sysnative\\");
                    instance.Process.StartInfo.FileName = path;
                    using (Runspace runspace = RunspaceFactory.CreateOutOfProcessRunspace(null, instance))
                    {
                        runspace.Open();
                        using (PowerShell finalPsObj = PowerShell.Create())
                        {
                            finalPsObj.Runspace = runspace;
                            finalPsObj.AddScript(psFilter);
                            foreach (PSObject printObj in finalPsObj.Invoke())
                            {
                                var fileName = Convert.ToString(printObj.Members["Name"].Value);
                                var driverVer = Convert.ToString(printObj.Members["Version"].Value);
                                // The file name is lowercased before matching, so case does not
                                // matter. A DriverVer value without a comma is skipped, because
                                // the version part cannot be located.
                                if (fileName.ToLower().Contains("obrefen_psa_extn") && driverVer.Contains(","))
                                {
                                    int index = driverVer.IndexOf(",");
                                    driverVer = driverVer.Substring(index + 1);
                                    var extver = new Version(driverVer);
                                    if (extver > highestVersion)
                                        highestVersion = extver;
                                }
                            }
                        }
                    }

                }
                return highestVersion;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("GetInstalledPSAExtensionINFVersion Exception occurred: Error Message: " + ex.GetType().Name + " : " + ex.Message);
            }

            return new Version("0.0.0.0");
        }

        /// <summary>
        /// Returns the live static list rather than a copy. Callers see later refreshes, and any
        /// change they make affects every reader.
        /// </summary>
        public List<Tuple<string, string, string, ulong>> InstalledObrefenPrinterDrivers
        {
            get { return _InstalledObrefenPrinterDrivers; }
        }

        /// <summary>
        /// Refills the shared driver list and returns that same list object.
        /// RefreshInstalledObrefenPrinterDrivers relies on this.
        /// </summary>
        private List<Tuple<string, string, string, ulong>> GetInstalledObrefenPrinterDriversList()
        {

            // The alternate names are read before the list is cleared. Any driver whose name
            // contains one of them is kept even without the vendor keyword.
            List<string> AltDrivers = _dradaTiaServices.Manifest.GetAlternateDriverNames(); // get all alternate drivers

            _InstalledObrefenPrinterDrivers.Clear();

            // Under protected print mode and on ARM64 devices the list is left empty. Every later
            // driver check then finds no installed driver.
            if (_WPPModeStatus)
            {
                return _InstalledObrefenPrinterDrivers;
            }

            if (OperatingSystemHelper.IsArm64Device())
            {
                return _InstalledObrefenPrinterDrivers;
            }
            Collection<PSObject> printerList = InstallationHelper.GetInstalledPrinterDriver();
            foreach (PSObject printObj in printerList)
            {

                var driverName = printObj.Properties["Name"].Value.ToString();
                // The packed version as a ulong is stored in Item4. VersionCurrentlyInstalled
                // unpacks it, and CheckAndUpdateDriverNameIfRequired uses it to pick the newest
                // driver.
                var driverVersion = InstallationHelper.GetInstalledVersionAsUlong(driverName);
                TalriraLogger.Instance.LogMessage($"Installed Driver --> GetInstalledObrefenPrinterDriversList: Driver Name: '{driverName}' Version: '{InstallationHelper.GetVersionfromUlong(driverVersion)}'");
                // MajorVersion is compared later as the text "3" or "4" to tell V3 drivers from V4
                // drivers.
                var majorVersion = printObj.Properties["MajorVersion"].Value.ToString();

                // Any name containing "Obrefen" or one of the manifest's alternate driver names is
                // kept.
                if (driverName.Contains(@"Obrefen") || AltDrivers.Any(driverName.Contains))
                {

                    // The PDL label comes from the name, with PCL6 tested before PS. "X PCL6"
                    // gives PCL6, "X PS" gives PS, and anything else gives PCLm. The tests are
                    // case-sensitive.
                    var driverPdl = @"PCLm";
                    if (driverName.Contains(@"PCL6"))
                    {
                        driverPdl = @"PCL6";
                    }
                    else if (driverName.Contains(@"PS"))
                    {
                        driverPdl = @"PS";
                    }
                    _InstalledObrefenPrinterDrivers.Add(new Tuple<string, string, string, ulong>(driverName, driverPdl, majorVersion, driverVersion));
                }
            }
            return _InstalledObrefenPrinterDrivers;
        }

        public Version VersionCurrentlyInstalled(string driverName)
        {
            Version versionInstalled = null;

            // Stored names may contain comma-separated parts, so only the text before the first
            // comma is compared, and it must match exactly. "Name,a,b" matches "Name". The first
            // match wins.
            var firstMatchingDriver = _InstalledObrefenPrinterDrivers.Where(i => i.Item1.Split(new char[] { ',' })?[0] == driverName).FirstOrDefault();

            if (firstMatchingDriver != null)
            {
                // Unpacks the 64-bit value into four 16-bit parts, high to low. On a little-endian
                // machine 0x0001000200030004 gives the bytes 04 00 03 00 02 00 01 00, and reading
                // offsets 6, 4, 2 and 0 yields 1.2.3.4.
                var versionBytes = BitConverter.GetBytes(firstMatchingDriver.Item4);
                versionInstalled = new Version(BitConverter.ToUInt16(versionBytes, 6) + "." + BitConverter.ToUInt16(versionBytes, 4) + "." + BitConverter.ToUInt16(versionBytes, 2) + "." + BitConverter.ToUInt16(versionBytes, 0));

                TalriraLogger.Instance.LogMessage(string.Format("VersionCurrentlyInstalled {0} [{1}] = {2}", driverName, _InstalledObrefenPrinterDrivers?.Count(), versionInstalled));
            }
            return versionInstalled;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and does not raise
        /// _installedDriverQueryInprogress. Getters therefore do not wait for this refresh.
        /// </summary>
        public void RefreshInstalledObrefenPrinterDrivers()
        {
            TalriraLogger.Instance.LogMessage("InstallationHelperService:: RefreshInstalledObrefenPrinterDrivers Entered");
            _InstalledObrefenPrinterDrivers.Clear();
            // GetInstalledObrefenPrinterDriversList clears and refills the same static list and
            // returns it, so this reassignment keeps the same instance.
            _InstalledObrefenPrinterDrivers = GetInstalledObrefenPrinterDriversList();
        }

        /// <summary>
        /// Appends without checking for an existing entry with the same name. It then reruns the
        /// required-driver check for that name, which can change _installedDriverTypes.
        /// </summary>
        public void UpdateInstalledObrefenPrinterDriversList(Tuple<string, string, string, ulong> info, XElement modelinfo)
        {
            _InstalledObrefenPrinterDrivers.Add(info);
            CheckIfRequiredDriversInstalled(info.Item1, modelinfo);
        }

        public InstalledDriverTypes GetInstalledDriverTypes()
        {
            return this._installedDriverTypes;
        }
        /// <summary>
        /// Decides whether a usable driver for the model is installed and records V4 or V3 in
        /// _installedDriverTypes. V4 matches go by model name; V3 matches go by the manifest's V3
        /// names or the generic driver names.
        /// </summary>
        public bool CheckIfRequiredDriversInstalled(string modelName, XElement modelinfo)
        {
            bool RecommendedDriverFound = false;
            // Without model info the recommended platform defaults to "V4" and the list of V3
            // names stays empty. In that case only the V4 match and the generic V3 fallback can
            // succeed.
            var PlatformVersion = "V4";
            var DriverNames = new List<Tuple<string, string>>();
            if (modelinfo != null)
            {
                PlatformVersion = _dradaTiaServices.Manifest.GetRecommendedPlatformVersionFromModelDefinition(modelinfo);
                DriverNames = _dradaTiaServices.Manifest.GetV3DriverNamesWithPdlInfo(modelinfo);
            }
            // Substring(6) removes the leading "Obrefen" part but keeps the following space, e.g.
            // "Obrefen X 123" becomes " X 123". This assumes the name starts with "Obrefen ".
            var DriverNameWithoutObrefenKeyword = modelName.Contains("Obrefen ") ? modelName.Substring(6) : modelName;
            // A V4 match needs the full model name, or the name with its leading keyword removed,
            // inside the driver name, and MajorVersion "4".
            if (_InstalledObrefenPrinterDrivers.Where(d => (d.Item1.Contains(modelName) || d.Item1.Contains(DriverNameWithoutObrefenKeyword)) && d.Item3.Equals("4")).Count() > 0)
            {
                this._installedDriverTypes = InstalledDriverTypes.V4;
                RecommendedDriverFound = true;
            }

            // V3 drivers are checked when the manifest recommends V3 or no V4 driver was found. A
            // V3 match then sets the type to V3 even if a V4 driver matched first. For example, a
            // V3 model with both installed ends as V3.
            if (PlatformVersion.Equals("V3") || !RecommendedDriverFound)
            {
                foreach (var V3DriverNameWithPdl in DriverNames)
                {
                    if (_InstalledObrefenPrinterDrivers.Where(d => (d.Item1.Contains(V3DriverNameWithPdl.Item2) || d.Item1.Contains("Obrefen GPD")) && d.Item3.Equals("3")).Count() > 0)
                    {
                        this._installedDriverTypes = InstalledDriverTypes.V3;
                        RecommendedDriverFound = true;
                        break;
                    }
                }
                // A V3 generic driver counts whatever the manifest lists, so it can set V3 even
                // after the loop found nothing.
                if (_InstalledObrefenPrinterDrivers.Where(d => (d.Item1.Contains("Obrefen Global Print Driver ") || d.Item1.Contains("Obrefen GPD")) && d.Item3.Equals("3")).Count() > 0)
                {
                    this._installedDriverTypes = InstalledDriverTypes.V3;
                    RecommendedDriverFound = true;
                }
            }

            TalriraLogger.Instance.LogMessage(string.Format("CheckIfRequiredDriversInstalled Required driver found {0} and Driver Type {1}", RecommendedDriverFound, _installedDriverTypes));

            // When nothing matches, this returns false and _installedDriverTypes keeps its earlier
            // value.
            return RecommendedDriverFound;
        }

        /// <summary>
        /// Returns (IP address, model name) for one PnP device instance. Both stay empty when no
        /// manufacturer entry matches or when the query fails.
        /// </summary>
        private static Tuple<string, string> getPnpDevicePropertyByInstanceID(string instanceId)
        {
            string ipAddress = string.Empty;
            string modelName = string.Empty;
            try
            {
                // EscapeSingleQuotedStringContent doubles any single quote in the id, so it stays
                // inside the quoted literal. The PowerShell filter keeps only Data values that
                // mention the IPP print path or one of the manufacturer prefixes.
                var getInstancePropertyCmd = string.Format(@"Get-PnpDeviceProperty -InstanceID '{0}'| where {{$_.Data -like ""*Ipp/print*"" -or $_.Data -like ""*MFG:Obrefen*"" -or $_.Data -like ""*MANUFACTURER:Obrefen*"" -or $_.Data -like ""*MFG:Lexmark*"" -or $_.Data -like ""*MANUFACTURER:Lexmark*""}} | select Data", CodeGeneration.EscapeSingleQuotedStringContent(instanceId));
                Collection<PSObject> InstanceProperties = PowerShellHelper.Instance.GetQueryResults(getInstancePropertyCmd);
                var obrefenMatchedProperties = InstanceProperties.Where(d => d.ToString().Contains(@"MFG:Obrefen") || d.ToString().Contains(@"MANUFACTURER:Obrefen") || d.ToString().Contains(@"MFG:Lexmark") || d.ToString().Contains(@"MANUFACTURER:Lexmark"));

                // The properties are parsed only if at least one manufacturer string names Obrefen
                // or Lexmark; otherwise both fields come back empty.
                if (obrefenMatchedProperties.Count() > 0)
                {
                    bool isFirstTime = false;
                    foreach (PSObject Propertyobj in InstanceProperties)
                    {
                        var propertiesString = Propertyobj.ToString();

                        // The isFirstTime flag lets only the first entry with the IPP print path
                        // supply the address. The match is case-sensitive, on lowercase
                        // "ipp/print".
                        if (propertiesString.Contains(@"ipp/print") && !isFirstTime)
                        {
                            isFirstTime = true;
                            // A bracketed value is read as IPv6: "IPP/print/[h::1]:80" gives
                            // "h::1". Otherwise, "IPP/print/a.b.c.d:80" splits on '/' into "IPP",
                            // "print" and "a.b.c.d:80", and the part before ':' gives "a.b.c.d".
                            if (propertiesString.Contains(@"[") && propertiesString.Contains(@"]"))
                            {
                                // V6 retrun Data like  IPP/print/[<ipv6 address>]:80
                                //Split the string and store Splitted index values in string array.
                                ipAddress = propertiesString.Split(new[] { '[' })?[1].Split(new[] { ']' })?[0];
                            }
                            else
                            {
                                // V4 retrun Data like  IPP/print/<ipv4 address>:80
                                //Split the string and store Splitted index values in string array.
                                ipAddress = propertiesString.Split(new[] { '/' })?[2].Split(new[] { ':' })?[0];
                            }
                        }
                        else if (propertiesString.Contains(@"MFG:Obrefen") || propertiesString.Contains(@"MANUFACTURER:Obrefen") || propertiesString.Contains(@"MFG:Lexmark") || propertiesString.Contains(@"MANUFACTURER:Lexmark"))
                        {
                            // A device ID string such as "MFG:X;MDL:Model 1;" splits on ';'. The
                            // part with MDL or MODEL, split on ':', yields the trimmed "Model 1".
                            // If several parts match, the last one wins.
                            var properties = propertiesString.Split(new[] { ';' });
                            foreach (var property in properties)
                            {
                                if (property.Contains("MDL") || property.Contains("MODEL"))
                                {
                                    modelName = property.Split(new[] { ':' })?[1]?.ToString().Trim();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("getPnpDevicePropertyByInstanceID Exception occurred. Error message: " + ex.GetType().Name + " : " + ex.Message);
            }
            // Partial results survive an exception. An address parsed before the failure is still
            // returned with an empty model.
            return new Tuple<string, string>(ipAddress, modelName);
        }

        private static bool IsIPV6Format(string QueueName)
        {

            Regex reg = new Regex(@"^\s*[0-9a-fA-F:]*|(\[\s*[0-9a-fA-F:]*\s*])\s*$");
            if (reg.IsMatch(QueueName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the PnP device behind a queue name and returns its address and model, its name and
        /// PID, or null when no device qualifies.
        /// </summary>
        private static Tuple<string, string> GetIPPQueueProperties(string QueueName)
        {
            string queueNameToMatch = QueueName;
            if (IsIPV6Format(queueNameToMatch))
            {
                // Removes the first and last characters and wraps the rest in wildcards. "[h::1]"
                // becomes "*h::1*", so the -like filter matches device names that contain the bare
                // address.
                queueNameToMatch = string.Format("*" + queueNameToMatch.Substring(1, queueNameToMatch.Length - 2) + "*");
            }
            // Using * seperator string to match the PortName entries in registry key
            var getIPPQueuePnpDeviceInstanceIDCmd = string.Format(@"Get-PnpDevice | Where-Object {{$_.name -like '{0}' }} | select Name,InstanceId", CodeGeneration.EscapeSingleQuotedStringContent(queueNameToMatch));
            //returns PSObject collection if there are any IPP port info Instances are available.
            Collection<PSObject> InstanceIds = PowerShellHelper.Instance.GetQueryResults(getIPPQueuePnpDeviceInstanceIDCmd);
            // Devices are taken in query order, and the first one that fits a branch decides the
            // result.
            foreach (PSObject obj in InstanceIds)
            {
                var instanceId = obj.Members["InstanceId"].Value?.ToString();

                // Network IPP devices are resolved to an address and model. USB devices with the
                // given vendor codes return the device name and the four characters after "PID_".
                if (instanceId.Contains(@"\IPP\"))
                {
                    return getPnpDevicePropertyByInstanceID(instanceId);
                }
                else if (instanceId.Contains("USB"))
                {
                    if (instanceId.Contains("0924") || instanceId.Contains("03A6"))
                    {
                        var name = obj.Members["Name"].Value?.ToString();
                        // Takes the four characters that follow "PID_". From
                        // "USB\VID_abcd&PID_1234\x" this yields "1234".
                        var pid = instanceId.Substring(instanceId.IndexOf(@"PID_") + 4, 4);

                        return new Tuple<string, string>(name, pid);
                    }
                }
            }

            // Returned when no device fits a branch, so the caller skips this queue.
            return null;
        }

        /// <summary>
        /// Lists local queues that use the IPP class driver on a USB port. Each tuple holds the
        /// three values from the matching USB device, then the printer name and the port name.
        /// </summary>
        public static List<(string, string, string, string, string)> GetLocalMachineUSBQueuesInfos()
        {
            var usbQueues = new List<(string, string, string, string, string)>();
            try
            {
                // The -like matches are case-insensitive in PowerShell, so "USB001" and "usb001"
                // both match "USB*".
                string PSShellCmd = "Get-printer | Where-Object {$_.DriverName -like \"Microsoft IPP Class Driver\" -and $_.portname -like \"USB*\"} | select name, portname";
                Collection<PSObject> printerResults = PowerShellHelper.Instance.GetQueryResults(PSShellCmd);
                List<(string, string, string)> usbConnectedDevices = DiscoveryHelper.GetUSBConnectedDeviceInfos();
                // Needs both connected devices and matching queues. Otherwise it returns an empty
                // list.
                if (usbConnectedDevices!=null && usbConnectedDevices.Count()>0 && printerResults != null && printerResults.Count > 0)
                {
                    foreach (PSObject printObj in printerResults) // Updating the deviceInfo with proper PID values 
                    {
                        var portName = printObj.Members["portname"].Value?.ToString();
                        // getting the USB device PID
                        var PrinterName = printObj.Members["name"].Value?.ToString();
                        // Matches a connected device by the queue's port name. A result whose
                        // Item1 is null has no match and is skipped.
                        var usbinfotuple = DiscoveryHelper.GetUSBInfoByPNPID(usbConnectedDevices, portName);

                        if (usbinfotuple.Item1!=null)
                        {
                            usbQueues.Add((usbinfotuple.Item1, usbinfotuple.Item2, usbinfotuple.Item3, PrinterName, portName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("DiscoveryHelper::GetLocalMachineUSBQueuesInfos Exception Occurred.Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }

            // An exception is logged, and whatever was collected before it is returned.
            return usbQueues;
        }

        /// <summary>
        /// After the shared wait, returns a copy of the dictionary. Callers can keep it as a
        /// snapshot and compare it with a later refresh, as InstallMSIPPClassDriver does.
        /// </summary>
        public Dictionary<string, Tuple<string, string>> GetInstalledObrefenIPPPrintQueueProperties()
        {
            var maxRetry = 0;
            while (_installedDriverQueryInprogress && maxRetry <= 10)
            {
                TalriraLogger.Instance.LogMessage(string.Format("InstallationHelper::GetInstalledObrefenIPPPrintQueueProperties waiting.. _installedDriverQueryInprogress {0}", _installedDriverQueryInprogress));
                maxRetry++;
                Task.Delay(1000).Wait();
            }

            return InstalledObrefenIPPPrintQueueProperties.ToDictionary(item => item.Key, item => item.Value);
        }

        public void CheckAndUpdateInstalledObrefenIPPPrintQueueProperties()
        {
            // Clearing the shared dictionary first means a reader during the refresh can see it
            // empty or partly filled.
            InstalledObrefenIPPPrintQueueProperties.Clear();

            string powerShellCmd = string.Format("Get-Printer | Where-Object {{$_.DriverName -like \"Microsoft IPP Class Driver\"}} | select name");
            Collection<PSObject> queues = PowerShellHelper.Instance.GetQueryResults(powerShellCmd);
            List<Task> tasks = new List<Task>();

            foreach (var queue in queues)
            {
                // Each IPP class queue is resolved on its own task, because every lookup runs
                // further PowerShell queries.
                var task = Task.Run(() =>
                {
                    var queueName = queue.Members["Name"].Value.ToString();
                    var getQueueProperties = GetIPPQueueProperties(queueName);

                    if (getQueueProperties != null)
                    {
                        lock (InstalledObrefenIPPPrintQueueProperties)
                        {
                            // A queue name is added once. A result with an empty first value, such
                            // as a network device with no IPP print entry, is not added.
                            if (getQueueProperties?.Item1 != string.Empty && !InstalledObrefenIPPPrintQueueProperties.ContainsKey(queueName))
                            {
                                TalriraLogger.Instance.LogMessage("Installed IPP Queues --> CheckAndUpdateInstalledObrefenIPPPrintQueueProperties: Queue Name: '" + queueName + "' IPAddress:'" + getQueueProperties.Item1 +"' ModelName:'"+ getQueueProperties.Item2 + "'");
                                InstalledObrefenIPPPrintQueueProperties.Add(queueName, new Tuple<string, string>(getQueueProperties.Item1, getQueueProperties.Item2));
                            }
                        }
                    }
                });

                tasks.Add(task);
            }

            if (tasks.Count > 0)
            {
                // Blocks until every lookup has finished, so the USB pass below runs only against
                // a completed set.
                Task.WhenAll(tasks).Wait();
            }

            // USB queues are added after the parallel lookups have finished, so no lock is needed.
            // A queue that the lookups already added takes its USB port and product ID.
            var usbConnectedPrinters = GetLocalMachineUSBQueuesInfos();
            foreach (var printer in usbConnectedPrinters)
            {
                TalriraLogger.Instance.LogMessage("Installed IPP usb Queues --> CheckAndUpdateInstalledObrefenIPPPrintQueueProperties: Queue Name: '" + printer.Item4 + "' PortName:'" + printer.Item5 + "' Pid:'" + printer.Item2 + "'");
                // The indexer adds a new entry or overwrites an existing one, giving (port name,
                // PID).
                InstalledObrefenIPPPrintQueueProperties[printer.Item4] = new Tuple<string, string>(printer.Item5, printer.Item2);
            }
        }


        /// <summary>
        /// Uses substring matching, so "X" also matches "X PCL6". Returns the first match's packed
        /// version, or null when no entry matches.
        /// </summary>
        public ulong? CurrentlyInstalledDriverVersion(string DriverName)
        {
            return _InstalledObrefenPrinterDrivers.Where(d => d.Item1.Contains(DriverName)).ToList().FirstOrDefault()?.Item4;
        }

        /// <summary>
        /// Builds the installed-driver summary for one model. Elevated runs and IPP-only
        /// environments report the IPP class driver without looking at installed drivers. Other
        /// runs wait for the driver query, then set the V3 and V4 flags per PDL.
        /// </summary>
        public IinstalledDriverPDLQueueData GetInstalledDriverPDLAndQueueData(string ModelName, XElement modelinfo, DiscoveryTypes discoveryType)
        {
            IinstalledDriverPDLQueueData thisDriverInfo = new installedDriverPDLQueueData();

            if (ProcessHelper.IsAppRunningAsAdmin() || _dradaTiaServices.IsIPPOnlySupportedEnvironment())
            {
                thisDriverInfo.RecommendedDriverFound = true;
                thisDriverInfo.InstalledDriverTypes = InstalledDriverTypes.MSIPP;
                // The IPP class queue is marked as installed only when all four conditions hold:
                // the inbox INF exists, the manifest supports an IPP queue for the model, IPP
                // queue installs are allowed, and the printer came from network discovery.
                if (_MSIPPDriverFound && _dradaTiaServices.Manifest.CheckIfIPPQueueSupported(modelinfo) && _dradaTiaServices.AllowIPPQueueInstall && discoveryType == DiscoveryTypes.NetworkDiscovery)
                {
                    thisDriverInfo.HasMSIPPBeenInstalled = true;
                }
            }
            else
            {
                // Waits for the start-up driver query, or for about 11 seconds, before reading the
                // driver list.
                var maxRetry = 0;
                while (_installedDriverQueryInprogress && maxRetry <= 10)
                {
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationHelper::GetInstalledDriverPDLAndQueueData waiting.. _installedDriverQueryInprogress {0}", _installedDriverQueryInprogress));
                    maxRetry++;
                    Task.Delay(1000).Wait();
                }

                // An empty driver list leaves every flag at its default, and only the IPP check
                // below can mark a driver as found.
                if (_InstalledObrefenPrinterDrivers.Count > 0)
                {
                    // Besides its result, this call updates _installedDriverTypes, which is copied
                    // into the summary further down.
                    thisDriverInfo.RecommendedDriverFound = CheckIfRequiredDriversInstalled(ModelName, modelinfo);
                    var DriverNames = new List<Tuple<string, string>>();
                    if (modelinfo != null)
                    {
                        DriverNames = _dradaTiaServices.Manifest.GetV3DriverNamesWithPdlInfo(modelinfo);
                    }
                    var DriverNameWithoutObrefenKeyword = ModelName.Contains("Obrefen ") ? ModelName.Substring(6) : ModelName;
                    // Each V4 flag needs a name match as in CheckIfRequiredDriversInstalled, the
                    // PDL label compared in lower case, and MajorVersion "4".
                    thisDriverInfo.HasV4PSBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                    {
                        if (d.Item1.Contains(ModelName) || d.Item1.Contains(DriverNameWithoutObrefenKeyword))
                        {
                            if (d.Item2.ToLower() == "ps")
                            {
                                return d.Item3.Equals("4");
                            }
                        }
                        return false;
                    }).Count() > 0;
                    thisDriverInfo.HasV4PCL6BeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                    {
                        if (d.Item1.Contains(ModelName) || d.Item1.Contains(DriverNameWithoutObrefenKeyword))
                        {
                            if (d.Item2.ToLower() == "pcl6")
                            {
                                return d.Item3.Equals("4");
                            }
                        }
                        return false;
                    }).Count() > 0;
                    thisDriverInfo.HasV4PCLmBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                    {
                        if (d.Item1.Contains(ModelName) || d.Item1.Contains(DriverNameWithoutObrefenKeyword))
                        {
                            if (d.Item2.ToLower() == "pclm")
                            {
                                return d.Item3.Equals("4");
                            }
                        }
                        return false;
                    }).Count() > 0;
    
                    // V3 flags start false, so a manifest entry whose PDL is not ps, pcl6 or pclm
                    // leaves them false.
                    thisDriverInfo.HasV3PCL6BeenInstalled = thisDriverInfo.HasV3PCLmBeenInstalled = thisDriverInfo.HasV3PSBeenInstalled = false;
                    if (DriverNames.Count > 0)
                    {
                        foreach (var V3DriverNameWithPdl in DriverNames)
                        {
                            // The PDL text from the manifest is compared exactly, so only
                            // lowercase "ps", "pcl6" and "pclm" select a branch. Later entries
                            // with the same PDL overwrite the flag set by earlier ones.
                            if (V3DriverNameWithPdl.Item1.Equals("ps"))
                            {
                                thisDriverInfo.HasV3PSBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                                {
                                    if (d.Item1.Contains(V3DriverNameWithPdl.Item2) || d.Item1.Contains("Obrefen GPD"))
                                    {
                                        if (d.Item2.ToLower() == "ps")
                                        {
                                            return d.Item3.Equals("3");
                                        }
                                    }
                                    return false;
                                }).Count() > 0;
                            }
                            else if (V3DriverNameWithPdl.Item1.Equals("pcl6"))
                            {
                                thisDriverInfo.HasV3PCL6BeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                                {
                                    if (d.Item1.Contains(V3DriverNameWithPdl.Item2) || d.Item1.Contains("Obrefen GPD"))
                                    {
                                        if (d.Item2.ToLower() == "pcl6")
                                        {
                                            return d.Item3.Equals("3");
                                        }
                                    }
                                    return false;
                                }).Count() > 0;
                            }
                            else if (V3DriverNameWithPdl.Item1.Equals("pclm"))
                            {
                                thisDriverInfo.HasV3PCLmBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d => (d.Item1.Contains(V3DriverNameWithPdl.Item2) || d.Item1.Contains("Obrefen GPD")) && d.Item3.Equals("3")).Count() > 0;
                            }
                        }
                    }
                    else
                    {
                        // With no V3 names from the manifest, only the generic V3 drivers are
                        // checked, one flag per PDL label.
                        thisDriverInfo.HasV3PSBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                        {
                            if (d.Item1.Contains("Obrefen Global Print Driver") || d.Item1.Contains("Obrefen GPD"))
                            {
                                if (d.Item2.ToLower() == "ps")
                                {
                                    return d.Item3.Equals("3");
                                }
                            }
                            return false;
                        }).Count() > 0;

                        thisDriverInfo.HasV3PCL6BeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                        {
                            if (d.Item1.Contains("Obrefen Global Print Driver") || d.Item1.Contains("Obrefen GPD"))
                            {
                                if (d.Item2.ToLower() == "pcl6")
                                {
                                    return d.Item3.Equals("3");
                                }
                            }
                            return false;
                        }).Count() > 0;

                        thisDriverInfo.HasV3PCLmBeenInstalled = _InstalledObrefenPrinterDrivers.Where(d =>
                        {
                            if (d.Item1.Contains("Obrefen Global Print Driver") || d.Item1.Contains("Obrefen GPD"))
                            {
                                if (d.Item2.ToLower() == "pclm")
                                {
                                    return d.Item3.Equals("3");
                                }
                            }
                            return false;
                        }).Count() > 0;
                    }

                    // True when any of the six V3 or V4 PDL flags is set.
                    thisDriverInfo.HasFoundV3orV4 = new bool[]{ thisDriverInfo.HasV3PSBeenInstalled, thisDriverInfo.HasV3PCL6BeenInstalled,
                        thisDriverInfo.HasV3PCLmBeenInstalled, thisDriverInfo.HasV4PSBeenInstalled, thisDriverInfo.HasV4PCL6BeenInstalled,
                        thisDriverInfo.HasV4PCLmBeenInstalled}.Where(b => b).Count() > 0;

                    thisDriverInfo.InstalledDriverTypes = this.GetInstalledDriverTypes();
                    TalriraLogger.Instance.LogMessage(string.Format("GetInstalledDriverPDLAndQueueData Recommended Driver found {0} , Driver Type {1}, ", thisDriverInfo.RecommendedDriverFound, thisDriverInfo.InstalledDriverTypes) +
                        string.Format(" V3PSFound {0}, V3PCL6Found {1}, V3PCLmFound {2}, ", thisDriverInfo.HasV3PSBeenInstalled, thisDriverInfo.HasV3PCL6BeenInstalled, thisDriverInfo.HasV3PCLmBeenInstalled) +
                                          string.Format("V4PSFound {0}, V4PCL6Found {1}, V4PCLmFound {2}", thisDriverInfo.HasV4PSBeenInstalled, thisDriverInfo.HasV4PCL6BeenInstalled, thisDriverInfo.HasV4PCLmBeenInstalled));

                }

                // On the non-elevated path the IPP class queue also counts as a found driver. This
                // sets RecommendedDriverFound even when no installed driver matched.
                if (_MSIPPDriverFound && _dradaTiaServices.Manifest.CheckIfIPPQueueSupported(modelinfo) && _dradaTiaServices.AllowIPPQueueInstall && discoveryType == DiscoveryTypes.NetworkDiscovery)
                {
                    thisDriverInfo.HasMSIPPBeenInstalled = true;
                    thisDriverInfo.RecommendedDriverFound = true;
                }


            }
            return thisDriverInfo;
        }

        /// <summary>
        /// If a V3 generic driver with the needed PDL is installed, this replaces driverName with
        /// the base name of the newest V3 driver that has that PDL.
        /// </summary>
        public void CheckAndUpdateDriverNameIfRequired(PrileRen.Enums.PDL pdl, ref string driverName)
        {
            if (_InstalledObrefenPrinterDrivers.Where(d =>
            {
                if (d.Item1.Contains("Obrefen GPD"))
                {
                    // Only PDL.PS maps to the "PS" label. Every other PDL maps to "PCL6".
                    if (d.Item2 == (PDL.PS == pdl ? "PS" : "PCL6"))
                    {
                        return d.Item3 == "3";
                    }
                }
                return false;
            }).ToList().Count() > 0)
            {
                // Picks the highest packed version among all V3 drivers with the needed label, not
                // only the generic ones. "Name,a,b" splits into three parts.
                string[] nameElements = _InstalledObrefenPrinterDrivers.Where(d => d.Item2 == (PDL.PS == pdl ? "PS" : "PCL6") && d.Item3 == "3").ToList().OrderByDescending(item => item.Item4).ToList().FirstOrDefault().Item1.Split(new char[] { ',' });
                // The name changes only when there are exactly three parts, and then it becomes
                // the first part. Otherwise driverName is left as passed.
                if (nameElements.Length == 3)
                {
                    driverName = nameElements[0];
                }
            }
        }

        /// <summary>
        /// Clears only DesktopStatus. The static caches and _installedDriverTypes are left as they
        /// are.
        /// </summary>
        public void Reset()
        {
            DesktopStatus = null;
        }

        /// <summary>
        /// The key must end the name or be followed by a space. With key " PCL", the name "X PCL6"
        /// fails both tests, so " PCL" cannot claim PCL6 or PCLm names.
        /// </summary>
        private bool DriverNamedWithPdl(string drivername, string key)
        {
            return drivername.EndsWith(key) || drivername.Contains(key + " ");
        }

        /// <summary>
        /// Requires spaces on both sides of GPD, so "X GPD PS" matches and "XGPD" does not.
        /// </summary>
        public bool IsDriverGpd(string sDriverName)
        {
            return (sDriverName.Contains("Global Print Driver") || sDriverName.Contains(" GPD "));
        }

        // Determine the printer driver's PDL based on its name

        public PrileRen.Enums.PDL GetPDLFromDriverName(string sDriverName)
        {
            // Drivers listed as alternates in the manifest take their PDL from the DriverPdl
            // attribute. A missing value or a value that does not parse falls back to PS.
            // Enum.TryParse without ignoreCase is case-sensitive.
            if (_dradaTiaServices.Manifest.TryGetAlternateDriverNames(sDriverName, out XElement altDriver))
            {
                if (!Enum.TryParse(altDriver.Attribute("DriverPdl")?.Value, out PDL driverPdl))
                    driverPdl = PDL.PS;
                return driverPdl;
            }
            else
            {
                // Cuts a trailing bracketed suffix before the PDL tests. "Model PS - [x]" becomes
                // "Model PS".
                if (sDriverName.EndsWith("]"))
                {
                    sDriverName = sDriverName.Substring(0, sDriverName.IndexOf(" - ["));
                }
                // The tests run in order and the first match wins. "X PCL6" skips " PS" and " PCL"
                // and " PCLm", then matches " PCL6". A name matching none of them gives PDL.None.
                if (DriverNamedWithPdl(sDriverName, " PS"))
                {
                    return PrileRen.Enums.PDL.PS;
                }
                if (DriverNamedWithPdl(sDriverName, " PCL"))
                {
                    return PrileRen.Enums.PDL.PCL;
                }
                if (DriverNamedWithPdl(sDriverName, " PCLm"))
                {
                    return PrileRen.Enums.PDL.PCLm;
                }
                if (DriverNamedWithPdl(sDriverName, " PCL6"))
                {
                    return PrileRen.Enums.PDL.PCL6;
                }
                if (DriverNamedWithPdl(sDriverName, " PDF"))
                {
                    return PrileRen.Enums.PDL.PDF;
                }

                return PrileRen.Enums.PDL.None;
            }
        }

        /// <summary>
        /// Matching ignores case, so "PCLm" and "pclm" both give PDL.PCLm. Unknown text gives
        /// PDL.None.
        /// </summary>
        public static PDL GetPDLFromString(string pdl)
        {
            switch (pdl.ToLower())
            {
                case "ps":
                    return PDL.PS;

                case "pcl":
                    return PDL.PCL;

                case "pcl6":
                    return PDL.PCL6;

                case "pdf":
                    return PDL.PDF;

                case "pclm":
                    return PDL.PCLm;

                case "xps":
                    return PDL.XPS;
                default:
                    return PDL.None;
            }
        }


        /// <summary>
        /// Only "v3", in any case, gives V3. Every other value, unknown text included, gives V4.
        /// </summary>
        public static PlatformVersion GetPlatformVersionFromString(string platform)
        {
            switch (platform.ToLower())
            {
                case "v3":
                    return PlatformVersion.V3;

                case "v4":
                    return PlatformVersion.V4;

                default:
                    return PlatformVersion.V4;
            }
        }

        /// <summary>
        /// Alternate drivers are V4 only when DriverPlatform is exactly "V4". Other names are V4
        /// only if they contain " V4 " with spaces on both sides. Everything else is V3.
        /// </summary>
        public PlatformVersion GetPlatformVersionFromDriverName(string sDriverName)
        {
            if (_dradaTiaServices.Manifest.TryGetAlternateDriverNames(sDriverName, out XElement altDriver))
            {
                if (altDriver.Attribute("DriverPlatform")?.Value == "V4")
                {
                    return PlatformVersion.V4;
                }
                return PlatformVersion.V3;
            }

            if (sDriverName.Contains(" V4 "))
            {
                return PlatformVersion.V4;
            }
            return PlatformVersion.V3;
        }

        /// <summary>
        /// Returns the first subkey under the given HKCU path whose name fits the pattern, opened
        /// for reading, or null. The caller owns the returned key and should dispose it.
        /// </summary>
        private static RegistryKey ScanForDesktopKey(string path)
        {
            // Matches "Obrefen Print Experience" or "Obrefen Desktop Print Experience" followed by
            // version characters. The first matching subkey wins.
            Regex DesktopNameEx = new Regex("Obrefen (Desktop )?Print Experience (\\d|\\.)*");
            // A missing path yields null from OpenSubKey, and the null-conditional turns that into
            // a null result.
            string[] subkeys = Registry.CurrentUser.OpenSubKey(path)?.GetSubKeyNames();
            if (subkeys == null)
                return null;

            foreach (string name in subkeys)
            {
                if (DesktopNameEx.IsMatch(name))
                {
                    return Registry.CurrentUser.OpenSubKey(path + "\\" + name);
                }
            }
            return null;
        }

        /// <summary>
        /// Scans once per process and caches the result in the static fields. Later calls return
        /// the cached value whatever pattern list they pass.
        /// </summary>
        public static bool IsPostscriptPassthroughRecommended(List<string> PassthroughRecommendedPatternList)
        {
            try
            {
                if (!usePublishingcache)
                {
                    // The cache flag is set before the scan. If the scan throws, later calls
                    // return the unchanged usePublishing value without scanning again.
                    usePublishingcache = true;
                    // Checks the 64-bit uninstall view and then the WOW6432Node view. The second
                    // is read only when the first finds no match.
                    usePublishing = HasInstalledPassthroughTrigger(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", PassthroughRecommendedPatternList) ||
                            HasInstalledPassthroughTrigger(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", PassthroughRecommendedPatternList);

                    TalriraLogger.Instance.LogMessage(string.Format("IsPostscriptPassthroughRecommended {0}", usePublishing));
                }

                return usePublishing;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("IsPostscriptPassthroughRecommended Exception occurred.. Error message: " + ex.GetType().Name + " : " + ex.Message);
                return false;
            }
        }

        public static bool HasInstalledPassthroughTrigger(string keyLocation, List<string> PassthroughRecommendedPatternList)
        {
            // Each pattern is applied as a case-insensitive regular expression to the text of an
            // uninstall entry's DisplayName.
            var passthroughTriggers = PassthroughRecommendedPatternList.Select(t => new Regex(t, RegexOptions.IgnoreCase));
            // The callback returns true when any pattern matches the DisplayName value, and the
            // helper's result is returned as the answer.
            return RegistryHelper.IterateRegistryKeys(Registry.LocalMachine, keyLocation, "DisplayName", (path, key, val) =>
            {
                var display = Convert.ToString(val);
                if (passthroughTriggers.Any(t => t.IsMatch(display)))
                {
                    TalriraLogger.Instance.LogMessage(string.Format("HasInstalledPassthroughTrigger path={0} key={1} val={2} matched!", path, key, val));
                    return true;
                }
                return false;
            });
        }



        /// <summary>
        /// Install MS IPP Class Driver
        /// </summary>
        public bool InstallMSIPPClassDriver(IInstallationItem  installationItem)
        {
            // The address is chosen in order: manual address, then DNS name, then IP address.
            var address = installationItem.PrinterItem.ManualAddress;
            if (string.IsNullOrEmpty(address)) // If manual Address is not used
            {
                address = installationItem.PrinterItem.deviceInfo.DNSAddress ?? installationItem.PrinterItem.deviceInfo.IPAddress;
            }
            // When name mapping fails, the DNS name falls back to the address. The IP becomes the
            // known device IP if the address was the DNS name, and otherwise the address itself.
            if (!MiviRa.Utils.DeviceDiscoveryHelper.MapNetworkName(address, out var dnsName, out var resolvedIpAddress))
            {
                dnsName = address;
                if (address == installationItem.PrinterItem.deviceInfo.DNSAddress)
                {
                    resolvedIpAddress = installationItem.PrinterItem.deviceInfo.IPAddress ?? address;
                }
                else
                {
                    resolvedIpAddress = address;
                }
            }

            // The resolved names are written back to the device info, which the rest of the method
            // reads.
            installationItem.PrinterItem.deviceInfo.DNSAddress = dnsName;
            installationItem.PrinterItem.deviceInfo.IPAddress = resolvedIpAddress;
            TalriraLogger.Instance.LogMessage("InstallMSIPPClassDriver IPAddress : " + resolvedIpAddress + ", DNSAddress : " + dnsName);


            var returnValue = false;

            
            // Get a unique Queue name using the auto-create driver name
            if (installationItem.PrinterItem.deviceInfo.IPAddress.ToLower().StartsWith("usb"))
            {
                // An IP that starts with "usb", in any case, is treated as a USB printer. Its
                // queue gets a unique generated name and is bound to the device PNPID.
                var queueName = _dradaTiaServices.QueueService.CreateUniqueQueueName(installationItem.PrinterItem.deviceInfo.Name, installationItem.PrinterItem.ModelName, PrileRen.Enums.PDL.None);
                installationItem.PrinterItem.QueueToInstall.Name = queueName;

                returnValue = Installation.AddQueue(queueName, "Microsoft IPP Class Driver", dnsName ?? resolvedIpAddress, installationItem.PrinterItem.deviceInfo.PNPID);
                if (returnValue)
                {
                    DiscoveryHelper.SetLocalMachineUSBQueuesInfos(installationItem.PrinterItem.deviceInfo.PNPID, installationItem.PrinterItem.deviceInfo.PID, installationItem.PrinterItem.deviceInfo.ModelName, queueName);
                    // After a successful USB add, the queue is recorded for USB lookups and the
                    // IPP queue cache is rebuilt.
                    CheckAndUpdateInstalledObrefenIPPPrintQueueProperties();
                }
            }
            else
            {
                // The snapshot taken before adding lets the method tell which queue the add
                // created.
                var oldInstalledObrefenIPPPrintQueueProperties = _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties();
                var hostOrIp = installationItem.PrinterItem.deviceInfo.DNSAddress;
                if (string.IsNullOrEmpty(installationItem.PrinterItem.deviceInfo.DNSAddress))
                {
                    hostOrIp = installationItem.PrinterItem.deviceInfo.IPAddress;
                }
                // The queue is added by host name, or by IP when there is no DNS name. The new
                // queue's name is not returned, so it is found by comparing the caches.
                Installation.AddIPPPrintQueue(hostOrIp);
                _dradaTiaServices.InstallationHelperService.CheckAndUpdateInstalledObrefenIPPPrintQueueProperties();
                var newIPPPrintQueueProperties = _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties().Where(item => { return !oldInstalledObrefenIPPPrintQueueProperties.ContainsKey(item.Key); }).ToDictionary(item => item.Key, item => item.Value);

                var numberOfAddedDrivers = newIPPPrintQueueProperties.Count();
                // Success means exactly one new queue appeared. Zero new queues, or more than one,
                // counts as failure.
                returnValue = numberOfAddedDrivers.Equals(1);
                if (!returnValue)
                {
                    if (!string.IsNullOrEmpty(installationItem.PrinterItem.deviceInfo.DNSAddress) && !string.IsNullOrEmpty(installationItem.PrinterItem.deviceInfo.IPAddress))
                    {
                        // This is to handle a DNS name that can be accessible by Windows DNS service, but NOT accessible by Windows registry service (it may not be able to handle custom DNS like mDNS, NetBIOS).
                        // This error happens during Add-PrinterDriver
                        TalriraLogger.Instance.LogMessage("InstallMSIPPClassDriver Installation failed with hostname " + hostOrIp + ", now trying with ip " + installationItem.PrinterItem.deviceInfo.IPAddress);
                        // The retry uses the IP address and needs both a DNS name and an IP. It is
                        // compared against the original snapshot.
                        Installation.AddIPPPrintQueue(installationItem.PrinterItem.deviceInfo.IPAddress);
                        _dradaTiaServices.InstallationHelperService.CheckAndUpdateInstalledObrefenIPPPrintQueueProperties();
                        newIPPPrintQueueProperties = _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties().Where(item => { return !oldInstalledObrefenIPPPrintQueueProperties.ContainsKey(item.Key); }).ToDictionary(item => item.Key, item => item.Value);
                        numberOfAddedDrivers = newIPPPrintQueueProperties.Count();
                        returnValue = numberOfAddedDrivers.Equals(1);
                    }
                    if (!returnValue)
                    {
                        var error = string.Format("InstallMSIPPClassDriver Installed Obrefen IPP Queues properties returned {0}, {1}", numberOfAddedDrivers , (newIPPPrintQueueProperties != null? newIPPPrintQueueProperties.ToString():"")) + (newIPPPrintQueueProperties.Count()==0? "empty list": "more than one queue properties as a newly added queue");
                        TalriraLogger.Instance.LogMessage(error);
                        // On failure the queue name falls back to the model name, and the method
                        // returns before recording any operation or queue.
                        installationItem.PrinterItem.QueueToInstall.Name = installationItem.PrinterItem.printerModel.Name;
                        return returnValue;
                    }
                }
                
                // We found the added IPp Queue on registry now we can use this value for later stages of AddPrinterDriver
                installationItem.PrinterItem.QueueToInstall.Name = newIPPPrintQueueProperties.First().Key;
            }
            // Create the queue item in DRADATIA
            installationItem.CreatedQueue = installationItem.PrinterItem.QueueToInstall.Name;
            // Reached on the USB path even when AddQueue failed. The operation is then recorded
            // with a Failed status.
            installationItem.AddInstallationOperation(new InstallationItem.InstallationOperation()
            {
                OperationType = OperationType.CreateQueue,
                OperationStatus =  returnValue? InstallationStatus.Success : InstallationStatus.Failed,
                Text = installationItem.CreatedQueue
            });


            installationItem.PrinterItem.IPPQueueFoundOrIPPDisabled = true;

            // Registers the new queue with the queue service under the address chosen at the start
            // of the method.
            var newQInfo = new QueueStatus.QInfo();
            newQInfo.PrinterItem = installationItem.PrinterItem;
            newQInfo.DriverName = "Microsoft IPP Class Driver";
            newQInfo.Address = address;
            newQInfo.PrinterName = "";
            newQInfo.QueuePortName = "";
            newQInfo.DnsName = installationItem.PrinterItem.deviceInfo.DNSAddress ?? installationItem.PrinterItem.deviceInfo.IPAddress;
            newQInfo.QueueName = installationItem.PrinterItem.QueueToInstall.Name;

            _dradaTiaServices.QueueService.AddNewlyInstalledPrintQueue(newQInfo, newQInfo.Address);
            // The queue is added to the printer item only when it is not already present, so
            // repeated installs do not duplicate it.
            if (!installationItem.PrinterItem.AllQueues.Contains(installationItem.PrinterItem.QueueToInstall))
            {
                installationItem.PrinterItem.QueueToInstall.DriverName = newQInfo.DriverName;
                installationItem.PrinterItem.AddQueue(installationItem.PrinterItem.QueueToInstall);
            }

            return returnValue;
        }

        public bool InstallPrintQueue(IInstallationItem installationItem)
        {
            // When the installation data does not ask for a queue, the step reports success
            // without doing anything.
            if (!installationItem.CurrentInstallationData.InstallQueue)
            {
                return true;
            }
            var result = false;
            var portName = "";
            installationItem.PrinterItem.PrinterOptions.SelectedPDL = installationItem.PrinterItem.DriverToInstall.DriverPdl;
            installationItem.PrinterItem.PrinterOptions.SelectedPlatformVersion = installationItem.PrinterItem.DriverToInstall.PlatformVersion;
            // Starts as true. Port creation failures, AddQueue failures and exceptions set it to
            // false, and it is recorded as the operation status.
            result = true;
            string ip;
            // USB queues reuse the port held in DNSAddress and skip name resolution and port
            // creation.
            if (installationItem.PrinterItem.deviceInfo.DiscoverMethod == DiscoveryTypes.USBDiscovery)
            {
                portName = installationItem.PrinterItem.deviceInfo.DNSAddress; // dns name is port name in case of USB
                ip = "USB";
            }
            else
            {
                ip = installationItem.PrinterItem.ManualAddress;
                if (string.IsNullOrEmpty(ip)) // If manual Address is not used
                {
                    ip = installationItem.PrinterItem.deviceInfo.DNSAddress ?? installationItem.PrinterItem.deviceInfo.IPAddress;
                }

                // Resolves the name with the same fallbacks as InstallMSIPPClassDriver before
                // building the port.
                if (!MiviRa.Utils.DeviceDiscoveryHelper.MapNetworkName(ip, out var dnsName, out var resolvedIpAddress))
                {
                    dnsName = ip;
                    if (ip == installationItem.PrinterItem.deviceInfo.DNSAddress)
                    {
                        resolvedIpAddress = installationItem.PrinterItem.deviceInfo.IPAddress ?? ip;
                    }
                    else
                    {
                        resolvedIpAddress = ip;
                    }
                }

                installationItem.PrinterItem.deviceInfo.DNSAddress = dnsName;
                installationItem.PrinterItem.deviceInfo.IPAddress = resolvedIpAddress;

                //Add the printer port with DNS address
                var portAdd = "X_" + (dnsName ?? ip).Replace('.', '_');
                string portStatus = string.Empty;
                // The port name is "X_" plus the name with dots replaced, so "host.example" gives
                // "X_host_example". GetPortName returns the port to use and can change result and
                // portStatus through its ref parameters.
                portName = InstallationHelper.GetPortName(portAdd, ref result, ref portStatus);
                installationItem.QueueStatusDescription = portStatus;


                // A failed port add marks the step failed but does not stop it, so queue creation
                // is still attempted.
                if (!Installation.AddPort(portName, installationItem.PrinterItem.deviceInfo.DNSAddress ?? installationItem.PrinterItem.deviceInfo.IPAddress, out var err))
                {
                    installationItem.QueueStatusDescription = "Add PrinterPort failed with port:" + portName + "," + err;
                    installationItem.QueueFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_CREATE_PORT_2_0");
                    TalriraLogger.Instance.LogMessage("InstallationHelperService:: InstallPrintQueue Failed to create port");
                    result = false;
                }
            }

            var qService = _dradaTiaServices.QueueService;
            var p = installationItem.PrinterItem;
            // Trailing spaces are trimmed first. An empty or already used name is then replaced
            // with a unique generated one.
            p.QueueToInstall.Name = p.QueueToInstall.Name?.TrimEnd();
            TalriraLogger.Instance.LogMessage("InstallPrintQueue printerItem.QueueToInstall.Name=" + p.QueueToInstall.Name);
            if (string.IsNullOrEmpty(p.QueueToInstall.Name))
                p.QueueToInstall.Name = qService.CreateUniqueQueueName(p.deviceInfo.Name, p.ModelName, p.PrinterOptions.SelectedPDL);
            else if (qService.IsQueueNameAlreadyUsed(p.QueueToInstall.Name))
                p.QueueToInstall.Name = qService.CreateUniqueQueueName(p.deviceInfo.Name, p.ModelName, p.PrinterOptions.SelectedPDL);
            TalriraLogger.Instance.LogMessage("InstallPrintQueue for " + p.deviceInfo.Name + " model " + p.ModelName + ":" + p.QueueToInstall.Name);
            try
            {
                string driverName = p.DriverToInstall.Name;


                // For a non-elevated run, when a recommended driver was found or a custom install
                // is in progress, a V3 driver name may be swapped for the newest installed V3
                // driver base name.
                if (!ProcessHelper.IsAppRunningAsAdmin())
                {
                    if (p.installedDriverPDLQueueData.RecommendedDriverFound || (installationItem.CurrentInstallationData.CustomInstall && !p.installedDriverPDLQueueData.RecommendedDriverFound))
                    {
                        if (p.DriverToInstall.PlatformVersion == PlatformVersion.V3)
                        {
                            CheckAndUpdateDriverNameIfRequired(p.DriverToInstall.DriverPdl, ref driverName);
                        }
                    }
                }
                // A false return from AddQueue fails this step as an exception does.
                if (!Installation.AddQueue(p.QueueToInstall.Name, driverName, portName, p.deviceInfo.PNPID))
                {
                    // The failure path is the catch below, which records the status text and sets
                    // result to false.
                    throw new InvalidOperationException("AddQueue failed");
                }
                var newQInfo = new QueueStatus.QInfo();
                newQInfo.PrinterItem = p;
                newQInfo.DriverName = driverName;
                newQInfo.Address = ip;
                // USB queues store an empty DNS name and are also recorded for later USB queue
                // lookups.
                if (ip == "USB")
                {
                    newQInfo.DnsName = "";
                    DiscoveryHelper.SetLocalMachineUSBQueuesInfos(installationItem.PrinterItem.deviceInfo.PNPID, installationItem.PrinterItem.deviceInfo.PID, installationItem.PrinterItem.deviceInfo.ModelName, p.QueueToInstall.Name);
                }
                else
                {
                    newQInfo.DnsName = installationItem.PrinterItem.deviceInfo.DNSAddress ?? installationItem.PrinterItem.deviceInfo.IPAddress;
                }
                newQInfo.PrinterName = "";
                newQInfo.QueueName = p.QueueToInstall.Name;
                newQInfo.QueuePortName = portName;

                _dradaTiaServices.QueueService.AddNewlyInstalledPrintQueue(newQInfo, newQInfo.Address);
                if (!installationItem.PrinterItem.AllQueues.Contains(installationItem.PrinterItem.QueueToInstall))
                {
                    installationItem.PrinterItem.QueueToInstall.DriverName = newQInfo.DriverName;
                    installationItem.PrinterItem.AddQueue(installationItem.PrinterItem.QueueToInstall);
                }
            }
            catch (Exception printerEx)
            {
                // The status text and the log line capture the queue, driver and port names so the
                // failure can be traced.
                installationItem.QueueStatusDescription = string.Format("InstallPrintQueue Exception occurred while calling Add-IPrinterItem DeviceID={0} DriverName={1} PortName={2}: {3} {4}",
                    p.QueueToInstall.Name, p.DriverToInstall.Name, portName, printerEx.Message, printerEx.HResult);
                TalriraLogger.Instance.LogMessage("InstallPrintQueue Exception occurred while calling Add-IPrinterItem DeviceID=" + p.QueueToInstall.Name + " DriverName=" + p.DriverToInstall.Name + " PortName=" + portName + ": " + printerEx.Message);
                result = false;
            }

            // A queue whose driver is reported as unsupported is renamed through WMI to a unique
            // name built from the manifest model name. The new name is kept only if a
            // Win32_Printer with the old name is found.
            if (qService.IsUnsupportedDriver(p.QueueToInstall.Name))
            {
                string queueName = qService.CreateUniqueQueueName(p.deviceInfo.Name, p.PrinterModelInfoFromManifest.Element("Name").Value, p.PrinterOptions.SelectedPDL);
                using ManagementObjectSearcher myPrinters = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
                using ManagementObjectCollection printers = myPrinters.Get();
                foreach (ManagementObject currentPrinter in printers)
                {
                    if (currentPrinter["name"].ToString() == p.QueueToInstall.Name)
                    {
                        currentPrinter.InvokeMethod("RenamePrinter", new object[] { queueName });
                        p.QueueToInstall.Name = queueName;
                        break;
                    }
                }
            }
            // Create the queue item in DRADATIA
            installationItem.CreatedQueue = p.QueueToInstall.Name;
            // The operation is recorded whether the step succeeded or failed, using the final
            // queue name after any rename.
            installationItem.AddInstallationOperation(new InstallationItem.InstallationOperation()
            {
                OperationType = OperationType.CreateQueue,
                OperationStatus = result ? InstallationStatus.Success : InstallationStatus.Failed,
                Text = installationItem.CreatedQueue
            });
            return result;
        }
    }
}
