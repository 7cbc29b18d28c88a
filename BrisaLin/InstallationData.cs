/*
 * A property bag for install choices: the empty constructor leaves all fourteen properties at
 * their defaults, and the copy constructor takes each of them from another IInstallationData.
 */
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// The user's choices for one install or update.
    /// </summary>
    public class InstallationData : IInstallationData
    {
        /// <summary>
        /// Leaves every property at its type default;
        /// DriverSelectionService.GetDefaultInstallationData fills one through an object
        /// initializer.
        /// </summary>
        public InstallationData()
        {
        }

        /// <summary>
        /// Copies every choice, so later changes to the copy leave the source as it was.
        /// </summary>
        public InstallationData(IInstallationData source)
        {
            // A property added to this class must be copied here too, or copies silently hold its
            // default.
            UpdateOperation = source.UpdateOperation;
            CustomInstall = source.CustomInstall;
            IsSetPrinterAsDefault = source.IsSetPrinterAsDefault;
            IsSharePrinter = source.IsSharePrinter;
            InstallQueue = source.InstallQueue;
            KeepOldQueues = source.KeepOldQueues;
            UpdateExistingQueues = source.UpdateExistingQueues;
            OfflineInstall = source.OfflineInstall;
            PDLToInstall = source.PDLToInstall;
            PlatformToInstall = source.PlatformToInstall;
            // Strings are immutable, so sharing this reference still keeps the copy independent.
            QueuesInstalled = source.QueuesInstalled;
            ScanDriverInstallation = source.ScanDriverInstallation;
            StoreAppInstallation = source.StoreAppInstallation;
            UpdatingToOtherPlatform = source.UpdatingToOtherPlatform;
        }

        /// <summary>
        /// PrinterItem.OnUpdate sets this, UpdateExistingQueues and KeepOldQueues before giving the
        /// data to the installation item.
        /// </summary>
        public bool UpdateOperation { get; set; }
        public bool CustomInstall { get; set; }
        public bool IsSetPrinterAsDefault { get; set; }
        public bool IsSharePrinter { get; set; }
        public bool InstallQueue { get; set; }
        public bool KeepOldQueues { get; set; }
        public bool UpdateExistingQueues { get; set; }
        public bool OfflineInstall { get; set; }
        public PDL PDLToInstall { get; set; }
        public PlatformVersion PlatformToInstall { get; set; }
        public string QueuesInstalled { get; set; }
        public InstallRequestStatus ScanDriverInstallation { get; set; }
        public InstallRequestStatus StoreAppInstallation { get; set; }
        /// <summary>
        /// The defaults set this to PlatformVersion.NONE.
        /// </summary>
        public PlatformVersion UpdatingToOtherPlatform { get; set; }
    }
}
