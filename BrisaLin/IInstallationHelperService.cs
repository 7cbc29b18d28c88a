/*
 * Helper operations on the local system that the other services share. It tracks installed Obrefen
 * printer drivers and IPP queue properties, maps driver names to a PDL, a platform version and
 * whether the driver is generic, and installs the MS IPP class driver and print queues. It also
 * reports desktop app, store app and PSA extension INF versions.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Xml.Linq;
using MiviRa;
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IInstallationHelperService
    {
        DesktopApplicationStatus? DesktopStatus { get; set; }
        List<Tuple<string, string, string, UInt64>> InstalledObrefenPrinterDrivers { get; }
        void RefreshInstalledObrefenPrinterDrivers();
        void UpdateInstalledObrefenPrinterDriversList(Tuple<string, string, string, UInt64> info, XElement modelinfo);
        bool CheckIfRequiredDriversInstalled(string modelName, XElement modelinfo);
        Dictionary<string, Tuple<string, string>> GetInstalledObrefenIPPPrintQueueProperties();
        void CheckAndUpdateInstalledObrefenIPPPrintQueueProperties();
        UInt64? CurrentlyInstalledDriverVersion(string DriverName);
        PDL GetPDLFromDriverName(string sDriverName);
        PlatformVersion GetPlatformVersionFromDriverName(string sDriverName);
        bool IsDriverGpd(string sDriverName);
        IinstalledDriverPDLQueueData GetInstalledDriverPDLAndQueueData(string ModelName, XElement modelinfo, DiscoveryTypes discoveryType);
        void Reset();
        bool InstallMSIPPClassDriver(IInstallationItem installationItem);
        Version VersionCurrentlyInstalled(string driverName);
        bool InstallPrintQueue(IInstallationItem installationItem);
        string GetInstalledDesktopApplicationVersion();
        String GetInstalledDesktopApplicationDebugtext();
        void SetInstalledDesktopApplicationVersion(string version);
        Tuple<string, PSObject> GetInstalledStoreAppVersion();
        bool IsXPSEFoundOnStore();
        bool IsXPSEOnStoreIsUpToDate();
        void CheckAndUpdateStoreAppVersion();
        /// <summary>
        /// DRADATIAServices ORs this with an Arm64 check to decide whether the environment supports
        /// IPP only, then passes that result to the manifest.
        /// </summary>
        bool GetWindowsProtectedModeStatus();
        /// <summary>
        /// DRADATIAServices compares this with the manifest's PSA extension INF version: when the
        /// manifest has store app info and the installed version is lower, an INF update is marked
        /// as needed.
        /// </summary>
        Version GetInstalledPSAExtensionINFVersion();
    }
}
