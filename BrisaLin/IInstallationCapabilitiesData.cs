/*
 * Read-only installation capabilities of a device: flags, plus V3 and V4 platform data giving each
 * platform's default and supported PDLs.
 */
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IInstallationCapabilitiesData
    {
        bool DoesDeviceSupportPS { get; }
        bool IsOnlyV3GPD { get; }
        bool IsStoreAppSupported { get; }
        bool IsScanSupported { get; }
        IPlatformVersionData V3Data { get; }
        IPlatformVersionData V4Data { get; }
    }
}
