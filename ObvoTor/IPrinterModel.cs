/*
 * Describes one printer model: its name, USB identifiers, small and large graphics, recommended
 * PDL and platform, scan manager, sysObjectId list and driver items.
 */
using System.Collections.Generic;
using PrileRen.Enums;

namespace ObvoTor
{
    public interface IPrinterModel
    {
        string Name { get; }
        string USBProductId { get; }
        string USBVendor { get; }
        string USBPnpId { get; }
        string GraphicSmall { get; }
        string GraphicLarge { get; }
        PDL RecommendedPdl { get; }
        PlatformVersion RecommendedPlatform { get; }
        string ScanManager { get; }
        string IPPQueueSupport { get; }

        List<string> SysObjectIds { get; }
        List<IDriverItem> Drivers { get; }

        /// <summary>
        /// This is the only settable member, so callers can flag a model after it is created.
        /// </summary>
        bool IsSearchPatternMatches { get; set; }
    }
}
