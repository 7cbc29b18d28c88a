/*
 * Covers PrileRen parts that need no installed printers. These are downloads served by
 * LoopbackHttpServer, address-literal checks, the logger's file output across resets, failed
 * appends and process exit, and Telemetry's configuration and PowerShell use. The helper classes
 * at the end watch side channels: IOExceptionTraces reads Trace output, ConfigurationParseErrors
 * listens to the Application Insights event source, and LoopbackHttpServer serves one fixed body.
 * The logger tests change DRADATIA_LOG and reset the process-wide logger, so each restores the
 * earlier value and starts a fresh logger in its finally block.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrileRen;
using Xunit;

namespace MeldeBex.Tests
{
    public class PrileRenTests
    {
        [Fact]
        public void LoadFileFromUri_SavesFileServedOnLoopback()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                using (var server = new LoopbackHttpServer("driver package"))
                {
                    // The server answers any path with its body, so the file name in the URL is
                    // arbitrary. The server is disposed before the file is read, so the download
                    // must be complete when LoadFileFromUri returns.
                    Assert.True(NetworkHelper.LoadFileFromUri(server.Url + "pkg.txt", target));
                }
                Assert.Equal("driver package", File.ReadAllText(target));
            }
            finally
            {
                File.Delete(target);
            }
        }

        [Fact]
        public void LoadFileFromUri_ReturnsFalseWhenNothingAnswers()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                Assert.False(NetworkHelper.LoadFileFromUri($"http://127.0.0.1:{LoopbackHttpServer.FreePort()}/pkg.txt", target));
            }
            finally
            {
                // File.Delete does nothing when the file was never created.
                File.Delete(target);
            }
        }

        /// <summary>
        /// The console's -target check is IPHelper.isValidIP.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("0.0.0.0", true)]
        [InlineData("255.255.255.255", true)]
        [InlineData("fe80::1", true)]
        [InlineData("[2001:db8::5]", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("192.168.01.1", false)]
        [InlineData("192.168.0", false)]
        [InlineData("192.168.0.1.5", false)]
        [InlineData("fe80::1%eth0", false)]
        public void IsValidIP_AcceptsOnlyAddressLiterals(string address, bool valid)
        {
            // The rejected cases are an octet above 255, a zero-padded octet, three or five parts,
            // and an IPv6 zone suffix; a bracketed IPv6 literal is accepted.
            Assert.Equal(valid, IPHelper.isValidIP(address));
        }

        /// <summary>
        /// Sets DRADATIA_LOG ("log" or unset) and starts a new logger, as a start does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartLogger(string value)
        {
            // The variable is set before Reset, so the logger that Instance hands out next starts
            // under the new value.
            Environment.SetEnvironmentVariable("DRADATIA_LOG", value);
            TalriraLogger.Reset();
            TalriraLogger.Instance.LogMessage("PrileRenTests::StartLogger");
        }

        /// <summary>
        /// The log file that holds the text, or null.
        /// </summary>
        private static string LogFileWith(string text)
        {
            // Scans every DRADATIALog-*.log file under the common application data folder and
            // reads each one in full; it throws if the log folder does not exist.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrefen\DRADATIA\log\");
            return Directory.GetFiles(folder, "DRADATIALog-*.log").FirstOrDefault(f => File.ReadAllText(f).Contains(text));
        }

        [Fact]
        public void Logger_ConsoleEndsWithoutFlushAndShutdown()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MeldeBexConsole.dll"));
            start.ArgumentList.Add("v");
            start.Environment["DRADATIA_LOG"] = "log";
            // With no manifest the command fails and the console prints its help, skipping Cleanup.
            start.Environment["OBVOTOR"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            using (Process console = Process.Start(start))
            {
                // Standard output is read asynchronously before waiting, so a full pipe cannot
                // stall the child. If the child has not exited within 30 seconds, its process tree
                // is killed before the assert fails.
                Task<string> output = console.StandardOutput.ReadToEndAsync();
                bool ended = console.WaitForExit(30000);
                if (!ended)
                {
                    console.Kill(true);
                }
                Assert.True(ended);
                Assert.Contains("Usage:", output.Result);
            }
        }

        [Fact]
        public void Logger_KeepsWritingWhenTheInstanceBeforeResetIsCollected()
        {
            string previous = Environment.GetEnvironmentVariable("DRADATIA_LOG");
            string message = Guid.NewGuid().ToString();
            try
            {
                // Starting first with logging off and then with it on leaves the first instance
                // unreferenced once Reset replaces it.
                StartLogger(null);
                StartLogger("log");
                // StartLogger is kept out of line, so no local in this frame holds the replaced
                // logger and this collection can reclaim it before the next message is written.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                TalriraLogger.Instance.LogMessage(message);
                TalriraLogger.Instance.FlushAndShutdown();
                Assert.NotNull(LogFileWith(message));
            }
            finally
            {
                StartLogger(previous);
            }
        }

        [Fact]
        public void Logger_KeepsWritingAfterAnAppendFails()
        {
            string previous = Environment.GetEnvironmentVariable("DRADATIA_LOG");
            string first = Guid.NewGuid().ToString();
            string last = Guid.NewGuid().ToString();
            var failures = new IOExceptionTraces();
            try
            {
                StartLogger("log");
                TalriraLogger.Instance.LogMessage(first);
                string file = null;
                // Polls for the file holding the first message up to 100 times, 100 ms apart, so
                // for about 10 seconds.
                for (int i = 0; i < 100 && file == null; i++)
                {
                    Thread.Sleep(100);
                    file = LogFileWith(first);
                }
                Assert.NotNull(file);
                Trace.Listeners.Add(failures);
                // FileShare.None makes the logger's next append fail while this handle is open.
                // The listener is added only now, so it signals on that failure and not on
                // anything traced earlier.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    TalriraLogger.Instance.LogMessage("while another process holds the file");
                    Assert.True(failures.Seen.Wait(10000));
                }
                // Once the handle is released, the last message must still reach a file after
                // FlushAndShutdown.
                TalriraLogger.Instance.LogMessage(last);
                TalriraLogger.Instance.FlushAndShutdown();
                Assert.NotNull(LogFileWith(last));
            }
            finally
            {
                Trace.Listeners.Remove(failures);
                StartLogger(previous);
            }
        }

        [Fact]
        public void Telemetry_ParsesItsConfiguration()
        {
            // The listener exists before Telemetry is constructed, so any parse error raised
            // during construction is seen.
            using (var errors = new ConfigurationParseErrors())
            {
                new Telemetry();
                Assert.False(errors.Seen);
            }
        }

        private static int OpenRunspaces()
        {
            using (PowerShell ps = PowerShell.Create())
            {
                // Counts only runspaces in the Opened state. Both counts are taken the same way,
                // so a difference can come only from IsArm64Device.
                return ps.AddCommand("Get-Runspace").Invoke().Count(r => ((Runspace)r.BaseObject).RunspaceStateInfo.State == RunspaceState.Opened);
            }
        }

        [Fact]
        public void Telemetry_IsArm64DeviceClosesItsRunspace()
        {
            int before = OpenRunspaces();
            Telemetry.IsArm64Device();
            Assert.Equal(before, OpenRunspaces());
        }
    }

    /// <summary>
    /// Test helper: signals when an IOException is traced.
    /// </summary>
    internal sealed class IOExceptionTraces : TraceListener
    {
        public ManualResetEventSlim Seen { get; } = new ManualResetEventSlim();

        /// <summary>
        /// Ignored; the check runs on whole lines in WriteLine.
        /// </summary>
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            if (message != null && message.Contains("IOException"))
            {
                // Stays set once set, so a later wait returns at once.
                Seen.Set();
            }
        }
    }

    /// <summary>
    /// Test helper: notes Application Insights reporting a configuration it could not parse.
    /// </summary>
    internal sealed class ConfigurationParseErrors : EventListener
    {
        public bool Seen { get; private set; }

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Called for sources that already exist when the listener is made as well as for ones
            // created later, so the source is caught either way.
            if (source.Name == "Microsoft-ApplicationInsights-Core")
            {
                EnableEvents(source, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "ConfigurationFileCouldNotBeParsedError")
            {
                Seen = true;
            }
        }
    }

    /// <summary>
    /// Test helper: answers every GET on a free 127.0.0.1 port with the same body.
    /// </summary>
    internal sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _body;

        public string Url { get; }

        public LoopbackHttpServer(string body)
        {
            _body = Encoding.UTF8.GetBytes(body);
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves in the background until the listener is closed.
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system pick an unused port, which is read back and
            // then released for the caller to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    // After Dispose closes the listener this await throws, and the catch ends the
                    // loop; any other failure also stops serving.
                    HttpListenerContext context = await _listener.GetContextAsync();
                    context.Response.ContentLength64 = _body.Length;
                    await context.Response.OutputStream.WriteAsync(_body, 0, _body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
