/*
 * Details of an installed print queue: its driver, queue, port and printer names, and the printer
 * item it belongs to.
 */
namespace BrisaLin
{
    public interface IQueueInfo
    {
        string DriverName { get; set; }
        string QueueName { get; set; }
        string QueuePortName { get; set; }
        IPrinterItem PrinterItem { get; set; }

        string PrinterName { get; set; }
    }
}
