/*
 * Event data carrying the printer item reported by the PrinterDiscovered and QueueDiscovered
 * events.
 */
namespace BrisaLin
{
    public interface IPrinterDiscoveredEventArgs
    {
        IPrinterItem PrinterItem { get; set; }
    }
}
