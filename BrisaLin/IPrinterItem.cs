/*
 * A printer as the installer sees it: device and model info, model data from the manifest, the
 * queue and driver chosen for installation, user options, installed-driver data and every queue
 * associated with it. It also carries display state such as status icons, images and popup flags.
 * The On methods are the entry points for the quick, custom, advanced and update actions on this
 * printer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using MiviRa;
using PrileRen.Enums;
using ObvoTor;

namespace BrisaLin
{
    public interface IPrinterItem
    {
        /// <summary>
        /// Register logs deviceInfo.IPAddress through a null-conditional access, so a null
        /// deviceInfo does not stop registration there.
        /// </summary>
        IDeviceInfo deviceInfo { get; set; }
        IPrinterModel printerModel { get; set; }
        /// <summary>
        /// DRADATIAServices.AddSelectedPrinter overwrites this when it is given a queue item, and
        /// leaves it unchanged when the queue item is null.
        /// </summary>
        IQueueItem QueueToInstall { get; set; }
        IDriverItem DriverToInstall { get; set; }
        IPrinterOptions PrinterOptions { get; set; }
        IinstalledDriverPDLQueueData installedDriverPDLQueueData { get; set; }
        ObservableCollection<IQueueItem> AllQueues { get; }

        XElement PrinterModelInfoFromManifest { get; set; }
        PDL RecommendedPDL { get; set; }

        PlatformVersion RecommendedPlatformVersion { get; set; }
        bool ManuallyDiscovered { get; set; }
        bool IPPQueueFoundOrIPPDisabled { get; set; }
        bool Offline { get; set; }
        bool ShowMoreInfo { get; set; }
        bool PopupPlacementMouse { get; set; }
        bool ShowUpdateStatusIcon { get; set; }
        bool ShowInstalledStatusIcon { get; set; }

        string ShieldIconPath { get; set; }

        String PrimaryStatusIcon { get; set; }

        string SecondaryStatusIcon { get; set; }

        bool ScanDriverMissing { get; set; }
        string ModelName { get; set; }
        string FriendlyName { get; set; }
        string Location { get; set; }
        string StatusWithFriendlyName { get; set; }
        string SmallImageName { get; set; }
        string LargeImageName { get; set; }
        string ManualAddress { get; set; }
        string PrinterId { get; set; }
        string VersionedDriverName { get; set; }
        /// <summary>
        /// Read-only. DRADATIAServices.Register opens this URI through the shell and logs it, and
        /// skips registration with a log message when it is null or empty.
        /// </summary>
        string RegistrationUri { get; }
        string QueueNames { get; set; }
        string Capabilities { get; set; }
        string ScanManager { get; }
        string RelaunchArguments { get; set; }
        bool RestartRequired { get; set; }
        bool IsDiscoverySearchPatternMatches { get; set; }

        bool IsQueueDiscoveryCompleted { get; set; }
        List<PDL> SupportedPDLs { get; }

        void SetModelInfo(XElement modelInfo, bool offline = false);
        void AddQueue(IQueueItem item);
        void SetCapabilityVal(XElement modelInfo);
        void OnQuickInstall();
        void OnCustomInstall();
        void OnAdvancedWorkflow();
        void OnUpdate(IInstallationData installationData, bool updateExisting = false, bool keepOldQueues = false);
    }
}
