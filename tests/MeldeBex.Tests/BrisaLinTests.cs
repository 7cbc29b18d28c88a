using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BrisaLin;
using MiviRa;
using Newtonsoft.Json.Linq;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// BrisaLin's services as DRADATIAServices joins them, over the stand-in manifest that stubs/up
    /// serves at OBVOTOR (models "Zentra Alpha 3100", with scan, and "Zentra Beta 5200", V3 and V4
    /// drivers for PS and PCL6). The services read and write the Windows stand-in state.
    /// </summary>
    [Collection("WindowsState")]
    public class BrisaLinTests
    {
        private const string AlphaOid = "1.3.6.1.4.1.253.8.62.1.1";
        private const string BetaOid = "1.3.6.1.4.1.641.2.1.1";

        private static DRADATIAServices Services()
        {
            return new DRADATIAServices(RUNMODE.ConsoleMode, null, null);
        }

        /// <summary>
        /// A printer of the model with that sysObjectID at the address, as discovery hands it on.
        /// </summary>
        private static PrinterItem Printer(IXSSServices services, string sysObjectId, string address)
        {
            var device = new DeviceInfo(DiscoveryTypes.DT_SNMP) { SysObjId = sysObjectId, IPAddress = address, DNSAddress = address, Name = "BrisaLin test " + address };
            var printer = new PrinterItem(services, device);
            printer.SetModelInfo(services.Manifest.GetPrinterDefinitionForModel(sysObjectId, null));
            return printer;
        }

        /// <summary>
        /// Both models recommend V4 PCL6, their first driver; a V3 PS recommendation, last in the
        /// manifest's order, is followed as well.
        /// </summary>
        [Theory]
        [InlineData(AlphaOid, "Obrefen Zentra Alpha 3100")]
        [InlineData(BetaOid, "Obrefen Zentra Beta 5200")]
        public void DriverSelectionPicksTheModelsRecommendedDriver(string sysObjectId, string driverName)
        {
            var services = Services();
            var printer = Printer(services, sysObjectId, "127.0.0.9");

            Assert.Equal(driverName + " V4 PCL6", services.DriverSelectionService.ChooseDriver(printer).Name);

            printer.RecommendedPlatformVersion = PlatformVersion.V3;
            printer.RecommendedPDL = PDL.PS;
            Assert.Equal(driverName + " PS", services.DriverSelectionService.ChooseDriver(printer).Name);
        }

        [Theory]
        [InlineData(PlatformVersion.V3, PDL.PS)]
        [InlineData(PlatformVersion.V3, PDL.PCL6)]
        [InlineData(PlatformVersion.V4, PDL.PS)]
        [InlineData(PlatformVersion.V4, PDL.PCL6)]
        public void DriverSelectionHonoursTheRequestedPlatformAndPdl(PlatformVersion platform, PDL pdl)
        {
            var services = Services();
            IInstallationItem item = services.InstallationService.InitializeInstallationItem(Printer(services, BetaOid, "127.0.0.9"));
            item.CurrentInstallationData.PlatformToInstall = platform;
            item.CurrentInstallationData.PDLToInstall = pdl;

            IDriverItem driver = services.DriverSelectionService.SelectChosenDriver(item);

            Assert.Equal(platform, driver.PlatformVersion);
            Assert.Equal(pdl, driver.DriverPdl);
        }

        [Fact]
        public void DriverSelectionFallsBackToTheRecommendedDriverForAPdlTheModelLacks()
        {
            var services = Services();
            var printer = Printer(services, BetaOid, "127.0.0.9");
            IInstallationItem item = services.InstallationService.InitializeInstallationItem(printer);
            item.CurrentInstallationData.PDLToInstall = PDL.PCLm;

            Assert.Equal(services.DriverSelectionService.ChooseDriver(printer).Name, services.DriverSelectionService.SelectChosenDriver(item).Name);
        }

        [Fact]
        public void CapabilitiesReportTheModelsPdlsPlatformsAndScan()
        {
            var services = Services();
            var beta = new InstallationCapabilitiesData(services, Printer(services, BetaOid, "127.0.0.9"));
            var alpha = new InstallationCapabilitiesData(services, Printer(services, AlphaOid, "127.0.0.9"));

            Assert.Equal(new[] { PDL.PS, PDL.PCL6 }, beta.V3Data.SupportedPDLs.OrderBy(p => (int)p));
            Assert.Equal(new[] { PDL.PS, PDL.PCL6 }, beta.V4Data.SupportedPDLs.OrderBy(p => (int)p));
            Assert.False(beta.IsOnlyV3GPD);
            Assert.False(beta.IsScanSupported);
            Assert.True(beta.DoesDeviceSupportPS);
            Assert.True(alpha.IsScanSupported);
        }

        /// <summary>
        /// Runs the test against an empty Windows stand-in state of its own, so queues that other
        /// tests leave behind do not count, and the queues and drivers it adds do not stay.
        /// </summary>
        private static void InFreshWindowsState(Action<string> test)
        {
            string saved = Environment.GetEnvironmentVariable("DRADATIA_WINSTATE");
            string folder = Path.Combine(Path.GetTempPath(), "brisalin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", folder);
            try
            {
                test(folder);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", saved);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void QueueStatusOfAPrinterWithNoQueue()
        {
            InFreshWindowsState(folder =>
            {
                var services = Services();
                var printer = Printer(services, BetaOid, "127.0.0.2");
                services.QueueService.Initialize();
                services.QueueService.WaitForQueueDiscoveryToFinish();

                services.QueueStatus.AssociateQueues(printer, printer.PrinterModelInfoFromManifest);
                services.QueueStatus.CountQueues(printer, out int update, out int replace, out int choice, out int installed, out bool recommended, out bool component);

                Assert.Empty(printer.AllQueues);
                Assert.Equal(0, update + replace + choice + installed);
                Assert.Equal(ScanStatus.Unsupported, services.QueueStatus.GetScanStatus(printer));
            });
        }

        /// <summary>
        /// A queue on the model's V3 PCL6 driver at the manifest's version, while V4 is
        /// recommended: current, but on the older platform.
        /// </summary>
        [Fact]
        public void QueueStatusOfAPrinterWithAnInstalledQueue()
        {
            InFreshWindowsState(folder =>
            {
                const string driverName = "Obrefen Zentra Beta 5200 PCL6";
                string inf = Path.Combine(folder, "zbeta.inf");
                File.WriteAllText(inf, "[Version]\nDriverVer=11/20/2026,54.200\n[Obrefen.NTamd64]\n\"" + driverName + "\"=ZBETA,ZBETA\n");
                Assert.Equal(0u, Installation.AddPrinterDriver(driverName, 3, inf));
                Assert.True(Installation.AddPort("X_127_0_0_2", "127.0.0.2", out string error), error);
                Installation.AddQueue("Beta 5200 office", driverName, "X_127_0_0_2", "");

                var services = Services();
                // Waits for the helper service's start-up scan of the installed drivers, which the
                // queue status reads.
                services.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties();
                services.AutoAccept = true;
                services.IsPSAExtensionINFUpdatedNeeded = false;
                var printer = Printer(services, BetaOid, "127.0.0.2");
                services.QueueService.Initialize();
                services.QueueService.WaitForQueueDiscoveryToFinish();

                services.QueueStatus.AssociateQueues(printer, printer.PrinterModelInfoFromManifest);
                services.QueueStatus.CountQueues(printer, out int update, out int replace, out int choice, out int installed, out bool recommended, out bool component);

                IQueueItem queue = Assert.Single(printer.AllQueues);
                Assert.Equal("Beta 5200 office", queue.Name);
                Assert.Equal(driverName, queue.DriverName);
                Assert.Equal(QueueItemStatus.LegacyPlatform, queue.Status);
                Assert.Equal(1, choice);
            });
        }

        /// <summary>
        /// A quick install, as the program starts it, of a model whose driver package the server
        /// does not hold (a manifest copy names a missing file): the driver fails and the run ends
        /// in the state that the install-complete header reads as incomplete.
        /// </summary>
        [Fact]
        public void InstallWithAMissingDriverPackageCompletesWithErrors()
        {
            InFreshWindowsState(folder =>
            {
                string manifest = Path.Combine(folder, "ObvoTor.xml");
                File.WriteAllText(manifest, File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS"), "server", "ObvoTor.xml"))
                    .Replace("drivers/ZentraBeta5200_V4_PCL6_", "drivers/missing_"));
                string saved = Environment.GetEnvironmentVariable("OBVOTOR");
                Environment.SetEnvironmentVariable("OBVOTOR", manifest);
                DRADATIAServices services;
                try
                {
                    services = Services();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("OBVOTOR", saved);
                }
                IInstallationItem item = QuickInstallBeta(services);

                Assert.Equal(InstallationStatus.FAILURE, item.DriverStatus);
                Assert.Equal(InstallationState.COMPLETED_WITH_ERRORS, item.InstallationState);
            });
        }

        /// <summary>
        /// A quick install of Beta at 127.0.0.2, set up as the console's qi sets it up.
        /// </summary>
        private static IInstallationItem QuickInstallBeta(DRADATIAServices services)
        {
            services.AutoAccept = true;
            var printer = Printer(services, BetaOid, "127.0.0.2");
            printer.OnQuickInstall();
            IInstallationItem item = services.InstallationItem;
            item.CurrentInstallationData.InstallQueue = true;
            printer.DriverToInstall = services.DriverSelectionService.SelectChosenDriver(item);
            services.InstallationService.PerformInstallationOperation(item, _ => { });
            return item;
        }

        private const string BetaV4Pcl6 = "Obrefen Zentra Beta 5200 V4 PCL6";
        private const string BetaFax = "Obrefen Zentra Beta 5200 V4 PCL6 Fax";

        /// <summary>
        /// Services over a copy of the stand-in manifest, changed as given, in the test's folder.
        /// </summary>
        private static DRADATIAServices ServicesOverManifest(string folder, Action<XDocument> change)
        {
            XDocument manifest = XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("STUBS"), "server", "ObvoTor.xml"));
            change(manifest);
            string path = Path.Combine(folder, "ObvoTor.xml");
            manifest.Save(path);
            string saved = Environment.GetEnvironmentVariable("OBVOTOR");
            Environment.SetEnvironmentVariable("OBVOTOR", path);
            try
            {
                return Services();
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBVOTOR", saved);
            }
        }

        /// <summary>
        /// The manifest's driver entry with that name.
        /// </summary>
        private static XElement Driver(XDocument manifest, string name)
        {
            return manifest.Descendants("Name").First(n => n.Value == name).Parent;
        }

        /// <summary>
        /// Writes a package zip holding one file and returns its address.
        /// </summary>
        private static string Package(string path, string fileName, string text)
        {
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(fileName).Open()))
            {
                writer.Write(text);
            }
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Beta's V4 PCL6 driver comes in a package (a zip in the folder) whose INF also holds an
        /// extra driver, listed in the manifest after it with the same platform, PDL and package.
        /// </summary>
        private static DRADATIAServices ServicesWithAnExtraDriver(string folder)
        {
            string package = Package(Path.Combine(folder, "fax.zip"), "ZBetaFax.inf", "[Version]\nClass=Printer\nDriverVer=11/20/2026,7.3.1.0\nClassVer=4.0\n[Obrefen.NTamd64]\n\""
                + BetaV4Pcl6 + "\"=ZBETA,ZBETA\n\"" + BetaFax + "\"=ZBETA,ZBETA\n");
            return ServicesOverManifest(folder, manifest =>
            {
                XElement main = Driver(manifest, BetaV4Pcl6);
                main.Element("InfFile").Value = "ZBetaFax.inf";
                main.Element("x64Driver").Value = main.Element("x86Driver").Value = package;
                XElement extra = new XElement(main);
                extra.SetAttributeValue("Order", 5);
                extra.Element("Name").Value = BetaFax;
                main.AddAfterSelf(extra);
            });
        }

        [Fact]
        public void QuickInstallAddsTheModelsExtraDriver()
        {
            InFreshWindowsState(folder =>
            {
                var services = ServicesWithAnExtraDriver(folder);
                IInstallationItem item = QuickInstallBeta(services);

                Assert.Equal(InstallationStatus.SUCCESS, item.DriverStatus);
                Assert.Equal("7.3.1.0", InstallationHelper.GetInstalledVersion(BetaFax));
            });
        }

        /// <summary>
        /// An update to a new queue, as the update screen starts it, over an older main driver.
        /// </summary>
        [Fact]
        public void UpdateAddsTheModelsExtraDriver()
        {
            InFreshWindowsState(folder =>
            {
                string inf = Path.Combine(folder, "old.inf");
                File.WriteAllText(inf, "[Version]\nDriverVer=11/20/2026,7.3.0.0\n[Obrefen.NTamd64]\n\"" + BetaV4Pcl6 + "\"=ZBETA,ZBETA\n");
                Assert.Equal(0u, Installation.AddPrinterDriver(BetaV4Pcl6, 4, inf));
                var services = ServicesWithAnExtraDriver(folder);
                services.AutoAccept = true;
                var printer = Printer(services, BetaOid, "127.0.0.2");
                printer.OnUpdate(services.InstallationService.InitializeInstallationItem(printer).CurrentInstallationData);

                using (var completed = new ManualResetEventSlim())
                {
                    services.InstallationService.PrinterInstallationComplete += (s, a) => completed.Set();
                    services.InstallationService.PerformUpdateOperation(services.InstallationItem);
                    Assert.True(completed.Wait(120000));
                }

                Assert.Equal("7.3.1.0", InstallationHelper.GetInstalledVersion(BetaFax));
            });
        }

        /// <summary>
        /// Takes the place of the telemetry service's client: keeps the last event's properties
        /// and sends nothing.
        /// </summary>
        private class RecordedTelemetry : IXTelemetry
        {
            public Dictionary<string, string> Properties { get; private set; }
            public string InstallationID { get; }
            public string SessionID { get; set; }
            public string ApplicationName { get; set; }
            public string ApplicationVersion { get; set; }
            public bool WPPModeStatus { get; set; }
            public string ConnectionString { get; }
            public XElement Context { get; set; }

            public void TrackEvent(string eventType, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null)
            {
                Properties = properties;
            }

            public void Flush()
            {
            }
        }

        /// <summary>
        /// The Install event of a quick install whose driver package is missing, reported as the
        /// console reports it when the installation completes.
        /// </summary>
        [Fact]
        public void InstallEventListsTheFailedDriverInAJsonArray()
        {
            InFreshWindowsState(folder =>
            {
                var services = ServicesOverManifest(folder, manifest => Driver(manifest, BetaV4Pcl6).Element("x64Driver").Value = "drivers/missing.zip");
                var sent = new RecordedTelemetry();
                typeof(TelemetryService).GetField("xTelemetry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(services.TelemetryService, sent);
                IInstallationItem item = QuickInstallBeta(services);

                services.TelemetryService.TrackInstallationEvent(item);

                Assert.Contains(JArray.Parse(sent.Properties["InstalledComponents"]), c => (string)c["Name"] == BetaV4Pcl6);
            });
        }

        /// <summary>
        /// The store app's extension association, run again after the extension package changed
        /// (the manifest names a zip in the test's folder), installs the new extension. The
        /// download folder starts without an extracted extension, as on a first run.
        /// </summary>
        [Fact]
        public void ExtensionAssociationInstallsTheNewlyDownloadedExtension()
        {
            InFreshWindowsState(folder =>
            {
                string zip = Path.Combine(folder, "Extension.zip");
                string package = Package(zip, "Obrefen_PSA_Extn.inf", "[Version]\nClass=Extension\nDriverVer=11/20/2026,1.0.0.0\n");
                var services = ServicesOverManifest(folder, manifest => manifest.Root.Add(
                    new XElement("XPSEx64", new XAttribute("version", "1.0.0.0"), new XAttribute("min_os", "0"), "xpse/PrintAndScan.msixbundle"),
                    new XElement("PSAExtensionINF", new XAttribute("version", "2.0.0.0"), package)));
                services.AutoAccept = true;
                var printer = Printer(services, BetaOid, "127.0.0.2");
                printer.OnQuickInstall();
                string extracted = GlobalConstants.DownloadDirectory + "Extension";
                if (Directory.Exists(extracted))
                {
                    Directory.Delete(extracted, true);
                }
                services.InstallationService.PerformPSAExtensionINFInstallationOperation(services.InstallationItem, _ => { });
                Package(zip, "Obrefen_PSA_Extn.inf", "[Version]\nClass=Extension\nDriverVer=11/20/2026,2.0.0.0\n");

                services.InstallationService.PerformPSAExtensionINFInstallationOperation(services.InstallationItem, _ => { });

                Assert.Contains("2.0.0.0", PowerShellHelper.Instance.GetQueryResults("Get-WindowsDriver -All -Online").Select(d => Convert.ToString(d.Properties["Version"].Value)));
            });
        }

        /// <summary>
        /// An offline model as the printer list sets it up (SetModelInfo with true) and then lists
        /// it (SetModelInfo with false), after queue discovery has ended: it stays offline, gives an
        /// offline installation item and does not wait for queue discovery.
        /// </summary>
        [Fact]
        public void OfflinePrinterListedAgainStaysOffline()
        {
            var services = Services();
            services.QueueService.Initialize();
            services.QueueService.WaitForQueueDiscoveryToFinish();
            var printer = new PrinterItem(services, new DeviceInfo { SysObjId = BetaOid, IPAddress = "127.0.0.9", DNSAddress = "127.0.0.9" });
            XElement definition = services.Manifest.GetPrinterDefinitionForModel(BetaOid, null);
            printer.SetModelInfo(definition, true);

            printer.SetModelInfo(definition, false);

            Assert.True(printer.Offline);
            Assert.True(printer.IsQueueDiscoveryCompleted);
            Assert.True(services.InstallationService.InitializeInstallationItem(printer).CurrentInstallationData.OfflineInstall);
        }

        /// <summary>
        /// "Search again" while a discovery runs: StopDiscovery cancels the device and queue
        /// discoveries, and StartDeviceDiscovery starts both again. The new run starts, ends and
        /// reports the network's printers.
        /// </summary>
        [Fact]
        public void DiscoveryStoppedWhileRunningStartsAgainAndReportsItsPrinters()
        {
            var services = Services();
            IDeviceDiscoveryService discovery = services.DeviceDiscoveryService;
            var found = new ConcurrentQueue<string>();
            discovery.PrinterDiscovered += (s, a) => found.Enqueue(a.PrinterItem.deviceInfo.IPAddress);
            Assert.True(discovery.Initialize(null));
            services.QueueService.Initialize();
            discovery.Cancel();
            services.QueueService.Cancel();
            found.Clear();

            using (var ended = new AutoResetEvent(false))
            {
                Assert.True(discovery.Initialize(ended));
                services.QueueService.Initialize();
                Assert.True(ended.WaitOne(60000));
            }

            Assert.Contains("127.0.0.1", found);
        }

        /// <summary>
        /// Installs the model's V3 PCL6 driver and, on a TCP/IP port to the address, the named
        /// queue.
        /// </summary>
        private static void AddBetaQueue(string folder, string port, string address, string queue)
        {
            const string driverName = "Obrefen Zentra Beta 5200 PCL6";
            string inf = Path.Combine(folder, "zbeta.inf");
            File.WriteAllText(inf, "[Version]\nDriverVer=11/20/2026,54.200\n[Obrefen.NTamd64]\n\"" + driverName + "\"=ZBETA,ZBETA\n");
            Assert.Equal(0u, Installation.AddPrinterDriver(driverName, 3, inf));
            Assert.True(Installation.AddPort(port, address, out string error), error);
            Installation.AddQueue(queue, driverName, port, "");
        }

        private static IQueueService DiscoverQueues(DRADATIAServices services)
        {
            services.QueueService.Initialize();
            services.QueueService.WaitForQueueDiscoveryToFinish();
            return services.QueueService;
        }

        /// <summary>
        /// Queue discovery started again after a run has ended: a wait that follows at once waits
        /// for the new run, which lists the installed queue.
        /// </summary>
        [Fact]
        public void QueueDiscoveryStartedAgainIsWaitedFor()
        {
            InFreshWindowsState(folder =>
            {
                AddBetaQueue(folder, "X_127_0_0_2", "127.0.0.2", "Beta 5200 office");
                IQueueService queues = DiscoverQueues(Services());

                queues.Initialize();
                queues.WaitForQueueDiscoveryToFinish();

                Assert.Contains(queues.GetCurrentlyInstalledPrintQueues(), q => q.QueueName == "Beta 5200 office");
            });
        }

        /// <summary>
        /// A TCP/IP port that WMI lists without a host address makes the queue scan fail: the run
        /// still ends, so a wait for it returns.
        /// </summary>
        [Fact]
        public void QueueDiscoveryThatFailsStillEnds()
        {
            InFreshWindowsState(folder =>
            {
                Assert.True(Installation.AddPort("X_unknown", null, out string error), error);
                var services = Services();
                services.QueueService.Initialize();

                Assert.True(Task.Run(() => services.QueueService.WaitForQueueDiscoveryToFinish()).Wait(30000));
                Assert.False(services.QueueService.QueueDiscoveryInProgress);
            });
        }

        /// <summary>
        /// A queue on a WSD port with the model's own driver (not the IPP class driver): its address
        /// comes from the Bidi query (here the port's host address), and it is listed.
        /// </summary>
        [Fact]
        public void QueueOnAWsdPortWithTheModelsDriverIsListed()
        {
            InFreshWindowsState(folder =>
            {
                AddBetaQueue(folder, "WSD-5e2b1c7a", "127.0.0.2", "Beta 5200 WSD");

                IQueueService queues = DiscoverQueues(Services());

                Assert.Contains(queues.GetCurrentlyInstalledPrintQueues(), q => q.QueueName == "Beta 5200 WSD");
            });
        }

        /// <summary>
        /// A printer that only shares the device name of the queue's printer (another product at
        /// another address) does not get the queue.
        /// </summary>
        [Fact]
        public void QueueDoesNotGoToAnotherPrinterOfTheSameName()
        {
            InFreshWindowsState(folder =>
            {
                AddBetaQueue(folder, "X_127_0_0_2", "127.0.0.2", "Beta 5200 office");
                var services = Services();
                services.InstallationHelperService.GetInstalledObrefenIPPPrintQueueProperties();
                services.AutoAccept = true;
                services.IsPSAExtensionINFUpdatedNeeded = false;
                var printer = Printer(services, BetaOid, "127.0.0.1");
                printer.deviceInfo.Name = "ZENTRA-BETA";
                DiscoverQueues(services);

                services.QueueStatus.AssociateQueues(printer, printer.PrinterModelInfoFromManifest);

                Assert.Empty(printer.AllQueues);
            });
        }
    }
}
