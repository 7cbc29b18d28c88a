/*
 * User-chosen options for a printer: the default and shared flags, plus the selected PDL and
 * platform version.
 */
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IPrinterOptions
    {
        bool IsSetPrinterAsDefault { get; set; }
        bool IsSharePrinter { get; set; }
        PDL SelectedPDL { get; set; }
        PlatformVersion SelectedPlatformVersion { get; set; }
    }
}
