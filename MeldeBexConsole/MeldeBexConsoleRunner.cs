/*
 * Parses the console arguments with System.CommandLine into five subcommands: e, d, qi, adi and v.
 * Each subcommand's action builds a services object in the shared static field, sends a "Run"
 * telemetry event, does its work and then calls Cleanup to flush telemetry and shut down the
 * logger. Run drives this async pipeline synchronously and turns any escaping exception into an
 * error message, the help text and exit code 1. The static fields carry the cancellation token,
 * the current services object and the argument string that the telemetry event reports, so the
 * services object has to be assigned before SendRunEvent is called.
 */
using System;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.Console
{
    public static class MeldeBexConsoleRunner
    {
        /// <summary>
        /// Recreated on every Mainasync call, together with _cancelToken, which is the token the
        /// discovery wait observes.
        /// </summary>
        private static CancellationTokenSource _cts;
        private static CancellationToken _cancelToken;
        /// <summary>
        /// Each command handler assigns this field before it calls SendRunEvent and before Cleanup
        /// reads it, so while parsing it stays null.
        /// </summary>
        private static IXSSServices _dradaTiaServices = null;
        private static string _arguments = "/ARGS=";

        /// <summary>
        /// Returns the command's exit code, non-zero when parsing fails. Any exception thrown while
        /// parsing or running a command is printed to the error output, falls back to printing
        /// the help text and returns 1.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                // Result blocks the calling thread until the async pipeline finishes, and wraps
                // any fault in an AggregateException that the catch below handles.
                return Task.Run(async () => await Mainasync(args)).Result;
            }
            catch (Exception exception)
            {
                // GetBaseException unwraps the AggregateException from Result, so the innermost
                // message is printed instead of the wrapper's.
                System.Console.Error.WriteLine(exception.GetBaseException().Message);
                // Re-runs the whole pipeline with "-h", so the help text is printed after the
                // error message.
                Task.Run(async () => await Mainasync(new[] { "-h" })).Wait();
                return 1;
            }
        }
        private async static Task<int> Mainasync(string[] args)
        {
            _cts = new CancellationTokenSource();
            _cancelToken = _cts.Token;
            // With no arguments the help text is shown instead of a parse error.
            if (args.Count() == 0)
            {
                args = new string[] { "-h" };
            }
            if (args.Contains("--version"))
            {
                // Replace works on every argument and on substrings, so "--version" becomes "v",
                // the version subcommand. This rewrite runs before the arguments are added to the
                // telemetry string.
                args = args.Select(x => x.Replace("--version", "v")).ToArray();
            }
            _arguments += string.Join(" ", args);
            var rootcmd = new RootCommand("Meldebex console applications");
            AddEulaCommand(ref rootcmd);
            AddDiscoveryCommand(ref rootcmd);
            AddQuickInstallCommand(ref rootcmd);
            AddAdvancedInstallCommand(ref rootcmd);
            AddVersionCommand(ref rootcmd);
            // Subcommands must all be registered before Parse, because the parser only recognises
            // what is on rootcmd at that point.
            var parseResult = rootcmd.Parse(args);
            // Run returns the exit code given here.
            return await parseResult.InvokeAsync(new InvocationConfiguration { EnableDefaultExceptionHandler = false });
        }
        /// <summary>
        /// Fire-and-forget: the tracking task is not awaited, so it may still be running when
        /// Cleanup flushes. Must be called only after _dradaTiaServices is assigned; otherwise the null
        /// checks make it send nothing.
        /// </summary>
        private static void SendRunEvent()
        {
            // Tags the event with whether the process runs elevated.
            string userType = ProcessHelper.IsAppRunningAsAdmin() ? "Admin" : "User";
            var runContext = "Console";
            var eventParameters = new System.Collections.Generic.Dictionary<string, string>
            {
                { "RunContext", runContext },
                { "UserType", userType },
                { "UserActionId", "12" },
                { "DRADATIACon", _arguments }
            };
            Task.Run(() =>
            {
                _dradaTiaServices?.TelemetryService?.TrackEvent("Run", eventParameters, null);
                _dradaTiaServices?.TelemetryService?.Flush();
            });
        }
        private static void AddVersionCommand(ref RootCommand rootcmd)
        {
            var versionCmd = new Command("v", "Display the Application Version.");
            versionCmd.SetAction(async parseResult =>
            {
                await DisplayApplicationVersion();
                await Cleanup();
                return 0;
            });
            rootcmd.Subcommands.Add(versionCmd);
        }
        private static void AddEulaCommand(ref RootCommand rootcmd)
        {
            var eulaCmd = new Command("e", "Display the license aggrements.");
            eulaCmd.SetAction(async eula =>
            {
                await DisplayEula();
                await Cleanup();
                return 0;
            });
            rootcmd.Subcommands.Add(eulaCmd);
        }

        private static void AddDiscoveryCommand(ref RootCommand rootcmd)
        {
            var discoveryCmd = new Command("d", "Discover network printers and locally installed print queues.");
            discoveryCmd.SetAction(async discovery =>
            {
                await StartDiscovery();
                await Cleanup();
                return 0;
            });
            rootcmd.Subcommands.Add(discoveryCmd);
        }

        private static void AddQuickInstallCommand(ref RootCommand rootcmd)
        {
            var quickInstallCmd = new Command("qi", "Install the print queue with recommended values.");
            var quickIP = new Option<string>("-target") { Description = "Ipaddress or hostname of the printer.", Required = true };
            quickIP.Validators.Add(result =>
            {
                var argIp = result.GetValue(quickIP);
                // Skips the address check when the token that named the option contains "-h".
                if (!result.IdentifierToken.Value.Contains("-h"))
                {
                    if (!IPHelper.isValidIP(argIp))
                    {
                        // Adding an error makes the parse fail, so the action never runs and
                        // InvokeAsync returns a non-zero code.
                        result.AddError($"Argument '{result.IdentifierToken?.Value}' not recognized. Invalid form of address.");
                    }
                }
            });
            // The default factory makes -r false when omitted, so GetValue never sees a missing
            // value.
            var quickRegistration = new Option<bool>("-r") { Description = "Register the installed printer.", DefaultValueFactory = _ => false };
            quickInstallCmd.Add(quickIP);
            quickInstallCmd.Add(quickRegistration);
            quickInstallCmd.SetAction(async parseResult =>
            {
                string ipaddress = parseResult.GetValue(quickIP);
                bool register = parseResult.GetValue(quickRegistration);
                await StartQuickInstall(ipaddress, register);
                await Cleanup();
                return 0;
            });
            rootcmd.Subcommands.Add(quickInstallCmd);
        }
        private static void AddAdvancedInstallCommand(ref RootCommand rootcmd)
        {
            var advanceInstallCmd = new Command("adi", "Install the print queue with custom options.");
            var ipOpt = new Option<string>("-target") { Description = "Ipaddress or hostname of the printer.", Required = true };
            ipOpt.Validators.Add(result =>
            {
                var argIp = result.GetValue(ipOpt);
                if (!result.IdentifierToken.Value.Contains("-h"))
                {
                    if (!IPHelper.isValidIP(argIp))
                    {
                        result.AddError($"Argument '{result.IdentifierToken.Value}' not recognized. Invalid form of address.");
                    }
                }
            });
            advanceInstallCmd.Add(ipOpt);
            var platformVersionOpt = new Option<string>("-type") { Description = "Platform version. Supported values v4, v3", DefaultValueFactory = _ => "v4", Required = true };
            // Values outside this list, such as "v2", are rejected during parsing, before the
            // action runs.
            platformVersionOpt.AcceptOnlyFromAmong("v4", "v3");
            advanceInstallCmd.Add(platformVersionOpt);
            var pdlOpt = new Option<string>("-pdl") { Description = "Type of PDL. Supported values pcl6,ps,pclm.", DefaultValueFactory = _ => "ps", Required = true };
            pdlOpt.AcceptOnlyFromAmong("pcl6", "ps", "pclm");
            advanceInstallCmd.Add(pdlOpt);
            // This option has no default, so when it is omitted GetValue returns null and
            // StartAdvancedInstall leaves the queue name line out of its log message.
            var queuenameOpt = new Option<string>("-name") { Description = "Name of the print queue. Note: If the queue name already exist then the provided queue name will be changed by application." };
            advanceInstallCmd.Add(queuenameOpt);
            var installscanOpt = new Option<bool>("-s") { Description = "Install scan driver.", DefaultValueFactory = _ => false };
            advanceInstallCmd.Add(installscanOpt);
            var registerOpt = new Option<bool>("-r") { Description = "Register the installed printer.", DefaultValueFactory = _ => false };
            advanceInstallCmd.Add(registerOpt);
            advanceInstallCmd.SetAction(async parseResult =>
            {
                string ipaddress = parseResult.GetValue(ipOpt);
                string queuename = parseResult.GetValue(queuenameOpt);
                string platformVersion = parseResult.GetValue(platformVersionOpt);
                string pdl = parseResult.GetValue(pdlOpt);
                bool installscan = parseResult.GetValue(installscanOpt);
                bool register = parseResult.GetValue(registerOpt);
                await StartAdvancedInstall(ipaddress, queuename, platformVersion, pdl, installscan, register);
                await Cleanup();
                return 0;
            });
            rootcmd.Subcommands.Add(advanceInstallCmd);
        }
        private async static Task StartDiscovery()
        {
            // Discovery gets its services object first, because SendRunEvent and the discovery
            // helper both read it.
            _dradaTiaServices = new BrisaLin.DRADATIAServices(RUNMODE.ConsoleMode, null, null);
            SendRunEvent();
            var discoveryHelper = new DeviceDiscoveryHelper(_dradaTiaServices);
            System.Console.WriteLine("Discovering...!");
            TalriraLogger.Instance.LogMessage("MeldeBexConsole StartDiscovery");
            discoveryHelper.StartDeviceDiscovery();
            // StartDeviceDiscovery is not awaited; results come in while this fixed 30-second wait
            // runs. Cancelling _cancelToken would end the wait early with a TaskCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(30), _cancelToken);
            System.Console.WriteLine("Discovery Completed...!");
            TalriraLogger.Instance.LogMessage("MeldeBexConsole Discovery Completed...!");
        }

        private static Task DisplayApplicationVersion()
        {
            // Unlike the other handlers, this work runs on a thread-pool thread and the returned
            // task completes when it finishes.
            return Task.Run(() =>
            {
                _dradaTiaServices = new BrisaLin.DRADATIAServices(RUNMODE.ConsoleMode, null, null);
                SendRunEvent();
                var manifestVersion = _dradaTiaServices.Manifest.ManifestVersion;
                var appversion = new Version("2.5.10.0");
                System.Console.WriteLine($"Version: {appversion} - {manifestVersion}");
            });
        }
        private static Task DisplayEula()
        {
            System.Console.WriteLine("Loading Eula...");
            _dradaTiaServices = new BrisaLin.DRADATIAServices(RUNMODE.ConsoleMode, null, null);
            SendRunEvent();
            // Runs synchronously; the returned task is already complete once the download and
            // display return.
            EulaHelper.DownloadAndDisplayEula();

            return Task.CompletedTask;
        }
        private static Task StartQuickInstall(string ipaddress, bool register)
        {

            // The options are echoed to the console and to the log before the services object
            // exists, so this happens even if construction throws.
            string logMessage = $"Quick Install Called with following options:\n\tIPAddress: {ipaddress}\n\tRegister: {register}";
            System.Console.WriteLine(logMessage);
            TalriraLogger.Instance.LogMessage("MeldeBexConsole " + logMessage);
            _dradaTiaServices = new BrisaLin.DRADATIAServices(RUNMODE.ConsoleMode, null, null);
            SendRunEvent();
            DriverInstallationHelper helper = new DriverInstallationHelper(_dradaTiaServices);
            helper.QuickInstall(ipaddress, register);
            return Task.CompletedTask;
        }
        private static Task StartAdvancedInstall(string ipaddress, string queuename, string platformVersion, string pdl, bool installscan, bool register)
        {

            // The "Queue Name" line and its trailing tab are inserted only when a name was given,
            // so the log does not show an empty entry.
            var queueNameInfo = (string.IsNullOrEmpty(queuename)) ? "" : $"Queue Name: {queuename}\n\t";
            string logMessage = $"Advance Install Called with following options:\n\tIPAddress: {ipaddress}\n\t{queueNameInfo}Platform Version: {platformVersion}\n\t" +
                $"Pdl: {pdl}\n\tInstall Scan: {installscan}\n\tRegister: {register}";
            System.Console.WriteLine(logMessage);
            TalriraLogger.Instance.LogMessage("MeldeBexConsole " + logMessage);
            _dradaTiaServices = new BrisaLin.DRADATIAServices(RUNMODE.ConsoleMode, null, null);
            // The run event is sent before the IPP-only check, so even a refused command is
            // reported.
            SendRunEvent();
            // In an IPP-only environment the command only prints a message. It still completes
            // normally, so the action returns 0.
            if (_dradaTiaServices.IsIPPOnlySupportedEnvironment())
            {
                TalriraLogger.Instance.LogMessage("IPP Only supported environment doesn't support this command");
                System.Console.WriteLine("IPP Only supported environment doesn't support this command");
                return Task.CompletedTask;
            }
            DriverInstallationHelper helper = new DriverInstallationHelper(_dradaTiaServices);
            helper.AdvancedInstall(ipaddress, queuename, platformVersion, pdl, installscan, register);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Shared teardown for every subcommand: it flushes any pending telemetry first and then
        /// shuts the logger down. Later log calls in the same process therefore come after the
        /// shutdown.
        /// </summary>
        private static Task Cleanup()
        {
            _dradaTiaServices?.TelemetryService?.Flush();
            TalriraLogger.Instance.FlushAndShutdown();
            return Task.CompletedTask;
        }
    }
}
