using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// The user's options for one printer before they are copied into the installation data.
    /// </summary>
    public class PrinterOptions : IPrinterOptions
    {
        public bool IsSetPrinterAsDefault { get; set; }
        public bool IsSharePrinter { get; set; }
        public PDL SelectedPDL { get; set; }
        public PlatformVersion SelectedPlatformVersion { get; set; }
    }
}
