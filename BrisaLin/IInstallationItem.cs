using System.Collections.Generic;
using System.ComponentModel;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// Holds the state of one printer installation, with separate status, stage and progress values
    /// for the driver, desktop app and scan app, so the UI can track each one.
    /// </summary>
    public interface IInstallationItem
    {
        IEnumerable<IInstallationOperation> InstallationOperations { get; }
        /// <summary>
        /// Operations are appended in order to build the result list used for reporting.
        /// </summary>
        void AddInstallationOperation(IInstallationOperation op);

        IInstallationCapabilitiesData InstallationCapabilities { get; }
        /// <summary>
        ///     Returns the queue that was intended to be created.
        /// </summary>
        string CreatedQueue { get; set; }

        /// <summary>
        ///     The current installation data. Reset each time the driver is chosen and before the installation starts.
        /// </summary>
        IInstallationData CurrentInstallationData { get; set; }

        /// <summary>
        ///     The status of the desktop application. This is updated on setting the installation item status, and callbacks on
        ///     download.
        /// </summary>
        InstallationStatus DesktopAppStatus { get; set; }

        /// <summary>
        ///     The status of what is being done for installing desktop product (downloading/installing...)
        ///     This is displayed in screen instead of the progress percentage, when there is a download required for
        ///     the desktop installation.
        /// </summary>
        string DesktopAppStatusDescription { get; set; }

        /// <summary>
        /// Each FailureStatusDesc holds the failure text for its component, separate from the
        /// progress description shown while it runs.
        /// </summary>
        string DesktopAppFailureStatusDesc { get; set; }

        string QueueFailureStatusDesc { get; set; }

        string DesktopVersion { get; set; }

        string DesktopAppFileName { get; set; }

        string DesktopAppFilePath { get; set; }

        InstallationStatus StoreAppStatus { get; set; }

        string StoreAppVersion { get; set; }

        /// <summary>
        ///     The status of what is being done for installing store app product (downloading/installing...)
        ///     This is displayed in screen instead of the progress percentage, when there is a download required for
        ///     the StoreApp installation.
        /// </summary>
        string StoreAppStatusDescription { get; set; }

        string StoreAppFailureStatusDesc { get; set; }

        bool ExtensionAssociationFailed { get; set; }



        /// <summary>
        /// This is the status of the WSDA component, tracked apart from the driver and the apps.
        /// </summary>
        InstallationStatus WSDAStatus { get; set; }

        /// <summary>
        ///     The status of the driver. This is updated when the driver download starts, and the callbacks on download progress.
        /// </summary>
        InstallationStatus DriverStatus { get; set; }

        string DriverStatusDescription { get; set; }

        string DriverFailureStatusDesc { get; set; }

        /// <summary>
        ///     The error code, if any, reported in the installation.
        /// </summary>
        string ErrorCode { get; set; }

        /// <summary>
        /// This holds the default install setting reported to telemetry.
        /// </summary>
        string DefaultInstallFlagForTelemetry { get; set; }

        /// <summary>
        ///     The state of the installation. At the moment, this is used to determine if desktop app needs to be installed, or a
        ///     download is required.
        /// </summary>
        InstallationState InstallationState { get; set; }

        /// <summary>
        ///     The state of the installation for desktop app alone
        /// </summary>
        InstallationState InstallationStateDesktop { get; set; }

        /// <summary>
        ///     The state of the installation for scan app alone
        /// </summary>
        InstallationState InstallationStateScan { get; set; }

        /// <summary>
        ///     single installation stage.
        /// </summary>
        InstallationStage InstallationStage { get; set; }

        /// <summary>
        ///     single installation stage for desktop product alone
        /// </summary>
        InstallationStage InstallationStageDesktop { get; set; }

        /// <summary>
        ///     single installation stage for scan app alone
        /// </summary>
        InstallationStage InstallationStageScan { get; set; }

        /// <summary>
        ///     The status of the installation. This is updated before and after each step, can be used for any UI the caller
        ///     wishes to implement.
        /// </summary>
        string InstallationProgressStatus { get; set; }

        /// <summary>
        ///     The progress value of the installation in percentage. This is updated before and after each step, can be used for
        ///     any UI the caller wishes to implement.
        /// </summary>
        double InstallationProgressValue { get; set; }

        /// <summary>
        /// Each DownloadStatus property follows one component's download, so a download in progress
        /// can be shown in place of a percentage.
        /// </summary>
        DownloadStatus ApplicationDownloadStatus { get; set; }

        /// <summary>
        ///     The status of the installation for desktop app alone. This is updated before and after each step, can be used for
        ///     any UI the caller wishes to implement.
        /// </summary>
        string InstallationProgressStatusDesktop { get; set; }

        /// <summary>
        ///     The progress value of the installation for desktop app alone in percentage. This is updated before and after each
        ///     step, can be used for any UI the caller wishes to implement.
        /// </summary>
        double InstallationProgressValueDesktop { get; set; }

        DownloadStatus ApplicationDownloadStatusDesktop { get; set; }

        /// <summary>
        ///     The status of the installation for scan app alone. This is updated before and after each step, can be used for any
        ///     UI the caller wishes to implement.
        /// </summary>
        string InstallationProgressStatusScan { get; set; }

        /// <summary>
        ///     The progress value of the installation for scan app alone in percentage. This is updated before and after each
        ///     step, can be used for any UI the caller wishes to implement.
        /// </summary>
        double InstallationProgressValueScan { get; set; }

        DownloadStatus ApplicationDownloadStatusScan { get; set; }

        /// <summary>
        ///     The name of the installed driver. In the event a MsiPackage is downloaded, this is the driver name prior to install
        ///     that was found in the installer.
        /// </summary>
        string InstalledDriver { get; set; }

        /// <summary>
        ///     The name of the installed Scan App, if any.
        /// </summary>
        string InstalledScanner { get; set; }

        string InstalledScannerVersion { get; set; }
        /// <summary>
        /// This is the download status for the extension component.
        /// </summary>
        DownloadStatus ApplicationDownloadStatusExtension { get; set; }

        /// <summary>
        ///     The printer information
        /// </summary>
        IPrinterItem PrinterItem { get; }

        /// <summary>
        ///     The Postscript PassThrough value.
        /// </summary>
        string PSPassThrough { get; set; }

        /// <summary>
        /// This is updated after the queue step; QueueStatusDescription gives the text shown with
        /// it.
        /// </summary>
        InstallationStatus QueueStatus { get; set; }
        /// <summary>
        ///     The status of the queue install. This is updated when the queue is installed
        /// </summary>
        string QueueStatusDescription { get; set; }

        /// <summary>
        ///     The scan connect status. This is updated when scan connect install is requested
        /// </summary>
        InstallationStatus ScanConnectStatus { get; set; }
        /// <summary>
        ///     The status of the scan connect install. This is updated when the scan connect is installed
        /// </summary>
        string ScanConnectStatusDescription { get; set; }


        /// <summary>
        ///     The status of the scan install. This is updated when the scan is installed
        /// </summary>
        InstallationStatus ScanStatus { get; set; }

        /// <summary>
        ///    The status of the scanApp install. This is updated when the scanApp install start
        /// </summary>
        string ScanStatusDescription { get; set; }

        string ScanFailureStatusDesc { get; set; }


        /// <summary>
        /// This is the status of the push scan setup, separate from the scan driver status in
        /// ScanStatus.
        /// </summary>
        InstallationStatus PushScanStatus { get; set; }

        /// <summary>
        /// This is read-only and set by the implementation.
        /// </summary>
        bool SetupScanTo { get; }

        /// <summary>
        /// This is set while telemetry for this item is being sent, so the same event is not
        /// reported twice.
        /// </summary>
        bool TelemetryInprogress { get; set; }



        /// <summary>
        /// UI bindings listen on this for changes to status and progress.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        bool DoesDeviceSupportPostscript();
        void ResetCurrentInstallationData();
        string ToString();

        /// <summary>
        /// With a null name the queue name is worked out again rather than replaced.
        /// </summary>
        void UpdateQueueName(string name = null);
    }
}
