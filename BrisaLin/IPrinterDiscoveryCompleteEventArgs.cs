/*
 * Event data giving the final status when device discovery completes.
 */
using MiviRa;

namespace BrisaLin
{
    public interface IPrinterDiscoveryCompleteEventArgs
    {
        DiscoveryStatus Status { get; set; }
    }
}
