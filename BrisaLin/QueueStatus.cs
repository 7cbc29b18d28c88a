/*
 * Works out which installed print queues belong to a printer and gives each a status, and also
 * reports scan support and desktop component state. AssociateQueues and ResetQueuesForPrinter both
 * run AddQueues, which merges the printer's known queues with installed queues matched by address,
 * DNS name or serial number. CalculateStatus then picks the driver to install, and
 * CalculateQueueStatus turns each queue into a QueueItem added to the printer. SortQueues reorders
 * the printer's list by status. CountQueues reads those statuses back into counters, so it only
 * gives non-zero results after the queues have been calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiviRa;
using MiviRa.Utils;
using PrileRen;
using PrileRen.Enums;


namespace BrisaLin
{
    /// <summary>
    /// Implements logic for determining the installation state of queues for a printer
    /// </summary>
    public class QueueStatus : IQueueStatus
    {

        // Constructor
        private IXSSServices _dradaTiaServices;
        /// <summary>
        /// Keeps the services object; every method gets queue lookups, installation checks, driver
        /// selection and the manifest from it.
        /// </summary>
        public QueueStatus(IXSSServices services)
        {
            this._dradaTiaServices = services;


        }

        /// <summary>
        /// Adds the matching installed queues to the printer and sorts its list only when AddQueues
        /// reports that the list is non-empty.
        /// </summary>
        public void AssociateQueues(IPrinterItem printer, System.Xml.Linq.XElement modelInfo)
        {

            if (this.AddQueues(printer))
            {
                SortQueues(printer);

            }
        }

        /// <summary>
        /// Scans the currently installed queues and returns the driver of the first one whose name
        /// matches exactly (case-sensitive); an unknown name gives an empty string.
        /// </summary>
        public string GetDriverForQueue(string sQueueName)
        {
            IXSSServices service = _dradaTiaServices;
            foreach (IQueueInfo queue in service.QueueService.GetCurrentlyInstalledPrintQueues())
            {
                if (queue.QueueName == sQueueName)
                {
                    return queue.DriverName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Clearing first makes AddQueues rebuild the list from the installed queues alone; without
        /// it the earlier items would be carried forward and recalculated.
        /// </summary>
        public void ResetQueuesForPrinter(IPrinterItem printerItem)
        {
            printerItem.AllQueues.Clear();
            if (this.AddQueues(printerItem))
            {
                SortQueues(printerItem);
            }
        }

        /// <summary>
        /// Calculate SCAN status for the given printer
        /// </summary>
        /// <param name="printerItem"></param>
        /// <returns>Scan status</returns>
  

        public PrileRen.Enums.ScanStatus GetScanStatus(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("QueueService::GetScanStatus Checking scan status for " + printerItem.ModelName);
            // USB-discovered printers are reported as Unsupported before any capability data is
            // built.
            if (printerItem.deviceInfo.DiscoverMethod == DiscoveryTypes.USB)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetScanStatus Scan status USB");
                return ScanStatus.Unsupported;
            }
            bool isScanSupported = false;
            InstallationCapabilitiesData installationCapabilitiesData  = new InstallationCapabilitiesData(_dradaTiaServices, printerItem);
            // Scan counts as supported when IsScanSupported is true and either V3 or V4 capability
            // data exists; both checks set the same flag, so one match is enough.
            if (installationCapabilitiesData.V3Data != null && installationCapabilitiesData.IsScanSupported)
            {
                isScanSupported = true;
            }

            if (installationCapabilitiesData.V4Data != null && installationCapabilitiesData.IsScanSupported)
            {
                isScanSupported = true;
            }

            if (!isScanSupported)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetScanStatus Scan status UNSUPPORTED");
                return ScanStatus.Unsupported;
            }

            // Once scanning is supported the scan driver state decides: Installed maps to
            // Installed, OutOfDate to UpdateAvailable, and any other value falls through to
            // InstallationRequired.
            PrileRen.Enums.ScanDriverStatus scanDriverStatus = _dradaTiaServices.InstallationService.GetScanDriverStatus(printerItem);
            if (scanDriverStatus == ScanDriverStatus.Installed)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetScanStatus Scan status already INSTALLED");
                return ScanStatus.Installed;
            }
            else if (scanDriverStatus == ScanDriverStatus.OutOfDate)
            {
                TalriraLogger.Instance.LogMessage("QueueService::GetScanStatus Scan status is OUT_OF_DATE");
                return ScanStatus.UpdateAvailable;
            }

            TalriraLogger.Instance.LogMessage("Scan status INSTALL_REQUIRED");
            return ScanStatus.InstallationRequired;
        }

        /// <summary>
        /// Search for installed queues that map to the printer, add them to the IPrinterItem
        /// </summary>
        /// <param name="printerItem"></param>
        /// <returns>True, if any queues are added</returns>
        private bool AddQueues(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("QueueStatus::AddQueues for " + printerItem?.ModelName + ": Start");

            // installedQueuesForPrinter collects every queue to be given a status, first those the
            // printer already holds, then newly matched installed ones; sortQueues indexes the
            // known ones by name so the installed list can skip them.
            var installedQueuesForPrinter = new List<IQueueInfo>();
            var sortQueues = new Dictionary<string, IQueueItem>();
            foreach (var queue in printerItem.AllQueues)
            {
                // The indexer overwrites rather than throws, so two known queues with the same
                // name leave only the later one in the index, though both go into the list.
                sortQueues[queue.Name] = queue;
                // Known queues are wrapped without address, DNS or probe data, because they never
                // pass through DoesQueueBelongToPrinter.
                var info = new QInfo() { QueueName = queue.Name, QueuePortName = queue.QueuePortName, PrinterName = printerItem.ModelName, DriverName = queue.DriverName, PrinterItem = printerItem };
                installedQueuesForPrinter.Add(info);
            }

            var installedQueues = _dradaTiaServices.QueueService.GetCurrentlyInstalledPrintQueues();
            var queues = new List<QInfo>();
            foreach (var it in installedQueues)
            {
                IQueueItem qitem;
                // Installed queues already known by name are skipped so they are not probed or
                // added twice.
                if (sortQueues.TryGetValue(it.QueueName, out qitem))
                    continue;
                // The QInfo constructor resolves the port and probes the device, so this loop does
                // network work for every unknown installed queue.
                QInfo installedQueue = new QInfo(_dradaTiaServices, it);
                queues.Add(installedQueue);
            }

            // Map installed queues to this printer
            foreach (var installedQueue in queues)
            {
                // Only queues whose port, DNS name, address or serial number ties them to this
                // printer are kept.
                if (DoesQueueBelongToPrinter(printerItem, installedQueue))
                {
                    TalriraLogger.Instance.LogMessage(
                        "QueueStatus::AddQueues" +
                        " Queue " + installedQueue.QueueName +
                        " sPortIpAddress=" + installedQueue.Address +
                        " installedQueue.QueuePortName=" + installedQueue.QueuePortName +
                        " belongs to=" + printerItem.ModelName
                        );

                    installedQueuesForPrinter.Add(installedQueue);
                }
            }


            TalriraLogger.Instance.LogMessage("QueueStatus::AddQueues for " + printerItem?.ModelName + " installedQueuesForPrinter.Count:" + installedQueuesForPrinter.Count);
            // With no known or matched queues the printer's list is left untouched and no driver
            // is chosen.
            if (installedQueuesForPrinter.Count == 0)
            {
                return false;
            }

            this.CalculateStatus(printerItem, installedQueuesForPrinter);
            TalriraLogger.Instance.LogMessage("QueueStatus::AddQueuesfor " + printerItem?.ModelName + ":Stop");
            // The result reflects the list after CalculateStatus, which may reject queues; e.g. a
            // printer starting with no queues whose two matched non-class-driver queues are both
            // NotSupported by the manifest gives false.
            return printerItem.AllQueues.Count > 0;
        }

        /// <summary>
        /// Calculate the queue status for the given queues
        /// </summary>
        /// <param name="printerItem"></param>
        /// <param name="installedQueuesForPrinter"></param>
        private void CalculateStatus(IPrinterItem printerItem, List<IQueueInfo> installedQueuesForPrinter)
        {

            // The driver to install must be chosen before the loop, because CalculateQueueStatus
            // reads its PlatformVersion for every queue.
            printerItem.DriverToInstall = _dradaTiaServices.DriverSelectionService.ChooseDriver(printerItem);
            TalriraLogger.Instance.LogMessage("QueueStatus::CalculateStatus for " + printerItem?.ModelName + " needs driver:" + printerItem?.DriverToInstall?.Name);
            printerItem.ScanDriverMissing = false;

            // Desktop component state is worked out once and shared by all queues of this printer.
            PrileRen.Enums.ComponentStatus componentStatus = GetComponentStatus(_dradaTiaServices.Manifest.GetDesktopVersion());
            TalriraLogger.Instance.LogMessage($"QueueStatus::CalculateStatus Desktop componentStatus:{componentStatus}");

            foreach (IQueueInfo installedQueue in installedQueuesForPrinter)
            {
                CalculateQueueStatus(printerItem, installedQueue, componentStatus);
            }
        }

        /// <summary>
        /// Calculate the queue status based on info in the printerItem, driver, queue and component status
        /// </summary>
        /// <param name="printerItem">printerItem</param>
        /// <param name="queue">queue</param>
        /// <param name="componentStatus">component status</param>
        public void CalculateQueueStatus(IPrinterItem printerItem, IQueueInfo queue, ComponentStatus componentStatus)
        {

            // Ready stays the result for a queue whose driver is older than the manifest expects
            // and needs no component update.
            QueueItemStatus status = QueueItemStatus.Ready;
            string queueName = queue.QueueName;
            bool isClassDriver = _dradaTiaServices.QueueService.IsUnsupportedDriver(queue);
            TalriraLogger.Instance.LogMessage($"QueueStatus::CalculateQueueStatus installedQueuesForPrinter-{printerItem.DriverToInstall?.PlatformVersion}-" + queueName + $" has driver {queue?.DriverName}");

            // Queues whose driver the queue service marks as unsupported are kept only when their
            // name is a key among the installed IPP queue properties; otherwise no QueueItem is
            // created.
            if (isClassDriver)
            {
                bool IsValidClassDriver = (from d in _dradaTiaServices.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties() where d.Key.Equals(queueName) select d).Count() > 0;
                if (!IsValidClassDriver)
                {
                    TalriraLogger.Instance.LogMessage($"QueueStatus::CalculateQueueStatus Not a valid class driver " + queue.DriverName);
                    return;
                }
            }

            PlatformVersion installedDriverPlatformVersion = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(queue.DriverName);
            PlatformVersion driverToInstallPlatformVersion = printerItem.DriverToInstall.PlatformVersion;

            // A manifest verdict of NotSupported drops the queue, except for class-driver queues
            // that passed the check above.
            UpToDateStatus upToDateStatus = _dradaTiaServices.InstallationService.IsDriverUpToDate(printerItem, queue);
            if (upToDateStatus == UpToDateStatus.NotSupported && !isClassDriver)
            {
                TalriraLogger.Instance.LogMessage($"QueueStatus::CalculateQueueStatus Manifest makes this driver unsupported " + queue.DriverName);
                return;
            }

            // A same or newer driver is UpToDate only when its platform matches the chosen one;
            // e.g. an installed V3 driver while a V4 driver is chosen gives LegacyPlatform.
            if ((upToDateStatus == UpToDateStatus.Newer) || (upToDateStatus == UpToDateStatus.Same))
            {

                if (installedDriverPlatformVersion != driverToInstallPlatformVersion)
                {
                    status = QueueItemStatus.LegacyPlatform;
                }
                else
                {
                    status = QueueItemStatus.UpToDate;
                }
            }
            else
            {
                // The checks below form an else-if chain, so at most one replaces Ready, in this
                // order: desktop component for V4 drivers, then the store print extension, then
                // the PSA extension INF.
                status = QueueItemStatus.Ready;
                if (_dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(queue.DriverName) == PlatformVersion.V4 && componentStatus != ComponentStatus.Installed)
                {
                    //not all V4 drivers will state that they require an update to the UDC PrintExtension,
                    //so we need to perform this update check anyway
                    status = QueueItemStatus.UdcNotInstalled;
                }
                else if (_dradaTiaServices.Manifest.StoreAppInfo != null && !_dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate() && !_dradaTiaServices.AutoAccept)
                {

                    // The store extension check is skipped when AutoAccept is set; when
                    // capabilities are only V3 GPD the queue stays Ready and the PSA branch is not
                    // tried, since its else-if was already taken.
                    if (!(new InstallationCapabilitiesData(_dradaTiaServices, printerItem).IsOnlyV3GPD))
                    {
                        status = QueueItemStatus.PrintExtensionNotInstalled;
                    }
                }
                else if (_dradaTiaServices.IsPSAExtensionINFUpdatedNeeded)
                {

                    if (!(new InstallationCapabilitiesData(_dradaTiaServices, printerItem).IsOnlyV3GPD))
                    {
                        status = QueueItemStatus.PSAExtensionINFgreaterThanManifestVersion;
                    }
                }
            }

            TalriraLogger.Instance.LogMessage($"QueueStatus::CalculateQueueStatus QueueItem ceating with status {status} for queueName: {queueName} ");
            // Port and driver names are copied from the source queue so CountQueues can later work
            // out the driver's platform.
            IQueueItem queueItem = new QueueItem(queueName, status, printerItem);
            queueItem.QueuePortName = queue.QueuePortName;
            queueItem.DriverName = queue.DriverName;
            printerItem.AddQueue(queueItem);

        }

        public ComponentStatus GetComponentStatus(string speccedVersion)
        {
            // A null required version means no requirement, so the component counts as installed.
            if (speccedVersion == null)
            {
                return ComponentStatus.Installed;
            }
            string installedVersion = _dradaTiaServices.InstallationHelperService.GetInstalledDesktopApplicationVersion();
            if (installedVersion == null)
            {
                TalriraLogger.Instance.LogMessage("QueueStatus::GetComponentStatus Desktop Application is not installed");
                return ComponentStatus.NotInstalled;
            }
            // Both strings are parsed by System.Version, which throws for text that is not a
            // dotted list of numbers.
            Version installedVersionVersion = new Version(installedVersion);
            Version speccedVersionVersion = new Version(speccedVersion);


            // Only an installed version lower than the required one is InstalledOld; e.g. required
            // 2.1 against installed 2.0.5 gives InstalledOld, while installed 2.2 gives Installed.
            if (speccedVersionVersion > installedVersionVersion)
            {
                TalriraLogger.Instance.LogMessage($"QueueStatus::GetComponentStatus Desktop Application installed status" + $" {ComponentStatus.InstalledOld},  installedVersion:{installedVersion}, speccedVersion:{speccedVersion}");
                return ComponentStatus.InstalledOld;
            }
            return ComponentStatus.Installed;

        }

        private bool DoesQueueBelongToPrinter(IPrinterItem item, QInfo installedQueue)
        {
            // For USB printers a queue belongs to the printer when its port name equals the
            // printer's IP address string, compared case-sensitively with the current culture.
            if (item.deviceInfo.DiscoverMethod == DiscoveryTypes.USB)
            {
                // Check port name against IP Address
                var IPAddress = item.deviceInfo.IPAddress;
                return IPAddress != "" && string.Compare(installedQueue.QueuePortName, IPAddress) == 0;
            }

            // If the port resolves to an address, the queue matches on DNS name or IP address;
            // QInfo falls back to the IP for DnsName, so that test may compare an IP with the
            // printer's DNS address.
            var IpAddressFromPortName = _dradaTiaServices.QueueService.IpAddressForPortname(installedQueue.QueuePortName);
            if (IpAddressFromPortName != null)
            {
                var status = installedQueue.DnsName == item.deviceInfo.DNSAddress ||
                       installedQueue.Address == item.deviceInfo.IPAddress;
                if (!status)
                {
                    // check base on Name
                    string installedQueueName = installedQueue.DeviceInfo?.Name;
                    // Only when address and DNS both fail and the device names agree are both
                    // devices probed and their serial numbers compared.
                    if (installedQueueName != null && item.deviceInfo.Name == installedQueueName)
                    {
                        string printedSerialNumber = "";
                        string printerItemSerialNumber = "";
                        // The first probe asks the queue's address and the second the printer's,
                        // each with a 2000 ms timeout; each serial number stays empty unless the
                        // product name matches the installed queue's device.
                        var deviceInfo = DeviceDiscoveryHelper.GetDeviceBasicInfo(installedQueue.Address, 2000);
                        if (deviceInfo != null)
                        {
                            if (deviceInfo.ProductName == installedQueue.DeviceInfo.ProductName)
                                printedSerialNumber = deviceInfo.SerialNumber;
                        }
                        deviceInfo = DeviceDiscoveryHelper.GetDeviceBasicInfo(item.deviceInfo.IPAddress, 2000);
                        if (deviceInfo != null)
                        {
                            if (deviceInfo.ProductName == installedQueue.DeviceInfo.ProductName)
                                printerItemSerialNumber = deviceInfo.SerialNumber;
                        }
                        status = printerItemSerialNumber == printedSerialNumber;
                    }
                }

                return status;
            }

            // check earlier discovery IP address base on the Port Name
            IpAddressFromPortName = _dradaTiaServices.QueueService.IpAddressForPortname(installedQueue.QueuePortName);
            return IpAddressFromPortName != null && item.deviceInfo.IPAddress == IpAddressFromPortName;
        }

        public void CountQueues(IPrinterItem printer, out int updateCount, out int replaceCount, out int choiceCount, out int installedCount, out bool recommendedInstalled, out bool componentUpdateNeeded)
        {
            // All outputs are set before the guards so every early return leaves zero counts and
            // false flags.
            updateCount = 0;
            replaceCount = 0;
            choiceCount = 0;
            installedCount = 0;
            componentUpdateNeeded = false;
            recommendedInstalled = false;
            if (printer == null)
            {
                TalriraLogger.Instance.LogMessage("QueueStatus::CountQueues null printer");
                return;
            }

            if (printer.AllQueues == null)
            {
                TalriraLogger.Instance.LogMessage("QueueStatus::CountQueues null AllQueues " + printer.deviceInfo.IPAddress);
                return;
            }

            if (printer.DriverToInstall == null)
            {
                TalriraLogger.Instance.LogMessage("QueueStatus::CountQueues null DriverToInstall " + printer.deviceInfo.IPAddress);
                return;
            }

            // Iterating over a copy keeps the loop valid if AllQueues changes while it runs.
            foreach (IQueueItem queue in printer.AllQueues?.ToArray())
            {
                // Statuses map as written: UpToDate to updateCount, the three component statuses
                // to componentUpdateNeeded, Installed to replaceCount, LegacyPlatform to
                // choiceCount, Ready to installedCount; others are not counted. E.g. UpToDate,
                // Ready on V4 and LegacyPlatform with a V4 driver to install give updateCount 1,
                // choiceCount 1, installedCount 1 and recommendedInstalled true.
                if (queue.Status == QueueItemStatus.UpToDate)
                {
                    updateCount += 1;
                }
                else if (queue.Status == QueueItemStatus.PrintExtensionNotInstalled || queue.Status == QueueItemStatus.UdcNotInstalled || queue.Status == QueueItemStatus.PSAExtensionINFgreaterThanManifestVersion)
                {
                    componentUpdateNeeded = true;
                }
                else if (queue.Status == QueueItemStatus.Installed)
                {
                    replaceCount += 1;
                }
                else if (queue.Status == QueueItemStatus.LegacyPlatform)
                {
                    choiceCount += 1;
                }
                else if (queue.Status == QueueItemStatus.Ready)
                {
                    installedCount += 1;
                    // recommendedInstalled turns true once any Ready queue's driver platform
                    // equals that of the driver to install, and then stays true.
                    if (!recommendedInstalled)
                    {
                        PlatformVersion driverToInstallPlatformVersion = printer.DriverToInstall.PlatformVersion;
                        PlatformVersion installedDriverPlatformVersion = _dradaTiaServices.InstallationHelperService.GetPlatformVersionFromDriverName(queue.DriverName);
                        if (installedDriverPlatformVersion == driverToInstallPlatformVersion)
                        {
                            recommendedInstalled = true;
                        }
                    }
                }
                // Logged inside the loop, so each queue writes the running totals so far.
                TalriraLogger.Instance.LogMessage("QueueStatus::CountQueues " + printer.deviceInfo.IPAddress + " returns " +
                    $"updateCount:{updateCount}, replaceCount:{replaceCount}, choiceCount:{choiceCount}, installedCount:{installedCount} " +
                    $"componentUpdateNeeded:{componentUpdateNeeded}, recommendedInstalled:{recommendedInstalled}"
                    );
            }
        }
        /// <summary>
        /// Sorts a copy and refills the same collection, so holders of AllQueues see the new order
        /// without the list object being replaced.
        /// </summary>
        private void SortQueues(IPrinterItem pi)
        {
            var queues = new List<IQueueItem>(pi.AllQueues);
            // List.Sort is not stable, so queues with equal status may change their relative
            // order.
            queues.Sort(QueueSort);
            pi.AllQueues.Clear();
            foreach (var queueItem in queues)
            {
                TalriraLogger.Instance.LogMessage("SortQueue:" + queueItem.Name);
                pi.AllQueues.Add(queueItem);
            }
        }

        /// <summary>
        /// Orders by the numeric value of QueueItemStatus, ascending, so lower enum values come
        /// first.
        /// </summary>
        private int QueueSort(IQueueItem x, IQueueItem y)
        {
            if (x.Status > y.Status)
                return 1;
            if (x.Status < y.Status)
                return -1;
            return 0;
        }

        /// <summary>
        /// Queue data used for matching and status work; known queues fill only name, port, driver
        /// and printer fields, while installed queues go through the constructor, which also fills
        /// address, DNS name and probed device info.
        /// </summary>
        public struct QInfo : IQueueInfo
        {
            public string DriverName { get; set; }
            public string QueueName { get; set; }
            public string QueuePortName { get; set; }
            public IPrinterItem PrinterItem { get; set; }
            public string PrinterName { get; set; }
            public DeviceInfo DeviceInfo { get; set; }
            public string Address { get; set; }
            public string DnsName { get; set; }
            public QInfo(IXSSServices service, IQueueInfo i)
            {
                DriverName = i.DriverName;
                QueueName = i.QueueName;
                QueuePortName = i.QueuePortName;
                PrinterItem = i.PrinterItem;
                PrinterName = i.PrinterName;
                string dns, ip;

                // The queue service resolves the port to an address, which MapNetworkName splits
                // into a DNS name and an IP.
                DeviceDiscoveryHelper.MapNetworkName(service.QueueService.IpAddressForPortname(QueuePortName), out dns, out ip);
                Address = ip;
                DnsName = dns ?? ip;
                // Probes the device with the "public" argument and a 2000 ms timeout; DeviceInfo
                // is null when the device does not answer.
                DeviceInfo = DeviceDiscoveryHelper.GetDeviceBasicInfo(ip, 2000, "public");
            }

        }

    }
}
