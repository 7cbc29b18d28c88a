/*
 * Keeps the list of printers found on the network that a view binds to, fed by queue discovery,
 * device discovery, manual search and offline install. StartDeviceDiscovery clears the list and
 * subscribes both services to the same handlers. Found events go through AddDiscoveredPrinter and
 * completion events go through SortDiscoveredPrinters. Until the EULA is accepted, or auto-accept
 * is set on the command line, found printers are parked in a side queue keyed by IP address, and
 * TrackUserEulaAction releases them. List edits from discovery run on the UI dispatcher under a
 * static lock, and a second report for a listed IP address is merged into the existing entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using MiviRa;
using MiviRa.Utils;
using PrileRen;
using PrileRen.Enums;
using BrisaLin;
using ObvoTor;

namespace MeldeBex.ViewModel
{ 
    public  class PrinterManager : IPrinterManager
    {
        /// <summary>
        /// Gives access to the service container dradaTiaServices, the command-line arguments, the
        /// shield icon path and the discovery state; every method goes through it.
        /// </summary>
        private XSSUIManager _xSSUIManager;

        /// <summary>
        /// Static, so it is shared by all instances; it serializes the add, merge and reorder steps
        /// that run inside dispatcher callbacks.
        /// </summary>
        private static readonly object _lock = new object();
        
        /// <summary>
        /// Holds at most one entry per IP address, as AddDiscoveredPrinter enforces.
        /// AddDiscoveredPrinter and SortDiscoveredPrinters change it through the dispatcher, while
        /// ClearAllPrinters clears it on the caller's thread.
        /// </summary>
        ObservableCollection<IPrinterItem> _discoveredPrinters = new ObservableCollection<IPrinterItem>();

        /// <summary>
        /// Printers held back while the EULA is pending, each paired with its IP address as Item1.
        /// AddDiscoveredPrinter keeps one tuple per address, and
        /// ProcessAddDiscoveredPrintersForQueuedItems drains the whole queue.
        /// </summary>
        ObservableCollection<Tuple<String,IPrinterItem>> _queuedDiscoveredPrinters = new ObservableCollection<Tuple<String, IPrinterItem>>();
       
        /// <summary>
        /// Reset to 0 by ClearAllPrinters; nothing else here reads or writes it.
        /// </summary>
        public double SelectedPrinterItemPosition { get; set; }
        public PrinterManager(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
        }

        /// <summary>
        /// Passed unchanged to device discovery's Initialize; being static, one value serves every
        /// instance.
        /// </summary>
        public static AutoResetEvent DiscoveryFlag { get; set; } = null;
        /// <summary>
        /// Set by TrackUserEulaAction and never reset here; while false, and without auto-accept,
        /// AddDiscoveredPrinter only queues printers.
        /// </summary>
        bool _isUserAgreedEula = false;
        /// <summary>
        /// Canonical form of the last manual search. AddOfflinePrinter reuses it as the device
        /// address and ManualAddress, and fills it from the command-line target IP when it is empty
        /// during an offline install.
        /// </summary>
        string ManualSearchString;

        /// <summary>
        /// Returns the live collection rather than a copy, so a bound view sees every later add,
        /// removal and reorder.
        /// </summary>
        public ObservableCollection<IPrinterItem> GetDiscoveredPrinters()
        {
            return _discoveredPrinters;
        }

        /// <summary>
        /// Also clears the selected printer, so nothing stays selected from a list that no longer
        /// holds it.
        /// </summary>
        public void ClearAllPrinters()
        {
            SelectedPrinterItemPosition = 0;
            _discoveredPrinters.Clear();
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(null, null);
        }

        /// <summary>
        /// Clearing comes first so results of the new run do not mix with old entries; both
        /// services then report into the same handlers.
        /// </summary>
        public void StartDeviceDiscovery()
        {
            ClearAllPrinters();
            InitiateQueueDiscovery();
            InitiateDeviceDiscoveryAsync();
        }

        /// <summary>
        /// Each discovery run removes the handlers of the run before, so every event is handled
        /// once however often discovery starts.
        /// </summary>
        public void InitiateQueueDiscovery()
        {
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryComplete -= OnDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscovered -= OnPrinterDiscovered;
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryComplete += OnDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.QueueService.QueueDiscovered += OnPrinterDiscovered;
            // Handlers are attached before Initialize, so events raised while the service starts
            // reach this class.
            _xSSUIManager.dradaTiaServices.QueueService.Initialize();
        }

        /// <summary>
        /// Starts the device discovery service.
        /// </summary>
        public void InitiateDeviceDiscoveryAsync()
        {
            // Same detach-then-attach pattern as queue discovery, so repeated starts leave one
            // subscription per event. The method returns void and only starts the service.
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscoveryComplete -= OnDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscovered -= OnPrinterDiscovered;
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscoveryComplete += OnDiscoveryComplete;
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.PrinterDiscovered += OnPrinterDiscovered;
            _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.Initialize(DiscoveryFlag);
        }

        /// <summary>
        /// Both services raise this. Either one can finish first, so SortDiscoveredPrinters checks
        /// the state of both itself.
        /// </summary>
        private void OnDiscoveryComplete(object sender, object e)
        {
            SortDiscoveredPrinters();
        }

        private void OnPrinterDiscovered(object sender, IPrinterDiscoveredEventArgs e)
        {
            // Found events from both services meet here, so a printer reported by both is merged
            // by IP address in AddDiscoveredPrinter.
            AddDiscoveredPrinter(e.PrinterItem);
        }

        public void StopDiscovery()
        {     
            // Does nothing when the service container is null or neither service is running;
            // otherwise both are cancelled, even if only one was active.
            if(_xSSUIManager.dradaTiaServices != null)
            {
                if (_xSSUIManager.dradaTiaServices.DeviceDiscoveryService.IsActive || _xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryInProgress)
                {
                    _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.Cancel();
                    _xSSUIManager.dradaTiaServices.QueueService.Cancel();
                    _xSSUIManager.UpdateDiscoveryState(false);
                }
            }
        }

        

        private bool DoStringsMatchExactly(string s1, string s2)
        {
            // Case-insensitive under the current culture, so "PRINTER1" and "printer1" match; two
            // null strings also compare equal.
            return string.Compare(s1, s2, true, System.Globalization.CultureInfo.CurrentCulture) == 0;
        }

        public IPrinterItem SearchForSpecificDevice(string searchString, out string errorMessage)
        {
            // Early returns leave this preset bad-address message; only the network search
            // replaces it with GetManual's message.
            errorMessage = "!<BadAddress>!";

            // The selection is cleared before searching, so a failed search leaves nothing
            // selected.
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(null, null);
    
            var enteredString = searchString;
            // The canonical form is used for matching and stored for later calls, while the raw
            // text is logged and passed to GetManual.
            ManualSearchString = PrileRen.NetworkHelper.Canonical(searchString);

            TalriraLogger.Instance.LogMessage("SearchForSpecificDevice: (entered) " + enteredString + " (search) " + ManualSearchString);
            string hostname;
            string address;

            // Assume the user typed in an address for which we can directly map.
            if (DeviceDiscoveryHelper.MapNetworkName(ManualSearchString, out hostname, out address, false) == false)
            {
                // A name that cannot be mapped ends the search with null and the preset message.
                return null;
            }

            // A mapping that succeeds but yields no address is treated as a failure.
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }


            // Search existing list first
            IPrinterItem offlinePrinter = null;
            // Loops over a snapshot, since discovery events may change the list on the dispatcher
            // thread during the loop.
            foreach (var printer in _discoveredPrinters.ToArray())
            {
                // A match is either the friendly name equal to the canonical search or the device
                // IP equal to the mapped address; the first match decides.
                if (DoStringsMatchExactly(ManualSearchString, printer.FriendlyName) || DoStringsMatchExactly(address, printer.deviceInfo.IPAddress))
                {
                    // Remember an offline printer so it can be removed from the printer list
                    // Do not allow user to install this offline device
                    if (printer.Offline)
                    {
                        // An offline match is not returned. The loop stops and the network search
                        // runs, and the stale entry is removed only if that search finds a driver.
                        offlinePrinter = printer;
                        break;
                    }

                    // An online match returns at once with no network search. Unlike the
                    // existing-item path further down, it is not made the selected printer here.
                    printer.ManuallyDiscovered = true;
                    return printer;
                }
            }

            // Attempt to search the network.
            var discoveredItem = _xSSUIManager.dradaTiaServices.DeviceDiscoveryService.GetManual(searchString, out errorMessage);

            // If nothing is found do not install just return with discovery error
            if (discoveredItem == null || discoveredItem.DriverToInstall == null)
            {
                // This also returns null when the device answers but no driver is available;
                // errorMessage then holds whatever GetManual set.
                return null; 
            }


            // Remove the offline printer
            if (offlinePrinter != null)
            {
                // The removal runs on the dispatcher because the collection is bound to the UI.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _discoveredPrinters.Remove(offlinePrinter);
                }));
            }

            if (string.IsNullOrEmpty(discoveredItem.deviceInfo.DNSAddress))
            {
                // Falls back to the hostname from the earlier mapping, so the entry and its log
                // line carry a name.
                discoveredItem.deviceInfo.DNSAddress = hostname;
            }

            //Checking if already DeviceDiscoveryService found the device , if yes then return the existing item
            foreach (var existingPrinter in _discoveredPrinters.ToArray())
            {
                // Matching here is by PrinterId rather than address. If discovery already listed
                // the device, that entry keeps its state, receives the manual address and becomes
                // selected, and the new item is dropped.
                if (existingPrinter.PrinterId == discoveredItem.PrinterId)
                {
                    existingPrinter.ManualAddress = ManualSearchString;
                    _xSSUIManager.dradaTiaServices.AddSelectedPrinter(existingPrinter, null);
                    return existingPrinter;
                }
            }  
            // By here we have found a driver or recommended driver.
            AddDiscoveredPrinter(discoveredItem);
            // The item is returned even when AddDiscoveredPrinter only queued it (EULA pending) or
            // skipped it (no manifest).
            return discoveredItem; // Pass this to other parts of the application.
        }

        public void TrackUserEulaAction()
        {
            // Set before flushing, so the queued printers pass the EULA gate when they re-enter
            // AddDiscoveredPrinter.
            _isUserAgreedEula = true;
            //Any Printer found/queued while user action pending on EULA dialog.
            //Process those in async .
            ProcessAddDiscoveredPrintersForQueuedItems();
        }

        private void ProcessAddDiscoveredPrintersForQueuedItems()
        {
            // Takes a snapshot first, so the tasks below work on copied tuples while the queue
            // itself is cleared at once, without waiting for them.
            var queueArray = _queuedDiscoveredPrinters.ToArray();
            for(int i=0;i< queueArray.Length; i++)
            {
                // Declared inside the loop, so each lambda captures its own tuple.
                var printer = queueArray[i];
             
               // Each printer goes through the full add path on its own thread-pool task, so
               // entries can reach the list in any order.
               Task.Run(() => {
                    PrileRen.TalriraLogger.Instance.LogMessage("Processing queued printer: " + printer.Item1);
                    AddDiscoveredPrinter(printer.Item2);
                });
            }
            _queuedDiscoveredPrinters.Clear();
        }

        public void AddOfflinePrinter(IPrinterModel printerModel)
        {
            // With no earlier manual search, an offline install takes its address from the command
            // line; otherwise the last search string is used.
            if (string.IsNullOrEmpty(ManualSearchString) && _xSSUIManager.CmdLineArgs.OfflineInstall)
            {
                ManualSearchString = _xSSUIManager.CmdLineArgs.TargetDeviceIP ;
            }

            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.Name = printerModel.Name;
            deviceInfo.ModelName = printerModel.Name;
            // FirstOrDefault gives null when the model lists no sysObjectIds, and the manifest
            // lookup below then relies on the model name.
            deviceInfo.SysObjId = printerModel.SysObjectIds.FirstOrDefault();
            deviceInfo.DNSAddress = ManualSearchString;
            deviceInfo.IPAddress = ManualSearchString;
            deviceInfo.DiscoverMethod = DiscoveryTypes.DT_SNMP;
            PrinterItem printerItem = new PrinterItem(_xSSUIManager.dradaTiaServices, deviceInfo) { ManualAddress = ManualSearchString };
            XElement printerDefinition = _xSSUIManager.dradaTiaServices.Manifest.GetPrinterDefinitionForModel(deviceInfo.SysObjId, deviceInfo.ModelName);
            // Passes true here, whereas the discovery path passes false for the same call.
            printerItem.SetModelInfo(printerDefinition, true);

            //set the pdl and platform version to the recommended ones if it is not admin mode
            if (!ProcessHelper.IsAppRunningAsAdmin())
            {
                // Outside admin mode, the selected PDL and platform version are forced to the
                // manifest's recommended values. Enum.Parse throws if the manifest string is not a
                // member name, and nothing in this method catches it.
                printerItem.PrinterOptions.SelectedPDL = printerItem.RecommendedPDL = (PDL)Enum.Parse(typeof(PDL), _xSSUIManager.dradaTiaServices.Manifest.GetRecommendedPdlFromModelDefinition(printerItem.PrinterModelInfoFromManifest));
                printerItem.PrinterOptions.SelectedPlatformVersion = printerItem.RecommendedPlatformVersion = (PlatformVersion)Enum.Parse(typeof(PlatformVersion), _xSSUIManager.dradaTiaServices.Manifest.GetRecommendedPlatformVersionFromModelDefinition(printerItem.PrinterModelInfoFromManifest));
                printerItem.installedDriverPDLQueueData.RecommendedDriverFound = false;
            }

            // The installation item is created and marked offline before the queue item is built.
            // The queue name is derived from the model name and the recommended PDL, and the item
            // is then made the selected printer.
            _xSSUIManager.dradaTiaServices.InstallationItem =_xSSUIManager.dradaTiaServices.InstallationService.InitializeInstallationItem(printerItem);
            _xSSUIManager.dradaTiaServices.InstallationItem.CurrentInstallationData.OfflineInstall = true;
            QueueItem queueItem = new QueueItem(_xSSUIManager.dradaTiaServices.QueueService.CreateUniqueQueueName(null, printerModel.Name, printerItem.RecommendedPDL), PrileRen.Enums.QueueItemStatus.NEW_QUEUE, printerItem);
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem, queueItem);


            // Goes through the normal add path, so it is subject to the same EULA gate and
            // manifest check as discovered printers.
            AddDiscoveredPrinter(printerItem);
        }

             /// <summary>
             /// Shared entry point for every source. It sets the shield icon, then either queues
             /// the printer while the EULA is pending, or looks up its manifest and adds or merges
             /// it on the dispatcher. Exceptions are logged rather than rethrown, including ones
             /// raised inside the callback, which Dispatcher.Invoke passes back to this caller.
             /// </summary>
             public void AddDiscoveredPrinter(IPrinterItem discoveredPrinter)
        {
            //We will get called on a thread to handle this.
            try
            {
                discoveredPrinter.ShieldIconPath = _xSSUIManager.ShieldIconPath;
                if (_isUserAgreedEula == false && !_xSSUIManager.CmdLineArgs.AutoAccept)
                {
                    //Untill EULA is licensed accepted, Queue up the printer for any render action.
                    if (_queuedDiscoveredPrinters.ToArray().Where(d => d?.Item1 == discoveredPrinter.deviceInfo.IPAddress).Count() <= 0)
                    {
                        TalriraLogger.Instance.LogMessage("Discovered printer added into queue: " + discoveredPrinter.deviceInfo.IPAddress);
                        var newQueue = new Tuple<string, IPrinterItem>(discoveredPrinter.deviceInfo.IPAddress, discoveredPrinter);
                        if (newQueue != null)
                        {
                            _queuedDiscoveredPrinters.Add(newQueue);
                        }
                    }
                    else
                    {
                        IQueueItem newQueue = discoveredPrinter.AllQueues.FirstOrDefault();
                        if (newQueue == null)
                        {
                            // An incoming duplicate with no queues is simply dropped.
                            return;
                        }
                        foreach (var d in _queuedDiscoveredPrinters.ToArray())
                        {
                            if (d.Item2.deviceInfo.IPAddress == discoveredPrinter.deviceInfo.IPAddress)
                            {
                                if (!d.Item2.AllQueues.Select(q => q.Name).Contains(newQueue.Name))
                                {
                                    d.Item2.AllQueues.Insert(0, newQueue);
                                    TalriraLogger.Instance.LogMessage("Discovered printer added again into queue: " + discoveredPrinter.deviceInfo.IPAddress + " New Queue found: " + newQueue.Name);
                                    _queuedDiscoveredPrinters.Remove(d);
                                    _queuedDiscoveredPrinters.Insert(0, d);
                                }
                            }

                        }
                    }

                    return;
                }

                // The lookup uses sysObjId and model name. A printer without a definition is
                // logged and dropped, not queued for later.
                XElement printerDefinition = _xSSUIManager.dradaTiaServices.Manifest.GetPrinterDefinitionForModel(discoveredPrinter.deviceInfo.SysObjId, discoveredPrinter.ModelName);
                // if a manifest does not exist, don't add the printer to the list.
                if (printerDefinition == null)
                {
                    TalriraLogger.Instance.LogMessage("No manifest found for " + discoveredPrinter?.ModelName);
                    return;
                }
           

                discoveredPrinter.SetModelInfo(printerDefinition, false);

                var info = discoveredPrinter.deviceInfo;
                // Capabilities are only reformatted for the log. Example: "- Duplex- Color" splits
                // into Duplex and Color and becomes "- Duplex\t\t\t - Color"; null capabilities
                // give an empty string.
                string[] capabilitiesArray = discoveredPrinter.Capabilities?.Split(new string[] { "- " }, StringSplitOptions.RemoveEmptyEntries);
                string capabilities = capabilitiesArray == null ? "" : "- " + string.Join("\t\t\t - ", capabilitiesArray);
                // Runs synchronously on the UI thread, since the list is bound. The lock also
                // keeps these edits apart from the reordering in SortDiscoveredPrinters.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                     {
                         lock (_lock)
                         {
                             // Uniqueness is by IP address only; a second report for the same
                             // address takes the merge branch below.
                             if (_discoveredPrinters.Where(d => d.deviceInfo.IPAddress == discoveredPrinter.deviceInfo.IPAddress).Count() <= 0)
                             {

                                 if (discoveredPrinter.AllQueues.FirstOrDefault() != null)
                                 {
                                     TalriraLogger.Instance.LogMessage("newQueue not null " + discoveredPrinter.deviceInfo.Name);
                                 }

                                 var qList = discoveredPrinter.QueueNames?.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                 // The IP is shown only when it differs from the DNS address, and
                                 // queue names are appended after it. Example: equal addresses and
                                 // QueueNames "Q1\nQ2" give "- Q1\t\t\t - Q2".
                                 string iplist = info.DNSAddress == info.IPAddress ? "" : "- " + info.IPAddress;
                                 if (qList != null)
                                 {
                                     iplist = info.DNSAddress == info.IPAddress ? "- " + string.Join("\t\t\t - ", qList) : "- " + info.IPAddress + " \n\t\t\t - " + string.Join("\t\t\t - ", qList);
                                 }
                                 
                                 // The printer is appended at the end; SortDiscoveredPrinters
                                 // later moves printers with queues forward. The logged count is
                                 // the list size after this add.
                                 _discoveredPrinters.Add(discoveredPrinter);
                                 var location = string.IsNullOrEmpty(info.Location) ? "<No Location Set>" : info.Location;
                                 var s = $"Printer Found : {_discoveredPrinters.Count}\n\t" +
                                         "NameAndLocation :" + discoveredPrinter.deviceInfo.Name + " - " + location + "\n\t" +
                                         "ModelName       :" + discoveredPrinter.ModelName + "\n\t" +
                                         "DnsAddress      :" + info.DNSAddress + "\n\t" +
                                         "IpAndQueueNames :" + iplist + "\n\t" +
                                         "Capabilities    :" + capabilities + "\n";
                                 PrileRen.TalriraLogger.Instance.LogMessage(s);
                             }
                             else
                             {
                                 // Merges the incoming item's first queue into the existing entry
                                 // and moves that entry to the top. Each return here only ends the
                                 // dispatcher callback.
                                 IQueueItem newQueue = discoveredPrinter.AllQueues.FirstOrDefault();
                                 if (newQueue == null)
                                 {
                                     return;
                                 }
                                 foreach (var d in _discoveredPrinters.ToArray())
                                 {
                                     if (d.deviceInfo.IPAddress == discoveredPrinter.deviceInfo.IPAddress)
                                     {
                                         // Just make sure that we're not adding new queue until we found it's new.
                                         if (!d.AllQueues.Select(q => q.Name).Contains(newQueue.Name))
                                         {
                                             d.AllQueues.Insert(0, newQueue);
                                             PrileRen.TalriraLogger.Instance.LogMessage("Discovered printer added again into queue: " + newQueue.Name);
                                             _discoveredPrinters.Remove(d);
                                             _discoveredPrinters.Insert(0, d);

                                             // Queue names come from the merged entry, while the
                                             // address and location in the log come from the
                                             // incoming item.
                                             var qList = d.QueueNames?.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                             string iplist = info.DNSAddress == info.IPAddress ? "" : "- " + info.IPAddress;
                                             if (qList != null)
                                             {
                                                 iplist = info.DNSAddress == info.IPAddress ? "- " + string.Join("\t\t\t - ", qList) : "- " + info.IPAddress + " \n\t\t\t - " + string.Join("\t\t\t - ", qList);
                                             }
                                         
                                         
                                             // We can now report to the log that we have added the same printer with another queue.
                                             // This is useful for when other Sytems Administrators want to know what their queues are called.
                                             var location = string.IsNullOrEmpty(info.Location) ? "<No Location Set>" : info.Location;
                                             string found = "Printer already Found in list, Hence adding the Queue:'" + newQueue.Name + "' to existing item\n\t" +
                                             "NameAndLocation :" + d.ModelName + " - " + location + "\n\t" +
                                             "ModelName       :" + d.ModelName + "\n\t" +
                                             "DnsAddress      :" + info.DNSAddress + "\n\t" +
                                             "IpAndQueueNames :" + iplist + "\n\t" +
                                             "Capabilities    :" + capabilities + "\n";
                                         PrileRen.TalriraLogger.Instance.LogMessage(found);
                                         // Stops after the first entry that took the new queue.
                                         return;
                                         }
                                     }

                                 }

                             }
                         }
                     }
                ));
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("PrinterManager::AddDiscoveredPrinter Exception:" + ex.Message);
            }



        }

        /// <summary>
        /// Does two jobs: once queue discovery reports completion, it flags every listed and queued
        /// printer; when a service is no longer running, it reorders the list.
        /// </summary>
        public void SortDiscoveredPrinters()
        {
            if (_xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryCompleted)
            {
                foreach (var printer in _discoveredPrinters.ToArray())
                {
                    if (printer != null)
                    {
                        printer.IsQueueDiscoveryCompleted = true;
                    }
                }

                foreach (var printer in _queuedDiscoveredPrinters.ToArray())
                {
                    if (printer != null && printer.Item2 != null)
                    {
                        printer.Item2.IsQueueDiscoveryCompleted = true;
                    }
                }
            }
            //When either queue discovery or device discovery is completed, sort the discovered printers
            if (!_xSSUIManager.dradaTiaServices.DeviceDiscoveryService.IsActive || !_xSSUIManager.dradaTiaServices.QueueService.QueueDiscoveryInProgress)
            {
                Application.Current.Dispatcher.Invoke(new Action
                (
                        () =>
                        {
                            lock (_lock)
                            {
                                try
                                {
                                    // Moves every printer with a queue to the front. Each is
                                    // inserted at 0 in list order, so their relative order
                                    // reverses. Example: [P1(q), P2, P3(q)] becomes [P1, P2, P3]
                                    // and then [P3, P1, P2].
                                    foreach (var printer in _discoveredPrinters.ToArray())
                                    {
                                        if (printer.AllQueues?.Count() > 0 || !string.IsNullOrEmpty(printer.QueueNames))
                                        {
                                            _discoveredPrinters.Remove(printer);
                                            _discoveredPrinters.Insert(0, printer);
                                        }
                                    }

                                    // A second pass lifts printers that have queues and also show
                                    // the update icon above the rest. The final order is update
                                    // plus queue, then queue only, then the others.
                                    foreach (var printer in _discoveredPrinters.ToArray())
                                    {
                                        if (printer.AllQueues?.Count() > 0 || !string.IsNullOrEmpty(printer.QueueNames))
                                        {
                                            if (printer.ShowUpdateStatusIcon)
                                            {
                                                _discoveredPrinters.Remove(printer);
                                                _discoveredPrinters.Insert(0, printer);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The exception is logged inside the lock, and the list keeps
                                    // whatever order it had reached.
                                    PrileRen.TalriraLogger.Instance.LogMessage($"Error Exception Occurred while SortDiscoveredPrinters. {e.Message}");
                                }
                            }
                        }
                )); 
            }
        }

            public void CheckAndCloseIfAnyActiveMoreInfoPopup()
            {
                // Walks a snapshot and clears ShowMoreInfo only on items where it is true, leaving
                // the list itself unchanged.
                foreach (var printerItem in _discoveredPrinters.ToArray())
                {
                    //close the Alert Popup before starting a new Discovery
                    if (printerItem.ShowMoreInfo == true)
                    {
                        printerItem.ShowMoreInfo = false;
                    }
                }
            }

        }
    }
