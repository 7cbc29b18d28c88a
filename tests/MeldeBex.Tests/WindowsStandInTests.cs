/*
 * Exercises PrileRen's Installation calls for drivers, ports and queues and reads the results back
 * through InstallationHelper and RegistryHelper. Each test gets a fresh DRADATIA_WINSTATE folder
 * and a temporary folder holding an INF that names DriverName and its hardware ID. Dispose
 * restores the variable and deletes both folders. The WindowsState collection is shared with
 * ConsoleTests, so the two classes never swap the variable under each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Microsoft.Win32;
using PrileRen;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// PrileRen's driver, port and queue installation, run through the stand-ins for Windows
    /// (stubs/: WMI, registry, winspool, pnputil, the PowerShell cmdlets), each test on a fresh
    /// stand-in state folder.
    /// </summary>
    [Collection("WindowsState")]
    public class WindowsStandInTests : IDisposable
    {
        private const string DriverName = "Obrefen Stand-In V4 PS";

        private readonly string _previousState = Environment.GetEnvironmentVariable("DRADATIA_WINSTATE");
        private readonly string _state = Directory.CreateTempSubdirectory("winstate").FullName;
        private readonly string _inf;

        public WindowsStandInTests()
        {
            Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", _state);
            string driverFolder = Directory.CreateTempSubdirectory("driver").FullName;
            _inf = Path.Combine(driverFolder, "x4stand.inf");
            File.WriteAllText(_inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\nClassVer=4.0\r\nDriverVer=01/15/2025,7.120.4.0\r\n\r\n[Models.NTamd64]\r\n\"" + DriverName + "\" = DriverInstall, WSDPRINT\\ObrefenStandIn\r\n");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", _previousState);
            Directory.Delete(_state, true);
            Directory.Delete(Path.GetDirectoryName(_inf), true);
        }

        private static PSObject FindQueue(string name)
        {
            // FirstOrDefault gives null once the queue is gone, which the delete test relies on.
            return InstallationHelper.GetInstalledPrinterQueues().FirstOrDefault(q => q.Properties["Name"].Value.ToString() == name);
        }

        [Fact]
        public void Telemetry_ConstructsFromThisMachine()
        {
            Telemetry telemetry = new Telemetry();

            // The ID must have been computed on this machine rather than left as "unhashed".
            Assert.NotEqual("unhashed", telemetry.InstallationID);
            Assert.Contains("statusType=0.", telemetry.DebugInfo);
        }

        [Fact]
        public void AddPrinterDriver_DriverIsListedWithInfVersion()
        {
            // AddDriverToStore returns an int and AddPrinterDriver a uint; zero means success for
            // both.
            Assert.Equal(0, Installation.AddDriverToStore(_inf, false));
            Assert.Equal(0u, Installation.AddPrinterDriver(DriverName, 4, _inf));

            Tuple<string, ulong, bool> driver = InstallationHelper.GetInstalledPrinterDriversList().Single(d => d.Item1 == DriverName);
            // The listed version is packed into a ulong, and GetVersionfromUlong turns it back
            // into the INF's DriverVer of 7.120.4.0.
            Assert.Equal(new Version(7, 120, 4, 0), InstallationHelper.GetVersionfromUlong(driver.Item2));
            Assert.True(driver.Item3);
        }

        [Fact]
        public void AddPortAndQueue_QueueIsListedWithItsPortAndPnPData()
        {
            Assert.Equal(0u, Installation.AddPrinterDriver(DriverName, 4, _inf));

            Assert.True(Installation.AddPort("IP_127.0.0.9", "127.0.0.9", out string error), error);
            Assert.True(Installation.AddQueue("Stand-In Queue", DriverName, "IP_127.0.0.9", "ObrefenStandIn"));

            PSObject queue = FindQueue("Stand-In Queue");
            Assert.NotNull(queue);
            Assert.Equal("IP_127.0.0.9", queue.Properties["PortName"].Value);
            Assert.Equal(DriverName, queue.Properties["DriverName"].Value);
            // The hardware ID stored with the queue is the INF's prefix in lower case, joined to
            // the ID passed to AddQueue.
            Assert.Equal(@"wsdprint\ObrefenStandIn", RegistryHelper.GetRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Print\Printers\Stand-In Queue\PnpData", "HardwareID"));
        }

        [Fact]
        public void DeleteQueue_RemovesQueueAndIsFalseForMissingQueue()
        {
            Assert.Equal(0u, Installation.AddPrinterDriver(DriverName, 4, _inf));
            Assert.True(Installation.AddPort("IP_127.0.0.9", "127.0.0.9", out string error), error);
            Assert.True(Installation.AddQueue("Stand-In Queue", DriverName, "IP_127.0.0.9", "ObrefenStandIn"));

            Assert.True(Installation.DeleteQueue("Stand-In Queue"));

            Assert.Null(FindQueue("Stand-In Queue"));
            // Deleting the same queue a second time reports false instead of throwing.
            Assert.False(Installation.DeleteQueue("Stand-In Queue"));
        }
    }
}
