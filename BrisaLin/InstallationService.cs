/*
 * Installs or updates what one printer needs: print driver, queue, scan manager, store app with
 * its extension INF, and desktop application, recording each component's status on an
 * IInstallationItem. The install and update entry points hand the item to a background routine. It
 * starts the scan install on its own task and installs driver and queue. Only when nothing has
 * failed does it run store app and desktop side by side, then it joins the scan task, sets the
 * final queue status and raises PrinterInstallationComplete. Download handlers and parallel tasks
 * share the installationItem field and the success flag, so one operation must finish before
 * another starts.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PrileRen;
using ObvoTor;
using PrileRen.Enums;
using Enums = PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// Keeps the current operation's item in the installationItem field rather than passing it
    /// everywhere, because the download callbacks only receive sender and event arguments. Each
    /// background routine assigns that field first, and every helper without an item parameter
    /// reads it.
    /// </summary>
    public class InstallationService : IInstallationService
    {
        /// <summary>
        /// Service aggregate supplied by the constructor; manifest lookups, driver selection, queue
        /// status, telemetry and resource strings all go through it. Resourcemanager is read with
        /// ?. everywhere, so when it is null every failure description taken from it is null as
        /// well.
        /// </summary>
        IXSSServices _dradaTiaServices;
        /// <summary>
        /// Filled only by InstallPrinterDriver, and only when the process runs as administrator,
        /// skipping items already present; GetPrintersInstalled hands out this same list instance,
        /// so callers see later additions.
        /// </summary>
        List<IInstallationItem> _printersInstalled;         // Contains printers installed, Used by Desktop consumer
        /// <summary>
        /// Item of the operation in progress. Each background routine assigns it before doing any
        /// work, because the download progress and completion handlers and
        /// WaitAndCheckIfPSAExtensionINFInstalled have no item parameter and read this field
        /// instead.
        /// </summary>
        private IInstallationItem installationItem;
        /// <summary>
        /// One static lock per download kind: driver and store-app downloads share this one, while
        /// desktop, extension and scan downloads each have their own. The locks only serialize
        /// handler callbacks of the same kind, and being static they are shared by every instance
        /// of the class.
        /// </summary>
        private static readonly object _lockDriver = new object();
        /// <summary>
        /// Guards the desktop download handlers, which write the Desktop-suffixed progress and
        /// status fields of the item.
        /// </summary>
        private static readonly object _lockDesk = new object();
        /// <summary>
        /// Guards the extension download completion handler; the extension download is started
        /// without a progress handler.
        /// </summary>
        private static readonly object _lockEx = new object();
        /// <summary>
        /// Overall result of the current operation. Reset to true at the start of each background
        /// routine and cleared by any failing step, including steps on the parallel store-app,
        /// desktop and scan tasks. It decides whether the optional components run and, in
        /// UpdatePrinterItem, whether the queue ends UP_TO_DATE or FAILED and whether the redo
        /// button is shown.
        /// </summary>
        bool _allInstallationSuccessfulForPrinterItem = true;
        /// <summary>
        /// Guards the scan download handlers, which write the Scan-suffixed progress and status
        /// fields of the item.
        /// </summary>
        private static readonly object _lockScan = new object();


        /// <summary>
        /// Chooses the _UPDATE or _NEW status variants in UpdatePrinterItem. The install path
        /// copies UpdateExistingQueues into it; the update path sets it to true only after complete
        /// success and otherwise keeps whatever value the previous operation left.
        /// </summary>
        private bool _isAnUpdateOperation;
        /// <summary>
        /// Set when a V4 driver was installed. In the update path it selects which platform's old
        /// queues are deleted: true deletes queues on V3 drivers, false deletes queues on V4
        /// drivers.
        /// </summary>
        private bool hasV4BeenInstalled;

        /// <summary>
        /// Raised once at the end of each background operation through
        /// NotifyPrinterInstallationComplete, synchronously in discovery mode and on a pool thread
        /// otherwise.
        /// </summary>
        public event EventHandler<IPrinterInstallationCompleteEventArgs> PrinterInstallationComplete;

        /// <summary>
        /// Set to true whenever a driver, queue or desktop application is newly installed; nothing
        /// in this class sets it back to false, so it accumulates across operations run on the same
        /// instance.
        /// </summary>
        public bool HasNewlyInstalledComponents { get; set; }
        /// <summary>
        /// Set by reboot exit codes of the desktop and scan installers, by scanner connect code 5,
        /// and in the catch blocks of the store-app, desktop and scan downloads; this class never
        /// clears it.
        /// </summary>
        public bool NeedsReboot { get; set; }
        /// <summary>
        /// Starts true and is cleared as soon as driver or queue work is attempted, whether that
        /// work succeeds or fails.
        /// </summary>
        public bool OnlyComponentsInstalled { get; set; } = true;

        /// <summary>
        /// Set to true by both entry points; the install and extension-only background routines set
        /// it back to false just before notifying completion.
        /// </summary>
        public bool IsInstallingComponents { get; private set; }


        /// <summary>
        /// Stores the services aggregate and starts with an empty installed-printers list; no
        /// installation work begins until one of the Perform methods is called.
        /// </summary>
        public InstallationService(IXSSServices Services)
        {
            _dradaTiaServices = Services;
            _printersInstalled = new List<IInstallationItem>();
        }

        /// <summary>
        /// Builds a new InstallationItem around the selected printer and copies only one fact from
        /// it into the installation data: whether the printer is offline.
        /// </summary>
        public IInstallationItem InitializeInstallationItem(IPrinterItem selectedPrinter)
        {
            InstallationItem item = new InstallationItem(_dradaTiaServices, selectedPrinter);

            // OfflineInstall is only ever switched on here; for an online printer it keeps
            // whatever default InstallationItem gives it.
            if (selectedPrinter.Offline)
            {
                item.CurrentInstallationData.OfflineInstall = true;
            }

            return item;
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public IEnumerable<IInstallationItem> GetPrintersInstalled()
        {
            return _printersInstalled;
        }

        /// <summary>
        /// Install entry point. It marks the install as a non-update, moves a queue that was
        /// offered as new into an INSTALLING state, then runs the background routine on the thread
        /// pool and blocks on Wait, so from the caller's side the whole install is synchronous. A
        /// null item skips the status changes and the background routine returns at once.
        /// </summary>
        public void PerformInstallationOperation(IInstallationItem installationItem, Action<CancellationTokenSource> instruct)
        {
            if (installationItem != null)
            {
                // UpdateOperation false steers InstallDriver into adding one entry with the
                // freshly read version to the installed-driver list instead of refreshing the
                // whole list.
                installationItem.CurrentInstallationData.UpdateOperation = false;

                // Only the two offered-as-new states change here, for example
                // NEW_AND_UPDATE_AVAILABLE becomes INSTALLING_NEW_AND_UPDATE; the background
                // routine then overwrites the status again with INSTALLING or INSTALLING_UPDATE.
                if (installationItem.PrinterItem.QueueToInstall.Status == QueueItemStatus.NEW_AND_UPDATE_AVAILABLE)
                {
                    installationItem.PrinterItem.QueueToInstall.Status = QueueItemStatus.INSTALLING_NEW_AND_UPDATE;
                }

                if (installationItem.PrinterItem.QueueToInstall.Status == QueueItemStatus.NEW_AVAILABLE)
                {
                    installationItem.PrinterItem.QueueToInstall.Status = QueueItemStatus.INSTALLING_NEW;
                }
            }
            // Set before the work starts so anything reading it during the blocking Wait sees the
            // install as running.
            IsInstallingComponents = true;
            // Exceptions thrown inside the background routine reach the caller wrapped in the
            // AggregateException raised by Wait.
            Task.Run(() => PerformInstallationOperationOnBackground(installationItem, instruct)).Wait();
        }

        /// <summary>
        /// Runs only the extension INF installation for an already prepared item, again blocking
        /// the caller until the background routine finishes.
        /// </summary>
        public void PerformPSAExtensionINFInstallationOperation(IInstallationItem installationItem, Action<CancellationTokenSource> instruct)
        {
            Task.Run(() => PerformPSAExtensionINFInstallationOperationOnBackground(installationItem)).Wait();
        }

        /// <summary>
        /// Core install sequence for one item. The order matters: the driver is selected first and
        /// the scan install is started on its own task. Driver and queue are installed on this
        /// thread, and store app and desktop run in parallel only if everything so far succeeded.
        /// Only after the scan task is joined is the final status computed, telemetry sent and the
        /// completion event raised.
        /// </summary>
        private void PerformInstallationOperationOnBackground(IInstallationItem _installationItem, Action<CancellationTokenSource> instruct)
        {
            // Logged before the null check; the ?. chain short-circuits on a null item or printer,
            // so the message then just has empty placeholders.
            TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground Installing {0} model {1} at {2}", _installationItem?.PrinterItem?.deviceInfo.Name, _installationItem?.PrinterItem?.ModelName, _installationItem?.PrinterItem?.deviceInfo.IPAddress));
            if (_installationItem == null)
            {
                return;
            }
            // Publishing the item in the field must happen before any download starts, since the
            // download handlers update this field and not the parameter.
            installationItem = _installationItem;
            // Reset per operation so a failure from an earlier item does not suppress this item's
            // optional components.
            _allInstallationSuccessfulForPrinterItem = true;

            // UpdateExistingQueues decides whether the existing queue gets its driver replaced or
            // a new queue is created further down.
            _isAnUpdateOperation = installationItem.CurrentInstallationData.UpdateExistingQueues;
            SetQueueItemStatus(installationItem, _isAnUpdateOperation ? QueueItemStatus.INSTALLING_UPDATE : QueueItemStatus.INSTALLING);
            // The selected driver may be null; InstallPrinterDriver then logs and returns false,
            // which leads to the driver-failure branch below.
            IDriverItem driver = _dradaTiaServices.DriverSelectionService.SelectChosenDriver(installationItem);
            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLATION_DRIVER);

            //Installing Scan Drivers  - begin            
            bool IsScanInstallationCompletedWithError = false;            
            // Scan installation runs concurrently with driver and queue work and is skipped unless
            // the user asked for it. A failure only sets the captured local
            // IsScanInstallationCompletedWithError, which is read after the task is joined near
            // the end, so a scan failure does not stop queue, store-app or desktop installation.
            Task scanDriverInstallationTask = Task.Run(() =>
            {
                if (installationItem.CurrentInstallationData.ScanDriverInstallation == InstallRequestStatus.YES)
                {
                    installationItem.InstallationStageScan = InstallationStage.INSTALLING_SCAN;
                    installationItem.InstallationStateScan = InstallationState.SCAN_GETTING_INFO;

                    // InstallScanner writes ScanStatus and the scan state fields itself; the
                    // desktop task below polls ScanStatus to learn when this has finished.
                    InstallScanner(installationItem);
                    if (installationItem.ScanStatus == InstallationStatus.FAILURE)
                    {
                        TalriraLogger.Instance.LogMessage("PerformInstallationOperationOnBackground Scan Driver installation failed.");
                        IsScanInstallationCompletedWithError = true;
                    }
                }
            });
            //Installing Scan Drivers  - End

            if (installationItem.CurrentInstallationData.InstallQueue)
            {
                
                    // IPP platform takes a separate path with no driver download:
                    // InstallMSIPPClassDriver creates the queue with the class driver, and on
                    // success DriverStatus is reported as ALREADY_UP_TO_DATE since no driver
                    // package was installed.
                    if (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.IPP)
                    {
                        // Install Queue(s)
                        installationItem.InstallationStage = InstallationStage.INSTALLING_QUEUE;

                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER);
                        // DriverToInstall is set here because this branch bypasses
                        // InstallPrinterDriver, which otherwise assigns it.
                        installationItem.PrinterItem.DriverToInstall = driver;
                        if (_dradaTiaServices.InstallationHelperService.InstallMSIPPClassDriver(installationItem))
                        {
                            installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                            installationItem.QueueStatus = InstallationStatus.SUCCESS;

                            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_INSTALLED);
                            // QueuesInstalled receives just this queue's name;
                            // DownloadAndInstallDriver in the update path instead appends names
                            // separated by newlines.
                            installationItem.CurrentInstallationData.QueuesInstalled = installationItem.PrinterItem.QueueToInstall.Name;
                            HasNewlyInstalledComponents = true;
                        }
                        else
                        {
                            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER);
                            installationItem.QueueStatus = InstallationStatus.FAILURE;
                            installationItem.QueueStatusDescription = "IPP queue creation failed.";
                            // QueueFailureStatusDesc is assigned unconditionally here, unlike the
                            // new-queue branch, which keeps a description that InstallPrintQueue
                            // may already have set.
                            installationItem.QueueFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_CREATE_QUEUE");
                            TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground IPP Queue: Failed to create queue "));
                            _allInstallationSuccessfulForPrinterItem = false;
                        }
                    }
                    else if (InstallPrinterDriver(installationItem, driver, _isAnUpdateOperation, ref _allInstallationSuccessfulForPrinterItem))
                    {
                        if (_isAnUpdateOperation)
                        {
                            // Update of an existing queue: the queue is pointed at the new driver
                            // rather than recreated. The versioned name from the installed-driver
                            // list is used when DriverStatus is DRIVER_ALREADY_PRESENT, otherwise
                            // the name of the driver to install; InstalledDriver is the name
                            // InstallPrinterDriver resolved from the manifest.
                            if (Installation.UpdatePrintQueueDriver(installationItem.DriverStatus == InstallationStatus.DRIVER_ALREADY_PRESENT ? installationItem.PrinterItem.VersionedDriverName : installationItem.PrinterItem.DriverToInstall.Name, installationItem.PrinterItem.QueueToInstall.Name, installationItem.InstalledDriver))
                            {
                                installationItem.QueueStatus = InstallationStatus.SUCCESS;
                                HasNewlyInstalledComponents = true;
                            }
                            else
                            {
                                TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground Queue Installation failed"));
                                // A failed retarget leaves the driver installed but clears the
                                // success flag, so the store app and desktop are skipped for this
                                // item.
                                installationItem.QueueStatus = InstallationStatus.FAILURE;
                                _allInstallationSuccessfulForPrinterItem = false;
                            }


                        }
                        else
                        {
                            // New-queue path: stage and state are set before InstallPrintQueue so
                            // the item shows queue creation while it runs.
                            installationItem.InstallationStage = InstallationStage.INSTALLING_QUEUE;
                            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER);

                            //Create New Queue
                            if (_dradaTiaServices.InstallationHelperService.InstallPrintQueue(installationItem))
                            {
                                installationItem.QueueStatus = InstallationStatus.SUCCESS;
                                installationItem.CurrentInstallationData.QueuesInstalled = installationItem.PrinterItem.QueueToInstall.Name;
                                HasNewlyInstalledComponents = true;
                                // Making the printer the default is attempted only after the queue
                                // exists, using the CreatedQueue stored on the item; its outcome
                                // does not affect the success flag.
                                if (installationItem.PrinterItem.PrinterOptions.IsSetPrinterAsDefault)
                                {
                                    PrileRen.Installation.SetPrinterAsDefault(installationItem.CreatedQueue);
                                }
                                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_INSTALLED);
                            }
                            else
                            {
                                installationItem.QueueStatus = InstallationStatus.FAILURE;
                                _allInstallationSuccessfulForPrinterItem = false;
                                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER);
                                // A description already provided by InstallPrintQueue is kept; the
                                // generic resource string is only a fallback.
                                if (string.IsNullOrEmpty(installationItem.QueueFailureStatusDesc))
                                {
                                    installationItem.QueueFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_CREATE_QUEUE_2_0");
                                }
                                TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground PrintQueue:Failed to create queue"));
                            }

                        }
                    }
                    else
                    {
                        // Both states are set in sequence, each one waited for, so the item passes
                        // through the driver-failure state and ends in FAILED_TO_INSTALL_PRINTER.
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER);

                        // Keeps a more specific description that InstallDriver or GetDriver may
                        // have set, for example the missing-INF or download-failure messages.
                        if (string.IsNullOrEmpty(installationItem.DriverFailureStatusDesc))
                        {
                            installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_PRINT_DRIVER");
                        }
                        TalriraLogger.Instance.LogMessage("PerformInstallationOperationOnBackground Driver installation failed. name " + driver?.Name);
                        _allInstallationSuccessfulForPrinterItem = false;
                    }
            }

            // Optional components run only when driver and queue succeeded, or when no queue was
            // requested and the flag stayed true. The two tasks below run concurrently and either
            // may clear the shared success flag; the enclosing Wait blocks until both have
            // finished.
            if (_allInstallationSuccessfulForPrinterItem)
            {
                // Begin Parallell Task
                Task.WhenAll(new List<Task>() { 
                //Install XPSE App begins
                Task.Run(() =>  { 
                     // Store-app branch, taken when the model supports the store app and the user
                     // asked for it. InstallStoreApp downloads and installs the package; only a
                     // SUCCESS result is followed up, so ALREADY_UP_TO_DATE or FAILURE end this
                     // task without touching the extension INF.
                     if (installationItem.InstallationCapabilities.IsStoreAppSupported && installationItem.CurrentInstallationData.StoreAppInstallation == InstallRequestStatus.YES)
                     {
                         installationItem.InstallationStage = InstallationStage.INSTALLING_XPSE;

                         ObvoTor.IStoreApp app = _dradaTiaServices.Manifest.StoreAppInfo;
                         InstallStoreApp(installationItem, app);
                         if (installationItem.StoreAppStatus == InstallationStatus.SUCCESS)
                         {
                             InstallationState state = InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED;
                             // After Add-AppxPackage reports success the package must also be
                             // found on the system; if it is not, the Appx log is searched for an
                             // error code to explain why, and the step is reported as a failure.
                             if (!_dradaTiaServices.InstallationHelperService.IsXPSEFoundOnStore())
                             {
                                 string PipelineError = GetAppxInstallError();
                                 // A null error code means the log held no matching error, so the
                                 // message says the install reported success but the package could
                                 // not be found.
                                 if (PipelineError == null)
                                 {
                                     installationItem.StoreAppStatusDescription = "XPSE installed successfully with Add-AppxPackage command, but Get-AppxPackage unable " +
                                       "to find the installed application on store." +
                                       "Version: " + app.AppVersion;

                                 }
                                 else
                                 {
                                     installationItem.StoreAppStatusDescription = "XPSE installation failed with Add-AppxPackage command with following Error code: "
                                         + PipelineError + ". " +
                                         "Version: " + app.AppVersion;

                                 }
                                 state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                                 TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                                 installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                                 installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_XPSE");
                                 _allInstallationSuccessfulForPrinterItem = false;
                             }
                             else if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded)
                             {
                                 SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PSA_EXTENSION_DOWNLOADING_INF);

                                 if (ProcessHelper.IsAppRunningAsAdmin())
                                 {
                                     string FileName;

                                     // On success FileName is the extracted folder, which
                                     // InstallExtensionInf searches for the INF.
                                     if (!DownloadPSAExtensionINF(installationItem, out FileName))
                                     {
                                         state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                                         _allInstallationSuccessfulForPrinterItem = false;
                                     }
                                     else if (!InstallExtensionInf(installationItem, FileName))
                                     {
                                         state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                                         _allInstallationSuccessfulForPrinterItem = false;
                                     }
                                 }
                                 else
                                 {
                                     // WaitAndCheckIfPSAExtensionINFInstalled also sets item
                                     // fields and the shared flag itself; its return value becomes
                                     // the state assigned below.
                                     state = WaitAndCheckIfPSAExtensionINFInstalled();
                                 }
                             }

                             // State is assigned once at the end, so any failure state chosen
                             // above replaces the STORE_APP_INSTALLED default.
                             SetPrinterItemState(installationItem, state);
                             return;
                         }
                     }
                    else
                    {
                        // Taken when the store app is unsupported or was not requested. The
                        // installed version is read first; when the package on the system is
                        // current and AutoAccept is off, the item reports ALREADY_INSTALLED with
                        // that version.
                        var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
                        if (_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate() && !_dradaTiaServices.AutoAccept)
                        {
                            TalriraLogger.Instance.LogMessage("InstallationService::InstallStoreApp latest store already installed");
                            installationItem.StoreAppStatus = InstallationStatus.ALREADY_INSTALLED;
                            installationItem.StoreAppVersion = resultList.Item1;
                        }
                        
                        // The extension INF is still handled when the store app is current,
                        // already installed or was just installed; IsXPSEOnStoreIsUpToDate is
                        // called a second time for this test.
                        if ((_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate() && !_dradaTiaServices.AutoAccept) || 
                        installationItem.StoreAppStatus == InstallationStatus.ALREADY_INSTALLED || 
                            installationItem.StoreAppStatus == InstallationStatus.SUCCESS) // store app install or updated successfully
                        {
                            // V3-only models skip the extension entirely. Otherwise the store app
                            // is reported as SUCCESS and, if the store app was requested, the INF
                            // is installed; if it was not requested, the missing association is
                            // recorded as a failure with ExtensionAssociationFailed set.
                            if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded && !installationItem.InstallationCapabilities.IsOnlyV3GPD)
                            {
                                installationItem.StoreAppStatus = Enums.InstallationStatus.SUCCESS;
                                // resultList is null when no installed store app version is found;
                                // StoreAppVersion then keeps its earlier value.
                                if (resultList != null)
                                {
                                    installationItem.StoreAppVersion = resultList.Item1;
                                }
                                // Within this else branch StoreAppInstallation YES means the store
                                // app was requested for a model that does not support installing
                                // it, since the supported-and-requested case took the other
                                // branch.
                                if (installationItem.CurrentInstallationData.StoreAppInstallation.Equals(Enums.InstallRequestStatus.YES))
                                {
                                    installationItem.InstallationStage = InstallationStage.INSTALLING_XPSE;
                                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PSA_EXTENSION_DOWNLOADING_INF);

                                    // Only an administrator installs the INF here; a download
                                    // failure and an install failure both fall through to the same
                                    // failed state.
                                    if (ProcessHelper.IsAppRunningAsAdmin()) 
                                    {
                                        if (DownloadPSAExtensionINF(installationItem, out string FileName))
                                        {
                                            if (InstallExtensionInf(installationItem, FileName))
                                            {
                                                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED);
                                                return;
                                            }
                                        }
                                        _allInstallationSuccessfulForPrinterItem = false;
                                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF);
                                        return;
                                    }
                                    // Non-admin case: poll for up to sixty seconds and show
                                    // whatever state the check returns.
                                    InstallationState state = WaitAndCheckIfPSAExtensionINFInstalled();
                                    SetPrinterItemState(installationItem, state);
                                    return;
                                }
                                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                                installationItem.StoreAppStatusDescription = "Extension inf association not present";
                                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                                installationItem.ExtensionAssociationFailed = true;
                                _allInstallationSuccessfulForPrinterItem = false;
                            }
                        }
                    }

                }),
                //Install XPSE App end
                //Install Obrefen Desktop App begins
                Task.Run(() =>
                {
                    // The desktop application is considered only when running as administrator,
                    // the environment is not IPP-only, the chosen platform is not IPP, the
                    // selected driver is V4 and a queue was requested; in every other case the
                    // item just reports ALREADY_UP_TO_DATE.
                    if (ProcessHelper.IsAppRunningAsAdmin() && !_dradaTiaServices.IsIPPOnlySupportedEnvironment() && 
                    installationItem.CurrentInstallationData.PlatformToInstall != PlatformVersion.IPP && 
                    driver.PlatformVersion == PlatformVersion.V4 && installationItem.CurrentInstallationData.InstallQueue)
                    {
                        // Desktop stage and GETTING_INFO state are set while the versions are
                        // read.
                        installationItem.InstallationStageDesktop = InstallationStage.INSTALLING_DESKTOP;
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_GETTING_INFO;
                        // The available version comes from the manifest and the installed one from
                        // the helper service; either can be null, and the comparison below handles
                        // both cases.
                        installationItem.DesktopVersion = _dradaTiaServices.Manifest.GetDesktopVersion();
                        var installedDesktopVersion = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationVersion();
                        TalriraLogger.Instance.LogMessage($"PerformInstallationOperationOnBackground Desktop Application Installed: {installedDesktopVersion} and Available {installationItem.DesktopVersion} versions");
                        // Debug text is read up front so it can be appended to the status if the
                        // download fails.
                        var debuginfo = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationDebugtext();
                        // Install when nothing is installed or the manifest offers a newer
                        // version. Example: installed 2.1.0 and available 2.2.0 gives 2.2.0 >
                        // 2.1.0, so the installer is downloaded; 2.2.0 against 2.2.0 falls to the
                        // already-installed branch. && binds tighter than ||, so a null available
                        // version never reaches the Version constructor here.
                        if (installedDesktopVersion == null || installationItem.DesktopVersion != null && new System.Version(installationItem.DesktopVersion) > new System.Version(installedDesktopVersion))
                        {
                            //Download                        
                            if (DownloadDesktop(installationItem, out string desktopAppFullFileName, out string desktopAppFilePath))
                            {
                                //Installing Desktop App
                                try
                                {
                                    // When scan installation was requested, the desktop installer
                                    // is held back until the scan task records SUCCESS, FAILURE or
                                    // ALREADY_UP_TO_DATE, checking every two seconds. There is no
                                    // timeout, so the loop ends only when the scan task records
                                    // one of those statuses.
                                    if (installationItem.CurrentInstallationData.ScanDriverInstallation == InstallRequestStatus.YES)
                                    {
                                        while (!((installationItem.ScanStatus == InstallationStatus.SUCCESS) ||
                        (installationItem.ScanStatus == InstallationStatus.FAILURE) || (installationItem.ScanStatus == InstallationStatus.ALREADY_UP_TO_DATE)))
                                        {
                                            installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLING_SCAN;
                                            TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground Desktop application installation waiting to complete scan installation {0}",
                                            installationItem.ScanStatus));
                                            Task.Delay(2000).Wait();
                                        }
                                    }
                                    installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLING;
                                    // The installer's exit code decides the outcome: 0 is plain
                                    // success, 3010 and 1603 count as success needing a reboot,
                                    // anything else is a failure.
                                    System.Int32 code = PrileRen.Installation.InstallDesktopApplication(desktopAppFullFileName, desktopAppFilePath);
                                    TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground Desktop application installation status : {0} returned code {1}", desktopAppFullFileName, code));
                                    if (code == 0)
                                    {
                                        // On plain success the helper service is reset and the
                                        // manifest version is stored as the installed desktop
                                        // version.
                                        _dradaTiaServices.InstallationHelperService.Reset();
                                        installationItem.DesktopAppStatus = InstallationStatus.SUCCESS;
                                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLED;
                                        HasNewlyInstalledComponents = true;
                                        _dradaTiaServices.InstallationHelperService.SetInstalledDesktopApplicationVersion(installationItem.DesktopVersion);
                                        installationItem.DesktopAppStatusDescription = string.Format("{0} succeeded with {1}", desktopAppFullFileName, code);
                                    }
                                    else if (code == 3010 || code == 1603) //success and reboot(3010) //  We love desktop exit code  REBOOT_REQUIRED(1603)
                                    {
                                        NeedsReboot = true;
                                        _allInstallationSuccessfulForPrinterItem = false;
                                        installationItem.DesktopAppStatus = InstallationStatus.SUCCESS;
                                        installationItem.DesktopAppStatusDescription = string.Format("{0} succeeded with {1}", desktopAppFullFileName, code);
                                        _dradaTiaServices.InstallationHelperService.SetInstalledDesktopApplicationVersion(installationItem.DesktopVersion);
                                    }
                                    else
                                    {
                                        // Failure keeps a more specific failure description if one
                                        // exists and only then falls back to the resource string.
                                        installationItem.DesktopAppStatusDescription = string.Format("{0} failed with {1}", desktopAppFullFileName, code);
                                        installationItem.DesktopAppStatus = InstallationStatus.FAILURE;
                                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                                        if (string.IsNullOrEmpty(installationItem.DesktopAppFailureStatusDesc))
                                        {
                                            installationItem.DesktopAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_DESKTOP_APP_2_0");
                                        }
                                        _allInstallationSuccessfulForPrinterItem = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception from the installer call fills the description
                                    // with the exception type and message and clears the shared
                                    // flag.
                                    installationItem.DesktopAppStatusDescription = desktopAppFullFileName + " failed with exception:" + ex.GetType().Name + " : " + ex.Message;
                                    _allInstallationSuccessfulForPrinterItem = false;
                                }
                                TalriraLogger.Instance.LogMessage("PerformInstallationOperationOnBackground Desktop application installation status " + installationItem.DesktopAppStatusDescription);
                            }
                            else
                            {
                                // DownloadDesktop has already recorded the failure status and
                                // description; only the debug text read earlier is appended.
                                installationItem.DesktopAppStatusDescription += "  Debug Text: " + debuginfo;
                            }
                            // Returning here skips the DESKTOP_SUMMARY assignment below, so the
                            // desktop state stays at the installed or failed value set above.
                            return;
                        }
                        else if (installationItem.DesktopVersion != null && new System.Version(installedDesktopVersion) >= new System.Version(installationItem.DesktopVersion)) // latest desktop already installed
                        {
                            installationItem.DesktopVersion = installedDesktopVersion;
                            installationItem.DesktopAppStatus = InstallationStatus.ALREADY_INSTALLED;
                        }
                        else
                        {
                            // Also reached when the manifest gives no desktop version while one is
                            // installed.
                            installationItem.DesktopAppStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                        }
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_SUMMARY;
                    }
                    else
                    {
                        installationItem.DesktopAppStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_SUMMARY;
                    }
                })
                //Install Obrefen Desktop App End
                }).Wait();
                // End Parallel Task
            }
            else
            {
                // Optional components are skipped after a driver or queue failure; the desktop
                // stage is still set and the item state is reset to NONE.
                installationItem.InstallationStageDesktop = InstallationStage.INSTALLING_DESKTOP;
                SetPrinterItemState(installationItem, InstallationState.NONE);
                TalriraLogger.Instance.LogMessage("Error Occurred while installing driver/Creating queue, hence Remaining component installation shall be ignored");
            }

            // The scan task must finish before the final status is computed, since it may still
            // change ScanStatus and the local error flag.
            if (!scanDriverInstallationTask.IsCompleted)
            {
                scanDriverInstallationTask.Wait();
            }

            // A scan failure counts against the overall result only here, after the optional
            // components have already run.
            if(IsScanInstallationCompletedWithError)
            {
                _allInstallationSuccessfulForPrinterItem = false;
            }

            // The telemetry flag compares chosen and recommended PDL and platform; the telemetry
            // call then starts on a separate task that is not awaited, so the completion event can
            // fire before it finishes.
            installationItem.DefaultInstallFlagForTelemetry = GetDriverDefaultsValue(installationItem);
            Task.Run(() => { _dradaTiaServices.TelemetryService.TrackInstallationEvent(installationItem); });

            // UpdatePrinterItem turns the shared flag into the final redo-button state and queue
            // status; IsInstallingComponents is cleared before listeners are notified.
            UpdatePrinterItem(installationItem);
            IsInstallingComponents = false;
            NotifyPrinterInstallationComplete(installationItem);
        }

        /// <summary>
        /// Extension-only flow for an item whose store app is already present. It runs when the
        /// store app is supported, or when the extension INF needs updating on a model that is not
        /// V3-only, and then requires either an up-to-date store app or AutoAccept. Both fallback
        /// branches clear the success flag, so UpdatePrinterItem reports failure.
        /// </summary>
        public void PerformPSAExtensionINFInstallationOperationOnBackground(IInstallationItem _installationItem)
        {
            TalriraLogger.Instance.LogMessage(string.Format("PerformInstallationOperationOnBackground Installing {0} model {1} at {2}", _installationItem?.PrinterItem?.deviceInfo.Name, _installationItem?.PrinterItem?.ModelName, _installationItem?.PrinterItem?.deviceInfo.IPAddress));
            if (_installationItem == null)
            {
                return;
            }
            // Must be assigned before DownloadPSAExtensionINF, whose completion handler writes
            // ApplicationDownloadStatusExtension on this field.
            installationItem = _installationItem;
            _allInstallationSuccessfulForPrinterItem = true;

            if (installationItem.InstallationCapabilities.IsStoreAppSupported || (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded && !installationItem.InstallationCapabilities.IsOnlyV3GPD))
            {
                if (_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate() || _dradaTiaServices.AutoAccept)
                {
                    if (ProcessHelper.IsAppRunningAsAdmin())
                    {
                        // With AutoAccept on the installed version is not read, so StoreAppVersion
                        // keeps its previous value.
                        if (!_dradaTiaServices.AutoAccept)
                        {
                            var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
                            installationItem.StoreAppVersion = resultList?.Item1;
                        }
                        TalriraLogger.Instance.LogMessage("InstallationService::PerformPSAExtensionINFInstallationOperationOnBackground latest store already installed");
                        // SUCCESS is recorded before the INF steps; DownloadPSAExtensionINF and
                        // InstallExtensionInf replace it with FAILURE if they fail.
                        installationItem.StoreAppStatus = InstallationStatus.SUCCESS;

                        if (!DownloadPSAExtensionINF(installationItem, out string FileName))
                        {
                            // The state is assigned directly here, not through
                            // SetPrinterItemState, so the setter runs on this thread.
                            installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                            _allInstallationSuccessfulForPrinterItem = false;
                        }
                        else if (!InstallExtensionInf(installationItem, FileName))
                        {
                            installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                            _allInstallationSuccessfulForPrinterItem = false;
                        }
                    }
                    else
                    {
                        // Without admin rights nothing is installed; the state comes from the
                        // polling check, which takes up to one minute.
                        installationItem.InstallationState = WaitAndCheckIfPSAExtensionINFInstalled();
                    }
                }
                else
                {
                    _allInstallationSuccessfulForPrinterItem = false;
                    TalriraLogger.Instance.LogMessage("UnExpected Flow. THis should never happen");
                }
            }
            else
            {
                _allInstallationSuccessfulForPrinterItem = false;
                TalriraLogger.Instance.LogMessage("UnExpected Flow. THis should never happen");
            }
            UpdatePrinterItem(installationItem);
            IsInstallingComponents = false;
            NotifyPrinterInstallationComplete(installationItem);
        }

        /// <summary>
        /// Update entry point. Unlike the install entry point it does not wait for the background
        /// task, so it returns immediately and completion is signalled only through
        /// PrinterInstallationComplete.
        /// </summary>
        public void PerformUpdateOperation(IInstallationItem installationItem)
        {
            IsInstallingComponents = true;
            // UpdateOperation true makes InstallDriver refresh the whole installed-driver list
            // after a successful V4 install instead of adding a single entry.
            installationItem.CurrentInstallationData.UpdateOperation = true;
            Task.Run(() => PerformUpdateOperationOnBackground(installationItem));
        }

        /// <summary>
        /// Update sequence. Existing queues are either retargeted one by one to newer drivers, or a
        /// new queue is created with the recommended driver and old queues of the other platform
        /// are removed. Scan, store-app and desktop work then follows the same pattern as the
        /// install routine, and the redo-button state is decided from the shared flag.
        /// </summary>
        private void PerformUpdateOperationOnBackground(IInstallationItem _installationItem)
        {
            TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground Updating: {0} model {1} at {2}", _installationItem?.PrinterItem?.deviceInfo.Name, _installationItem?.PrinterItem?.ModelName, _installationItem?.PrinterItem?.deviceInfo.IPAddress));
            if (_installationItem == null)
            {
                return;
            }
            installationItem = _installationItem;
            // Forcing InstallQueue on lets the desktop condition further down pass, since that
            // condition requires it.
            installationItem.CurrentInstallationData.InstallQueue = true;
            _allInstallationSuccessfulForPrinterItem = true;

            // Reset per update; set again when a V4 driver is installed for any queue.
            hasV4BeenInstalled = false;
            // name collects the last queue updated onto a V4 driver and nameV3 the last one onto
            // another platform; either may fill QueuesInstalled after the loop.
            string name = null, nameV3 = null;
            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLATION_DRIVER);
            //Installing Scan Drivers  - begin 
            bool IsScanInstallationCompletedWithError = false;
            // Same concurrent scan task as in the install routine, joined near the end before the
            // final status is decided.
            Task scanDriverInstallationTask = Task.Run(() =>
            {
                if (installationItem.CurrentInstallationData.ScanDriverInstallation == InstallRequestStatus.YES)
                {
                    installationItem.InstallationStageScan = InstallationStage.INSTALLING_SCAN;
                    installationItem.InstallationStateScan = InstallationState.SCAN_GETTING_INFO;

                    InstallScanner(installationItem);
                    if (installationItem.ScanStatus == InstallationStatus.FAILURE)
                    {
                        TalriraLogger.Instance.LogMessage("PerformUpdateOperationOnBackground Scan Driver Installation failed");
                        IsScanInstallationCompletedWithError = true;
                    }
                }
            });
            //Installing Scan Drivers  - End

            if (installationItem.CurrentInstallationData.UpdateExistingQueues)
            {
                //the queue goes from NEW_AND_UPDATE_AVAILABLE TO UP_TO_DATE but for individual installations
                bool oneNewDriverWasInstalledWithoutErrors = false;
                // oneNewDriverWasInstalledWithoutErrors, declared just above, records that some
                // queue reached the retarget step, so a later queue needing nothing does not
                // downgrade QueueStatus to ALREADY_UP_TO_DATE; oneQueueCouldNotBeInstalled selects
                // the failure state after the loop.
                bool oneQueueCouldNotBeInstalled = false;
                // Captured once before the loop, so status changes made by
                // DownloadAndInstallDriver for one queue do not change how this flag judges later
                // queues.
                bool driverStatusInstalledBefore = installationItem.DriverStatus == InstallationStatus.ALREADY_UP_TO_DATE;

                // Iterates a snapshot of the queues. QueueToInstall is repointed at each queue
                // because DownloadAndInstallDriver, SetQueueItemStatus and the retarget call all
                // work on QueueToInstall rather than on a parameter.
                foreach (IQueueItem queue in installationItem.PrinterItem.AllQueues.ToArray())
                {
                    installationItem.PrinterItem.QueueToInstall = queue;
                    SetQueueItemStatus(installationItem, QueueItemStatus.INSTALLING_UPDATE,
                        installationItem.PrinterItem.QueueToInstall);
                    // Queues on the IPP class driver are left untouched; the name comparison is
                    // exact and case-sensitive, and such queues also do not update the telemetry
                    // flag.
                    if (!queue.DriverName.Equals("Microsoft IPP Class Driver"))//No action to take if IPP queue is already there
                    {
                        // DownloadAndInstallDriver chooses the driver matching this queue's
                        // current PDL and platform and installs it only when newer; it reports
                        // DRIVER_ALREADY_PRESENT when the queue already uses the matching
                        // versioned driver.
                        if (DownloadAndInstallDriver(installationItem))
                        {
                            if (installationItem.PrinterItem.DriverToInstall.PlatformVersion == PlatformVersion.V4)
                            {
                                name = queue.Name;
                                hasV4BeenInstalled = true;
                            }
                            else
                            {
                                nameV3 = queue.Name;
                            }

                            //update the queue, since we already installed v4, so only need to update the queues that weren't v4, since upgrading a v4 queue with v4 driver would set setprinteras default
                            string driverNameToUpdateTo = installationItem.DriverStatus == InstallationStatus.DRIVER_ALREADY_PRESENT
                                ? installationItem.PrinterItem.VersionedDriverName
                                : installationItem.PrinterItem.DriverToInstall.Name;

                            // No queue change is made when the queue already uses the right driver
                            // or the driver was current before the loop. Example: queue A already
                            // on the current driver, queue B needing a new one. Visiting A then B
                            // ends with SUCCESS from B; visiting B then A also keeps SUCCESS,
                            // because A only writes ALREADY_UP_TO_DATE while no queue has reached
                            // the retarget step.
                            if (installationItem.DriverStatus == InstallationStatus.DRIVER_ALREADY_PRESENT || driverStatusInstalledBefore)//if v4 driver was already installed or this printer only had ipp queues
                            {
                                if (!oneNewDriverWasInstalledWithoutErrors)
                                {
                                    installationItem.QueueStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                                }
                                //otherwise leave it up to date (might have not failed installing a driver or a previous queue, or this was an ipp queue update)
                            }
                            else
                            {
                                // Marks that a queue reached the retarget step; stage and state
                                // switch to queue updating only once per loop.
                                oneNewDriverWasInstalledWithoutErrors = true;
                                if(installationItem.InstallationStage != InstallationStage.INSTALLING_QUEUE)
                                {
                                    installationItem.InstallationStage = InstallationStage.INSTALLING_QUEUE;
                                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_UPDATING);
                                }


                                // The queue keeps its name and settings; only its driver is
                                // replaced, using the name chosen above.
                                if (Installation.UpdatePrintQueueDriver(driverNameToUpdateTo, installationItem.PrinterItem.QueueToInstall.Name, installationItem.InstalledDriver))
                                {
                                    installationItem.QueueStatus = InstallationStatus.SUCCESS;
                                    HasNewlyInstalledComponents = true;
                                    OnlyComponentsInstalled = false;
                                }
                                else
                                {
                                    TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground PrintQueue Installation failed"));
                                    installationItem.QueueStatus = InstallationStatus.FAILURE;
                                    _allInstallationSuccessfulForPrinterItem = false;
                                    oneQueueCouldNotBeInstalled = true;
                                }
                                // Each retargeted queue adds its own Queue operation entry, with
                                // anything other than SUCCESS recorded as FAILURE.
                                installationItem.AddInstallationOperation(new InstallationItem.InstallationOperation()
                                {
                                    OperationType = OperationType.Queue,
                                    OperationStatus = installationItem.QueueStatus == InstallationStatus.SUCCESS ? InstallationStatus.SUCCESS : InstallationStatus.FAILURE,
                                    Text = installationItem.PrinterItem.QueueToInstall.Name
                                });
                            }
                        }
                        else
                        {
                            // A driver failure for one queue clears the overall flag, but the loop
                            // continues with the remaining queues.
                            TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground PrintDriver Installation failed"));
                            _allInstallationSuccessfulForPrinterItem = false;
                        }
                        // Recomputed for every non-IPP queue, so telemetry receives the value from
                        // the last such queue.
                        installationItem.DefaultInstallFlagForTelemetry = GetDriverDefaultsValue(installationItem);
                    }
                }

                // A queue failure takes precedence; otherwise UPDATED is shown when
                // HasNewlyInstalledComponents is set, and when neither holds the state left by the
                // loop remains.
                if (oneQueueCouldNotBeInstalled)
                {
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER);
                }
                else if (HasNewlyInstalledComponents)
                {
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_UPDATED);
                }

                                    // DownloadAndInstallDriver appends queue names whenever it
                                    // installs a driver, so this fallback applies only when none
                                    // did; the V4 queue name is preferred over the other one.
                                    if (string.IsNullOrEmpty(installationItem.CurrentInstallationData.QueuesInstalled))
                {
                    installationItem.CurrentInstallationData.QueuesInstalled = name ?? nameV3;
                }
            }
            else
            {
                //the queue goes from NEW_AVAILABLE TO UP_TO_DATE, but for different types of users we need to create new queues
                _dradaTiaServices.QueueService.CreateUniqueQueueName(installationItem.PrinterItem.deviceInfo.Name, 
                    installationItem.PrinterItem.ModelName, installationItem.PrinterItem.RecommendedPDL);
                // The new queue item starts at status NONE and is then marked INSTALLING_UPDATE;
                // it uses the recommended PDL, and DownloadAndInstallDriver picks the recommended
                // driver for it.
                installationItem.PrinterItem.QueueToInstall = _dradaTiaServices.QueueService.CreateQueueItem(installationItem.PrinterItem.deviceInfo.Name, installationItem.PrinterItem.ModelName,
                    installationItem.PrinterItem.RecommendedPDL, QueueItemStatus.NONE ,  installationItem.PrinterItem);
                SetQueueItemStatus(installationItem, QueueItemStatus.INSTALLING_UPDATE,
                        installationItem.PrinterItem.QueueToInstall);


                if (DownloadAndInstallDriver(installationItem))
                {
                    if (installationItem.PrinterItem.DriverToInstall.PlatformVersion == PlatformVersion.V4)
                    {
                        hasV4BeenInstalled = true;
                    }
                    installationItem.InstallationStage = InstallationStage.INSTALLING_QUEUE;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER);

                    //Create New Queue
                    bool addedQueue = _dradaTiaServices.InstallationHelperService.InstallPrintQueue(installationItem);
                    //delete all old queues of that platform - we dont ever need update
                    if (!installationItem.CurrentInstallationData.KeepOldQueues)
                    {
                        //old queues just had the opposite platform
                        var oldplatform = hasV4BeenInstalled ? PlatformVersion.V3 : PlatformVersion.V4;
                        // Unless KeepOldQueues is set, every queue whose driver belongs to the
                        // opposite platform is deleted and dropped from AllQueues; the loop walks
                        // a snapshot, so removing entries is allowed. This runs before addedQueue
                        // is checked, so it happens whether or not the new queue was created.
                        // Example: after a V4 install, queues on V3 drivers are deleted.
                        foreach (var queueItem in installationItem.PrinterItem.AllQueues.ToArray())
                        {
                            if (_dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(_dradaTiaServices.QueueStatus.GetDriverForQueue(queueItem.Name)) == oldplatform)
                            {
                                Installation.DeleteQueue(queueItem.Name);
                                installationItem.PrinterItem.AllQueues.Remove(queueItem);
                            }
                        }
                    }

                    if (addedQueue)
                    {
                        installationItem.QueueStatus = InstallationStatus.SUCCESS;
                        HasNewlyInstalledComponents = true;
                        OnlyComponentsInstalled = false;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_INSTALLED);
                    }
                    else
                    {
                        installationItem.QueueStatus = InstallationStatus.FAILURE;
                        _allInstallationSuccessfulForPrinterItem = false;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER);
                    }

                }
                else
                {
                    // A driver failure skips queue creation and old-queue deletion entirely.
                    TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground Driver Installation failed"));
                    _allInstallationSuccessfulForPrinterItem = false;
                }
                // The telemetry flag is computed once for the new-queue path.
                installationItem.DefaultInstallFlagForTelemetry = GetDriverDefaultsValue(installationItem);
            }

            // Optional components as in the install routine, with two differences: the installed
            // store-app version is compared with the manifest version directly, and the desktop
            // requires both the chosen platform and the driver to be V4.
            if (_allInstallationSuccessfulForPrinterItem)
            {
                Task.WhenAll(new List<Task>() { 
                //Install XPSE App begins
                Task.Run(() =>  { 
                     // Store-app branch mirrors the install routine: install, verify the package
                     // is present, then install or wait for the extension INF.
                     if (installationItem.InstallationCapabilities.IsStoreAppSupported && installationItem.CurrentInstallationData.StoreAppInstallation == InstallRequestStatus.YES)
                     {
							 installationItem.InstallationStage = InstallationStage.INSTALLING_XPSE;
							 ObvoTor.IStoreApp app = _dradaTiaServices.Manifest.StoreAppInfo;
                             InstallStoreApp(installationItem, app);
                             if (installationItem.StoreAppStatus == InstallationStatus.SUCCESS)
                             {
                                 InstallationState state = InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED;
                                 if (!_dradaTiaServices.InstallationHelperService.IsXPSEFoundOnStore())
                                 {
                                     string PipelineError = GetAppxInstallError();
                                     if (PipelineError == null)
                                     {
                                         installationItem.StoreAppStatusDescription = "XPSE installed successfully with Add-AppxPackage command, but Get-AppxPackage unable " +
                                           "to find the installed application on store." +
                                           "Version: " + app.AppVersion;
                                     }
                                     else
                                     {
                                         installationItem.StoreAppStatusDescription = "XPSE installation failed with Add-AppxPackage command with following Error code: "
                                             + PipelineError + ". " +
                                             "Version: " + app.AppVersion;

                                     }
                                     state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                                     TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                                     installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                                     installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_XPSE");
                                     _allInstallationSuccessfulForPrinterItem = false;
                                 }
                                 else if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded)
                                 {
                                     SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PSA_EXTENSION_DOWNLOADING_INF);

                                     if (ProcessHelper.IsAppRunningAsAdmin())
                                     {
                                         string FileName;

                                         if (!DownloadPSAExtensionINF(installationItem, out FileName))
                                         {
                                             state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                                             _allInstallationSuccessfulForPrinterItem = false;
                                         }
                                         else if (!InstallExtensionInf(installationItem, FileName))
                                         {
                                             state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                                             _allInstallationSuccessfulForPrinterItem = false;
                                         }
                                     }
                                     else
                                     {
                                         state = WaitAndCheckIfPSAExtensionINFInstalled();
                                     }
                                 }

                                 SetPrinterItemState(installationItem, state);
                                 return;
                             }
                         }
                         else
                         {
                             var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
                             ObvoTor.IStoreApp app = _dradaTiaServices.Manifest.StoreAppInfo;

                             if (!_dradaTiaServices.AutoAccept && resultList != null && new System.Version(resultList.Item1) >= new System.Version(app.AppVersion))
                             {
                                 TalriraLogger.Instance.LogMessage("InstallationService::InstallStoreApp latest store already installed");
                                 installationItem.StoreAppStatus = InstallationStatus.ALREADY_INSTALLED;
                                 installationItem.StoreAppVersion = resultList.Item1;
                             }

                             if ((_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate() && !_dradaTiaServices.AutoAccept) || (installationItem.StoreAppStatus == InstallationStatus.ALREADY_INSTALLED || installationItem.StoreAppStatus == InstallationStatus.SUCCESS))
                             {
                                 // Same extension handling as the install routine; an admin
                                 // download or install failure sets the failed state and then ends
                                 // the task through the shared return below.
                                 if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded && !installationItem.InstallationCapabilities.IsOnlyV3GPD)
                                 {
                                     installationItem.StoreAppStatus = Enums.InstallationStatus.SUCCESS;
                                     if (resultList != null)
                                     {
                                         installationItem.StoreAppVersion = resultList.Item1;
                                     }
                                     if (installationItem.CurrentInstallationData.StoreAppInstallation.Equals(Enums.InstallRequestStatus.YES))
                                     {
                                         installationItem.InstallationStage = InstallationStage.INSTALLING_XPSE;

                                         SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PSA_EXTENSION_DOWNLOADING_INF);

                                         if (ProcessHelper.IsAppRunningAsAdmin())
                                         {
                                             if (DownloadPSAExtensionINF(installationItem, out string FileName))
                                             {
                                                 if (InstallExtensionInf(installationItem, FileName))
                                                 {
                                                     SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED);
                                                     return;
                                                 }
                                             }
                                             _allInstallationSuccessfulForPrinterItem = false;
                                             SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF);
                                         }
                                         else
                                         {
                                             InstallationState state = WaitAndCheckIfPSAExtensionINFInstalled();
                                             SetPrinterItemState(installationItem, state);
                                         }
                                         return;
                                     }
                                     installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                                     installationItem.StoreAppStatusDescription = "Extension inf association not present";
                                     installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                                     installationItem.ExtensionAssociationFailed = true;
                                     _allInstallationSuccessfulForPrinterItem = false;
                                 }
                             }
                         }
                         
                     }),
                //Install XPSE App end
                //Install Obrefen Desktop App begins
                Task.Run(() =>
                {
                    // The desktop requires admin rights, a V4 chosen platform, a V4 driver and
                    // InstallQueue; the IPP-only environment check used by the install routine is
                    // not part of this condition.
                    if (ProcessHelper.IsAppRunningAsAdmin() && 
                    installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.V4 && 
                    installationItem.PrinterItem.DriverToInstall.PlatformVersion == PlatformVersion.V4 && installationItem.CurrentInstallationData.InstallQueue)
                    {
                        installationItem.InstallationStageDesktop = InstallationStage.INSTALLING_DESKTOP;
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_GETTING_INFO;
                        installationItem.DesktopVersion = _dradaTiaServices.Manifest.GetDesktopVersion();
                        var installedDesktopVersion = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationVersion();
                        TalriraLogger.Instance.LogMessage($"PerformUpdateOperationOnBackground Desktop Application Installed: {installedDesktopVersion} and Available {installationItem.DesktopVersion} versions");

                        // Same version rule as the install routine: install when none is installed
                        // or the manifest version is newer, for example 3.0 against 2.9.
                        if (installedDesktopVersion == null || new System.Version(installationItem.DesktopVersion) > new System.Version(installedDesktopVersion))
                        {
                            // Debug text is read only when an install is needed and is used as the
                            // description if the download fails.
                            var debuginfo = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationDebugtext();
                            //Download                        
                            if (DownloadDesktop(installationItem, out string desktopAppFileName, out string desktopAppPath))
                            {
                                // Waits every two seconds, with no timeout, for the scan task to
                                // record SUCCESS, FAILURE or ALREADY_UP_TO_DATE before the desktop
                                // installer runs.
                                if (installationItem.CurrentInstallationData.ScanDriverInstallation == InstallRequestStatus.YES)
                                {
                                    while (!((installationItem.ScanStatus == InstallationStatus.SUCCESS) ||
                    (installationItem.ScanStatus == InstallationStatus.FAILURE) || (installationItem.ScanStatus == InstallationStatus.ALREADY_UP_TO_DATE)))
                                    {
                                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLING_SCAN;
                                        TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground Desktop application installation waiting to complete scan installation {0}",
                                        installationItem.ScanStatus));
                                        Task.Delay(2000).Wait();
                                    }
                                }
                                //Installing Desktop App
                                installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLING;
                                // Same exit-code handling as in the install routine: 0 is success,
                                // 3010 or 1603 is success with a reboot and a cleared success
                                // flag, anything else is failure.
                                System.Int32 code = PrileRen.Installation.InstallDesktopApplication(desktopAppFileName, desktopAppPath);
                                if (code == 0)
                                {
                                    _dradaTiaServices.InstallationHelperService.Reset();
                                    installationItem.DesktopAppStatus = InstallationStatus.SUCCESS;
                                    installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLED;
                                    HasNewlyInstalledComponents = true;
                                    installationItem.DesktopAppStatusDescription = string.Format("{0} succeeded with {1}", desktopAppFileName, code);
                                    _dradaTiaServices.InstallationHelperService.SetInstalledDesktopApplicationVersion(installationItem.DesktopVersion);
                                }
                                else if (code == 3010 || code == 1603) //success and reboot(3010) //  We love desktop exit code  REBOOT_REQUIRED(1603)
                                {
                                    NeedsReboot = true;
                                    _allInstallationSuccessfulForPrinterItem = false;
                                    installationItem.DesktopAppStatus = InstallationStatus.SUCCESS;
                                    installationItem.DesktopAppStatusDescription = string.Format("{0} succeeded with {1}", desktopAppFileName, code);
                                    _dradaTiaServices.InstallationHelperService.SetInstalledDesktopApplicationVersion(installationItem.DesktopVersion);
                                    TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground Desktop Application installation Succeeded with code {0}", code));
                                }
                                else
                                {
                                    TalriraLogger.Instance.LogMessage(string.Format("PerformUpdateOperationOnBackground Desktop Application installation failed with code {0}", code));
                                    installationItem.DesktopAppStatus = InstallationStatus.FAILURE;
                                    installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                                    if (string.IsNullOrEmpty(installationItem.DesktopAppFailureStatusDesc))
                                    {
                                        installationItem.DesktopAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_DESKTOP_APP_2_0");
                                    }
                                    _allInstallationSuccessfulForPrinterItem = false;
                                    installationItem.DesktopAppStatusDescription = string.Format("{0} failed with {1}", desktopAppFileName, code);
                                }
                            }
                            else
                            {
                                // A failed download here sets the failure status itself and
                                // replaces the description with the debug text.
                                TalriraLogger.Instance.LogMessage("PerformUpdateOperationOnBackground Desktop Application download failed");
                                installationItem.DesktopAppStatus = InstallationStatus.FAILURE;
                                installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                                if (string.IsNullOrEmpty(installationItem.DesktopAppFailureStatusDesc))
                                {
                                    installationItem.DesktopAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_DESKTOP_APP_2_0");
                                }
                                _allInstallationSuccessfulForPrinterItem = false;
                                installationItem.DesktopAppStatusDescription = " Debug Text: " + debuginfo;
                            }
                            // Returning skips the DESKTOP_SUMMARY assignment, leaving the
                            // installed or failed desktop state visible.
                            return;
                        }
                        else // latest desktop already installed
                        {
                            // No install was needed; the installed version is reported in place of
                            // the manifest's.
                            if (new System.Version(installedDesktopVersion) >= new System.Version(installationItem.DesktopVersion))
                            {
                                installationItem.DesktopVersion = installedDesktopVersion;
                                installationItem.DesktopAppStatus = InstallationStatus.ALREADY_INSTALLED;
                            }
                            else
                            {
                                installationItem.DesktopAppStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                            }
                        }
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_SUMMARY;
                    }
                    else
                    {
                        installationItem.DesktopAppStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_SUMMARY;
                    }
                })
                //Install Obrefen Desktop App End
                }).Wait();
            }
            else
            {
                SetPrinterItemState(installationItem, InstallationState.NONE);
                TalriraLogger.Instance.LogMessage("Error Occurred while Updating driver/Creating queue, hence Remaining component installation shall be ignored");
            }

            // The scan task is joined so its result is included before the redo-button decision.
            if (!scanDriverInstallationTask.IsCompleted)
            {
                scanDriverInstallationTask.Wait();
            }
             
            if(IsScanInstallationCompletedWithError)
            {
                _allInstallationSuccessfulForPrinterItem = false;
            }

             

            // Marking the operation as an update on success makes UpdatePrinterItem choose
            // UP_TO_DATE_UPDATE; UpdatePrinterItem then sets the redo state again from the same
            // flag.
            if (_allInstallationSuccessfulForPrinterItem)
            {
                _isAnUpdateOperation = true;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_HIDE_REDO_BUTTON);
            }
            else
            {
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_SHOW_REDO_BUTTON);
            }
            UpdatePrinterItem(installationItem);
            // Telemetry is started without waiting, after the final status is set and before
            // listeners are notified.
            Task.Run(() => { _dradaTiaServices.TelemetryService.TrackInstallationEvent(installationItem); });
            NotifyPrinterInstallationComplete(installationItem);
        }

        /// <summary>
        /// Polls whether the extension INF became associated without this process installing it. It
        /// waits five seconds, refreshes the installed INF version through the services, and
        /// repeats while an update is still needed, at most 12 times, so 60 seconds at worst and at
        /// least 5 seconds even if nothing was pending. It writes its outcome to the
        /// installationItem field and the shared flag, and also returns the state.
        /// </summary>
        private InstallationState WaitAndCheckIfPSAExtensionINFInstalled()
        {
            int wait = 0;

            do
            {
                wait++;
                //So far it looks like the PSA listens to pnputil add driver(to extensions) and Set-PrinterProperty -RegisterExtension
                //commands, but just in case. check repeatedly for the setting...
                Task.Delay(5000).Wait(); //wait 5 seconds
                // This refresh is what can turn IsPSAExtensionINFUpdatedNeeded false and end the
                // loop early.
                _dradaTiaServices.CheckAndUpdateInstalledPSAExtensionINFVersion();
            }
            while (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded && wait != 12); //after 12 tries 5*12= 60 seconds, give up


            // Still pending after the last try: the association is reported as failed, and both
            // the item state and the returned state say so.
            if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded)
            {
                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                installationItem.StoreAppStatusDescription = "Extension inf association not present";
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                _allInstallationSuccessfulForPrinterItem = false;
                return InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
            }

            // With the INF in place, the store app itself must also be current for the step to
            // count as success.
            var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
            if (_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate())
            {
                TalriraLogger.Instance.LogMessage("InstallationService::InstallStoreApp latest store already installed");
                installationItem.StoreAppStatus = InstallationStatus.SUCCESS;
                installationItem.StoreAppVersion = resultList.Item1;
                installationItem.StoreAppStatusDescription = "Extension inf automatically associated";
            }
            else
            {
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
                _allInstallationSuccessfulForPrinterItem = false;
                return InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF;
            }

            return InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED;
        }

        /// <summary>
        /// Unlike InitializeInstallationItem, this uses the services passed in rather than the ones
        /// held here and leaves OfflineInstall untouched.
        /// </summary>
        public IInstallationItem CreateInstallationItem(IPrinterItem printerItem, IXSSServices services)
        {
            return new InstallationItem(services, printerItem);
        }

        #region Stream Handlers for async download.
        /// <summary>
        /// Progress handler for driver and store-app downloads. Sizes are shown in whole kilobytes,
        /// or whole megabytes once the total reaches 1 MiB, and the progress value is scaled to 0
        /// to 30. Example: 524,288 of 5,767,168 bytes shows 0Mb of 5Mb with a value of about 2.73.
        /// </summary>
        void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lock (_lockDriver)
            {
                long receivedByteCount = e.BytesReceived;
                long totalByteCount = e.TotalBytesToReceive;

                var bytesReceived = (receivedByteCount / 1024) + "Kb";
                var totalBytesToReceive = (totalByteCount / 1024) + "Kb";

                if (totalByteCount >= 1024 * 1024)
                {
                    bytesReceived = (receivedByteCount / 1024 / 1024) + "Mb";
                    totalBytesToReceive = (totalByteCount / 1024 / 1024) + "Mb";
                }
                // Without the IDS_DOWNLOADING_OF resource the status text is empty; with it, the
                // two size strings fill its two placeholders.
                string currentStatus = (_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF") != null) ? string.Format(_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF"),
                    bytesReceived, totalBytesToReceive) : "";
                // Updates are skipped once the download has completed or failed, and whenever the
                // rounded text has not changed, so the log gets one line per visible step.
                if ((installationItem.ApplicationDownloadStatus != DownloadStatus.FAILURE) &&
                    (installationItem.ApplicationDownloadStatus != DownloadStatus.COMPLETED) &&
                    (installationItem.InstallationProgressStatus != currentStatus))
                {
                    TalriraLogger.Instance.LogMessage(string.Format("Client_DownloadProgressChanged DownloadStatus {0} ApplicationDownloadStatus {1}", currentStatus, installationItem.ApplicationDownloadStatus));
                    // The cast to double avoids integer division, which would give 0 until the
                    // download is complete.
                    installationItem.InstallationProgressValue = ((receivedByteCount / (double)totalByteCount) * 30);
                    installationItem.ApplicationDownloadStatus = DownloadStatus.INPROGRESS;
                    installationItem.InstallationProgressStatus = currentStatus;
                }
            }
        }

        /// <summary>
        /// Completion handler for driver and store-app downloads. Setting COMPLETED or FAILURE is
        /// what ends the polling loops in GetDriver and DownloadStoreApp; on error the visible
        /// state is turned into the matching failure only while it still shows the corresponding
        /// downloading step.
        /// </summary>
        void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (_lockDriver)
            {
                if (e.Error == null)
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::Client_DownloadProgressChanged Download Completed");
                    installationItem.ApplicationDownloadStatus = DownloadStatus.COMPLETED;
                }
                else
                {
                    switch (installationItem.InstallationState)
                    { 
                        case InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER_DOWNLOADING: //set failed to download printer driver
                        {
                            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);

                            break;
                        }
                        case InstallationState.INSTALLATION_SUMMARY_DOWNLOADING_XPSE:  //set failed to download xpse
                        {
                                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION);
                                break;
                        }

                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::Client_DownloadProgressChanged Download failed with {0}", e.Error));
                    installationItem.ApplicationDownloadStatus = DownloadStatus.FAILURE;                    
                }
            }
        }

        /// <summary>
        /// Desktop counterpart of the progress handler, writing the Desktop-suffixed fields under
        /// its own lock with the same Kb/Mb display and 0 to 30 scaling.
        /// </summary>
        void Client_DesktopDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lock (_lockDesk)
            {
                long receivedByteCount = e.BytesReceived;
                long totalByteCount = e.TotalBytesToReceive;

                var bytesReceived = (receivedByteCount / 1024) + "Kb";
                var totalBytesToReceive = (totalByteCount / 1024) + "Kb";

                if (totalByteCount >= 1024 * 1024)
                {
                    bytesReceived = (receivedByteCount / 1024 / 1024) + "Mb";
                    totalBytesToReceive = (totalByteCount / 1024 / 1024) + "Mb";
                }
                string currentStatus = (_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF") != null) ? string.Format(_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF"),
                    bytesReceived, totalBytesToReceive) : "";
                if ((installationItem.ApplicationDownloadStatusDesktop != DownloadStatus.FAILURE) &&
                    (installationItem.ApplicationDownloadStatusDesktop != DownloadStatus.COMPLETED) &&
                    (installationItem.InstallationProgressStatusDesktop != currentStatus))
                {
                    TalriraLogger.Instance.LogMessage(string.Format("Client_DesktopDownloadProgressChanged DownloadStatus {0} ApplicationDownloadStatusDesktop {1}", currentStatus, installationItem.ApplicationDownloadStatusDesktop));
                    installationItem.InstallationProgressValueDesktop = ((receivedByteCount / (double)totalByteCount) * 30);
                    installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.INPROGRESS;
                    installationItem.InstallationProgressStatusDesktop = currentStatus;
                }
            }
        }

        /// <summary>
        /// Ends the polling loop in DownloadDesktop; on error the desktop state becomes
        /// INSTALLATION_FAILED only if it still shows downloading.
        /// </summary>
        void Client_DesktopDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (_lockDesk)
            {
                if (e.Error == null)
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::Client_DesktopDownloadProgressChanged Download Completed");
                    installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.COMPLETED;
                }
                else
                {
                    if (installationItem.InstallationStateDesktop == InstallationState.DESKTOP_DOWNLOADING)
                    {
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::Client_DesktopDownloadProgressChanged Download failed with {0}", e.Error));
                    installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.FAILURE;
                    
                }
            }
        }

        /// <summary>
        /// Ends the polling loop in DownloadPSAExtensionINF by moving
        /// ApplicationDownloadStatusExtension off INPROGRESS.
        /// </summary>
        void Client_ExtensionDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (_lockEx)
            {
                if (e.Error == null)
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::Client_ExtensionDownloadFileCompleted Download Completed");
                    installationItem.ApplicationDownloadStatusExtension = DownloadStatus.COMPLETED;
                }
                else
                {
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::Client_ExtensionDownloadFileCompleted Download failed with {0}", e.Error));
                    installationItem.ApplicationDownloadStatusExtension = DownloadStatus.FAILURE;                    
                }
            }
        }

        /// <summary>
        /// Scan counterpart of the progress handler, writing the Scan-suffixed fields under the
        /// scan lock.
        /// </summary>
        void Client_ScanDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lock (_lockScan)
            {
                long receivedByteCount = e.BytesReceived;
                long totalByteCount = e.TotalBytesToReceive;

                var bytesReceived = (receivedByteCount / 1024) + "Kb";
                var totalBytesToReceive = (totalByteCount / 1024) + "Kb";

                if (totalByteCount >= 1024 * 1024)
                {
                    bytesReceived = (receivedByteCount / 1024 / 1024) + "Mb";
                    totalBytesToReceive = (totalByteCount / 1024 / 1024) + "Mb";
                }
                string currentStatus = (_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF") != null) ? string.Format(_dradaTiaServices.Resourcemanager?.GetString("IDS_DOWNLOADING_OF"),
                    bytesReceived, totalBytesToReceive) : "";
                if ((installationItem.ApplicationDownloadStatusScan != DownloadStatus.FAILURE) &&
                    (installationItem.ApplicationDownloadStatusScan != DownloadStatus.COMPLETED) &&
                    (installationItem.InstallationProgressStatusScan != currentStatus))
                {
                    TalriraLogger.Instance.LogMessage(string.Format("Client_ScanDownloadProgressChanged DownloadStatus {0} ApplicationDownloadStatusScan {1}", currentStatus, installationItem.ApplicationDownloadStatusScan));
                    installationItem.InstallationProgressValueScan = ((receivedByteCount / (double)totalByteCount) * 30);
                    installationItem.ApplicationDownloadStatusScan = DownloadStatus.INPROGRESS;
                    installationItem.InstallationProgressStatusScan = currentStatus;
                }
            }
        }

        /// <summary>
        /// Ends the polling loop in InstallScanner; on error a SCAN_DOWNLOADING state becomes
        /// SCAN_DOWNLOAD_FAILED, which InstallScanner also checks.
        /// </summary>
        void Client_ScanDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (_lockScan)
            {
                if (e.Error == null)
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::Client_ScanDownloadProgressChanged Download Completed");
                    installationItem.ApplicationDownloadStatusScan = DownloadStatus.COMPLETED;
                }
                else
                {
                    if (installationItem.InstallationStateScan == InstallationState.SCAN_DOWNLOADING)
                    {
                        installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::Client_ScanDownloadProgressChanged Download failed with {0}", e.Error));
                    installationItem.ApplicationDownloadStatusScan = DownloadStatus.FAILURE;                    
                }
            }
        }

        #endregion Stream Handlers for async download.

        /// <summary>
        /// Download the Obrefen Store Application from a store 
        /// </summary>
        /// <param name="info">Client Interface for Store App</param>
        /// <returns>True if the app was downloaded to appFilePath</returns>
        private bool DownloadStoreApp(IInstallationItem installationItem, ObvoTor.IStoreApp info, out string appFilePath)
        {
            // The state is switched to DOWNLOADING_XPSE first, which Client_DownloadFileCompleted
            // uses to pick the extension failure state if the download errors.
            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_DOWNLOADING_XPSE);

            // The package name is appended to DownloadDirectory by plain concatenation, so that
            // constant has to end with a path separator; the same holds for every download path in
            // this class.
            appFilePath = GlobalConstants.DownloadDirectory + info.Name;
            try
            {
                // Any earlier file of that name is deleted before loading, so the check after the
                // download sees only the new file.
                if (File.Exists(appFilePath))
                {
                    File.Delete(appFilePath);
                }
                // LoadFileFromRelativePath is tried first; only when it returns false is the
                // asynchronous URI download started and waited for. When it succeeds, the method
                // returns true without touching the download status.
                if (!NetworkHelper.LoadFileFromRelativePath(info.PackagePath, appFilePath))
                {
                    SetDownloadStatus(installationItem, DownloadStatus.INPROGRESS);
                    // If the download cannot even be started, the status is set to FAILURE at
                    // once, so the wait loop below is skipped.
                    if (!NetworkHelper.LoadFileFromUriAsync(info.PackagePath, appFilePath, Client_DownloadProgressChanged, Client_DownloadFileCompleted))
                    {
                        installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                        installationItem.ApplicationDownloadStatus = DownloadStatus.FAILURE;
                    }

                    // Polls every two seconds until Client_DownloadFileCompleted moves the status
                    // off INPROGRESS; there is no timeout.
                    while (installationItem.ApplicationDownloadStatus == DownloadStatus.INPROGRESS)
                    {
                        System.Threading.Tasks.Task.Delay(2000).Wait();
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadStoreApp Download still inprogress ==> {0}", installationItem.ApplicationDownloadStatus));
                    }

                    // Either the handler's FAILURE or a failure state set while starting counts as
                    // a failed download; the partial file is deleted and the store app is marked
                    // failed.
                    if (installationItem.ApplicationDownloadStatus.Equals(DownloadStatus.FAILURE) || installationItem.InstallationState.Equals(InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION))
                    {
                        TalriraLogger.Instance.LogMessage("InstallationService::DownloadStoreApp XPSE application download failed for " + info.PackagePath);
                        installationItem.StoreAppStatusDescription = "XPSE download failed for Version : " + info.AppVersion + " File Path : " + appFilePath + " ";
                        installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_XPSE");
                        installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                        installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                        installationItem.StoreAppVersion = info.AppVersion;
                        SetDownloadStatus(installationItem, DownloadStatus.FAILURE);
                        _allInstallationSuccessfulForPrinterItem = false;
                        if (File.Exists(appFilePath))
                        {
                            File.Delete(appFilePath);
                        }
                        return false;
                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadStoreApp Download completed {0}", installationItem.ApplicationDownloadStatus));
                }
                return true;
            }
            catch (Exception ee)
            {
                // Any exception, such as a failed delete, marks the store app as failed, clears
                // the shared flag and also sets NeedsReboot.
                TalriraLogger.Instance.LogMessage("InstallationService::DownloadStoreApp XPSE application download failed for " + info.PackagePath + " " + ee.Message);
                installationItem.StoreAppStatusDescription = "XPSE download failed for Version : " + info.AppVersion + " due to Exception";
                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_XPSE");
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                installationItem.StoreAppVersion = info.AppVersion;
                installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                _allInstallationSuccessfulForPrinterItem = false;
                NeedsReboot = true;
            }
            return false;
        }

        /// <summary>
        /// Fetches the extension INF archive to a fixed Extension.zip in the download directory and
        /// extracts it to a folder named after it without the four-character extension: Remove(13 -
        /// 4) leaves "Extension". On success FileName holds that folder path; on any failure it
        /// stays null and the store app is marked failed.
        /// </summary>
        private bool DownloadPSAExtensionINF(IInstallationItem installationItem, out string FileName)
        {
            FileName = null;
            string ExtensionFileName = "Extension.zip";
            string specificUrl = _dradaTiaServices.Manifest.GetPSAExtensionINFUrl();


            try
            {
                string ExFilePath = GlobalConstants.DownloadDirectory + ExtensionFileName;
                string ExDownloadPath = GlobalConstants.DownloadDirectory + ExtensionFileName.Remove(ExtensionFileName.Count() - 4);
                // INPROGRESS is set before either load is tried; the polling loop below waits on
                // it only for the asynchronous download.
                installationItem.ApplicationDownloadStatusExtension = DownloadStatus.INPROGRESS;
                if (File.Exists(ExFilePath))
                {
                    File.Delete(ExFilePath);
                }
                if (!NetworkHelper.LoadFileFromRelativePath(specificUrl, ExFilePath))
                {
                    // No progress handler is passed for this download; only its completion is
                    // reported.
                    if (!NetworkHelper.LoadFileFromUriAsync(specificUrl, ExFilePath, null, Client_ExtensionDownloadFileCompleted))
                    {
                        installationItem.ApplicationDownloadStatusExtension = DownloadStatus.FAILURE;
                    }

                    while (installationItem.ApplicationDownloadStatusExtension == DownloadStatus.INPROGRESS)
                    {
                        System.Threading.Tasks.Task.Delay(2000).Wait();
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadPSAExtensionINF Download still inprogress {0}", installationItem.ApplicationDownloadStatusExtension));
                    }

                    // The status is read once after the loop, so the check below works on a single
                    // value.
                    var extensionstate = installationItem.ApplicationDownloadStatusExtension;
                    if (extensionstate.Equals(DownloadStatus.FAILURE))
                    {
                        TalriraLogger.Instance.LogMessage("InstallationService::DownloadPSAExtensionINF Extension inf download failed for " + specificUrl);
                        installationItem.StoreAppStatusDescription = "Download failure for " + specificUrl;
                        installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                        installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                        installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                        _allInstallationSuccessfulForPrinterItem = false;
                        if (File.Exists(ExFilePath))
                        {
                            File.Delete(ExFilePath);
                        }
                        return false;
                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadPSAExtensionINF Download completed {0}", installationItem.ApplicationDownloadStatusExtension));
                }

                // An earlier extracted folder is removed first, since ExtractToDirectory throws
                // when a file it would write already exists.
                if (System.IO.Directory.Exists(ExDownloadPath))
                {
                    System.IO.Directory.Delete(ExDownloadPath, true);
                }
                // FileMode.Open without an access argument opens the file read-write, which
                // ZipArchiveMode.Update needs.
                using (var fileStream = new FileStream(ExFilePath, FileMode.Open))
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
                {
                    archive.ExtractToDirectory(ExDownloadPath);
                }
                // FileName is set only after extraction succeeded.
                FileName = ExDownloadPath;
            }
            catch (Exception exception)
            {
                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                installationItem.ApplicationDownloadStatusExtension = DownloadStatus.FAILURE;
                _allInstallationSuccessfulForPrinterItem = false;
                installationItem.StoreAppStatusDescription = "Load or unzip of :" + specificUrl + ": Error Message:" + exception.GetType().Name + " : " + exception.Message;
                TalriraLogger.Instance.LogMessage("InstallationService::DownloadPSAExtensionINF Exception Occurred. Error Message: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the desktop installer to a fixed .msi name in the download directory;
        /// desktopAppPath is the directory and desktopAppFileName the bare name, which the caller
        /// passes separately to the installer call. Returns false after recording the failure on
        /// the item.
        /// </summary>
        private bool DownloadDesktop(IInstallationItem installationItem, out string desktopAppFileName, out string desktopAppPath)
        {
            installationItem.InstallationStateDesktop = InstallationState.DESKTOP_DOWNLOADING;
            desktopAppFileName = "xrxsetup.msi";
            string specificDesktopUrl = _dradaTiaServices.Manifest.GetDesktopUrl();
            desktopAppPath = GlobalConstants.DownloadDirectory;
            
            try
            {
                string desktopAppFilePath = desktopAppPath + desktopAppFileName;
                if (File.Exists(desktopAppFilePath))
                {
                    File.Delete(desktopAppFilePath);
                }
                if (!NetworkHelper.LoadFileFromRelativePath(specificDesktopUrl, desktopAppFilePath)) // Encountered errors while downloading Desktop app from relative path, tryiing again with entre url
                {
                    installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.INPROGRESS;
                    // If the asynchronous download cannot start, the desktop state is failed at
                    // once and the wait loop below is skipped.
                    if (!NetworkHelper.LoadFileFromUriAsync(specificDesktopUrl, desktopAppFilePath, Client_DesktopDownloadProgressChanged, Client_DesktopDownloadFileCompleted))
                    {
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                        installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.FAILURE;
                    }

                    // Polls every two seconds, with no timeout, until the desktop completion
                    // handler reports COMPLETED or FAILURE.
                    while (installationItem.ApplicationDownloadStatusDesktop == DownloadStatus.INPROGRESS)
                    {
                        System.Threading.Tasks.Task.Delay(2000).Wait();
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadDesktop Download still inprogress {0}", installationItem.ApplicationDownloadStatusDesktop));
                    }

                    // Failure is recognised from either the handler status or a desktop state of
                    // INSTALLATION_FAILED; the partial file is deleted.
                    if (installationItem.ApplicationDownloadStatusDesktop.Equals(DownloadStatus.FAILURE) || installationItem.InstallationStateDesktop.Equals(InstallationState.DESKTOP_INSTALLATION_FAILED))
                    {
                        TalriraLogger.Instance.LogMessage("InstallationService::DownloadDesktop Desktop application download failed for " + specificDesktopUrl);
                        installationItem.DesktopAppStatusDescription = "Download failure for " + specificDesktopUrl;
                        installationItem.DesktopAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_DESKTOP_APP_2_0");
                        installationItem.DesktopAppStatus = InstallationStatus.FAILURE;
                        installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                        installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.FAILURE;
                        _allInstallationSuccessfulForPrinterItem = false;
                        if (File.Exists(desktopAppFilePath))
                        {
                            File.Delete(desktopAppFilePath);
                        }
                        return false;
                    }
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::DownloadDesktop Download completed {0}", installationItem.ApplicationDownloadStatus));
                }
                return true;
            }
            catch (Exception ee)
            {
                // Exceptions mark the desktop download as failed, clear the shared flag and set
                // NeedsReboot, as the store-app download does.
                TalriraLogger.Instance.LogMessage("InstallationService::DownloadDesktop Desktop application download failed for " + specificDesktopUrl + " error " + ee.Message);
                installationItem.DesktopAppStatusDescription = "Download failure for " + specificDesktopUrl;
                installationItem.DesktopAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_DESKTOP_APP_2_0");
                installationItem.DesktopAppStatus = InstallationStatus.FAILURE;
                installationItem.InstallationStateDesktop = InstallationState.DESKTOP_INSTALLATION_FAILED;
                installationItem.ApplicationDownloadStatusDesktop = DownloadStatus.FAILURE;
                _allInstallationSuccessfulForPrinterItem = false;
                NeedsReboot = true;
            }

            return false;
        }

        /// <summary>
        /// Runs the assignment on a pool thread and blocks until it has run, so the property setter
        /// executes off the calling thread while successive calls still take effect in program
        /// order.
        /// </summary>
        private void SetPrinterItemState(IInstallationItem installationItem, InstallationState state)
        {
            Task.Run(() =>
            {
                installationItem.InstallationState = state;
            }).Wait();
        }

        /// <summary>
        /// Same pattern for the shared driver and store-app download status.
        /// </summary>
        private void SetDownloadStatus(IInstallationItem installationItem, DownloadStatus state)
        {
            Task.Run(() =>
            {
                installationItem.ApplicationDownloadStatus = state;
            }).Wait();
        }

        /// <summary>
        /// Sets the status of PrinterItem.QueueToInstall, so code handling several queues points
        /// QueueToInstall at the right queue before calling, as the update loop does.
        /// </summary>
        private void SetQueueItemStatus(IInstallationItem installationItem, QueueItemStatus status, IQueueItem queue = null)
        {
            Task.Run(() =>
            {
                installationItem.PrinterItem.QueueToInstall.Status = status;
            }).Wait();
        }

        /// <summary>
        /// Install Print Driver
        /// </summary>
        /// <param name="installationItem"></param>
        /// <param name="driver"></param>
        /// <param name="isAnUpdateOperation"></param>
        /// <returns></returns>
        private bool InstallPrinterDriver(IInstallationItem installationItem, ObvoTor.IDriverItem driver, bool isAnUpdateOperation, ref bool allInstallationSuccessfulForPrinterItem)
        {
            installationItem.InstallationStage = InstallationStage.INSTALLING_DRIVER;
            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER);

            if (driver == null)
            {
                TalriraLogger.Instance.LogMessage("InstallationService::InstallPrinterDriver No driver found");
                return false;
            }
            TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallPrinterDriver Following driver will be installed. Driver :'{0}' - '{1}' - '{2}'", driver.Name, driver.DriverPdl, driver.PlatformVersion));

            installationItem.PrinterItem.DriverToInstall = driver;
            // hasV4BeenInstalled reflects the selected driver's platform even when the driver
            // turns out to be current and is not installed.
            hasV4BeenInstalled = driver.PlatformVersion == PlatformVersion.V4;
            // DriverStatus starts as SUCCESS for this run, so the ALREADY_UP_TO_DATE test below
            // does not block installation; the status is then overwritten by the outcome.
            installationItem.DriverStatus = InstallationStatus.SUCCESS;
            OnlyComponentsInstalled = false;

            bool result = true;

            if (ProcessHelper.IsAppRunningAsAdmin())
            {
                if (isAnUpdateOperation)
                {
                    // For an update the driver is derived from what the queue uses now: its PDL is
                    // kept if the printer supports it, else the recommended PDL is used.
                    // InstalledDriver becomes the manifest Name for the existing platform and PDL,
                    // and DriverToInstall the possible driver with that name, which is null when
                    // none matches.
                    string driverName = _dradaTiaServices.QueueStatus.GetDriverForQueue(installationItem.PrinterItem.QueueToInstall.Name);
                    PDL existingDriverPdl = _dradaTiaServices.InstallationHelperService.GetPDLFromDriverName(driverName);
                    PlatformVersion existingDriverPlatform = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(driverName);
                    if (installationItem.PrinterItem.SupportedPDLs.Contains(existingDriverPdl))
                    {
                        installationItem.PrinterItem.PrinterOptions.SelectedPDL = existingDriverPdl;
                    }
                    else
                    {
                        installationItem.PrinterItem.PrinterOptions.SelectedPDL = installationItem.PrinterItem.RecommendedPDL;
                    }
                    installationItem.PrinterItem.PrinterOptions.SelectedPlatformVersion = installationItem.PrinterItem.RecommendedPlatformVersion;
                    installationItem.InstalledDriver = GetElementValueForPdlAndPlatformVersion(installationItem, "Name", existingDriverPlatform, existingDriverPdl);
                    installationItem.PrinterItem.DriverToInstall = _dradaTiaServices.DriverSelectionService.GetPossibleDrivers(installationItem.PrinterItem).Where(d => d.Name == installationItem.InstalledDriver).FirstOrDefault();

                }
                else
                {
                    // For a new install InstalledDriver just records the driver's model name.
                    installationItem.InstalledDriver = driver.ModelName;
                }

                if (!installationItem.DriverStatus.Equals(InstallationStatus.ALREADY_UP_TO_DATE) &&
                                       NeedToInstallDriver(installationItem.PrinterItem))
                {
                    result = InstallDriver(installationItem, installationItem.PrinterItem.DriverToInstall, isAnUpdateOperation);
                    if (result)
                    {
                        // Extra drivers are installed only after the main one succeeded; each one
                        // is attempted, and any failure turns result false.
                        var driversList = _dradaTiaServices.DriverSelectionService.GetExtraDrivers(installationItem.PrinterItem, installationItem.PrinterItem.DriverToInstall.Name);
                        foreach (var extraDriver in driversList)
                        {
                            //No recovery for extra drivers
                            bool extraDriverInstallStatus = InstallDriver(installationItem, extraDriver, isAnUpdateOperation);
                            result = result & extraDriverInstallStatus;
                        }
                    }

                    if (result)
                    {
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_INSTALLED);
                        installationItem.DriverStatus = InstallationStatus.SUCCESS;
                        HasNewlyInstalledComponents = true;
                        OnlyComponentsInstalled = false;
                    }
                    else
                    {
                        installationItem.DriverStatus = InstallationStatus.FAILURE;
                        OnlyComponentsInstalled = false;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                        if (string.IsNullOrEmpty(installationItem.DriverFailureStatusDesc))
                        {
                            installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_PRINT_DRIVER");
                        }
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallPrinterDriver: Failed to install Print driver"));
                    }
                }
                else
                {
                    // No install needed: the driver is current, so the step succeeds without
                    // downloading anything.
                    installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ALREADY_UPTODATE);
                }

                // Each item is added only once, in the order items were first processed.
                if (!_printersInstalled.Contains(installationItem))
                {
                    _printersInstalled.Add(installationItem);
                }
            }
            else
            {
                // Non-admin runs do not install drivers here; the step is reported as already
                // current and result stays true.
                installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ALREADY_UPTODATE);
            }
            return result;
        }

        /// <summary>
        /// Installs one driver package: download and unzip via GetDriver, locate the INF, add it to
        /// the driver store, then register the printer driver by name with platform version 3 or 4.
        /// Every failure sets the item's driver failure fields and returns false through
        /// InstallFailure; success records a Driver operation and returns true.
        /// </summary>
        private bool InstallDriver(IInstallationItem installationItem, ObvoTor.IDriverItem driverItem, bool isAnUpdateOperation)
        {
            string sDriverPath = "";
            bool result = true;
            //1. download driver
            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER_DOWNLOADING);

            // On success sDriverPath receives the extracted folder.
            bool loadResult = GetDriver(installationItem, driverItem, ref sDriverPath);
            if (!loadResult)
            {
                installationItem.DriverStatus = InstallationStatus.FAILURE;
                OnlyComponentsInstalled = false;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_PRINT_DRIVER");
                TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver : Failed to download Print driver"));
                return InstallFailure(installationItem, driverItem.Name);
            }

            TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver Downloaded:" + sDriverPath);

            // FindFile falls back to the only INF in the package when the expected name is
            // missing.
            string infFilePath = FindFile(sDriverPath, driverItem.InfFile);
            if (string.IsNullOrEmpty(infFilePath))
            {
                installationItem.DriverStatus = InstallationStatus.FAILURE;
                OnlyComponentsInstalled = false;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_FIND_INF_FILE");
                installationItem.DriverStatusDescription = "Unable to find InfFile " + driverItem.InfFile;
                TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver Unable to find " + driverItem.InfFile + " in " + sDriverPath);
                return InstallFailure(installationItem, driverItem.Name);
            }
            TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver infFileName looking for " + driverItem.InfFile + " found:" + infFilePath);


            bool is64Bit = false;

            // turn off file redirection for all installs/uninstalls your process initiates
            // only for 64bit operating systems because there is no file redirection in 32bit


            if (OperatingSystemHelper.Is64BitOS() || OperatingSystemHelper.IsArm64Device())
            {
                // WOW64 file-system redirection is turned off on 64-bit and ARM64 systems before
                // the store add; the setting applies to the calling thread, and is64Bit is passed
                // on to AddDriverToStore.
                IntPtr ptr = new IntPtr();
                Wow64DisableWow64FsRedirection(ref ptr);
                is64Bit = true;
            }

            try
            {
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER_INSTALLING);
                // A non-zero code from the driver-store add fails the driver without trying
                // AddPrinterDriver.
                int code = Installation.AddDriverToStore(infFilePath, is64Bit, false);
                TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver Pnputil returned {0}", code));
                if (code != 0)
                {
                    installationItem.DriverStatus = InstallationStatus.FAILURE;
                    OnlyComponentsInstalled = false;
                    installationItem.DriverStatusDescription = string.Format("pnputil failed with {0} for {1} with {2}", code, driverItem.Name, infFilePath);
                    installationItem.DriverStatus = InstallationStatus.FAILURE;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                    installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ADD_DRIVER_TO_STORE");
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver Pnputil failed with {0} for {1} with {2}", code, driverItem.Name, infFilePath));
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver Failed to add driver to store"));
                    return InstallFailure(installationItem, driverItem.Name);
                }
                else
                {
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ADDED);
                }

                string NameOfDriver = driverItem.Name;
                int platformVersion;
                // platformVersion becomes 3 for V3 and 4 for any other platform value.
                if (driverItem.PlatformVersion == PlatformVersion.V3)
                {
                    platformVersion = 3;
                }
                else
                {
                    platformVersion = 4;
                }

                // A return of 0 means the driver was registered; any other value is reported with
                // its code.
                uint driverReturn = Installation.AddPrinterDriver(NameOfDriver, platformVersion, infFilePath);
                if (driverReturn.Equals(0u))
                {
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver AddPrinterDriver {0} v.{1} from {2} succeeded", NameOfDriver, platformVersion, infFilePath));
                    // For V3 drivers the registration is checked against a refreshed
                    // installed-driver list. If no entry with exactly the required version and PDL
                    // appears, the driver is added again with a PowerShell Add-PrinterDriver,
                    // using an INF path from AddPrinterDriverUsingScript, with both arguments
                    // single-quoted.
                    if (platformVersion == 3)
                    {
                        // result is cleared for every V3 driver, so below a V3 install always adds
                        // a single list entry instead of refreshing the list; the method still
                        // returns true.
                        result = false;
                        _dradaTiaServices.InstallationHelperService.RefreshInstalledObrefenPrinterDrivers();
                        if (!CheckDriverVersionisUpdateToDate(installationItem, NameOfDriver, driverItem.DriverPdl.ToString()))
                        {
                            TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver AddPrinterDriver success but no driver found on Drivers list {0} {1} from {2}.",
                            NameOfDriver, platformVersion, infFilePath));
                            //Driver found on system, but Get-Printerdriver doesn't list it. Adding Driver using script
                            var pdlValue = driverItem.DriverPdl;
                            string driverScriptPath = Installation.AddPrinterDriverUsingScript(pdlValue.ToString(), driverItem.Version);
                            if (!string.IsNullOrEmpty(driverScriptPath))
                            {
                                var cmd = $"Add-PrinterDriver -Name {QuotePowerShellArgument(NameOfDriver)} -InfPath {QuotePowerShellArgument(driverScriptPath)}";
                                // The command's output count is only logged; the installed-driver
                                // list is refreshed afterwards.
                                var addDriverOutput = PowerShellHelper.Instance.GetQueryResults(cmd);
                                TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver AddPrinterDriver returned {0} {1}", cmd, addDriverOutput.Count));
                                _dradaTiaServices.InstallationHelperService.RefreshInstalledObrefenPrinterDrivers();
                            }
                        }
                    }
                }
                else
                {
                    installationItem.DriverStatusDescription = string.Format("AddPrinterDriver {0} v.{1} from {2} failed with code {3}", NameOfDriver, platformVersion, infFilePath, driverReturn);
                    TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver " + installationItem.DriverStatusDescription);
                    installationItem.DriverStatus = InstallationStatus.FAILURE;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                    installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_PRINT_DRIVER");
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallDriver : Failed to install Print driver"));
                    return InstallFailure(installationItem, driverItem.Name);
                }
            }
            catch (Exception e)
            {
                installationItem.DriverStatusDescription = "AddPrinterDriver failed for " + driverItem.Name + " with exception: " + e.Message;
                TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver AddPrinterDriver failed: " + e.Message);
                installationItem.DriverStatus = InstallationStatus.FAILURE;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                if (string.IsNullOrEmpty(installationItem.DriverFailureStatusDesc))
                {
                    installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_PRINT_DRIVER");
                }
                TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver : AddPrinterDriver failed for " + driverItem.Name + " with exception: " + e.Message + ", Failed to install Print driver");
                return InstallFailure(installationItem, driverItem.Name);
            }


            // Strings for the installed-driver list entry; any PDL other than PS or PCL6 is
            // written as PCLM.
            string version = driverItem.PlatformVersion == PlatformVersion.V4 ? "4" : "3";
            string pdlstring = driverItem.DriverPdl == PDL.PS ? "PS" :
                driverItem.DriverPdl == PDL.PCL6 ? "PCL6" : "PCLM";

            // After an update that installed a V4 driver the whole list is refreshed; otherwise
            // one entry with name, PDL, platform and the installed version read as a ulong is
            // added for the model.
            if (installationItem.CurrentInstallationData.UpdateOperation && result)
            {//only refresh if result points to something that was refreshed
                _dradaTiaServices.InstallationHelperService.RefreshInstalledObrefenPrinterDrivers();
            }
            else
            {
                //Update the InstalledDrivers if it is not update 
                ulong installedVersion = PrileRen.InstallationHelper.GetInstalledVersionAsUlong(driverItem.Name);
                _dradaTiaServices.InstallationHelperService.UpdateInstalledObrefenPrinterDriversList(new Tuple<string, string, string, ulong>(driverItem.Name, pdlstring, version, installedVersion), installationItem.PrinterItem.PrinterModelInfoFromManifest);
            }

            // The operation entry is recorded with the item's current DriverStatus.
            installationItem.AddInstallationOperation(new InstallationItem.InstallationOperation()
            {
                OperationType = OperationType.Driver,
                Text = driverItem.Name,
                Version = driverItem.Version,
                OperationStatus = installationItem.DriverStatus
            });
            return true;
        }

        /// <summary>
        /// Records a Driver operation with the failing driver's name but the version of
        /// PrinterItem.DriverToInstall, then returns false so callers can return its result
        /// directly.
        /// </summary>
        private bool InstallFailure(IInstallationItem installationItem, string name)
        {
            installationItem.AddInstallationOperation(new InstallationItem.InstallationOperation()
            {
                OperationType = OperationType.Driver,
                Text = name,
                Version = installationItem.PrinterItem.DriverToInstall.Version,
                OperationStatus = installationItem.DriverStatus
            });
            return false;
        }
        /// <summary>
        /// Installs the extension INF from the extracted folder. The first *.inf the enumeration
        /// yields anywhere below it is added to the driver store with the third argument true, and
        /// the services then re-read the installed INF version so IsPSAExtensionINFUpdatedNeeded
        /// reflects the result. On failure the store app is marked failed; every caller also clears
        /// the shared flag when this returns false.
        /// </summary>
        private bool InstallExtensionInf(IInstallationItem installationItem, string sExDownloadPath)
        {
            string infFileName = null;
            try
            {
                foreach (string file in Directory.EnumerateFiles(sExDownloadPath, "*.inf", SearchOption.AllDirectories))
                {
                    infFileName = file;
                    break;
                }
                if (string.IsNullOrEmpty(infFileName))
                {
                    installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                    OnlyComponentsInstalled = false;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF);
                    installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                    installationItem.StoreAppStatusDescription = "Unable to find InfFile PSAExtensionINF in downloaded directory " + sExDownloadPath;
                    TalriraLogger.Instance.LogMessage("InstallationService::InstallPSAExtensionINF Unable to find PSAExtensionINF in downloaded directory " + sExDownloadPath);
                    _allInstallationSuccessfulForPrinterItem = false;
                    return false;
                }
                TalriraLogger.Instance.LogMessage("InstallationService::InstallPSAExtensionINF infFileName found:" + infFileName);

                bool is64Bit = false;
                // turn off file redirection for all installs/uninstalls your process initiates
                // only for 64bit operating systems because there is no file redirection in 32bit


                if (OperatingSystemHelper.Is64BitOS() || OperatingSystemHelper.IsArm64Device())
                {
                    // Same thread-level WOW64 redirection switch as in InstallDriver.
                    IntPtr ptr = new IntPtr();
                    Wow64DisableWow64FsRedirection(ref ptr);
                    is64Bit = true;
                }
                int code = Installation.AddDriverToStore(infFileName, is64Bit, true);
                TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallPSAExtensionINF Pnputil returned {0}", code));

                if (code != 0)
                {
                    installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                    installationItem.StoreAppStatusDescription = string.Format("pnputil failed with {0} with {1}", code, infFileName);
                    installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF);
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallPSAExtensionINF Pnputil failed with {0} with {1}", code, infFileName));
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::InstallPSAExtensionINF Failed to add driver to store"));
                    return false;
                }
                _dradaTiaServices.CheckAndUpdateInstalledPSAExtensionINFVersion();
            }
            catch (Exception e)
            {
                installationItem.DriverStatusDescription = "AddDriverToStore failed for " + infFileName + " with exception: " + e.Message;
                TalriraLogger.Instance.LogMessage("InstallationService::InstallPSAExtensionINF AddDriverToStore failed: " + e.Message);
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION_INF);
                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_ASSOCIATE");
                TalriraLogger.Instance.LogMessage("InstallationService::InstallDriver : AddPrinterDriver failed for " + infFileName + " with exception: " + e.Message + ", Failed to install Print driver");
                return false;
            }
            return true;
        }

        private bool CheckDriverVersionisUpdateToDate(IInstallationItem installationItem, string driverName, string pdl)
        {
            if (driverName.ToLower().Equals("microsoft ipp class driver"))
            {
                return true;
            }
            System.Version versionToInstall = new System.Version(installationItem.PrinterItem.DriverToInstall.Version);
            foreach (var driver in _dradaTiaServices.InstallationHelperService.InstalledObrefenPrinterDrivers)
            {
                // Only the text before the first comma is taken as the driver name.
                string driverNameFull = driver.Item1.Split(',')[0];
                System.Version installedVersion = _dradaTiaServices.InstallationHelperService.VersionCurrentlyInstalled(driverNameFull);
                if (installedVersion != null)
                {
                    if (installedVersion.Equals(versionToInstall))
                    {
                        if (driverNameFull.Contains(pdl))
                        {
                            installationItem.PrinterItem.VersionedDriverName = driverNameFull;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Tells the caller whether an update would install any driver; always false without admin
        /// rights. For existing queues it checks each queue's driver and returns true at the first
        /// one not matched; otherwise it builds a new queue item with the recommended PDL and
        /// checks the recommended driver. QueueToInstall, DriverToInstall and the platform and PDL
        /// choices stay set from the last queue examined.
        /// </summary>
        public bool NeedToInstallDriverForUpdate(IInstallationItem installationItem)
        {
            if(!ProcessHelper.IsAppRunningAsAdmin())
            {
                return false;
            }

            IDriverSelectionService driverSelectionService = _dradaTiaServices.DriverSelectionService;
            string name = null;


            if (installationItem.CurrentInstallationData.UpdateExistingQueues)//full update selected by the user
            {//For colored update this check will be done for each queue 
                foreach (IQueueItem queue in installationItem.PrinterItem.AllQueues.ToArray())
                {
                    installationItem.PrinterItem.QueueToInstall = queue;
                    //Get the driver running on these queues.
                    name = _dradaTiaServices.QueueStatus.GetDriverForQueue(installationItem.PrinterItem.QueueToInstall.Name);
                    PDL pdl = _dradaTiaServices.InstallationHelperService.GetPDLFromDriverName(name);
                    PlatformVersion platform = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(name);
                    // driverSelectionService?. yields null when the service is missing, and
                    // FirstOrDefault yields null when no driver matches both PDL and platform.
                    installationItem.PrinterItem.DriverToInstall = driverSelectionService?.GetPossibleDrivers(installationItem.PrinterItem).Where(d => d.DriverPdl == pdl && d.PlatformVersion == platform).FirstOrDefault();
                    installationItem.CurrentInstallationData.PlatformToInstall = platform;
                    installationItem.CurrentInstallationData.PDLToInstall = pdl;
                    installationItem.PrinterItem.installedDriverPDLQueueData.RecommendedDriverFound = ProcessHelper.IsAppRunningAsAdmin();
                    if (!CheckDriverVersionisUpdateToDate(installationItem, name, pdl.ToString()))
                    {
                        return true;
                    }
                }
            }
            else
            {
                //create new queue
                installationItem.PrinterItem.QueueToInstall = _dradaTiaServices.QueueService.CreateQueueItem(installationItem.PrinterItem.deviceInfo.Name, installationItem.PrinterItem.ModelName,
                    installationItem.PrinterItem.RecommendedPDL, QueueItemStatus.NONE, installationItem.PrinterItem);
                installationItem.PrinterItem.DriverToInstall = driverSelectionService?.GetPossibleDrivers(installationItem.PrinterItem).Where(d => d.DriverPdl == installationItem.PrinterItem.RecommendedPDL && d.PlatformVersion == installationItem.PrinterItem.RecommendedPlatformVersion).FirstOrDefault();
                name = installationItem.PrinterItem.DriverToInstall.Name;
                //Check if the driver to be installed is required               
                if (!CheckDriverVersionisUpdateToDate(installationItem, name, installationItem.PrinterItem.DriverToInstall.DriverPdl.ToString()))
                {
                    return true;
                }                
            }
            return false; //Installation not required.
        }
        /// <summary>
        /// Downloads the driver and installs it using  DriverStore method
        /// </summary>
        /// <param name="installationItem"></param>
        /// <returns></returns>
        private bool DownloadAndInstallDriver(IInstallationItem installationItem)
        {
            IDriverSelectionService driverSelectionService = _dradaTiaServices.DriverSelectionService;
            if (driverSelectionService == null)
            {
                // Without driver selection nothing can be chosen, so the step fails.
                return false;
            }
            bool bDriverInstalled = true;
            var name = installationItem.PrinterItem.QueueToInstall.Name;
            string driverName;
            if (installationItem.CurrentInstallationData.UpdateExistingQueues)
            {
                //Get the driver running on these queues.
                driverName = _dradaTiaServices.QueueStatus.GetDriverForQueue(name); 
                PDL pdl = _dradaTiaServices.InstallationHelperService.GetPDLFromDriverName(driverName);
                PlatformVersion platform = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(driverName);
                installationItem.PrinterItem.DriverToInstall = driverSelectionService.GetPossibleDrivers(installationItem.PrinterItem).Where(d => d.DriverPdl == pdl && d.PlatformVersion == platform).FirstOrDefault();
                installationItem.CurrentInstallationData.PlatformToInstall = platform;
                installationItem.CurrentInstallationData.PDLToInstall = pdl;
                installationItem.PrinterItem.installedDriverPDLQueueData.RecommendedDriverFound = ProcessHelper.IsAppRunningAsAdmin();
            }
            else
            {
                installationItem.PrinterItem.DriverToInstall = driverSelectionService.GetPossibleDrivers(installationItem.PrinterItem).Where(d => d.DriverPdl == installationItem.PrinterItem.RecommendedPDL && d.PlatformVersion == installationItem.PrinterItem.RecommendedPlatformVersion).FirstOrDefault();
                driverName = installationItem.PrinterItem.DriverToInstall.Name;
            }

            // UserAction records the platform switch: updating to V3 with a driver IsDriverGpd
            // accepts gives V4ToV3, updating to V4 with one it rejects gives V3ToV4, and anything
            // else is FULLUPDATE.
            if ((installationItem.CurrentInstallationData.UpdatingToOtherPlatform == PlatformVersion.V3) && (_dradaTiaServices.InstallationHelperService.IsDriverGpd(installationItem.PrinterItem.DriverToInstall.Name)))
            {
                installationItem.PrinterItem.QueueToInstall.UserAction = UpdateType.V4ToV3;
            }
            else if ((installationItem.CurrentInstallationData.UpdatingToOtherPlatform == PlatformVersion.V4) && (!_dradaTiaServices.InstallationHelperService.IsDriverGpd(installationItem.PrinterItem.DriverToInstall.Name)))
            {
                installationItem.PrinterItem.QueueToInstall.UserAction = UpdateType.V3ToV4;
            }

            else
            {
                installationItem.PrinterItem.QueueToInstall.UserAction = UpdateType.FULLUPDATE;
            }
            if (ProcessHelper.IsAppRunningAsAdmin())
            {
                // v2 is the installed version of the queue's current driver for an update, or of
                // the driver to install for a new queue; v1 is the required version.
                System.Version v2 = _dradaTiaServices.InstallationHelperService.VersionCurrentlyInstalled(driverName);
                System.Version v1 = new System.Version(installationItem.PrinterItem.DriverToInstall.Version);

                foreach (var driver in _dradaTiaServices.InstallationHelperService.InstalledObrefenPrinterDrivers)
                {
                    string driverNameFull = driver.Item1.Split(',')[0];
                    System.Version installedVersion = _dradaTiaServices.InstallationHelperService.VersionCurrentlyInstalled(driverNameFull);
                    if ((installedVersion != null) && (installedVersion.Equals(v1)) && (driverNameFull.Contains(installationItem.PrinterItem.DriverToInstall.DriverPdl.ToString())))
                    {
                        installationItem.PrinterItem.VersionedDriverName = driverNameFull;
                        // If the queue already uses the exact versioned driver only a status is
                        // reported; otherwise the driver is reported current and the caller
                        // retargets the queue to the versioned name.
                        if (_dradaTiaServices.QueueStatus.GetDriverForQueue(name) == driverNameFull)
                        {
                            installationItem.DriverStatus = InstallationStatus.DRIVER_ALREADY_PRESENT;
                        }
                        else
                        {
                            SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ALREADY_UPTODATE);
                            installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                        }
                        return true;
                    }
                }
                TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::DownloadAndInstallDriver Version needed to install: {0} {1}", driverName, v1));
                if (v2 == null || v1 > v2)
                {
                    //We install the driver and set it up, before we added to it's job list only
                    if (!string.IsNullOrEmpty(installationItem.CurrentInstallationData.QueuesInstalled))
                    {
                        // Names accumulate newline-separated, for example "Queue A\nQueue B" after
                        // two queues.
                        installationItem.CurrentInstallationData.QueuesInstalled += "\n";
                    }
                    installationItem.CurrentInstallationData.QueuesInstalled += name;

                    // The stage moves to INSTALLING_DRIVER only from NONE, so a later stage such
                    // as INSTALLING_QUEUE set during the update loop is not reset.
                    if (installationItem.InstallationStage == InstallationStage.NONE)
                    {
                        installationItem.InstallationStage = InstallationStage.INSTALLING_DRIVER;
                    }
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER);
                    
                    // isAnUpdateOperation is passed as true for every driver installed through
                    // this path.
                    bDriverInstalled = InstallDriver(installationItem, installationItem.PrinterItem.DriverToInstall, true);
                    if (bDriverInstalled)
                    {
                        installationItem.DriverStatus = InstallationStatus.SUCCESS;
                        HasNewlyInstalledComponents = true;
                        OnlyComponentsInstalled = false;
                        // The queue item remembers the driver that was installed for it.
                        installationItem.PrinterItem.QueueToInstall.InstalledDriver = installationItem.PrinterItem.DriverToInstall;
                        var driversList = _dradaTiaServices.DriverSelectionService.GetExtraDrivers(installationItem.PrinterItem, installationItem.PrinterItem.DriverToInstall.Name);
                        //Rip drivers install only newer drivers 
                        foreach (var driverItem in driversList)
                        {
                            System.Version driverVersion = _dradaTiaServices.InstallationHelperService.VersionCurrentlyInstalled(driverItem.Name);
                            // Extra drivers are installed only when missing or older than the
                            // manifest version; any failure makes the whole step fail.
                            if ((driverVersion == null) || (driverVersion < new System.Version(driverItem.Version)))
                            {
                                bDriverInstalled &= InstallDriver(installationItem, driverItem, true);
                            }
                        }
                    }
                    if (!bDriverInstalled)
                    {
                        installationItem.DriverStatus = InstallationStatus.FAILURE;
                        OnlyComponentsInstalled = false;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                        // The failure description is the download-failure resource string
                        // whichever step failed.
                        installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_PRINT_DRIVER");
                    }
                    else
                    {
                        installationItem.DriverStatus = InstallationStatus.SUCCESS;
                        OnlyComponentsInstalled = false;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_INSTALLED);
                    }
                }
                else
                {
                    // The required version is not newer: nothing to install, and UserAction is
                    // cleared to NONE.
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ALREADY_UPTODATE);
                    installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                    installationItem.PrinterItem.QueueToInstall.UserAction = UpdateType.NONE;
                    return true;
                }
            }
            else
            {
                installationItem.DriverStatus = InstallationStatus.ALREADY_UP_TO_DATE;                
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_PRINTER_DRIVER_ALREADY_UPTODATE);
            }
            return bDriverInstalled;
        }

        /// <summary>
        /// Downloads a driver package and unzips it, returning the folder in sDriverPath. The local
        /// archive is named {InfFile}_{PDL}_{Version}.dat, for example "drv.inf_PS_7.0.1.0.dat",
        /// and extracts to the same name without ".dat". Fails without a driver, without a URL in
        /// the manifest, or when the download or unzip fails.
        /// </summary>
        public bool GetDriver(IInstallationItem installationItem, ObvoTor.IDriverItem driverToInstall, ref string sDriverPath)
        {
            string sDriverDownloadUrl = "";

            if (driverToInstall == null)
            {
                installationItem.DriverStatusDescription = "No driver info";
                TalriraLogger.Instance.LogMessage("InstallationService::GetDriver No driver info for printer");
                return false;
            }

            string LocalDriverName = string.Format("{0}_{1}_{2}.dat", driverToInstall.InfFile, driverToInstall.DriverPdl, driverToInstall.Version);
            sDriverDownloadUrl = _dradaTiaServices.Manifest.GetDriverUrl(driverToInstall.DriverInfoFromManifest);

            if (sDriverDownloadUrl == null)
            {
                TalriraLogger.Instance.LogMessage("InstallationService::GetDriver No URL info for driver at " + LocalDriverName + " ");
                return false;
            }

            string sDriverFilePath = GlobalConstants.DownloadDirectory + LocalDriverName;
            // the '?' chars in the filename will cause the driver store add to fail, so set them to 'q' 
            sDriverFilePath = sDriverFilePath.Replace('?', 'q');
            // Remove(Count - 4) strips the ".dat" suffix to get the extraction folder.
            string sDriverDownloadPath = GlobalConstants.DownloadDirectory + LocalDriverName.Remove(LocalDriverName.Count() - 4);

            // DownloadDirectory is created here if it does not exist yet.
            if (!System.IO.Directory.Exists(GlobalConstants.DownloadDirectory))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(GlobalConstants.DownloadDirectory);
                }
                catch (Exception ee)
                {
                    installationItem.DriverStatusDescription = "Directory creation:" + GlobalConstants.DownloadDirectory + " failed with exception. Error Message:" + ee.GetType().Name + " : " + ee.Message;
                    return false;
                }
            }

            // As with the other downloads, the relative-path load is tried first and the
            // asynchronous download only when it returns false, then polled every two seconds
            // through Client_DownloadFileCompleted.
            if (!NetworkHelper.LoadFileFromRelativePath(sDriverDownloadUrl, sDriverFilePath))
            {
                SetDownloadStatus(installationItem, DownloadStatus.INPROGRESS);
                if (!NetworkHelper.LoadFileFromUriAsync(sDriverDownloadUrl, sDriverFilePath, Client_DownloadProgressChanged, Client_DownloadFileCompleted))
                {
                    installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER;
                    installationItem.ApplicationDownloadStatus = DownloadStatus.FAILURE;
                }

                while (installationItem.ApplicationDownloadStatus == DownloadStatus.INPROGRESS)
                {
                    System.Threading.Tasks.Task.Delay(2000).Wait();
                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::GetDriver Download still inprogress ==>{0}", installationItem.ApplicationDownloadStatus));
                }

                var state = installationItem.ApplicationDownloadStatus;
                // A FAILURE status or a driver-failure state set by the completion handler both
                // count as a failed download; the partial archive is removed.
                if (state.Equals(DownloadStatus.FAILURE) || installationItem.InstallationState.Equals(InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER))
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::GetDriver Load failed for:" + sDriverDownloadUrl + " , Failed to install Print driver");                    
                    installationItem.DriverStatusDescription = "Load failed for:" + sDriverDownloadUrl;
                    _allInstallationSuccessfulForPrinterItem = false;
                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PRINTER_DRIVER);
                    if (string.IsNullOrEmpty(installationItem.DriverFailureStatusDesc))
                    {
                        installationItem.DriverFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_PRINT_DRIVER");
                    }
                    if (System.IO.File.Exists(sDriverFilePath))
                    {
                        File.Delete(sDriverFilePath);
                    }
                    return false;
                }
            }

            try
            {
                // A folder extracted earlier under the same name is reused as is and the fresh
                // archive is not unzipped; the name carries inf, PDL and version, so a matching
                // folder belongs to the same driver version.
                if (System.IO.Directory.Exists(sDriverDownloadPath))
                {
                    sDriverPath = sDriverDownloadPath;
                    return true;
                }
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PRINTER_DRIVER_UNZIPPING);
                using (var fileStream = new FileStream(sDriverFilePath, FileMode.Open))
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
                {
                    archive.ExtractToDirectory(sDriverDownloadPath);
                }
                sDriverPath = sDriverDownloadPath;
            }
            catch (Exception e)
            {
                installationItem.DriverStatusDescription = "Load or unzip of :" + sDriverDownloadUrl + ": Error Message:" + e.GetType().Name + " : " + e.Message;
                TalriraLogger.Instance.LogMessage("InstallationService::GetDriver Exception Occurred. Error Message: " + e.GetType().Name + " " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a child of the model's Drivers element named after the platform whose first
        /// DriverPdl descendant equals the PDL text, and returns the text of its first descendant
        /// with the given name. Example: platform V4, PDL PS and element "Name" return the Name
        /// text of the first V4 entry with DriverPdl PS. Returns null when no entry or element
        /// exists; a model without a Drivers element throws.
        /// </summary>
        private string GetElementValueForPdlAndPlatformVersion(IInstallationItem installationItem, string element, PlatformVersion preferredPlatformBasedOnCurrentDriver, PDL preferredPDLBasedOnCurrentDriver)
        {
            var driversElement = installationItem.PrinterItem.PrinterModelInfoFromManifest.Element("Drivers").Elements().Where<XElement>
            (a => (a.Name == preferredPlatformBasedOnCurrentDriver.ToString()) && (a.Descendants("DriverPdl").FirstOrDefault()?.Value == preferredPDLBasedOnCurrentDriver.ToString()));

            var driver = driversElement.FirstOrDefault();
            if (driver == null)
                return null;

            var elements = driver.Descendants(element);
            if (elements == null)
                return null;

            return elements.FirstOrDefault()?.Value;
        }

        /// <summary>
        /// Sets the redo button state and the queue status according to the result of the installation.
        /// </summary>
        private void UpdatePrinterItem(IInstallationItem installationItem)
        {
            if (_allInstallationSuccessfulForPrinterItem)
            {
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_HIDE_REDO_BUTTON);
                SetQueueItemStatus(installationItem, _isAnUpdateOperation ? QueueItemStatus.UP_TO_DATE_UPDATE : QueueItemStatus.UP_TO_DATE_NEW);
            }
            else
            {
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_SHOW_REDO_BUTTON);
                SetQueueItemStatus(installationItem, _isAnUpdateOperation ? QueueItemStatus.FAILED_UPDATE : QueueItemStatus.FAILED_NEW);
            }
        }
        public bool NeedToInstallDriver(IPrinterItem printerItem)
        {
            ObvoTor.IDriverItem driverItem = printerItem.DriverToInstall;
            try
            {

                System.Version v2 = _dradaTiaServices.InstallationHelperService.VersionCurrentlyInstalled(driverItem?.Name);
                if (v2 == null)
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::NeedToInstallDriver No Driver installed for " + driverItem.Name);
                    return true;
                }
                System.Version v1 = new System.Version(driverItem.Version);
                if (v1.CompareTo(v2) > 0)
                {
                    TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::NeedToInstallDriver Driver:{0} VersionToInstall:{1} Currently installed version:{2}", driverItem.Name, v1, v2));
                    return true;
                }
                TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::NeedToInstallDriver Driver installation not required. {0} VersionToInstall:{1} Currently installed version:{2}", driverItem.Name, v1, v2));
            }
            catch (Exception ep)
            {
                TalriraLogger.Instance.LogMessage("InstalltionService::NeedToInstallDriver Exception Occurred. Error Message: " + ep.GetType().Name + " " + ep.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Classifies a queue's driver. The IPP class driver is always current; an undiscoverable
        /// installed version gives NOT_INSTALLED; no model data or no possible driver with the
        /// queue's platform and PDL gives UNSUPPORTED. A different driver name gives NOT_UP_TO_DATE
        /// unless only the recommended driver passes IsDriverGpd, in which case versions decide;
        /// otherwise installed &gt;= required is UPTODATE. Any exception gives UNSUPPORTED.
        /// </summary>
        public UpToDateStatus IsDriverUpToDate(IPrinterItem item, IQueueInfo queueInfo)
        {
            System.Version versionRequired = null;
            string driverNeededFull = null;
            try
            {
                // Microsoft IPP driver is always up to date
                if (queueInfo.DriverName.Equals("Microsoft IPP Class Driver"))
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::IsDriverUpToDate(" + queueInfo.DriverName + "): UPTODATE");
                    return UpToDateStatus.UPTODATE;
                }
                // Installed version of Queue driver
                ulong? versionCurrentlyInstalled = _dradaTiaServices.InstallationHelperService.CurrentlyInstalledDriverVersion(queueInfo.DriverName);
                // Queue Driver not discoverable.
                if (!versionCurrentlyInstalled.HasValue)
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::IsDriverUpToDate(" + queueInfo.DriverName + "): Not Installed");
                    // Installed, but driver is not discoverable.  Could be installed manually using the
                    // package.exe application so only the user can reliably up-date it, so report
                    // this situation up, so the user can be informed of the situation.
                    return UpToDateStatus.NOT_INSTALLED;
                }
                // The installed version comes back as a ulong and is converted to a System.Version
                // for comparison.
                System.Version versionInstalled = InstallationHelper.GetVersionfromUlong(versionCurrentlyInstalled.Value);
                // Without model data from the manifest no required driver can be looked up, so the
                // queue is reported UNSUPPORTED.
                if (item.PrinterModelInfoFromManifest == null)
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::IsDriverUpToDate(" + queueInfo.DriverName + "): Not Installed");
                    return UpToDateStatus.UNSUPPORTED;
                }

                // Will find if the queue has been configured with PDL that the model can print and the corresponding driver version
                string platform = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(queueInfo.DriverName).ToString();
                string pdl = _dradaTiaServices.InstallationHelperService.GetPDLFromDriverName(queueInfo.DriverName).ToString();

                // When no driver matches, FirstOrDefault returns the default tuple (null, null),
                // which is what makes versionRequired null below.
                var driverInfo = _dradaTiaServices.DriverSelectionService.GetPossibleDrivers(item).Where(driver => (driver.PlatformVersion.ToString() == platform) && (driver.DriverPdl.ToString() == pdl)).Select(driver => (driver.Name, new System.Version(driver.Version))).FirstOrDefault();

                driverNeededFull = driverInfo.Item1;
                versionRequired = driverInfo.Item2;
                TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::IsDriverUpToDate({0}): installed={1} required='{2}'", queueInfo.DriverName, versionInstalled, versionRequired));


                // If queue has a PDL that model doesn't print, then ignore it for now and flag it in update screen later
                if (versionRequired == null)
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::IsDriverUpToDate(" + queueInfo.DriverName + "):UNSUPPORTED");
                    return UpToDateStatus.UNSUPPORTED;
                }

                // If the queue driver differs from the recommended driver, mark it as needing update,
                // unless the queue driver is not a GPD and the recommended driver is one.
                if ((queueInfo.DriverName != driverNeededFull) &&
                   (_dradaTiaServices.InstallationHelperService.IsDriverGpd(queueInfo.DriverName) || !_dradaTiaServices.InstallationHelperService.IsDriverGpd(driverNeededFull)))
                {
                    // Example: a queue on a driver that passes IsDriverGpd, with a different
                    // recommended name, returns here; a queue on a driver that fails IsDriverGpd
                    // goes on to the version check only when the recommended driver passes it.
                    return UpToDateStatus.NOT_UP_TO_DATE;
                }


                // If both versions and PDLs match, driver is up-to-date
                if (versionInstalled >= versionRequired)
                {
                    return UpToDateStatus.UPTODATE;
                }

                return UpToDateStatus.NOT_UP_TO_DATE;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::IsDriverUpToDate Exception Occurred.queueInfo.DriverName={0} versionRequired={1}.Error Message: {2} : {3} ",
                queueInfo?.DriverName, versionRequired, ex.GetType().Name, ex.Message));
                return UpToDateStatus.UNSUPPORTED;
            }
        }
        /// <summary>
        /// Joins operation texts with Environment.NewLine, keeping at most two and putting "..."
        /// third. Example: A, B, C, D gives A, B and ...; exactly three texts also end in ...
        /// instead of the third text.
        /// </summary>
        public static string SumTexts(IEnumerable<IInstallationOperation> ops)
        {
            List<string> items = ops.Select(op => op.Text).ToList();
            if (items.Count > 2)
            {
                items = items.GetRange(0, 3);
                items[2] = "...";
            }
            return string.Join(Environment.NewLine, items);
        }


        /// <summary>
        /// Searches for the infFile in the sDriverDownloadPath directory
        /// </summary>
        /// <param name="sDriverDownloadPath"></param>
        /// <param name="infFile"></param>
        /// <returns></returns>
        private string FindFile(string sDriverDownloadPath, string infFile)
        {
            if (sDriverDownloadPath.Length == 0)
            {
                return null;
            }
            // i counts the INF files that did not match, and found keeps the last of them.
            int i = 0;
            string found = null;
            foreach (string file in Directory.EnumerateFiles(sDriverDownloadPath, "*.inf", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file) == infFile)
                {
                    return file;
                }
                i++;
                found = file;
            }
            if (i == 1)
            {
                // Some drivers have different driver inf file name.
                // Ex: Versalink C405/C400/C505 need 'PCL_XE_C400.inf', but comes with PCL_XE_XC.inf
                // Only one file, so return it
                TalriraLogger.Instance.LogMessage("InstalltionService::FindFile Driver " + infFile + " not found, falling back to only driver=" + found);
                return found;
            }
            return null;
        }

        /// <summary>
        /// Writes the embedded PowerShell script to a GUID-named .ps1 file in the temp folder and
        /// returns its full path, or an empty string when writing fails.
        /// </summary>
        private string GetInstallPrinterScriptPath()
        {
			// The script takes three arguments: installer path, which may be empty, driver name
			// and INF path. It runs the installer quietly if given, adds the INF with pnputil,
			// registers the driver with Add-PrinterDriver using the last matching store entry, and
			// exits with a combined code: 0 both fine, 1 driver failed, 2 driver fine and reboot
			// needed, 3 driver fine and installer failed, 4 driver failed and reboot needed, 5
			// both failed.
			string desktopAndpsScriptContent = @"
if($args.count -lt 3)
{
    Write-Output  ""Error: args.count should be 3 but we got only :"" + $args.count
# exit 5
}
$exitCode = 0
$desktopFilePath = $args[0]
$DriverName = $args[1]
$DriverInfPath = $args[2]
if($desktopFilePath)
{
Write-Output ""Desktop application location $desktopFilePath""
$processObj = Start-Process -File $desktopFilePath -ArgumentList ""/c /qn"" -PassThru -wait
$desktopEXCode = $processObj.ExitCode
if($desktopEXCode -eq 0)
{
$exitCode = 0
}
elseif(($desktopEXCode -eq 3010) -or ($desktopEXCode -eq 1603))
{
$exitCode = 2  #Driver installation success but needs reboot
}
else
{
$exitCode = 3 #Driver installation success and desktop failed
}
Write-Output ""Desktop Application Exit code $desktopEXCode, Custom Code $exitCode""
}
$infNamesplit = $DriverInfPath.split(""\"")
$infName = ""*""+$infNamesplit[$infNamesplit.lenth - 1]
Write-Output ""Adding $DriverInfPath into Driverstore""
if((Get-WmiObject -Class Win32_OperatingSystem).OSArchitecture -eq ""64-bit"")
{
C:\Windows\SysNative\pnputil.exe -a $DriverInfPath
}
else
{
pnputil.exe -a $DriverInfPath
}
Get-WindowsDriver -All -Online|Where-Object {$_.OriginalFileName -like $infName }|Select-Object -ExpandProperty OriginalFileName -OutVariable infPathList
$infPath = $infPathList[-1]
Write-Output ""Get-WindowsDriver returned infPathList: $infPathList   infPath: $infPath""
Add-PrinterDriver -Name $DriverName -InfPath $infPath -ErrorAction ""Stop""
$driverObj = get-printerdriver $DriverName  -ErrorAction ""SilentlyContinue""
if (!$driverObj)
{
Write-Output ""Error while adding $DriverName driver.""
if($exitCode -eq 2)
{
$exitCode = 4 #Driver installation failed and desktop needs reboot
}
elseif($exitCode -eq 3)
{
$exitCode = 5 #Driver installation failed and desktop failed
}
else
{
$exitCode = 1 #Driver installation failed and desktop Success or not needed
}
exit $exitCode
}
Write-Output ""Driver $DriverName added successfully""
exit $exitCode";
            string filepath = "";
            try
            {
                TalriraLogger.Instance.LogMessage("GetInstallPrinterScriptPath executing");
                // A new GUID per call keeps scripts written by different calls from overwriting
                // each other.
                string pnputil = Guid.NewGuid().ToString() + ".ps1";
                TempFileCollection TempFilesCollection = new TempFileCollection(Path.GetTempPath(), false);
                TempFilesCollection.AddFile(pnputil, false);
                File.WriteAllText(Path.Combine(Path.GetTempPath(), pnputil),
                    desktopAndpsScriptContent);
                // Path.GetTempPath ends with a separator, so plain concatenation yields the same
                // path that Path.Combine produced above.
                filepath = Path.GetTempPath() + pnputil;
                TalriraLogger.Instance.LogMessage("GetInstallPrinterScriptPath returning Filepath as " + filepath);
            }
            catch (IOException ex)
            {

                TalriraLogger.Instance.LogMessage("GetInstallPrinterScriptPath Exception Occurred. Error Message: " + ex.GetType().Name + " : " + ex.Message);
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("GetInstallPrinterScriptPath Exception Occurred. Error Message: " + ex.GetType().Name + " : " + ex.Message);
            }
            return filepath;
        }

        /// <summary>
        /// P/Invoke declarations that turn WOW64 file-system redirection off and back on for the
        /// calling thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(ref IntPtr ptr);

        // There will be times when the user has disabled our scan driver
        // We might have a cached response during this, and the user should be 
        // notified as such. Keyed off the checker argument. If it's cached
        // value is 0 then the scanner is not connected
        private static Dictionary<string, Int32> ConnectionCache = new Dictionary<string, Int32>();

        // Number of times to retry connection / discovery operations
        private const int MaxScannerConnectTries = 5;
        // Ms to wait inbetween connecting / discocvery operations
        private const int MillisecondsBetweenScannerConnectTries = 1000;

        /// <summary>
        /// Installs or confirms the scan manager and connects the scanner. Not requested gives
        /// ALREADY_UP_TO_DATE. A scan status other than NOT_INSTALLED or CONNECTED is taken as
        /// already set up and marked SUCCESS without connecting. Otherwise the manifest's scan
        /// managers decide whether an .msi is downloaded and run with msiexec, and for models that
        /// support scanning ConnectScanner must then succeed.
        /// </summary>
        private void InstallScanner(IInstallationItem installationItem)
        {
            if (installationItem.CurrentInstallationData.ScanDriverInstallation == InstallRequestStatus.NO)
            {
                installationItem.ScanStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                return;
            }

            // We need to know if some scan manager is already installed and up to date
            ScanStatus scannerStatus = _dradaTiaServices.QueueStatus.GetScanStatus(installationItem.PrinterItem);
            // Example: NOT_INSTALLED or CONNECTED fall through to the manifest check; any other
            // value returns here as installed.
            if (scannerStatus != ScanStatus.NOT_INSTALLED && scannerStatus != ScanStatus.CONNECTED)
            {
                installationItem.InstallationStateScan = InstallationState.SCAN_CONNECTING;
                // GetScannerDriverInfo returns data only when every supported scanner is installed
                // and current; otherwise the installed-scanner fields keep their values.
                IScannerInfo scannerInfo = GetScannerDriverInfo(installationItem);
                if (scannerInfo != null)
                {
                    installationItem.InstalledScannerVersion = scannerInfo.VersionInstalled?.ToString();
                    installationItem.ScanStatusDescription = scannerInfo.DebugText;
                    installationItem.InstalledScanner = scannerInfo.Name;
                }
                installationItem.ScanStatus = InstallationStatus.SUCCESS;
                installationItem.InstallationStateScan = InstallationState.SCAN_INSTALLED;
                TalriraLogger.Instance.LogMessage("InstallationService::Installscanner Installed scan manager success");
                return;
            }

            var manifest = _dradaTiaServices.Manifest;
            // Check all manifest supported ScanDrivers.
            // If the driver is connected and up-to-date, notify the GUI by
            // setting the installation status to already installed

            IScannerInfo infoToSet = null;
            // infoToSet receives the scanner that triggered the install, or the last one checked
            // when none did.
            if (NeedToInstallScannerDriver(installationItem, ref infoToSet))
            {
                installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOADING;                    
                installationItem.InstalledScanner = infoToSet.Name;
                installationItem.InstalledScannerVersion = infoToSet.VersionRequired?.ToString();
                installationItem.ScanStatusDescription = infoToSet.DebugText;
                string driverPath = manifest.ScanDriverDownloadUrl(installationItem.PrinterItem.PrinterModelInfoFromManifest);
                // The msi name carries the required version, for example "scanmanager3.1.0.msi"
                // for 3.1.0; with no required version it is just "scanmanager.msi".
                string msiFileName = "scanmanager" + infoToSet.VersionRequired?.ToString() + ".msi";
                string filepath = GlobalConstants.DownloadDirectory + msiFileName;

                try
                {
                    // Download the driver package.
                    if (File.Exists(filepath))
                    {
                        File.Delete(filepath);
                    }
                    if (!NetworkHelper.LoadFileFromRelativePath(driverPath, filepath)) // Encountered errors while downloading from from relative path, tryiing again with entire url
                    {
                        // Same start-then-poll pattern as the other downloads, ended by
                        // Client_ScanDownloadFileCompleted.
                        installationItem.ApplicationDownloadStatusScan = DownloadStatus.INPROGRESS;
                        if (!NetworkHelper.LoadFileFromUriAsync(driverPath, filepath, Client_ScanDownloadProgressChanged, Client_ScanDownloadFileCompleted))
                        {
                            installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                            installationItem.ApplicationDownloadStatusScan = DownloadStatus.FAILURE;
                        }

                        while (installationItem.ApplicationDownloadStatusScan == DownloadStatus.INPROGRESS)
                        {
                            System.Threading.Tasks.Task.Delay(2000).Wait();
                            TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::InstallScanner Download still inprogress {0}", installationItem.ApplicationDownloadStatusScan));
                        }
                        if (installationItem.ApplicationDownloadStatusScan.Equals(DownloadStatus.FAILURE) || installationItem.InstallationStateScan.Equals(InstallationState.SCAN_DOWNLOAD_FAILED))
                        {
                            TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Failed to download scan manager " + driverPath + " to " + filepath);
                            installationItem.ScanStatusDescription += $"Installscanner Failed to download scan manager {driverPath} to {filepath}";
                            installationItem.ScanFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_SCANNER");
                            installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                            installationItem.ScanStatus = InstallationStatus.FAILURE;
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Failed to download scan manager " + driverPath + " to " + filepath + ". Error " + exception.Message);
                    installationItem.ScanStatusDescription += $"Installscanner Failed to download scan manager {driverPath} to {filepath}";
                    installationItem.ScanFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_DOWNLOAD_SCANNER");
                    installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                    installationItem.ScanStatus = InstallationStatus.FAILURE;
                    // An exception while downloading also sets NeedsReboot.
                    NeedsReboot = true;
                    return;
                }

                // When the scanner was connected beforehand, the state shows
                // SCAN_AWAITING_DRIVER_UNLOCK for two seconds before the installer runs.
                if (scannerStatus == ScanStatus.CONNECTED)
                {
                    installationItem.InstallationStateScan = InstallationState.SCAN_AWAITING_DRIVER_UNLOCK;
                    Task.Delay(2000).Wait();
                }

                installationItem.InstallationStateScan = InstallationState.SCAN_INSTALLING;
                try
                {
                    // msiexec installs the package quietly without restarting; exit code 0 is
                    // success, 1603 also counts as success with a note in the description, 3010 is
                    // success with NeedsReboot set, and anything else is a failure that returns
                    // without connecting.
                    int code = ProcessHelper.GetProcessResult("/i \"" + filepath + "\" /quiet /qn /norestart", "msiexec", false, true, null);

                    if (code == 0)
                    {
                        installationItem.ScanStatus = InstallationStatus.SUCCESS;
                        TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Installed scan manager success");

                    }
                    else if (code == 1603) // We love Scan Exit Code. A better version of scan manager already exists
                    {
                        installationItem.ScanStatus = InstallationStatus.SUCCESS;
                        installationItem.ScanStatusDescription += string.Format("Installing scan manager unnecessary, better version exists. Code {0}", code);
                        TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Installing scan manager unnecessary, better version exists");
                    }
                    else if (code == 3010)//success and reboot required
                    {
                        installationItem.ScanStatus = InstallationStatus.SUCCESS;
                        installationItem.ScanStatusDescription += string.Format("Installed scan manager success, but reboot required. Code {0}", code);
                        TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Installed scan manager success, but reboot required");
                        NeedsReboot = true;
                    }
                    else
                    {
                        installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                        TalriraLogger.Instance.LogMessage(string.Format("InstalltionService::Installscanner Failed to install scan manager, code: {0}", code));
                        installationItem.ScanStatus = InstallationStatus.FAILURE;
                        installationItem.ScanFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_CREATE_SCANNER");
                        installationItem.ScanStatusDescription = string.Format("InstallScanner: {0}", code);
                        return;
                    }
                    // After the install the scanner info is read again from the manifest by name
                    // and source before connecting.
                    infoToSet = _dradaTiaServices.Manifest.GetScannerInfo(infoToSet.Name, infoToSet.Source);
                }
                catch (Exception exception)
                {
                    installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                    TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Exception Occurred failed to install scan manager. Error Message: "
                        + exception.GetType().Name + " : " + exception.Message);
                    installationItem.ScanStatus = InstallationStatus.FAILURE;
                    installationItem.ScanStatusDescription += "InstallScanner:  Error Message: " + exception.GetType().Name + " : " + exception.Message;
                    return;
                }
            }
            else if (infoToSet != null)
            {
                // No install needed: the item still records the existing scanner's name, installed
                // version and debug text.
                installationItem.ScanStatusDescription = infoToSet.DebugText;
                installationItem.InstalledScannerVersion = infoToSet.VersionInstalled?.ToString();
                installationItem.InstalledScanner = infoToSet.Name;
            }

            // Only models that support scanning are connected; ConnectScanner runs the Executable
            // of the infoToSet it receives.
            if (installationItem.InstallationCapabilities.IsScanSupported)
            {
                installationItem.InstallationStateScan = InstallationState.SCAN_CONNECTING;
                if (!ConnectScanner(installationItem, manifest, infoToSet))
                {
                    installationItem.InstallationStateScan = InstallationState.SCAN_DOWNLOAD_FAILED;
                    installationItem.ScanStatus = InstallationStatus.FAILURE;
                    installationItem.ScanStatusDescription += "Failed to connect scanner";
                    installationItem.ScanFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_CONNECT_SCANNER");
                    TalriraLogger.Instance.LogMessage("InstalltionService::Installscanner Failed to connect scanner");
                    return;
                }
                installationItem.InstallationStateScan = InstallationState.SCAN_INSTALLED;
                installationItem.ScanStatus = InstallationStatus.SUCCESS;
            }
        }

        /// <summary>
        /// Decided by the first supported scan manager that has a required version: not connected
        /// gives NOTCONNECTED, connected with installed &gt;= required gives UPTODATE, connected
        /// but older gives OLDERVERSION. Entries without a required version are skipped, and a
        /// model with none gives NOTCONNECTED.
        /// </summary>
        public ScanDriverStatus GetScanDriverStatus(IPrinterItem printerItem)
        {
            var manifest = _dradaTiaServices.Manifest;
            var defn = manifest.GetPrinterDefinitionForModel(printerItem.deviceInfo.SysObjId, printerItem.ModelName);
            // Check all manifest supported ScanDrivers.
            // If the driver is connected and up-to-date, notify the GUI by
            // setting the installation status to already installed
            foreach (IScannerInfo supportedDriver in manifest.ScanManagersSupported(defn))
            {
                if (supportedDriver != null && supportedDriver.VersionRequired != null)
                {

                    if (IsScanDriverConnected(manifest, printerItem))
                    {
                        if (supportedDriver.VersionInstalled >= supportedDriver.VersionRequired)
                        {
                            return ScanDriverStatus.UPTODATE;
                        }
                        return ScanDriverStatus.OLDERVERSION;
                    }
                    return ScanDriverStatus.NOTCONNECTED;
                }
            }
            // No supported scan drivers defined using Manifest element ScanManagerInfo, bailing
            return ScanDriverStatus.NOTCONNECTED;
        }

        /// <summary>
        /// Stores a connection result under the mapped argument key, overwriting any earlier one.
        /// </summary>
        public static void CacheConnection(string arg, int value)
        {
            ConnectionCache[arg] = value; //store the value, even over updates for next time
        }

        /// <summary>
        /// Records the scanner as connected without running the check executable: the key is the
        /// manifest-mapped connect arguments built from the manual, DNS and IP addresses, and 0 is
        /// the value IsScanDriverConnected treats as connected.
        /// </summary>
        public void MarkScanDriverConnected(IXManifest manifest, IPrinterItem item)
        {
            item.ScanDriverMissing = false; // The scan driver is connected so it isn't missing
                                            // Apply the same actions as per discovery              
            var scanArg = item.ScanManager;
            var scanTool = manifest.GetScanManager(scanArg);

            if (scanTool != null)
            {
                var argsToUseInLinqQuery = scanTool.ConnectScanQueryArguments;
                if (argsToUseInLinqQuery != null)
                {
                    string realscanArg = manifest.MapString(argsToUseInLinqQuery, new Tuple<string, string, string>(item.ManualAddress, item.deviceInfo.DNSAddress, item.deviceInfo.IPAddress));
                    ConnectionCache[realscanArg] = 0; //store return value
                }
            }
        }

        /// <summary>
        /// Answers from ConnectionCache when the mapped argument string is there; otherwise it runs
        /// the scan executable with those arguments, %ProgramFiles% replaced case-insensitively,
        /// and caches its exit code. Only 0 means connected. Missing scan tool data or an empty
        /// executable path return false without caching anything.
        /// </summary>
        public bool IsScanDriverConnected(IXManifest manifest, IPrinterItem item)
        {
            var scanTool = manifest.GetScanManager(item.ScanManager);
            if (scanTool == null || scanTool.ConnectScanQueryArguments == null)
            {
                return false;
            }
            var argsToUseInLinqQuery = scanTool.ConnectScanQueryArguments;
            string realscanArg = manifest.MapString(argsToUseInLinqQuery, new Tuple<string, string, string>(item.ManualAddress, item.deviceInfo.DNSAddress, item.deviceInfo.IPAddress));

            Int32 value;
            // The connection status is cacheable backed by the mapped arguments to the ConnectScan method, whether the driver is on or off
            // Just run ConnectDevice and get the return code of the executable
            if (!ConnectionCache.TryGetValue(realscanArg, out value))
            {
                // We need to call ConnectScanner to see if the scanner is connected
                // Each scanner returns this connection query data differently, so we delegate through the manifest.
                string sScanExeFullPath = manifest.ScanDriverInstallExecutable(item.PrinterModelInfoFromManifest);
                if (string.IsNullOrEmpty(sScanExeFullPath))
                {
                    return false;
                }

                string resolvedscanExe = Regex.Replace(sScanExeFullPath, @"%ProgramFiles%", OperatingSystemHelper.GetProgramFilesDirectory(), RegexOptions.IgnoreCase);

                value = ProcessHelper.GetProcessResult(realscanArg, resolvedscanExe, true, false, null);
                TalriraLogger.Instance.LogMessage(string.Format("InstallationService::IsScanDriverConnected checking scan connection: {0} returned {1}", realscanArg, value));
                ConnectionCache[realscanArg] = value; //store the value, even over updates for next time
            }

            if (value == 0)//value == 0 means device connected or handled by other api in mac case
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the scanner's connect executable up to MaxScannerConnectTries times, sleeping
        /// MillisecondsBetweenScannerConnectTries between tries. Code 0 marks the scanner
        /// connected; 2 and 5 also count as success, 5 also setting NeedsReboot; 3 fails at once;
        /// other codes retry. Example: two failures then 0 leave retry at 2, so 2 &lt; 5 returns
        /// true; five failures leave retry at 5 and return false.
        /// </summary>
        private bool ConnectScanner(IInstallationItem installationItem, IXManifest manifest, IScannerInfo scannerInfo)
        {
            try
            {
                var item = installationItem.PrinterItem;
                int retry = 0;
                while (retry < MaxScannerConnectTries)
                {
                    // Each try starts with an empty cache, so IsScanDriverConnected runs its check
                    // again unless the code-0 path below stores a value.
                    ConnectionCache = new Dictionary<string, Int32>(); //Instead of clearing, use a new cache, so that if the new scanner isn't present, we don't clear the isconnected scanner.
                    string sScanDriverArguments = manifest.ScanDriverInstallArguments(item.PrinterModelInfoFromManifest,
                       new Tuple<string, string, string>(item.ManualAddress, item.deviceInfo.DNSAddress, item.deviceInfo.IPAddress));

                    // The executable path from the scanner info has %ProgramFiles% replaced before
                    // it runs with the manifest's install arguments built from the manual, DNS and
                    // IP addresses.
                    int code = ProcessHelper.GetProcessResult(sScanDriverArguments,
                        Regex.Replace(scannerInfo.Executable, @"%ProgramFiles%", OperatingSystemHelper.GetProgramFilesDirectory(), RegexOptions.IgnoreCase), true, false, null);
                    if (code == 0)
                    {
                        // Recache on the next call to isScanDriverConnected
                        MarkScanDriverConnected(_dradaTiaServices.Manifest, installationItem.PrinterItem);
                        TalriraLogger.Instance.LogMessage("InstallationService::ConnectScanner ConnectScanner Success");
                        installationItem.ScanConnectStatus = InstallationStatus.SUCCESS;
                        break;
                    }
                    else if (code == 2 || code == 5) //executable could not find scan driver to connect, but it didn't fail, 
                    {
                        if (code == 5)
                        {
                            NeedsReboot = true;
                        }
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::ConnectScanner ConnectScanner Success:{0}", code));
                        installationItem.ScanConnectStatus = InstallationStatus.SUCCESS;
                        installationItem.ScanConnectStatusDescription = string.Format("ConnectScanner Success:{0}", code);
                        break; //fall through loop to exit
                    }
                    else if (code == 3)
                    {
                        // Code 3 stops retrying and reports the connection as failed immediately.
                        TalriraLogger.Instance.LogMessage(string.Format("InstallationService::ConnectScanner Failure (refused permission?):{0}", code));
                        installationItem.ScanConnectStatus = InstallationStatus.FAILURE;
                        installationItem.ScanConnectStatusDescription = string.Format("ConnectScanner Failure (refused permission?):{0}", code);
                        return false;
                    }

                    TalriraLogger.Instance.LogMessage(string.Format("InstallationService::ConnectScanner Failed to connect scan manager, code: {0}", code));
                    installationItem.ScanConnectStatus = InstallationStatus.FAILURE;
                    installationItem.ScanConnectStatusDescription = string.Format("ConnectScanner Failed to connect scan manager, code: {0}", code);
                    // Failed to connect, maybe scanner is rebooting...
                    Thread.Sleep(MillisecondsBetweenScannerConnectTries);
                    // Only codes other than 0, 2, 3 and 5 reach this point and count as a failed
                    // try.
                    retry++;
                }
                // We return true if the loop exits via a break and not the bottom of the loop which means it exits via the conditional
                // The user will get the failed message if the scanner is not connected iwthin MaxScannerConnectTries
                return (retry < MaxScannerConnectTries);
            }
            catch (Exception ep)
            {
                TalriraLogger.Instance.LogMessage("InstallationService::ConnectScanner Exception Occurred failed to connect scan manager. Error Message: " + ep.GetType().Name + " : " + ep.Message);
                installationItem.ScanConnectStatus = InstallationStatus.FAILURE;
                installationItem.ScanConnectStatusDescription = "ConnectScanner: Error Message: " + ep.GetType().Name + " : " + ep.Message;
                return false;
            }
        }

        // Returns ScannerInfo iff driver for scanner is installed and up-to-date, otherwise null
        private IScannerInfo GetScannerDriverInfo(IInstallationItem item)
        {
            if (!item.InstallationCapabilities.IsScanSupported)
            {
                return null; // No scanner is supported for this queue, bailing
            }

            // Iterate for all scanners supported as there can be more than one!
            IScannerInfo result = null;

            var manifest = _dradaTiaServices.Manifest;
            var defn = manifest.GetPrinterDefinitionForModel(item.PrinterItem.deviceInfo.SysObjId, item.PrinterItem.ModelName);
            // Check all manifest supported ScanDrivers.
            // If the driver is connected and up-to-date, notify the GUI by
            // setting the installation status to already installed
            foreach (IScannerInfo scanner in manifest.ScanManagersSupported(defn))
            {
                result = scanner;
                if (!scanner.IsInstalled)
                    return null;
                // Not installed, so need installation - bailing
                if (scanner.VersionRequired == null)
                    return null;
                // No version required, so nothing to install - bailing
                if (scanner.VersionInstalled < scanner.VersionRequired)
                    return null;	// Installed, but out-of-date, so need to install - bail
            }
            // Installed and up-to-date - bailing
            return result;
        }

        /// <summary>
        /// Returns true at the first supported scanner that is not installed, has no required
        /// version or is older than required, leaving that scanner in infoOut. When all pass,
        /// infoOut holds the last one and the result is false; an unsupported model or an empty
        /// list returns false with infoOut untouched.
        /// </summary>
        public bool NeedToInstallScannerDriver(IInstallationItem item, ref IScannerInfo infoOut)
        {
            if (!item.InstallationCapabilities.IsScanSupported)
            {
                return false; // No scanner is supported for this queue, bailing
            }
            var manifest = _dradaTiaServices.Manifest;
            var defn = manifest.GetPrinterDefinitionForModel(item.PrinterItem.deviceInfo.SysObjId, item.PrinterItem.ModelName);
            // Check all manifest supported ScanDrivers.
            // If any one is partically not installed or outdated, make double it needs installed
            foreach (IScannerInfo scanner in manifest.ScanManagersSupported(defn))
            {
                infoOut = scanner;
                if (!scanner.IsInstalled)
                    return true;
                // Not installed, so need installation - bailing
                if (scanner.VersionRequired == null)
                    return true;
                // No version required, so nothing to install - bailing
                if (scanner.VersionInstalled < scanner.VersionRequired)
                    return true;	// Installed, but out-of-date, so need to install - bail
            }
            // Installed and up-to-date - bailing
            return false;
        }

        /// <summary>
        /// Removes the installed store app when one is found, passing the second item of the
        /// version tuple as the package argument; it returns true whatever happens.
        /// </summary>
        private bool RemoveOldStoreAppIfItExists(IInstallationItem installationItem, ObvoTor.IStoreApp app)
        {
            var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
            // resultList is null when no installed store app is found, and then nothing is
            // removed.
            if (resultList != null)
            {
                TalriraLogger.Instance.LogMessage($"InstallationService::RemoveOldStoreAppIfItExists Removing store app version {resultList}");
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PSA_EXTENSION_UNINSTALLING);
                string query = $"Remove-AppxPackage -Package {resultList.Item2}";
                PowerShellHelper.Instance.GetQueryResults(query);
            }
            return true;
        }  
    
        /// <summary>
        /// Installs only the store app with the same post-install check as the install routine, but
        /// with no extension INF handling, no final status and no completion event.
        /// </summary>
        public void InstallXPSE(IInstallationItem _installationItem, Action<CancellationTokenSource> instruct)
        {
            _installationItem.InstallationState = InstallationState.INSTALLATION_SUMMARY_INSTALLATION_DRIVER;
            if (_installationItem == null)
            {
                return;
            }
            installationItem = _installationItem;
            if (installationItem.InstallationCapabilities.IsStoreAppSupported && installationItem.CurrentInstallationData.StoreAppInstallation == InstallRequestStatus.YES)
            {
                installationItem.InstallationStage = InstallationStage.INSTALLING_XPSE;

                ObvoTor.IStoreApp app = _dradaTiaServices.Manifest.StoreAppInfo;
                InstallStoreApp(installationItem, app);
                if (installationItem.StoreAppStatus == InstallationStatus.SUCCESS)
                {
                    var state = InstallationState.INSTALLATION_SUMMARY_STORE_APP_INSTALLED;
                    if (!_dradaTiaServices.InstallationHelperService.IsXPSEFoundOnStore())
                    {
                        string PipelineError = GetAppxInstallError();
                        if (PipelineError == null)
                        {
                            installationItem.StoreAppStatusDescription = "XPSE installed successfully with Add-AppxPackage command, but Get-AppxPackage unable " +
                              "to find the installed application on store." +
                              "Version: " + app.AppVersion;
                        }
                        else
                        {
                            installationItem.StoreAppStatusDescription = "XPSE installation failed with Add-AppxPackage command with following Error code: "
                                + PipelineError + ". " +
                                "Version: " + app.AppVersion;
                        }
                        state = InstallationState.INSTALLATION_SUMMARY_FAILED_TO_INSTALL_PSA_EXTENSION;
                        TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                        installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                        installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_XPSE");
                        _allInstallationSuccessfulForPrinterItem = false;
                    }

                    SetPrinterItemState(installationItem, state);
                }
            }
        }
        /// <summary>
        /// Installs the store app unless the installed version is at least the manifest's, which
        /// yields ALREADY_UP_TO_DATE rather than SUCCESS, so callers acting only on SUCCESS do
        /// nothing more. Otherwise it downloads the package and runs Add-AppxPackage on a pool task
        /// for up to 300,000 ms, five minutes; an empty result collection counts as success. A
        /// failed download returns with the status DownloadStoreApp recorded.
        /// </summary>
        public void InstallStoreApp(IInstallationItem installationItem, ObvoTor.IStoreApp app)
        {
            try
            {
                SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PSA_EXTENSION);
                var resultList = _dradaTiaServices.InstallationHelperService.GetInstalledStoreAppVersion();
                if (resultList != null && new System.Version(resultList.Item1) >= new System.Version(app.AppVersion))
                {
                    TalriraLogger.Instance.LogMessage("InstallationService::InstallStoreApp latest store already installed");
                    installationItem.StoreAppStatus = InstallationStatus.ALREADY_UP_TO_DATE;
                    return;
                }
                string appFilePath;
                // Download
                if (DownloadStoreApp(installationItem, app, out appFilePath))
                {

                    // isUpdate only changes the wording of the status text and briefly shows the
                    // uninstalling state; nothing is removed here.
                    bool isUpdate = false;
                    if (resultList != null)
                    {
                        isUpdate = true;
                        SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PSA_EXTENSION_UNINSTALLING);
                    }

                    SetPrinterItemState(installationItem, InstallationState.INSTALLATION_SUMMARY_INSTALLING_PSA_EXTENSION_INSTALLING);

                    // The package path is quoted as a PowerShell literal, so spaces or quote
                    // characters stay part of the path.
                    string query = "Add-AppxPackage -AppInstallerFile " + QuotePowerShellArgument(appFilePath);

                    // Install
                    var scriptTask = Task.Run(() => { return PowerShellHelper.Instance.GetQueryResults(query); });
                    // Wait with a timeout does not stop the task, so on timeout the PowerShell
                    // call may still be running when the failure is recorded.
                    if (scriptTask.Wait(300000))
                    {
                        // A null result also fails, since null?.Count == 0 is false.
                        if (scriptTask.Result?.Count == 0)
                        {
                            installationItem.StoreAppVersion = app.AppVersion;
                            installationItem.StoreAppStatus = InstallationStatus.SUCCESS;
                            installationItem.StoreAppStatusDescription = string.Format("XPSE Successfully " + (isUpdate ? "Updated" : "Installed") + " Version " + app.AppVersion);
                            // After success the helper service re-reads the installed store app
                            // version.
                            _dradaTiaServices.InstallationHelperService.CheckAndUpdateStoreAppVersion();
                            TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                            return;
                        }
                        installationItem.StoreAppStatusDescription = string.Format("XPSE " + (isUpdate ? "Update" : "Installation") + " failed with command '" + query + "'. Version: " + app.AppVersion);
                    }
                    else
                    {
                        installationItem.StoreAppStatusDescription = string.Format("XPSE " + (isUpdate ? "Update" : "Installation") + " failed with command '" + query + ". Query waited for 5 minitus and exit'. Version: " + app.AppVersion);
                    }
                    installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                    installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_XPSE");
                    _allInstallationSuccessfulForPrinterItem = false;
                    TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                }
            }
            catch (Exception ex)
            {
                installationItem.StoreAppStatusDescription = "Installation failure for " + app.PackagePath + " Error Message: " + ex.GetType().Name + " : " + ex.Message;
                TalriraLogger.Instance.LogMessage(installationItem.StoreAppStatusDescription);
                installationItem.StoreAppStatus = InstallationStatus.FAILURE;
                installationItem.StoreAppFailureStatusDesc = _dradaTiaServices.Resourcemanager?.GetString("IDS_FAILED_TO_INSTALL_XPSE");
                _allInstallationSuccessfulForPrinterItem = false;
            }
        }

        /// <summary>
        /// Extracts an Appx error code for the store app. The first Get-AppxLog row whose message
        /// mentions either of two package names supplies an ActivityId; that activity's log is then
        /// searched, and the first hex value after "error code" is returned, for example "0x1F"
        /// from "... error code 0x1F ...". Returns null when nothing matches; without an ActivityId
        /// the second query runs with ''.
        /// </summary>
        public string GetAppxInstallError()
        {
            string ErrorCodeString = null;
            string ActivityId = null;
            string query1 = "Get-AppxLog";
            foreach (PSObject row in PowerShellHelper.Instance.GetQueryResults(query1))
            {
                string Message = Convert.ToString(row.Members["Message"].Value);
                if (Message != null)
                {
                    if (Message.Contains("ObrefenCorp.PrintExperience") || Message.Contains("ObrefenPrintAndScanExperience"))
                    {
                        ActivityId = Convert.ToString(row.Members["ActivityId"].Value);
                        break;
                    }
                }
            }

            string query2 = "Get-AppxLog -ActivityId " + QuotePowerShellArgument(ActivityId);
            foreach (PSObject row in PowerShellHelper.Instance.GetQueryResults(query2))
            {
                string Message = Convert.ToString(row.Members["Message"].Value);
                if (Message != null)
                {
                    if (Message.Contains("error code"))
                    {
                        Regex r = new Regex("error code (0x[0-9A-Fa-f]+)");
                        Match match = r.Match(Message);
                        if (match.Success)
                        {
                            ErrorCodeString = match.Groups[1].Value;
                            break;
                        }
                    }
                }
            }
            return ErrorCodeString;
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal: each ' and each typographic single quote
        /// U+2018 and U+2019, which PowerShell also treats as quote characters, is doubled.
        /// Example: it's becomes 'it''s'; null becomes ''.
        /// </summary>
        private static string QuotePowerShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019") + "'";
        }

        /// <summary>
        /// Telemetry code for how far the chosen driver departs from the model's recommendation:
        /// null when PDL and platform both match, "1" when only the platform differs, "2" when only
        /// the PDL differs, "3" when both differ. Enum.Parse throws if the manifest returns a name
        /// that is not a member.
        /// </summary>
        private string GetDriverDefaultsValue(IInstallationItem installationItem)
        {
            var defaultModelInfo = installationItem.PrinterItem.PrinterModelInfoFromManifest;
            var defaultpdl = (PDL)Enum.Parse(typeof(PDL), _dradaTiaServices.Manifest.GetRecommendedPdlFromModelDefinition(defaultModelInfo));
            var chosenPdl = installationItem.CurrentInstallationData.PDLToInstall;

            var defaultPlatformVersion = (PlatformVersion)Enum.Parse(typeof(PlatformVersion), _dradaTiaServices.Manifest.GetRecommendedPlatformVersionFromModelDefinition(defaultModelInfo));
            var chosenPlatformVersion = installationItem.CurrentInstallationData.PlatformToInstall;

            var defaultsPdlAndPlatform = defaultpdl == chosenPdl && defaultPlatformVersion == chosenPlatformVersion;
            // Example: recommended PS on V4 and chosen PCL6 on V4 differ only in PDL, so
            // neitherDefault is false and the result is "2".
            var neitherDefault = !(defaultpdl == chosenPdl) && !(defaultPlatformVersion == chosenPlatformVersion);

            if (defaultsPdlAndPlatform)
            {
                return null;
            }
            else if (!neitherDefault)//only one wasn't default
            {
                if (defaultpdl == chosenPdl)
                {
                    return "1";
                }
                else
                {
                    return "2";
                }
            }
            else
            {
                return "3";
            }
        }

        /// <summary>
        /// In discovery mode listeners run on the current thread before this returns; in other
        /// modes the event is raised on a pool thread and not awaited.
        /// </summary>
        private void NotifyPrinterInstallationComplete(IInstallationItem installationItem)
        {
            if (_dradaTiaServices.Mode == RUNMODE.DISCOVERY)
            {
                PrinterInstallationComplete?.Invoke(this, new PrinterInstallationCompleteEventArgs() { InstalledItem = installationItem });
            }
            else
            {
                Task.Run(() => { PrinterInstallationComplete?.Invoke(this, new PrinterInstallationCompleteEventArgs() { InstalledItem = installationItem }); });
            }
        }

        /// <summary>
        /// Event data carrying the item whose operation just finished.
        /// </summary>
        public class PrinterInstallationCompleteEventArgs : IPrinterInstallationCompleteEventArgs
        {
            public IInstallationItem InstalledItem { get; set; }
        }
    }
}
