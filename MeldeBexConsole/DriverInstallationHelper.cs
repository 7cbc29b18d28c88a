/*
 * Runs a console printer installation for a network address. It resolves and selects the printer,
 * checks admin rights, prepares the shared installation item, subscribes to progress and
 * completion events, starts the installation operation and can then register. QuickInstall keeps
 * the driver the selection service picks. AdvancedInstall first applies the user's platform, PDL,
 * scan and queue-name choices, keeping recommended values where the printer lacks support. Both
 * follow one order: resolve, check rights, mark the install type, subscribe, compute desktop-app
 * flags, then perform; the handlers later read those flags and the shared item to print messages
 * and a final summary.
 */
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System;
using BrisaLin;
using PrileRen.Enums;
using PrileRen;

namespace MeldeBex.Console
{
    public class DriverInstallationHelper : IDriverInstallationHelper
    {
        private CancellationTokenSource _cts;
        private CancellationToken _token;

        /// <summary>
        /// Every member reads and changes shared state through this object (selected printer,
        /// current InstallationItem), so the order in which the steps below run matters.
        /// </summary>
        private IXSSServices _dradaTiaServices { get; set; }

        public DriverInstallationHelper(IXSSServices services)
        {
            _dradaTiaServices = services;
            // The 30000 ms (30 s) timeout starts at construction, not when an install begins.
            _cts = new CancellationTokenSource(30000);
            _token = _cts.Token;
        }

        /// <summary>
        /// Returns after printing a message if the address does not resolve or rights are missing.
        /// Otherwise it performs the operation and registers only when the item's state reads
        /// Completed right afterwards and register is true.
        /// </summary>
        public void QuickInstall(string iporhostname, bool register = false)
        {
            if (!CheckIfValidNetworkPrinter(iporhostname))
            {
                return;
            }

            // With no scan requested, a non-admin run is refused only when the recommended driver
            // is not already found on the printer.
            if (!CheckIfOkToProceedInstallation())
            {
                return;
            }

            // Must follow CheckIfValidNetworkPrinter, which is where the printer returned by
            // GetSelectedPrinter is set.
            _dradaTiaServices.GetSelectedPrinter().OnQuickInstall();

            // Must be set before CheckAndUpdateDesktopApplicationStatus, which skips the desktop
            // version check entirely when InstallQueue is false.
            _dradaTiaServices.InstallationItem.CurrentInstallationData.InstallQueue = true;

            // The completion summary is produced by PrinterInstallationComplete; the sender is
            // dropped and only the event args are forwarded.
            _dradaTiaServices.InstallationService.PrinterInstallationComplete += delegate (object s, IPrinterInstallationCompleteEventArgs a) { PrinterInstallationComplete(a); };

            // Translates property changes on the item that is current at this point into console
            // progress lines.
            _dradaTiaServices.InstallationItem.PropertyChanged += new PropertyChangedEventHandler(OnInstallationPropertyChanged);

            // Sets the desktop-app flags now so that OnInstallationPropertyChanged can use them as
            // soon as the operation starts raising events.
            CheckAndUpdateDesktopApplicationStatus();

            // The chosen driver is stored on the printer item before NeedToInstallDriver is asked
            // about that same item.
            _dradaTiaServices.InstallationItem.PrinterItem.DriverToInstall = _dradaTiaServices.DriverSelectionService.SelectChosenDriver(_dradaTiaServices.InstallationItem);

            // When the driver is current, DriverStatus is marked Uptodate before the operation
            // runs.
            if (!_dradaTiaServices.InstallationService.NeedToInstallDriver(_dradaTiaServices.InstallationItem.PrinterItem))
            {
                _dradaTiaServices.InstallationItem.DriverStatus = InstallationStatus.Uptodate;
                IsDriverInstallationRequired = false;
            }

            // The field's 30-second token is not passed to the service. The state check below
            // assumes this call has finished by the time it returns.
            _dradaTiaServices.InstallationService.PerformInstallationOperation(_dradaTiaServices.InstallationItem, _ => { System.Console.WriteLine("PerformInstallationOperation completed");  });

            // Any other final state skips registration without a message.
            if (_dradaTiaServices.InstallationItem.InstallationState == InstallationState.Completed)
            {
                if (register)
                {
                    System.Console.WriteLine("Registering...");
                    _dradaTiaServices.Register();
                }            
            }          
          
        }

        /// <summary>
        /// platformversion and pdl must be non-null, because ToLower is called on both before any
        /// checks. Unsupported values are replaced by recommendations, with a console notice.
        /// </summary>
        public void AdvancedInstall(string iporhostname, string queueName, string platformversion, string pdl, bool installscan = false, bool register = false)
        {
            if (!CheckIfValidNetworkPrinter(iporhostname))
            {
                return;
            }

            // Passing installscan makes a non-admin run fail whenever a scan install is requested,
            // even if the recommended driver is present.
            if (!CheckIfOkToProceedInstallation(installscan))
            {
                return;
            }

            _dradaTiaServices.GetSelectedPrinter().OnCustomInstall();

            UpdateInstallationItemsWithUserData(iporhostname, queueName, platformversion.ToLower(), pdl.ToLower(), installscan, register);

            // InstallQueue is not forced true here. UpdateInstallationItemsWithUserData already
            // set it from whether the printer has an active queue.
            _dradaTiaServices.InstallationItem.CurrentInstallationData.CustomInstall = true;

            _dradaTiaServices.InstallationService.PrinterInstallationComplete += delegate (object s, IPrinterInstallationCompleteEventArgs a) { PrinterInstallationComplete(a); };

            // Subscribing after UpdateInstallationItemsWithUserData matters: that call may replace
            // InstallationItem, and the handler attaches to whichever instance is current here.
            _dradaTiaServices.InstallationItem.PropertyChanged += new PropertyChangedEventHandler(OnInstallationPropertyChanged);

            // When the printer already has an active queue, InstallQueue is false, so no desktop
            // version comparison happens and both desktop flags keep their earlier values.
            CheckAndUpdateDesktopApplicationStatus();

            _dradaTiaServices.InstallationService.PerformInstallationOperation(_dradaTiaServices.InstallationItem, _ => { System.Console.WriteLine("PerformInstallationOperation completed"); });

            if (_dradaTiaServices.InstallationItem.InstallationState == InstallationState.Completed)
            {
                if (register)
                {
                    System.Console.WriteLine("Registering...");
                    _dradaTiaServices.Register();
                }
            }
          
        }
        
        /// <summary>
        /// Read by OnInstallationPropertyChanged to choose or suppress messages. The desktop flags
        /// are set only in CheckAndUpdateDesktopApplicationStatus and are not cleared elsewhere in
        /// this class.
        /// </summary>
        private bool IsDesktopAppUpdateRequired = false;
        private bool IsLatestDesktopAppInstalled = false;
        private bool IsDriverInstallationRequired = false;


        /// <summary>
        /// Maps the command-line options onto CurrentInstallationData. Unsupported choices fall
        /// back to what is already recorded there. The method may prompt on the console to resolve
        /// a clash between queue names.
        /// </summary>
        private void UpdateInstallationItemsWithUserData(string iporhostname, string queueName, string platformversion, string pdl, bool installscan, bool register)
        {
            IPrinterItem printerToInstall = _dradaTiaServices.GetSelectedPrinter();

            // Ensures a queue item exists (empty name, status None) so that the queue-name code
            // below can read and assign Name.
            if (printerToInstall.QueueToInstall == null)
                printerToInstall.QueueToInstall = _dradaTiaServices.QueueService.CreateQueueItem("", QueueItemStatus.None, printerToInstall);

            // A null InstallationItem makes the ?. comparison true, so the item is rebuilt without
            // evaluating the second operand. The item is also rebuilt when it belongs to another
            // printer or has no current data.
            if (_dradaTiaServices.InstallationItem?.PrinterItem != printerToInstall || _dradaTiaServices.InstallationItem.CurrentInstallationData == null)
            {
                _dradaTiaServices.InstallationItem = _dradaTiaServices.InstallationService.InitializeInstallationItem(printerToInstall);
            }

            // 0 = all accepted; 1 = platform unsupported; 2 = PDL unsupported; 3 = both.
            int routeError = 0;
            IPlatformVersionData platformVersionData = _dradaTiaServices.InstallationItem.InstallationCapabilities.V3Data;
            string platformToInstall = "v3";
            // Any value other than "v3" or "v4" (for example "v5") leaves v3 chosen with
            // routeError 0. A "v4" request on an IsOnlyV3GPD printer whose V4 list is non-empty
            // also stays on v3 without a notice.
            if (platformversion.Equals("v4") && !_dradaTiaServices.InstallationItem.InstallationCapabilities.IsOnlyV3GPD)
            {
                platformVersionData = _dradaTiaServices.InstallationItem.InstallationCapabilities.V4Data;
                platformToInstall = "v4";
            }
            else if (platformversion.Equals("v3") && _dradaTiaServices.InstallationItem.InstallationCapabilities.V3Data.SupportedPDLs.Count() <= 0)
            {
                routeError = 1;
                platformVersionData = _dradaTiaServices.InstallationItem.InstallationCapabilities.V4Data;
                platformToInstall = "v4";
            }
            else if (platformversion.Equals("v4") && _dradaTiaServices.InstallationItem.InstallationCapabilities.V4Data.SupportedPDLs.Count() <= 0)
            {
                routeError = 1;
            }

            // Only a PDL found in the chosen platform's list is written, together with that
            // platform. Without a match, both values already recorded are left untouched.
            PDL pdlToInstall = InstallationHelperService.GetPDLFromString(pdl);
            var matchingPDL = platformVersionData.SupportedPDLs.Where(d => d == pdlToInstall);
            if (matchingPDL.Count() > 0)
            {
                _dradaTiaServices.InstallationItem.CurrentInstallationData.PDLToInstall = pdlToInstall;
                _dradaTiaServices.InstallationItem.CurrentInstallationData.PlatformToInstall = InstallationHelperService.GetPlatformVersionFromString(platformToInstall);
            }
            else
            {
                // Adds the PDL failure to the code: 1 becomes 3, 0 becomes 2.
                routeError = routeError.Equals(1) ? 3 : 2;
            }


            if (!routeError.Equals(0))            
            {
                // Picks the wording from the code: 3 names both, 1 the platform, 2 the PDL.
                string invalidOption = routeError.Equals(3) ? "Platform version '" + platformversion + "' with PDL option '" + pdl + "'" :
                                        routeError.Equals(1) ? "Platfrom version '" + platformversion + "'" : "PDL option '" + pdl + "'";

                // Reports whatever PlatformToInstall and PDLToInstall now hold. After a
                // platform-only fallback (code 1) with a matching PDL, these are the values just
                // written.
                string msg = printerToInstall.ModelName + " printer shall not support " + invalidOption + ", Hence default recommended options shall be applied for unsupported entries." +
                    string.Format("\nRecommended Platform version : {0} and PDL option : {1}", _dradaTiaServices.InstallationItem.CurrentInstallationData.PlatformToInstall, _dradaTiaServices.InstallationItem.CurrentInstallationData.PDLToInstall);
                System.Console.WriteLine(msg);
                TalriraLogger.Instance.LogMessage("UpdateInstallationItemsWithUserData " + msg);
            }

            // Reset on each call, so a scan request from an earlier run does not carry over; it is
            // raised only when scan is both requested and supported.
            _dradaTiaServices.InstallationItem.CurrentInstallationData.ScanDriverInstallation = InstallRequestStatus.NotNeeded;
            if (installscan)
            {
                if (_dradaTiaServices.InstallationItem.InstallationCapabilities.IsScanSupported)
                {
                    _dradaTiaServices.InstallationItem.CurrentInstallationData.ScanDriverInstallation = InstallRequestStatus.NeedsInstall;
                }
                else
                {
                    string msg = printerToInstall.ModelName + " printer doesn't support the scan option, so scan installation shall be ignored";
                    TalriraLogger.Instance.LogMessage("UpdateInstallationItemsWithUserData " + msg);
                    System.Console.WriteLine(msg);
                }
            }

            _dradaTiaServices.InstallationItem.UpdateQueueName(queueName);            

            // A queue counts as active unless its status is None or AwaitingDestroy.
            var activeQueues = printerToInstall.AllQueues.Where(q => q.Status != QueueItemStatus.None && q.Status != QueueItemStatus.AwaitingDestroy);
            bool isAnyActiveQueueExist = activeQueues.Count() > 0;
            // A new queue is created only when the printer has no active queue.
            _dradaTiaServices.InstallationItem.CurrentInstallationData.InstallQueue = !isAnyActiveQueueExist;

            // The name check runs only when a new queue will be created. After "yes", the next
            // input line becomes the candidate name and the outer loop checks it again, until the
            // name is free or the user answers "no".
            if (!string.IsNullOrEmpty(queueName))
            {
                string oldQueueName = printerToInstall.QueueToInstall.Name;
                while (true)
                {
                    printerToInstall.QueueToInstall.Name = queueName;
                    printerToInstall.QueueToInstall.UserUpdatedQueueName = true;

                    if (!isAnyActiveQueueExist && _dradaTiaServices.QueueService.IsQueueNameAlreadyUsed(queueName))
                    {
                        TalriraLogger.Instance.LogMessage("UpdateInstallationItemsWithUserData Queue Name Already exist, Do you want to rename it? <yes> or <no>");
                        System.Console.WriteLine("Queue Name Already exist, Do you want to rename it? <yes> or <no>");
                        while (true)
                        {
                            // ReadLine returns null at end of input (stdin redirected and
                            // exhausted, or closed), which counts as "no".
                            string queueRenameOption = System.Console.ReadLine() ?? "no";
                            // The comparison ignores case, so "YES" and "Yes" are accepted.
                            if (queueRenameOption.ToLower().Equals("yes"))
                            {
                                queueName = System.Console.ReadLine();
                                break;
                            }
                            else if (queueRenameOption.ToLower().Equals("no"))
                            {
                                TalriraLogger.Instance.LogMessage("UpdateInstallationItemsWithUserData Application shall automatically generate valid queuename and continue...");
                                System.Console.WriteLine("Application shall automatically generate valid queuename and continue...");
                                // Puts back the name the queue had before this method assigned
                                // queueName, then ends the method.
                                printerToInstall.QueueToInstall.Name = oldQueueName;
                                return;
                            }
                            else
                            {
                                // Any answer other than yes or no prompts again; the inner loop
                                // only exits on yes, no or end of input.
                                TalriraLogger.Instance.LogMessage("UpdateInstallationItemsWithUserData Enter valid option: <yes> or <no>");
                                System.Console.WriteLine("Enter valid option: <yes> or <no>");
                            }
                        }
                    }                 
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// GetManual resolves the address and fills errorMessage on failure; a null printer means
        /// not found. On success the printer is passed to AddSelectedPrinter with null as the
        /// second argument, and callers read it back through GetSelectedPrinter.
        /// </summary>
        private bool CheckIfValidNetworkPrinter(string iporhostname)
        {
            string errorMessage = null;
            IPrinterItem printer = _dradaTiaServices.DeviceDiscoveryService.GetManual(iporhostname, out errorMessage);
            if (printer == null)
            {
                TalriraLogger.Instance.LogMessage($"CheckIfValidNetworkPrinter Unable to find any printer associated with {iporhostname}! ErrorMessage: {errorMessage}. Kindly retry with valid address.");
                System.Console.WriteLine("Unable to find any printer associated with " + iporhostname + "! ErrorMessage: " + errorMessage + ". Kindly retry with valid address.");
                return false;
            }
            System.Console.WriteLine("Printer found in network...!");

            _dradaTiaServices.AddSelectedPrinter(printer, null);
            return true;
        }

        /// <summary>
        /// Admin runs always pass. A non-admin run passes only when no scan is requested and the
        /// recommended driver is already found; for example, non-admin with the recommended driver
        /// present and no scan passes.
        /// </summary>
        private bool CheckIfOkToProceedInstallation(bool installscan = false)
        {
            bool isAdmin = ProcessHelper.IsAppRunningAsAdmin();
            if (!isAdmin)
            {
                if (installscan || !_dradaTiaServices.GetSelectedPrinter().installedDriverPDLQueueData.RecommendedDriverFound)
                {
                    TalriraLogger.Instance.LogMessage("CheckIfOkToProceedInstallation Error: Please Run the application as admin for driver and scanner installations...!");
                    System.Console.WriteLine("Error: Please Run the application as admin for driver and scanner installations...!");
                    return false;                   
                }
            }
            return true;
        }
       

        /// <summary>
        /// Skipped in IPP-only environments or when no queue will be installed. Both version
        /// strings must be non-null. Each is parsed by System.Version, which throws on malformed
        /// text. Example: "2.1.0" available against "2.0.5" installed sets
        /// IsDesktopAppUpdateRequired; equal versions set IsLatestDesktopAppInstalled. A skipped
        /// check or a missing version sets neither flag.
        /// </summary>
        private void CheckAndUpdateDesktopApplicationStatus()
        {
            if (!_dradaTiaServices.IsIPPOnlySupportedEnvironment() && _dradaTiaServices.InstallationItem.CurrentInstallationData.InstallQueue)
            {
                string latestDesktopVersion = _dradaTiaServices.Manifest.GetDesktopVersion();
                string installedDesktopVersion = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationVersion();
                TalriraLogger.Instance.LogMessage("CheckedIfDesktopApplicationeNeeded ?? Desktop Application Installed: " + installedDesktopVersion + " and Available " + latestDesktopVersion + " versions");
                if (latestDesktopVersion != null && installedDesktopVersion != null)
                {
                    Version installedDesktopApp = new Version(installedDesktopVersion);
                    Version availableDesktopApp = new Version(latestDesktopVersion);
                    
                    if (availableDesktopApp > installedDesktopApp)
                    {
                        IsDesktopAppUpdateRequired = true;
                        return;
                    }
                    else
                        IsLatestDesktopAppInstalled = true;
                }
            }
        }

        /// <summary>
        /// Builds a message from the property name, the stage and the state, and prints and logs it
        /// only when the message is non-empty. The item is read from the services object rather
        /// than from sender.
        /// </summary>
        private void OnInstallationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string userMessage = string.Empty;

            IInstallationItem installationItem = _dradaTiaServices.InstallationItem;

            switch (e.PropertyName)
            {
                case "InstallationState":
                    // For InstallationState changes, the stage is checked first, because the
                    // wording for a given state depends on it.
                    switch (installationItem.InstallationStage)
                    {
                        case InstallationStage.BeforeInstall:
                            switch (installationItem.InstallationState)
                            {
                                case InstallationState.Discovery:
                                    userMessage = "Analyzing your device";
                                    break;

                                case InstallationState.Initialize:
                                    userMessage = "Analyzing your printer";
                                    break;

                                case InstallationState.InitializeCompleted:
                                    userMessage = "Completed";
                                    break;
                            }
                            break;


                        #region Desktop App Estimation
                        case InstallationStage.DesktopAppInstallation:
                            // When the latest desktop app is already present, every desktop-app
                            // stage message is suppressed.
                            if (IsLatestDesktopAppInstalled)
                                return;

                            switch (installationItem.InstallationState)
                            {    
                                case InstallationState.VerifyingDesktopAppUpdateRequrement:
                                    userMessage = "Verifying";
                                    break;
                                case InstallationState.DesktopAppInstalling:
                                    // "Uninstalling Previous Version" appears only when the
                                    // version comparison found a newer build available.
                                    if (IsDesktopAppUpdateRequired)
                                    {
                                        TalriraLogger.Instance.LogMessage("OnInstallationPropertyChanged Uninstalling Previous Version");
                                        System.Console.WriteLine("Uninstalling Previous Version");
                                    }

                                    // Blocks the event handler for 5 seconds on every
                                    // DesktopAppInstalling event.
                                    Task.Delay(5000).Wait(); //Giving wait time for previous version to uninstall 

                                    userMessage = "Installing App";
                                    break;
                                case InstallationState.DesktopAppInstallSkipped:
                                    userMessage = "Latest version already installed.";
                                    break;
                                case InstallationState.DesktopAppInstallFailed:
                                    // A failed app download is reported separately from other
                                    // install failures.
                                    if (installationItem.ApplicationDownloadStatus.Equals(DownloadStatus.Failed))
                                        userMessage = "Download Failed";
                                    else
                                        userMessage = "Failed";
                                    break;
                                case InstallationState.DesktopAppInstalled:
                                    // The same Installed state reads "Updated" when an older
                                    // version was found earlier.
                                    userMessage = IsDesktopAppUpdateRequired ? "Updated" : "Installed";
                                    break;
                                case InstallationState.DesktopAppVerifyingInstall:
                                    userMessage = "Verifying";
                                    break;
                            }
                            break;
                        #endregion

                        #region Driver Installation Estimation
                        case InstallationStage.DriverInstallRouteCreation:
                            if (IsDriverInstallationRequired)
                                return;
                            
                            switch (installationItem.InstallationState)
                            {
                                case InstallationState.FindingRightDriver:
                                    userMessage = "Verifying";
                                    break;
                                case InstallationState.VerifyingDriverInstallRequrement:
                                    userMessage = "Verifying";
                                    break;
                                case InstallationState.ExtractInstallationFiles:
                                    userMessage = "Extracting Files";
                                    break;
                                case InstallationState.InstallDesktopAppResources:
                                    userMessage = "Gathering Resources";
                                    break;
                                case InstallationState.InstallingDriverPackage:
                                    userMessage = "Installing Driver";
                                    break;
                                case InstallationState.DriverPackageInstalled:
                                    userMessage = "Installed";
                                    break;
                                case InstallationState.DriverPackageInstallFailed:
                                    if (installationItem.ApplicationDownloadStatus.Equals(DownloadStatus.Failed))
                                        userMessage = "Download Failed";
                                    else
                                        userMessage = "Failed";
                                    break;
                                case InstallationState.DriverPackageInstallSkipped:
                                    userMessage = "Latest version already installed.";
                                    break;
                            }
                            break;
                        #endregion

                        #region Driver Create / Install
                        case InstallationStage.DriverCreateInstall:
                            switch (installationItem.InstallationState)
                            {
                                case InstallationState.PrintDriverCreating:
                                    userMessage = "Creating";
                                    break;
                                case InstallationState.PrintDriverCreateFailed:
                                    userMessage = "Failed";
                                    break;

                                case InstallationState.PrintDriverCreated:
                                    userMessage = "Created";
                                    break;                               
                            }
                            break;
                            #endregion
                    }
                    break;


                // Progress text is shown only in the DesktopAppVerifyingInstall and
                // FindingRightDriver states. An empty status shows as "Verifying".
                case "InstallationProgressStatus":
                    string progressStatus = null;
                    if (string.IsNullOrEmpty(installationItem.InstallationProgressStatus))
                        progressStatus = "Verifying";
                    else
                        progressStatus = installationItem.InstallationProgressStatus;

                    switch (installationItem.InstallationState)
                    {
                        case InstallationState.DesktopAppVerifyingInstall:
                            userMessage = progressStatus;
                            break;

                        case InstallationState.FindingRightDriver:
                            userMessage = progressStatus;
                            break;
                    }
                    break;
            }


            if (!string.IsNullOrEmpty(userMessage))
            {
                TalriraLogger.Instance.LogMessage("OnInstallationPropertyChanged " + userMessage);
                System.Console.WriteLine(userMessage);
            }
        }

        /// <summary>
        /// Telemetry is sent before the summary is built. Each component gets a line only when its
        /// status is Successful or Failed; any other status leaves the line out.
        /// </summary>
        private void PrinterInstallationComplete(IPrinterInstallationCompleteEventArgs a)
        {
            IInstallationItem result = a.InstalledItem;

            _dradaTiaServices.TelemetryService.TrackInstallationEvent(result);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Installation Summary:");

            switch (result.StoreAppStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("Obrefen Print and Scan Experience Application:");
                    sb.AppendLine("Obrefen Print and Scan Experience: " + result.StoreAppVersion);
                    break;
                case InstallationStatus.Failed:
                    sb.Append("Obrefen Print and Scan Experience Application:");
                    sb.AppendLine("Obrefen Print and Scan Experience : Failed");
                    break;
            }

            switch (result.DesktopAppStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("Desktop Application:");
                    sb.AppendLine("Obrefen Desktop Print Experience " + result.DesktopVersion);
                    break;

                case InstallationStatus.Failed:
                    sb.Append("Desktop Application:");
                    sb.AppendLine("Obrefen Desktop Print Experience : Failed");
                    break;
            }

            switch (result.DriverStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("Driver Name        :");
                    // Driver names come from the DriverPackage operations of the current services
                    // item, not of a.InstalledItem. Distinct uses the operations' default
                    // equality, and a null result prints as an empty name.
                    sb.AppendLine(InstallationService.SumTexts(_dradaTiaServices.InstallationItem.InstallationOperations.Where(op => op.OperationType == OperationType.DriverPackage).Distinct()) ?? "");                
                    break;

                case InstallationStatus.Failed:
                    sb.Append("Driver Name        :");
                    sb.AppendLine("Driver Installation : Failed");
                    break;
            }

            switch (result.QueueStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("Queue Name         :");
                    // Queue names come from the DriverCreation operations of the current services
                    // item.
                    sb.AppendLine(InstallationService.SumTexts(_dradaTiaServices.InstallationItem.InstallationOperations.Where(op => op.OperationType == OperationType.DriverCreation)) ?? "");
                    break;

                case InstallationStatus.Failed:
                    sb.Append("Queue Name         :");
                    sb.AppendLine("Queue Creation failed");
                    break;
            }

            switch (result.ScanStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("Scanner Name       :");
                    sb.AppendLine("Obrefen Scanner Management Utility " + result.InstalledScannerVersion);
                    break;

                case InstallationStatus.Failed:
                    sb.Append("Scanner Name       :");
                    sb.AppendLine("Scanner installation failed");
                    break;
            }

            switch (result.PushScanStatus)
            {
                case InstallationStatus.Successful:
                    sb.Append("PushScan Name        :");
                    sb.AppendLine("Push Scan installation success");
                    break;

                case InstallationStatus.Failed:
                    sb.Append("PushScan Name        :");
                    sb.AppendLine("Push Scan installation failed");
                    break;
            }

            // Success and any state without a case below leave errorCodeMessage empty, so no error
            // line is added.
            ErrorState errorState = CalculateErrorState(result);

            string errorCodeMessage = string.Empty;
            switch (errorState)
            {
                case ErrorState.Custom:
                    errorCodeMessage = string.Format("Error code : " + result.ErrorCode);
                    break;
                case ErrorState.DriverDownloadFailed:
                    errorCodeMessage = "Failed to download printer driver";
                    break;
                case ErrorState.QueueCreationFailed:
                    errorCodeMessage = "Failed to create print queue";
                    break;
                case ErrorState.PortMonitorCreationFailed:
                    errorCodeMessage = "Failed to create rint port";
                    break;
                case ErrorState.DriverInstallationFailed:
                    errorCodeMessage = "Failed to install printer driver";
                    break;
                case ErrorState.ScannerCreationFailed:
                    errorCodeMessage = "Failed to create scanner";
                    break;
                case ErrorState.WSDAError:
                    errorCodeMessage = "WSDA Error";
                    break;
            }

            if (!string.IsNullOrEmpty(errorCodeMessage))
            {
                sb.Append("Error : " + errorCodeMessage);
            }

            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                TalriraLogger.Instance.LogMessage($"PrinterInstallationComplete {sb}");
                System.Console.WriteLine(sb);
            }
        }

        /// <summary>
        /// Reports only the first failure, checked in this order: driver, desktop app, scan, queue.
        /// Example: driver successful, scan and queue failed gives ScannerCreationFailed. With no
        /// failure it returns Success.
        /// </summary>
        private ErrorState CalculateErrorState(IInstallationItem active)
        {
            if (active.DriverStatus == InstallationStatus.Failed)
            {
                return ErrorState.DriverInstallationFailed;
            }
            else if (active.DesktopAppStatus == InstallationStatus.Failed)
            {
                return ErrorState.DriverInstallationFailed;
            }
            else if (active.ScanStatus == InstallationStatus.Failed)
            {
                return ErrorState.ScannerCreationFailed;
            }
            else if (active.QueueStatus == InstallationStatus.Failed)
            {
                return ErrorState.QueueCreationFailed;
            }
            
            return ErrorState.Success;
        }
    }
}
