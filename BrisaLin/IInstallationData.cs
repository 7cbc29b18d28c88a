/*
 * Options for one installation run, as held in IInstallationItem.CurrentInstallationData: flags
 * for default printer, sharing, queue handling and offline install, the PDL and platform to
 * install, and request statuses for the scan driver and store app.
 */
using System.Security.Principal;
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IInstallationData
    {
        bool UpdateOperation { get; set; }

        bool CustomInstall { get; set; }

        bool IsSetPrinterAsDefault { get; set; }

        bool IsSharePrinter { get; set; }

        bool InstallQueue { get; set; }

        bool KeepOldQueues { get; set; }

        bool UpdateExistingQueues { get; set; }

        bool OfflineInstall { get; set; }

        PDL PDLToInstall { get; set; }

        PlatformVersion PlatformToInstall { get; set; }

        string QueuesInstalled { get; set; }

        InstallRequestStatus ScanDriverInstallation { get; set; }

        InstallRequestStatus StoreAppInstallation { get; set; }

        PlatformVersion UpdatingToOtherPlatform { get; set; }

    }
}
