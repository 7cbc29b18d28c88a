using System;
using System.Collections.Generic;
using MiviRa;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// This finds the print queues installed on this machine, links them to printers and makes
    /// unique names for new queues.
    /// </summary>
    public interface IQueueService
    {
        event EventHandler<IPrinterDiscoveredEventArgs> QueueDiscovered;
        event EventHandler QueueDiscoveryComplete;

        /// <summary>
        /// Initialize the service
        /// </summary>
        /// <returns>true if initialization succeeds, false otherwise</returns>
        bool Initialize();

        bool QueueDiscoveryInProgress { get; }
        bool QueueDiscoveryCompleted { get; }

        void Cancel();

        /// <summary>
        /// Blocks until queue discovery ends; the return value reports whether it finished.
        /// </summary>
        bool WaitForQueueDiscoveryToFinish();

        /// <summary>
        /// Create an uninstalled queue item
        /// </summary>
        /// <param name="name">The name of the queue</param>
        /// <param name="status">The status of the queue, typically queue to install or target to install</param>
        /// <param name="printer">The device to which this belongs</param>
        /// <returns>a new queue item</returns>
        IQueueItem CreateQueueItem(string name, QueueItemStatus status, IPrinterItem printer);

        /// <summary>
        /// Create an uninstalled queue item
        /// </summary>
        /// <param name="discoveredName">The name of the queue</param>
        /// <param name="printerModel">The modelname</param>
        /// <param name="pdl">The pdl</param>
        /// <param name="status">The status of the queue, typically queue to install or target to install</param>
        /// <param name="printer">The device to which this belongs</param>
        /// <returns>a new queue item</returns>
        IQueueItem CreateQueueItem(string discoveredName, string printerModel, PDL pdl, QueueItemStatus status, IPrinterItem printer);

        /// <summary>
        /// Builds from the discovered name, the model and the PDL a name that no existing queue
        /// uses.
        /// </summary>
        string CreateUniqueQueueName(string discoveredName, string printerModel, PDL pdlType);
        /// <summary>
        /// Keeps the name the user asked for when it is free, and changes it only when it clashes.
        /// </summary>
        string CreateUniqueQueueNameWithUserIntendedIfRequired(string queuename);
        

        /// <summary>
        /// Return the currently installed Obrefen printer queues list.
        /// </summary>
        /// <returns>one or more queues</returns>
        IEnumerable<IQueueInfo> GetCurrentlyInstalledPrintQueues();

        /// <summary>
        /// Check if a given queue name is already in use
        /// </summary>
        /// <param name="queueName">name to test</param>
        /// <returns>true if the queue is in use, false if not</returns>
        bool IsQueueNameAlreadyUsed(string queueName);

        /// <summary>
        /// Determines whether the given queue has an unsupported driver
        /// </summary>
        /// <param name="queue">The queue to test</param>
        /// <returns>true if the queue driver is unsupported, false otherwise</returns>
        bool IsUnsupportedDriver(IQueueInfo queue);


        /// <summary>
        /// Checks by driver name alone, for callers that have no IQueueInfo.
        /// </summary>
        bool IsUnsupportedDriver(string name);

        /// <summary>
        /// Finds the printer address behind a queue's port, so an installed queue can be matched to
        /// a discovered device.
        /// </summary>
        string IpAddressForPortname(string portname);

        string[] GetSubnets();

        void UpdateInstalledPrintQueues();

        /// <summary>
        /// Adds a new queue to the cached list so no full rescan is needed.
        /// </summary>
        void AddNewlyInstalledPrintQueue(IQueueInfo queueInfo, string address);

        /// <summary>
        /// UpdateInstalledPrintQueuesWork does the refresh itself, and UpdateInstalledPrintQueues
        /// is the entry point for it.
        /// </summary>
        void UpdateInstalledPrintQueuesWork();

        /// <summary>
        /// This is for queues on a USB port, where there is a PnP ID and no network address.
        /// </summary>
        string GetUsbPnpIdByQueueName(string sQueueName);

    }
}
