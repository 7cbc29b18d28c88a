using System.Collections.Generic;
using System.Linq;
using ObvoTor;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// What the device and the manifest allow for one installation, worked out once from the
    /// model's drivers that suit this operating system.
    /// </summary>
    public class InstallationCapabilitiesData : IInstallationCapabilitiesData
    {
        public InstallationCapabilitiesData(IXSSServices services, IPrinterItem printerItem)
        {
            List<IDriverItem> drivers = services.DriverSelectionService.GetPossibleDrivers(printerItem).ToList();
            V3Data = new PlatformVersionData(drivers.Where(d => d.PlatformVersion == PlatformVersion.V3), printerItem.RecommendedPDL);
            V4Data = new PlatformVersionData(drivers.Where(d => d.PlatformVersion == PlatformVersion.V4), printerItem.RecommendedPDL);
            // A model whose drivers are all V3 is served by the global print driver only.
            IsOnlyV3GPD = V4Data.SupportedPDLs.Count == 0 && V3Data.SupportedPDLs.Count > 0;
            // The store app extends V4 drivers, so it is offered only when the model has one.
            IsStoreAppSupported = services.Manifest.StoreAppInfo != null && V4Data.SupportedPDLs.Count > 0;
            IsScanSupported = !string.IsNullOrEmpty(printerItem.ScanManager);
            DoesDeviceSupportPS = printerItem.SupportedPDLs.Contains(PDL.PS);
        }

        public bool DoesDeviceSupportPS { get; }
        public bool IsOnlyV3GPD { get; }
        public bool IsStoreAppSupported { get; }
        public bool IsScanSupported { get; }
        public IPlatformVersionData V3Data { get; }
        public IPlatformVersionData V4Data { get; }

        /// <summary>
        /// The PDLs of one platform's drivers, in driver order; the default is the recommended
        /// PDL when the platform has it, otherwise its first.
        /// </summary>
        public class PlatformVersionData : IPlatformVersionData
        {
            public PlatformVersionData(IEnumerable<IDriverItem> drivers, PDL recommended)
            {
                SupportedPDLs = drivers.Select(d => d.DriverPdl).Distinct().ToList();
                DefaultPDL = SupportedPDLs.Contains(recommended) ? recommended : SupportedPDLs.FirstOrDefault();
            }

            public PDL DefaultPDL { get; }
            public List<PDL> SupportedPDLs { get; }
        }
    }
}
