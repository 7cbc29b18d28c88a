/*
 * Drives the console through MeldeBexConsoleRunner.Run with Console.Out, Error and In swapped for
 * in-memory writers and readers. Each test then checks the printed text, and the queues and
 * drivers that InstallationHelper lists afterwards. The constructor and Dispose give each test its
 * own temporary folder in DRADATIA_WINSTATE. Sharing the WindowsState collection with
 * WindowsStandInTests keeps xUnit from running the two classes at once while this process-wide
 * variable points at one folder. Tests that need a queue already present make it first, either
 * with an earlier console run or through AddBetaOfficeQueue.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using BrisaLin;
using MeldeBex.Console;
using PrileRen;
using PrileRen.Enums;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// The console's commands, run through MeldeBexConsoleRunner as the program's start runs them,
    /// against the stand-ins that stubs/up starts.
    /// </summary>
    [Collection("WindowsState")]
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// Read when xUnit creates the instance, which it does once per test, so Dispose can put
        /// back the value that was there before.
        /// </summary>
        private readonly string _previousState = Environment.GetEnvironmentVariable("DRADATIA_WINSTATE");
        private readonly string _state = Directory.CreateTempSubdirectory("winstate").FullName;

        public ConsoleTests()
        {
            Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", _state);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRADATIA_WINSTATE", _previousState);
            Directory.Delete(_state, true);
        }

        /// <summary>
        /// Out and Error share one writer, so the returned text mixes errors with normal output in
        /// the order they were written. Input comes from the given string, and once it is used up a
        /// read gets null, which is how a prompt meets the end of input. The finally block restores
        /// all three streams even when Run throws, so later tests write to the real console.
        /// </summary>
        internal static string RunWithInput(string input, out int exitCode, params string[] args)
        {
            var output = new StringWriter();
            TextWriter previous = System.Console.Out;
            TextWriter previousError = System.Console.Error;
            TextReader previousInput = System.Console.In;
            System.Console.SetOut(output);
            System.Console.SetError(output);
            System.Console.SetIn(new StringReader(input));
            try
            {
                exitCode = MeldeBexConsoleRunner.Run(args);
            }
            finally
            {
                System.Console.SetOut(previous);
                System.Console.SetError(previousError);
                System.Console.SetIn(previousInput);
            }
            return output.ToString();
        }

        internal static string Run(params string[] args) => RunWithInput("", out _, args);

        private static PSObject Queue(string name)
        {
            // SingleOrDefault gives null when no queue has the name and throws if two do.
            return InstallationHelper.GetInstalledPrinterQueues().SingleOrDefault(q => q.Properties["Name"].Value.ToString() == name);
        }

        [Fact]
        public void VersionPrintsApplicationAndManifestVersions()
        {
            // STUBS names the folder holding the served manifest, and the version printed after
            // the dash must appear somewhere in that file.
            string manifest = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS"), "server", "ObvoTor.xml"));
            string output = Run("--version");
            Assert.Contains("Version: 2.5.10.0 - ", output);
            string manifestVersion = output.Substring(output.IndexOf(" - ") + 3).Trim();
            Assert.False(string.IsNullOrEmpty(manifestVersion));
            Assert.Contains(manifestVersion, manifest);
        }

        [Fact]
        public void EulaPrintsTheServedText()
        {
            string output = Run("e");
            Assert.Contains("Loading Eula...", output);
            Assert.Contains("END USER LICENSE AGREEMENT", output);
        }

        [Fact]
        public void NoArgumentsPrintsHelp()
        {
            string output = Run();
            Assert.Contains("Usage:", output);
            Assert.Contains("qi", output);
            Assert.Contains("adi", output);
        }
    
        [Fact]
        public void DiscoveryPrintsBothPrintersAndTheInstalledQueue()
        {
            // Added before the run so the command has an installed queue to list.
            AddBetaOfficeQueue();

            string output = Run("d");

            Assert.Contains("ModelName       :Zentra Alpha 3100", output);
            Assert.Contains("IpAndQueueNames :- 127.0.0.1", output);
            Assert.Contains("- Beta Office", output);
            Assert.Contains("ModelName       :Zentra Beta 5200", output);
            Assert.EndsWith("Discovery Completed...!", output.Trim());
        }

        /// <summary>
        /// A queue for the second printer, on a port for its address, as an earlier install
        /// leaves it.
        /// </summary>
        private void AddBetaOfficeQueue()
        {
            string inf = Path.Combine(_state, "zbeta.inf");
            // The quoted model name in the INF matches the driver name passed to AddPrinterDriver,
            // and the hardware ID after USBPRINT\ is the one given to AddQueue below.
            File.WriteAllText(inf, "[Version]\r\nClass=Printer\r\nClassVer=4.0\r\nDriverVer=11/20/2026,7.3.1.0\r\n\r\n[Obrefen.NTamd64]\r\n\"Obrefen Zentra Beta 5200 V4 PCL6\" = Install, USBPRINT\\ZentraBeta\r\n");
            Assert.Equal(0u, Installation.AddPrinterDriver("Obrefen Zentra Beta 5200 V4 PCL6", 4, inf));
            Assert.True(Installation.AddPort("IP_127.0.0.2", "127.0.0.2", out string error), error);
            Assert.True(Installation.AddQueue("Beta Office", "Obrefen Zentra Beta 5200 V4 PCL6", "IP_127.0.0.2", "ZentraBeta"));
        }

        [Fact]
        public void DiscoveryListsQueuesFoundAfterDeviceDiscoveryEnds()
        {
            AddBetaOfficeQueue();
            var services = new DRADATIAServices(RUNMODE.ConsoleMode, null, null);
            var helper = new DeviceDiscoveryHelper(services);
            var output = new StringWriter();
            // Wrapped so that writes made while discovery runs are serialized, and so the check
            // below can lock the same object.
            TextWriter console = TextWriter.Synchronized(output);
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(console);
            try
            {
                using (var ended = new ManualResetEventSlim())
                {
                    helper.InitiateDeviceDiscoveryAsync();
                    services.DeviceDiscoveryService.PrinterDiscoveryComplete += (s, a) => ended.Set();
                    // Waits up to 60 seconds for PrinterDiscoveryComplete, and queue discovery
                    // starts only after that.
                    Assert.True(ended.Wait(60000));
                }
                // The output is polled for up to 10 seconds after this call instead of being read
                // once; on timeout the captured text becomes the failure message.
                helper.InitiateQueueDiscovery();

                // The synchronized writer locks on itself while it writes.
                Assert.True(SpinWait.SpinUntil(() => { lock (console) { return output.ToString().Contains("- Beta Office"); } }, 10000), output.ToString());
            }
            finally
            {
                System.Console.SetOut(previous);
            }
        }

        [Fact]
        public void QuickInstallInstallsTheRecommendedDriverAndQueue()
        {
            // No queue exists beforehand; the queue name checked below begins with the device name
            // that MiviRaTests reads from the printer at 127.0.0.2.
            string output = Run("qi", "-target", "127.0.0.2");

            PSObject queue = Queue("ZENTRA-BETA PCL6");
            Assert.NotNull(queue);
            Assert.Equal("Obrefen Zentra Beta 5200 V4 PCL6", queue.Properties["DriverName"].Value);
            Assert.Contains(InstallationHelper.GetInstalledPrinterDriversList(), d => d.Item1 == "Obrefen Zentra Beta 5200 V4 PCL6");
            Assert.Contains("Installation Summary:", output);
            Assert.Contains("Driver Name        :Obrefen Zentra Beta 5200 V4 PCL6", output);
            Assert.Contains("Queue Name         :ZENTRA-BETA PCL6", output);
            Assert.DoesNotContain("Error :", output);
        }

        [Fact]
        public void QuickInstallRefusesBadAddresses()
        {
            // A malformed address is refused with a nonzero exit code. A well-formed address with
            // no printer behind it gets a not-found message. Neither run leaves a queue behind.
            Assert.Contains("Invalid form of address.", RunWithInput("", out int exitCode, "qi", "-target", "printer..x"));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Unable to find any printer associated with 127.0.0.9", Run("qi", "-target", "127.0.0.9"));
            Assert.Empty(InstallationHelper.GetInstalledPrinterQueues());
        }

        [Fact]
        public void AdvancedInstallUsesTheChosenPlatformPdlAndName()
        {
            // With -type v3 the driver picked lacks the V4 in its name that the quick install's
            // driver has. If no queue named Office is made, Queue returns null and this line
            // throws rather than failing an assert.
            Run("adi", "-target", "127.0.0.2", "-type", "v3", "-pdl", "pcl6", "-name", "Office");

            Assert.Equal("Obrefen Zentra Beta 5200 PCL6", Queue("Office").Properties["DriverName"].Value);
        }

        [Fact]
        public void AdvancedInstallRenamesATakenNameAndFallsBackFromUnsupportedOptions()
        {
            Run("adi", "-target", "127.0.0.2", "-type", "v3", "-pdl", "pcl6", "-name", "Office");

            // "no" answers the prompt about the taken name. The pclm request is refused for this
            // printer, and -s adds the scanner line to the summary.
            string output = RunWithInput("no\n", out _, "adi", "-target", "127.0.0.1", "-type", "v4", "-pdl", "pclm", "-name", "Office", "-s");

            Assert.Contains("Queue Name Already exist", output);
            Assert.Contains("shall not support PDL option 'pclm'", output);
            Assert.Contains("Scanner Name       :Obrefen Scanner Management Utility", output);
            // Single also requires that exactly one queue besides Office was added, and that queue
            // carries the V4 PCL6 driver.
            PSObject queue = InstallationHelper.GetInstalledPrinterQueues().Single(q => q.Properties["Name"].Value.ToString() != "Office");
            Assert.Equal("Obrefen Zentra Alpha 3100 V4 PCL6", queue.Properties["DriverName"].Value);
        }

        [Fact]
        public void AdvancedInstallMakesANameWhenATakenNameMeetsTheEndOfInput()
        {
            Run("adi", "-target", "127.0.0.2", "-type", "v3", "-pdl", "pcl6", "-name", "Office");

            // Run supplies no input, so the prompt about the taken name reads end of input and the
            // console makes up a name itself.
            string output = Run("adi", "-target", "127.0.0.1", "-type", "v4", "-pdl", "pcl6", "-name", "Office");

            Assert.Contains("Application shall automatically generate valid queuename", output);
            Assert.Equal(2, InstallationHelper.GetInstalledPrinterQueues().Count());
        }
    }
}
