/*
 * Queue status for printers: associates queues with a printer from model info, looks up a queue's
 * driver, and reports scan and component status, counting a printer's queues by kind.
 */
using PrileRen.Enums;
using System.Xml.Linq;



namespace BrisaLin
{
    public interface IQueueStatus
    {
        void AssociateQueues(IPrinterItem printer, XElement modelInfo);
        string GetDriverForQueue(string sQueueName);
        ScanStatus GetScanStatus(IPrinterItem printerItem);
        ComponentStatus GetComponentStatus(string version);
        /// <summary>
        /// Results come back only through out parameters: four counts and two flags.
        /// </summary>
        void CountQueues(IPrinterItem printer, out int updateCount, out int replaceCount, out int choiceCount, out int installedCount, out bool recommendedInstalled, out bool componentUpdateNeeded);
        void ResetQueuesForPrinter(IPrinterItem printerItem);

        void CalculateQueueStatus(IPrinterItem printerItem, IQueueInfo queue, ComponentStatus componentStatus);

    }
}
