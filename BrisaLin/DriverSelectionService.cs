using System.Collections.Generic;
using System.Linq;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// Chooses drivers from the model's manifest drivers by operating system, platform, PDL and
    /// the manifest's Order (lower first).
    /// </summary>
    public class DriverSelectionService : IDriverSelectionService
    {
        private IXSSServices _dradaTiaServices;

        public DriverSelectionService(IXSSServices services)
        {
            _dradaTiaServices = services;
        }

        public bool Initialize()
        {
            return _dradaTiaServices.Manifest != null;
        }

        /// <summary>
        /// The recommended driver: the model's recommended platform and PDL, else its recommended
        /// platform, else its recommended PDL, else its first driver; null when none suits this
        /// system.
        /// </summary>
        public IDriverItem ChooseDriver(IPrinterItem printerItem)
        {
            List<IDriverItem> drivers = GetPossibleDrivers(printerItem).ToList();
            IDriverItem driver = drivers.FirstOrDefault(d => d.PlatformVersion == printerItem.RecommendedPlatformVersion && d.DriverPdl == printerItem.RecommendedPDL)
                ?? drivers.FirstOrDefault(d => d.PlatformVersion == printerItem.RecommendedPlatformVersion)
                ?? drivers.FirstOrDefault(d => d.DriverPdl == printerItem.RecommendedPDL)
                ?? drivers.FirstOrDefault();
            TalriraLogger.Instance.LogMessage($"DriverSelectionService::ChooseDriver {printerItem.ModelName}: {driver?.Name} {driver?.PlatformVersion} {driver?.DriverPdl}");
            return driver;
        }

        /// <summary>
        /// The driver for the platform and PDL in the item's current installation data; when the
        /// model has none for that pair, the recommended driver.
        /// </summary>
        public IDriverItem SelectChosenDriver(IInstallationItem installationItem)
        {
            IInstallationData data = installationItem.CurrentInstallationData;
            IDriverItem driver = GetPossibleDrivers(installationItem.PrinterItem).FirstOrDefault(d => d.PlatformVersion == data.PlatformToInstall && d.DriverPdl == data.PDLToInstall);
            TalriraLogger.Instance.LogMessage($"DriverSelectionService::SelectChosenDriver {data.PlatformToInstall} {data.PDLToInstall}: {driver?.Name}");
            return driver ?? ChooseDriver(installationItem.PrinterItem);
        }

        /// <summary>
        /// The defaults: the recommended platform and PDL, a new queue, and the scan driver and
        /// store app wherever the capabilities allow them.
        /// </summary>
        public IInstallationData GetDefaultInstallationData(IInstallationItem installationItem)
        {
            IPrinterItem printer = installationItem.PrinterItem;
            IInstallationCapabilitiesData capabilities = installationItem.InstallationCapabilities;
            return new InstallationData()
            {
                InstallQueue = true,
                OfflineInstall = printer.Offline,
                IsSetPrinterAsDefault = printer.PrinterOptions.IsSetPrinterAsDefault,
                IsSharePrinter = printer.PrinterOptions.IsSharePrinter,
                PDLToInstall = printer.RecommendedPDL,
                PlatformToInstall = printer.RecommendedPlatformVersion,
                UpdatingToOtherPlatform = PlatformVersion.NONE,
                ScanDriverInstallation = capabilities.IsScanSupported ? InstallRequestStatus.YES : InstallRequestStatus.NO,
                StoreAppInstallation = capabilities.IsStoreAppSupported ? InstallRequestStatus.YES : InstallRequestStatus.NO
            };
        }

        /// <summary>
        /// Other drivers of the same platform and PDL that come in the same download as the named
        /// one; they are installed alongside it.
        /// </summary>
        public IEnumerable<IDriverItem> GetExtraDrivers(IPrinterItem printerItem, string driverName)
        {
            List<IDriverItem> drivers = GetPossibleDrivers(printerItem).ToList();
            IDriverItem main = drivers.FirstOrDefault(d => d.Name == driverName);
            if (main == null)
            {
                return new List<IDriverItem>();
            }
            return drivers.Where(d => d.Name != driverName && d.PlatformVersion == main.PlatformVersion && d.DriverPdl == main.DriverPdl
                && d.x64Driver == main.x64Driver && d.x86Driver == main.x86Driver).ToList();
        }

        /// <summary>
        /// The model's drivers (as its PrinterModel read them) that support this operating system
        /// and build, ordered by the manifest's Order; empty when the printer has no model definition.
        /// </summary>
        public IEnumerable<IDriverItem> GetPossibleDrivers(IPrinterItem printerItem)
        {
            IPrinterModel printerModel = printerItem?.printerModel;
            if (printerModel == null)
            {
                return new List<IDriverItem>();
            }
            OSTypes osType = OperatingSystemHelper.GetCurrentOSType();
            string osBuild = OperatingSystemHelper.GetCurrentOSBuild();
            return printerModel.Drivers
                .Cast<DriverItem>()
                .Where(d => d.SupportsOs(osType, osBuild))
                .OrderBy(d => d.Order)
                .Cast<IDriverItem>()
                .ToList();
        }
    }
}
