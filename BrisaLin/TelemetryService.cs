/*
 * Sends installation and registration telemetry through a Telemetry instance that the constructor
 * sets up with an application name chosen by run mode, a fixed version, the manifest root as
 * context and the Windows protected mode status. TrackInstallationEvent turns an installation item
 * into an Install event whose InstalledComponents property is a JSON array of the components and
 * queues that changed, then flushes with a five-second wait. It sets the item's
 * TelemetryInprogress flag while it runs and clears it on every path, including failures, which
 * are logged and not rethrown. TrackRegistration sends a page view without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using PrileRen;
using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// Implements the ITelemetry Service interface
    /// </summary>
    public class TelemetryService : ITelemetryService
    {
        // Constructor
        private IXSSServices _dradaTiaServices;
        /// <summary>
        /// Created once per service and used by every tracking method.
        /// </summary>
        private IXTelemetry xTelemetry;

        public TelemetryService(IXSSServices services)
        {
            this._dradaTiaServices = services;
            this.xTelemetry = new Telemetry();
            // Any run mode other than Fred gets the first name.
            if (this._dradaTiaServices.Mode != RUNMODE.Fred)
            {
                this.xTelemetry.ApplicationName = "MeldeBex";
            }
            else
            {
                this.xTelemetry.ApplicationName = "DRADATIACon";
            }
            this.xTelemetry.ApplicationVersion = "2.5.10.0";
            // The null-conditional gives a null context when the manifest has no XML loaded.
            this.xTelemetry.Context = this._dradaTiaServices.Manifest.ManifestXML?.Root;
            this.xTelemetry.WPPModeStatus = this._dradaTiaServices.InstallationHelperService.GetWindowsProtectedModeStatus();
        }

        /// <summary>
        /// Formats an optional description as a suffix: "timeout" becomes " - timeout", so a status
        /// text Failed reads "Failed - timeout"; null or whitespace adds nothing.
        /// </summary>
        private string Detail(string message)
        {
            if (String.IsNullOrWhiteSpace(message))
            {
                return String.Empty;
            }
            return " - " + message;
        }

        public void Flush()
        {
            xTelemetry.Flush();
        }

        public void TrackEvent(string eventType, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null)
        {
            xTelemetry.TrackEvent(eventType, properties, metrics);
        }

        /// <summary>
        /// Sends telemetry about the given installation
        /// </summary>
        /// <param name="installationItem"></param>
        public void TrackInstallationEvent(IInstallationItem installationItem)
        {
            try
            {
                installationItem.TelemetryInprogress = true;
                List<Tuple<string, string, string>> components = new List<Tuple<string, string, string>>();
                List<Tuple<string, string>> queues = new List<Tuple<string, string>>();
                string GPD = "";
                string driverType = "";
                string driverPDL = "";
                string driverPort = "";

                // A missing driver to install is checked as an empty name; GPD drivers get a
                // "GPD-" prefix on the reported driver type.
                if (_dradaTiaServices.InstallationHelperService.IsDriverGpd(installationItem.PrinterItem.DriverToInstall?.Name ?? ""))
                {
                    GPD = "GPD" + "-";
                    // A GPD driver on the V4 platform aborts the event: the exception is caught
                    // below, logged, and no telemetry is sent.
                    if (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.V4)
                    {
                        installationItem.TelemetryInprogress = false;
                        throw new Exception("GPD-V4!");
                    }
                }

                // Each component is reported only when its status is neither Installed nor
                // Unspecified, as name, version and status with optional detail.
                if (installationItem.DesktopAppStatus != InstallationStatus.Installed && installationItem.DesktopAppStatus != InstallationStatus.Unspecified)
                {
                    components.Add(new Tuple<string, string, string>("Obrefen Desktop Print Experience", installationItem.DesktopVersion, installationItem.DesktopAppStatus.ToString() + Detail(installationItem.DesktopAppStatusDescription)));
                }

                if (installationItem.StoreAppStatus != InstallationStatus.Installed && installationItem.StoreAppStatus != InstallationStatus.Unspecified)
                {
                    components.Add(new Tuple<string, string, string>("Obrefen Print and Scan Experience", installationItem.StoreAppVersion, installationItem.StoreAppStatus.ToString() + Detail(installationItem.StoreAppStatusDescription)));
                }

                if (installationItem.DriverStatus != InstallationStatus.Installed && installationItem.DriverStatus != InstallationStatus.Unspecified)
                {
                    // PCL3 is reported as a class driver on IPP; any other platform is labelled V3
                    // or else V4, e.g. a GPD V3 driver gives "GPD-V3" together with its PDL.
                    if (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.PCL3)
                    {
                        // a class driver
                        driverType = "Class";
                        driverPort = "IPP";

                    }
                    else
                    {
                        // XDA driver
                        driverType = GPD + (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.V3 ? "V3" : "V4");
                        driverPDL = installationItem.CurrentInstallationData.PDLToInstall.ToString();
                    }
                    components.Add(new Tuple<string, string, string>(installationItem.PrinterItem.DriverToInstall.Name, installationItem.PrinterItem.DriverToInstall.Version, installationItem.DriverStatus.ToString() + Detail(installationItem.DriverStatusDescription)));
                }

                // The queue section sets the same driver fields again and also picks the port: RAW
                // over TCP or TCPV6 by the printer's address family for network printers,
                // otherwise USB.
                if (installationItem.QueueStatus != InstallationStatus.Installed && installationItem.QueueStatus != InstallationStatus.Unspecified)
                {
                    if (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.PCL3)
                    {
                        // a class driver
                        driverType = "Class";
                        driverPort = "IPP";
                    }
                    else
                    {
                        driverType = GPD + (installationItem.CurrentInstallationData.PlatformToInstall == PlatformVersion.V3 ? "V3" : "V4");
                        driverPDL = installationItem.CurrentInstallationData.PDLToInstall.ToString();

                        if (installationItem.PrinterItem.deviceInfo.DiscoverMethod != MiviRa.DiscoveryTypes.USB)
                        {
                            if (IPHelper.IsV6(installationItem.PrinterItem.deviceInfo.IPAddress))
                            {
                                driverPort = "TCPV6 RAW";
                            }
                            else
                            {
                                driverPort = "TCP RAW";
                            }
                        }
                        else
                        {
                            driverPort = "USB";
                        }
                    }

                    // Updates report one entry per distinct Install operation with its operation
                    // status; other installs report the single queue to install.
                    if (installationItem.CurrentInstallationData.UpdateOperation)
                    {
                        var ops = installationItem.InstallationOperations.Where(op => op.OperationType == OperationType.Install).Distinct();
                        foreach (var op in ops)
                        {
                            queues.Add(new Tuple<string, string>(op.Text, op.OperationStatus.ToString()));
                        }
                    }
                    else
                    {
                        queues.Add(new Tuple<string, string>(installationItem.PrinterItem.QueueToInstall.Name, installationItem.QueueStatus.ToString() + Detail(installationItem.QueueStatusDescription)));
                    }
                }

                if (installationItem.ScanStatus != InstallationStatus.Installed && installationItem.ScanStatus != InstallationStatus.Unspecified)
                {
                    components.Add(new Tuple<string, string, string>("Obrefen Scan Management Utility", installationItem.InstalledScannerVersion, installationItem.ScanStatus.ToString() + Detail(installationItem.ScanStatusDescription)));
                }

                // Components and queues are joined into one array; queue entries carry no Version
                // field.
                string installedComponents = string.Empty;
                foreach (var c in components)
                {
                    // Each value is written as an escaped JSON string (null as ""), so a quote or
                    // backslash inside a name or status keeps the payload valid.
                    installedComponents += "{\"Name\":" + JsonConvert.ToString(c.Item1) + ",\"Version\":" + JsonConvert.ToString(c.Item2) + ",\"Status\":" + JsonConvert.ToString(c.Item3) + "},";
                }
                foreach (var q in queues)
                {
                    installedComponents += "{\"Name\":" + JsonConvert.ToString(q.Item1) + ",\"Status\":" + JsonConvert.ToString(q.Item2) + "},";
                }
                // Removes the trailing comma; when nothing changed the result is "[]".
                if (installedComponents.EndsWith(","))
                {
                    installedComponents = installedComponents.Remove(installedComponents.Length - 1);
                }
                // Entries are wrapped in brackets as a JSON array of objects, for example
                // [{...},{...}].
                installedComponents = "[" + installedComponents + "]";

                // Offline install takes precedence over custom install; an update operation then
                // replaces the id with the queue's own action string.
                string UserActionId = installationItem.CurrentInstallationData.OfflineInstall
                            ? "143"
                            : (installationItem.CurrentInstallationData.CustomInstall
                            ? "4"
                            : "3");

                if (installationItem.CurrentInstallationData.UpdateOperation)
                {
                    UserActionId = installationItem.PrinterItem.QueueToInstall.GetUserActionString();
                }
                // Each key is added once, so Dictionary.Add does not throw here.
                var PropertiesD = new Dictionary<string, string>();
                PropertiesD.Add("ProductModel", installationItem.PrinterItem.ModelName);
                PropertiesD.Add("UserActionId", UserActionId);
                PropertiesD.Add("DriverDefaults", installationItem.DefaultInstallFlagForTelemetry);
                PropertiesD.Add("InstalledComponents", installedComponents);
                PropertiesD.Add("DriverType", driverType);
                PropertiesD.Add("DriverPDL", driverPDL);
                PropertiesD.Add("DriverPort", driverPort);

                xTelemetry.TrackEvent("Install", PropertiesD);
                // Flush runs on the thread pool and is waited on for up to 5000 ms; false means it
                // was still running, and it carries on in the background. An exception from Flush
                // reaches Wait as an AggregateException and is logged by the catch.
                bool result = Task.Run(() =>
                {
                    xTelemetry.Flush();
                })
            .Wait(5000);
                TalriraLogger.Instance.LogMessage($"TelemetryService TrackInstallationEvent Flush completed with result {result}");
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"TelemetryService TrackInstallationEvent Flush completed with exception {e}");
            }
            // Cleared after the try/catch so the flag drops whether the event was sent or failed.
            installationItem.TelemetryInprogress = false;
        }

        /// <summary>
        /// Sends telemetry when user lands in registration screen and do some UI act
        /// </summary>
        public void TrackRegistration()
        {

            // Fire and forget: the caller does not wait, and this method never observes the task
            // or any exception it raises.
            Task.Run(() =>
            {
                xTelemetry.TrackEvent("Pageview", new Dictionary<string, string> { { "UserActionId", "9" }, { "ScreenNameId", "31" } });
                xTelemetry.Flush();
            });
        }
    }
}
