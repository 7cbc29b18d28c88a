namespace BrisaLin
{
    /// <summary>
    /// A print queue installed on this machine, as the queue service lists it.
    /// </summary>
    public class QueueInfo : IQueueInfo
    {
        public string DriverName { get; set; }
        public string QueueName { get; set; }
        public string QueuePortName { get; set; }
        public IPrinterItem PrinterItem { get; set; }
        public string PrinterName { get; set; }
    }
}
