/*
 * Discovers printers and print queues through an injected service bundle and prints each result to
 * the console and the log. StartDeviceDiscovery attaches handlers to the device discovery service
 * and the queue service, starts both, then waits on queue discovery. Every discovered item that
 * matches a manifest definition goes to a background task. Under one static lock, that task either
 * lists a printer with a new IP address or merges the first queue of a repeated address into the
 * existing entry. StopDiscovery cancels the device service and the shared token, so tasks that
 * have not yet started never run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;

using System.Xml.Linq;

using MiviRa;
using PrileRen;

using ObvoTor;
using BrisaLin;

namespace MeldeBex.Console
{
    public class DeviceDiscoveryHelper : IPrinterManager
    {
        /// <summary>
        /// Static, so one lock serialises the AddDiscoveredPrinter tasks of every instance; it
        /// guards _discoveredPrinters, since ObservableCollection is not thread-safe and discovery
        /// events can queue tasks concurrently.
        /// </summary>
        private static readonly object _lock = new object();        

        /// <summary>
        /// Static and set by the caller before StartDeviceDiscovery; its value is passed unchanged
        /// to DeviceDiscoveryService.Initialize.
        /// </summary>
        public static AutoResetEvent DiscoveryFlag { get; set; }
        private IXSSServices _dradaTiaServices;

        /// <summary>
        /// Created once in the constructor and never replaced, so after StopDiscovery every later
        /// task on this instance is cancelled before it starts.
        /// </summary>
        private CancellationTokenSource _cts;
        private CancellationToken _token;

        /// <summary>
        /// Holds at most one entry per IPAddress; it is read and changed only inside the _lock
        /// block.
        /// </summary>
        ObservableCollection<IPrinterItem> _discoveredPrinters = new ObservableCollection<IPrinterItem>();

        public DeviceDiscoveryHelper ( IXSSServices dradaTiaServices )
        {
            this._dradaTiaServices = dradaTiaServices;
            _cts = new CancellationTokenSource();
            _token = _cts.Token;
        }

        /// <summary>
        /// This member and the IPrinterManager members at the end of the class throw
        /// NotImplementedException, so only the methods above them can be called.
        /// </summary>
        double IPrinterManager.SelectedPrinterItemPosition
        {
            get
            {
                throw new NotImplementedException ();
            }

            set
            {
                throw new NotImplementedException ();
            }
        }

        /// <summary>
        /// Each call subscribes a new set of anonymous handlers, so calling it twice makes every
        /// discovery event reach AddDiscoveredPrinter twice.
        /// </summary>
        public void StartDeviceDiscovery ()
        {
            InitiateDeviceDiscoveryAsync ();
            InitiateQueueDiscovery ();
        }

        public void StopDiscovery ()
        {
            // Stops the service from raising further events first, then cancels the token so
            // queued tasks that have not begun are dropped; tasks already inside the lock run to
            // completion.
            this._dradaTiaServices.DeviceDiscoveryService.Cancel ();
            if ( _cts != null && !_cts.IsCancellationRequested ) {
                _cts.Cancel ();
            }
        }

        public void InitiateDeviceDiscoveryAsync ()
        {
            this._dradaTiaServices.DeviceDiscoveryService.PrinterDiscoveryComplete += delegate (object s, IPrinterDiscoveryCompleteEventArgs a) {
                System.Console.WriteLine ( string.Format ( "PrinterDiscoveryCompleted Callback with status: {0}" , a.Status ) );
            };
            this._dradaTiaServices.DeviceDiscoveryService.PrinterDiscovered += delegate (object s , IPrinterDiscoveredEventArgs a ) {
                TalriraLogger.Instance.LogMessage ( "Device Discovered=" + a.PrinterItem?.deviceInfo.Name );
                AddDiscoveredPrinter ( a.PrinterItem );
            };

            // Handlers are attached before Initialize, so events raised as soon as discovery
            // begins are not missed.
            this._dradaTiaServices.DeviceDiscoveryService.Initialize ( DiscoveryFlag );
        }

        public void InitiateQueueDiscovery ()
        {
            this._dradaTiaServices.QueueService.QueueDiscoveryComplete += delegate (object s , EventArgs a ) {
                System.Console.WriteLine ( "QueueDiscoveryCompleted Callback" );
            };
            // Queue results take the same path as device results, so a printer found by both
            // services is merged by IP address into one list entry.
            this._dradaTiaServices.QueueService.QueueDiscovered += delegate (object s , IPrinterDiscoveredEventArgs a ) {
                TalriraLogger.Instance.LogMessage ( "Device Discovered=" + a.PrinterItem?.deviceInfo.Name );
                AddDiscoveredPrinter ( a.PrinterItem );
            };

            this._dradaTiaServices.QueueService.Initialize ();

            // StartDeviceDiscovery returns only after this call, while device discovery keeps
            // raising events in the background.
            _dradaTiaServices.QueueService.WaitForQueueDiscoveryToFinish ();
        }

        /// <summary>
        /// Any count of supporting, incompatible-driver or fully installed queues gives "Update";
        /// otherwise any entry in AllQueues gives "Installed"; a null or empty AllQueues gives
        /// "Install". For example, qSupporting 1 gives "Update", and zero counts with two queues
        /// give "Installed". The LPR count, the discovery flag and the duplicate flag are not used.
        /// </summary>
        private string GetUserActionDisplay ( IPrinterItem discoveredPrinter )
        {
            _dradaTiaServices.QueueStatus.CountQueues ( discoveredPrinter , out int qFullyInstalled , out int qSupporting , out int qFullyInstalledIncompatibledrivers , out int qLprOnly , out bool discoveredViaHuron , out bool duplicate );
            string queueStatus = "Install";
            if ( qSupporting > 0 || qFullyInstalledIncompatibledrivers > 0 || qFullyInstalled > 0 )
            {
                queueStatus = "Update";
            }
            else if ( discoveredPrinter.AllQueues?.Count ( ) > 0 ) { queueStatus = "Installed"; }
            return queueStatus;
        }

        private void AddDiscoveredPrinter ( IPrinterItem discoveredPrinter )
        {
            // Runs on the event's thread, before the task is queued, so printers without a
            // definition never take the lock.
            XElement printerDefinition = _dradaTiaServices.Manifest.GetPrinterDefinitionForModel (
                    discoveredPrinter.deviceInfo.SysObjId ,
                    discoveredPrinter.deviceInfo.ModelName );
            if ( printerDefinition == null )
            {
                TalriraLogger.Instance.LogMessage ( $"AddDiscoveredPrinter No Manifest found for {discoveredPrinter?.deviceInfo.ModelName}" );
                return;
            }
            // Done synchronously so ModelName and related data are already set when the task
            // formats its message.
            discoveredPrinter.SetModelInfo ( printerDefinition , false );

            // The task is started with the shared token. Once discovery is stopped, tasks that
            // have not yet begun are cancelled and those printers are never listed.
            Task.Run (
                () =>
                {
                    lock ( _lock )
                    {
                        var devInfo = discoveredPrinter.deviceInfo;
                        // Capabilities arrive as one string of "- "-prefixed items; "- A- B"
                        // splits to A and B and is displayed as "- A\t\t\t - B".
                        string[] capabilitiesInLines = discoveredPrinter.Capabilities?.Split ( new string[] { "- "} , StringSplitOptions.RemoveEmptyEntries );
                        //Process to add Tab space (INT-11472)
                        string capabilitiesDisplay = string.Empty;
                        if ( capabilitiesInLines != null )
                        {
                            capabilitiesDisplay = "- " + string.Join ( "\t\t\t - " , capabilitiesInLines );
                        }
                        // A printer counts as new when no listed entry has an IPAddress equal to
                        // it under ==.
                        if ( _discoveredPrinters.Where ( d => d.deviceInfo.IPAddress == discoveredPrinter.deviceInfo.IPAddress ).Count ( ) <= 0 )
                        {
                            string[] queueNames = discoveredPrinter.QueueNames?.Split ( new string[] { "- " } , System.StringSplitOptions.RemoveEmptyEntries );

                            // If queueNames is not null and the DNSAddress is the same as the IPAddress, just join the queue names with "- ".
                            // If queueNames is not null and the DNSAddress is different from the IPAddress, join the IPAddress and queue names with "- ".
                            // If queueNames is null and the DNSAddress is the same as the IPAddress, print an empty string.
                            // If queueNames is null and the DNSAddress is different from the IPAddress, print the IPAddress.
                            string ipAndQueueNames = devInfo.DNSAddress == devInfo.IPAddress ? "" : "- " + devInfo.IPAddress;
                            if ( queueNames != null )
                            {
                                ipAndQueueNames = devInfo.DNSAddress == devInfo.IPAddress
                                    ? "- " + string.Join ( "\t\t\t - " , queueNames )
                                    : "- " + devInfo.IPAddress + " \n\t\t\t - " + string.Join ( "\t\t\t - " , queueNames );
                            }

                            // Added before the message is built, so the first printer reports
                            // "Printer Found : 1".
                            _discoveredPrinters.Add ( discoveredPrinter );
                            string location = string.IsNullOrEmpty ( devInfo.Location ) ? "<No Location Set>" : devInfo.Location;
                            // Console WriteLine containing all parameters that are printed in different lines
                            string parameterMessage = $"Printer Found : { _discoveredPrinters.Count}\n\t" +
                                $"NameAndLocation :{ discoveredPrinter.ModelName} - { location}\n\t" +
                                $"ModelName       :{ discoveredPrinter.ModelName}\n\t" +
                                $"DnsAddress      :{ devInfo.DNSAddress}\n\t" +
                                $"Status          :{ GetUserActionDisplay ( discoveredPrinter )}\n\t" +
                                $"IpAndQueueNames :{ ipAndQueueNames}\n\t" +
                                $"Capabilities    :{ capabilitiesDisplay}\n";
                            System.Console.WriteLine ( "AddDiscoveredPrinter " + parameterMessage );
                            TalriraLogger.Instance.LogMessage ( parameterMessage );
                        }
                        else
                        {
                            // For an address already listed, only the first queue of the new
                            // sighting is merged; its other queues are ignored, and a sighting
                            // with no queues changes nothing.
                            IQueueItem firstQueue = discoveredPrinter.AllQueues?.FirstOrDefault ( );
                            if ( firstQueue == null ) return;

                            foreach ( IPrinterItem discoveredPrinterInList in _discoveredPrinters )
                            {
                                if ( discoveredPrinterInList.deviceInfo.IPAddress == discoveredPrinter.deviceInfo.IPAddress )
                                {
                                    if ( !discoveredPrinterInList.AllQueues.Select ( queue => queue.Name ).Contains ( firstQueue.Name ) )
                                    {
                                        discoveredPrinterInList.AllQueues.Add ( firstQueue );
                                        // Moves the updated entry to the front. The collection
                                        // changes while the foreach is enumerating it, and the
                                        // break below ends the loop before the enumerator would
                                        // move again and throw.
                                        _discoveredPrinters.Remove ( discoveredPrinterInList );
                                        _discoveredPrinters.Insert ( 0 , discoveredPrinterInList );
                                        // Queue names come from the stored entry, but DNS address,
                                        // IP and location come from the new sighting; both share
                                        // the same IPAddress.
                                        string[] QueueNamesInLines = discoveredPrinterInList.QueueNames?.Split ( new string[] { "- " } , StringSplitOptions.RemoveEmptyEntries );
                                        string ipQueueNames = devInfo.DNSAddress == devInfo.IPAddress ? "" : "- " + devInfo.IPAddress;
                                        if ( QueueNamesInLines != null )
                                        {
                                            ipQueueNames = devInfo.DNSAddress == devInfo.IPAddress ? "- " + string.Join ( "\t\t\t - " , QueueNamesInLines ) : "- " + devInfo.IPAddress + " \n\t\t\t - " + string.Join ( "\t\t\t - " , QueueNamesInLines );
                                        }
                                        //Logging changes to client with tabbed spaces (INT-11436)
                                        string location = string.IsNullOrEmpty ( devInfo.Location ) ? "<No Location Set>" : devInfo.Location;
                                        // Add Console output message with parameters that we are printing in Different Lines
                                        string parameterMessage = $"Printer already Found in list, Hence adding the Queue:'{ discoveredPrinterInList.AllQueues.Last ( ).Name}' to existing item\n\t" +
                                            $"NameAndLocation :{ discoveredPrinterInList.ModelName} - { location}\n\t" +
                                            $"ModelName       :{ discoveredPrinterInList.ModelName}\n\t" +
                                            $"DnsAddress      :{ devInfo.DNSAddress}\n\t" +
                                            $"Status          :{ GetUserActionDisplay ( discoveredPrinterInList )}\n\t" +
                                            $"IpAndQueueNames :{ ipQueueNames}\n\t" +
                                            $"Capabilities    :{ capabilitiesDisplay}\n";
                                        System.Console.WriteLine ( "AddDiscoveredPrinter " + parameterMessage );
                                        TalriraLogger.Instance.LogMessage ( parameterMessage );
                                    }
                                    // Only one entry can share the address, so the search stops at
                                    // the first match whether or not a queue was added.
                                    break;
                                }
                            }
                        }
                    }
                } , _token );
        }

        /// <summary>
        /// Callers that reach these members through IPrinterManager get NotImplementedException;
        /// the discovered list is exposed only inside this class.
        /// </summary>
        ObservableCollection<IPrinterItem> IPrinterManager.GetDiscoveredPrinters ()
        {
            throw new NotImplementedException ();
        }

        void IPrinterManager.ClearAllPrinters ()
        {
            throw new NotImplementedException ();
        }

        void IPrinterManager.CheckAndCloseIfAnyActiveMoreInfoPopup ()
        {
            throw new NotImplementedException ();
        }

        void IPrinterManager.TrackUserEulaAction ()
        {
            throw new NotImplementedException ();
        }

        void IPrinterManager.AddOfflinePrinter ( IPrinterModel printerModel )
        {
            throw new NotImplementedException ();
        }

        IPrinterItem IPrinterManager.SearchForSpecificDevice ( string searchString , out string errorMessage )
        {
            throw new NotImplementedException ();
        }

        void IPrinterManager.SortDiscoveredPrinters ()
        {
            throw new NotImplementedException ();
        }
    }
}
