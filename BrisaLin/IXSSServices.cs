/*
 * Shared context for the services. DRADATIAServices implements it and passes itself to every
 * service constructor, so the services reach the manifest and each other through it. It also holds
 * the run mode, the selected printer, search text and the IPP and PSA extension flags.
 */
using System;
using System.Resources;
using PrileRen.Enums;
using ObvoTor;

namespace BrisaLin
{
    public interface IXSSServices
    {

        RUNMODE Mode { get; set; }
        ITelemetryService TelemetryService { get; }
        IXManifest Manifest { get; }
        /// <summary>
        /// When the manifest version is invalid and the mode is not console, DRADATIAServices
        /// returns after creating only the telemetry and installation helper services, so these
        /// other service properties stay null.
        /// </summary>
        IDeviceDiscoveryService DeviceDiscoveryService { get; }
        IDriverSelectionService DriverSelectionService { get; }
        IInstallationService InstallationService { get; }
        IInstallationHelperService InstallationHelperService { get; }
        IQueueService QueueService { get; }
        IQueueStatus QueueStatus { get; }

        IInstallationItem InstallationItem { get; set; }

        void Register();

        void ViewObrefenKnowledge();

        void AddSelectedPrinter(IPrinterItem printerItem, IQueueItem queueItem = null);
        IPrinterItem GetSelectedPrinter();

        bool IsTargeted { get; set; }
        bool AutoAccept { get; set; }

        bool IsIPPOnlySupportedEnvironment();

        bool AllowIPPQueueInstall { get; set; }

        bool IsPSAExtensionINFUpdatedNeeded { get; set; }

        String SearchPrinterText { get; set; }

        ResourceManager Resourcemanager { get; }
        void CheckAndUpdateInstalledPSAExtensionINFVersion();
    }
}
