/*
 * Parses the console arguments with System.CommandLine and runs one of five subcommands: EULA
 * display (-e), discovery (-d), quick install (-qi), advanced install (-adi) and version (-v).
 * Before parsing, the raw arguments are appended to _arguments so that the telemetry "Run" event
 * carries the command line. Each handler creates a fresh DRADATIAServices in the shared static
 * _dradaTiaServices and sends that event. It then does its work and awaits Cleanup, which flushes
 * telemetry and shuts down the logger. Main blocks on the async entry and turns its result into
 * the process exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using BrisaLin;

using PrileRen;

namespace MeldeBex.Console
{
    public class MeldeBex
    {
        /// <summary>
        /// Stays null until a command handler assigns it, which is why SendRunEvent and Cleanup
        /// reach it through null-conditional access.
        /// </summary>
        private static IXSSServices _dradaTiaServices = null;
        /// <summary>
        /// Created anew on every Mainasync call.
        /// </summary>
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Only the discovery wait consumes this token.
        /// </summary>
        private static CancellationToken _cancelToken;
        private static string _arguments = "/ARGS=";

        /// <summary>
        /// On success the exit code is the value the parser and handler produce through
        /// InvokeAsync.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // If the run throws, the tool runs again with "-h" so help is shown and exits
                // with 1. Result surfaces the failure wrapped in an AggregateException, which
                // this catch also takes.
                return Task.Run(async () => await Mainasync(args)).Result;

            } catch
            {
                // The help run's own exit code is discarded, so this path returns 1.
                Task.Run(async () => await Mainasync(new string[] {"-h"})).Wait();
                return 1;
            }
        }
        /// <summary>
        /// Not declared async, so the task from InvokeAsync is returned as is and awaited by Main.
        /// </summary>
        private static Task<int> Mainasync(string[] args)
        {
            // Initialize cancellation token.
            _cts = new CancellationTokenSource();
            _cancelToken = _cts.Token;

            // In case of missing option
            if (args.Count() == 0)
            {
                // With no arguments, "-h" makes the parser print root help, which lists the
                // subcommands.
                args = new string[] { "-h" };
            }

            // In case of version info
            if (args.Contains("--version"))
            {
                // Replace works on substrings, so any argument containing "--version" is
                // rewritten, sending the request to the -v subcommand defined in this class.
                args = args.Select(x => x.Replace("--version", "-v")).ToArray();
            }

            _arguments += string.Join(" ", args);
            var rootcmd = new RootCommand("Meldebex console applications");

            // Help lists the subcommands in the order they are added here.
            AddEulaCommand(ref rootcmd);
            AddDiscoveryCommand(ref rootcmd);
            AddQuickInstallCommand(ref rootcmd);
            AddAdvancedInstallCommand(ref rootcmd);
            AddVersionCommand(ref rootcmd);

            // A validator error or a failed FromAmong check is reported by the parser with a
            // non-zero result, and the handler is not run.
            return rootcmd.InvokeAsync(args);
        }

        /// <summary>
        /// Fire-and-forget: the event is tracked on the thread pool and not awaited. Cleanup's
        /// flush can therefore run before TrackEvent does. The null checks cover any call made
        /// before a command has created _dradaTiaServices.
        /// </summary>
        private static void SendRunEvent()
        {
            // The admin check runs on the calling thread before the background task starts.
            string userType = ProcessHelper.IsAppRunningAsAdmin() ? "Admin" : "User";
            string context = "Console";
            var eventParameters = new Dictionary<string, string>()
            {
                { "RunContext", context },
                { "UserType", userType },
                { "UserActionId", "12" },
                { "DRADATIACon", _arguments }
            };
            // The lambda captures the dictionary built above, so later changes to _arguments do
            // not reach this event.
            Task.Run(() =>
            {
                _dradaTiaServices?.TelemetryService?.TrackEvent("Run", eventParameters, null);
                _dradaTiaServices?.TelemetryService?.Flush();
            });
        }

        private static void AddVersionCommand(ref RootCommand rootcmd)
        {
            // "-v" is registered as a subcommand, not an option, so it is matched only as the
            // first token.
            var versionCmd = new Command("-v", "Display the Application Version.");

            // Set the command hadler.
            versionCmd.SetHandler(async (InvocationContext eula) =>
            {
                // DisplayApplicationVersion assigns _dradaTiaServices inside its Task.Run, so
                // awaiting it first ensures Cleanup sees that instance.
                await DisplayApplicationVersion();
                await Cleanup();
            });

            // Add the command to root Command.
            rootcmd.AddCommand(versionCmd);
        }
        private static void AddEulaCommand(ref RootCommand rootcmd)
        {
            var eulacmd = new Command("-e", "Display the license aggrements.");

            // Set the command hadler.
            eulacmd.SetHandler(async (InvocationContext eula) =>
            {
                await DisplayEula();
                await Cleanup();
            });

            // Add the command to root Command.
            rootcmd.AddCommand(eulacmd);
        }
        private static void AddDiscoveryCommand(ref RootCommand rootcmd)
        {
            var discoverycmd = new Command("-d", "Discover network printers and locally installed print queues.");

            // Set the command hadler.
            discoverycmd.SetHandler(async (InvocationContext discovery) =>
            {
                await StartDiscovery();
                await Cleanup();
            });

            // Add the command to root Command.
            rootcmd.AddCommand(discoverycmd);
        }
        private static void AddQuickInstallCommand(ref RootCommand rootcmd)
        {
            var quickinstallCmd = new Command("-qi", "Install the print queue with recommended values.");

            // Declare required options.
            var quickIP = new Option<string>(new string[] { "-target" }, "Ipaddress or hostname of the printer.")
            {
                IsRequired = true
            };
            // The address check is skipped when the token text contains "-h". Otherwise a value
            // that IPHelper.isValidIP rejects sets ErrorMessage, which fails the parse.
            quickIP.AddValidator((result) =>
            {
                var ipaddress = result.GetValueForOption(quickIP);
                if (!result.Token.Value.Contains("-h") && !IPHelper.isValidIP(ipaddress))
                {
                    result.ErrorMessage = $"Argument '{result.Token.Value}' not recognized. Invalid form of address.";
                }
            });

            // Declare non-reqiured options.
            var register = new Option<bool>(new string[] { "-r" }, () => false, "Register the installed printer.");

            // Add the option to command.
            quickinstallCmd.Add(quickIP);
            quickinstallCmd.Add(register);

            // Set the command hadler.
            quickinstallCmd.SetHandler(async (string ipaddress, bool register) =>
            {
                await StartQuickInstall(ipaddress, register);
                await Cleanup();

            }, quickIP, register);

            // Add the command to root Command.
            rootcmd.AddCommand(quickinstallCmd);
        }
        private static void AddAdvancedInstallCommand(ref RootCommand rootcmd)
        {
            var advanceInstall = new Command("-adi", "Install the print queue with custom options.");

            // Declare required options.
            var ipOpt = new Option<string>(new string[] { "-target" }, "Ipaddress or hostname of the printer.") {IsRequired = true };
            // Same rule as the -qi target check: the "-h" text bypasses validation, and an invalid
            // address fails the parse.
            ipOpt.AddValidator((result) =>
            {
                var ipaddress = result.GetValueForOption(ipOpt);
                if (!result.Token.Value.Contains("-h") && !IPHelper.isValidIP(ipaddress))
                {
                    result.ErrorMessage = $"Argument '{result.Token.Value}' not recognized. Invalid form of address.";
                }
            });
            advanceInstall.Add(ipOpt);

            // FromAmong makes the parser reject any value other than "v4" or "v3" before the
            // handler runs.
            var platVer = new Option<string>(new string[] { "-type" }, () => "v4", "Platform version. Supported values v4, v3").FromAmong(new[] { "v4", "v3" });
            platVer.IsRequired = true ;
            advanceInstall.Add(platVer);

            // Only "pcl6", "ps" and "pclm" pass.
            var pdlType = new Option<string>(new string[] { "-pdl" }, () => "ps", "Type of PDL. Supported values pcl6,ps,pclm.").FromAmong(new[] { "pcl6", "ps", "pclm" });
            pdlType.IsRequired = true;
            advanceInstall.Add(pdlType);

            // Declare non-reqiured options.
            var queueName = new Option<string>(new string[] { "-name" }, "Name of the print queue. Note: If the queue name already exist then the provided queue name will be changed by application.");
            advanceInstall.Add(queueName);

            var installscan = new Option<bool>(new string[] { "-s" }, () => false, "Install scan driver.");
            advanceInstall.Add(installscan);

            var register = new Option<bool>(new string[] { "-r" }, () => false, "Register the installed printer.");
            advanceInstall.Add(register);

            // Set the command hadler.
            advanceInstall.SetHandler(async (string ipaddress, string queueName, string platVer, string pdlType, bool inscan, bool reg)
                => {
                    await StartAdvancedInstall(ipaddress, queueName, platVer, pdlType, inscan, reg);
                    await Cleanup();
                }, ipOpt, queueName, platVer, pdlType, installscan, register);

            // Add the command to root Command.
            rootcmd.AddCommand(advanceInstall);
        }

        /// <summary>
        /// Discovery is started without awaiting it, and the method then waits a fixed time before
        /// reporting completion.
        /// </summary>
        private static async Task StartDiscovery()
        {
            _dradaTiaServices = new DRADATIAServices();
            SendRunEvent();
            var discoveryHelper = new DeviceDiscoveryHelper(_dradaTiaServices);

            System.Console.WriteLine("Discovering...!");
            TalriraLogger.Instance.LogMessage("MeldeBexConsole StartDiscovery");

            discoveryHelper.StartDeviceDiscovery();
            // 30 * 1000 ms is a 30 second wait. Cancelling _cts would end it early with an
            // OperationCanceledException, which Main's catch would turn into help and exit code 1.
            await Task.Delay(30 * 1000, _cancelToken);

            System.Console.WriteLine("Discovery Completed...!");
            TalriraLogger.Instance.LogMessage("MeldeBexConsole Discovery Completed...!");
        }
        private static Task DisplayApplicationVersion()
        {
            return Task.Run(() =>
            {
                _dradaTiaServices = new DRADATIAServices();
                SendRunEvent();
                var mv = _dradaTiaServices.Manifest.ManifestVersion;
                var vi = new Version("2.1.24.0");
                System.Console.WriteLine($"Version: {vi} - {mv}");
            });
        }
        /// <summary>
        /// Runs synchronously on the caller's thread and returns an already completed task.
        /// </summary>
        private static Task DisplayEula()
        {
            System.Console.WriteLine("Loading Eula...");

            _dradaTiaServices = new DRADATIAServices();
            SendRunEvent();
            EulaHelper.DownloadAndDisplayEula();

            return Task.CompletedTask;
        }
        /// <summary>
        /// The install runs synchronously inside QuickInstall, and the returned task is already
        /// complete.
        /// </summary>
        private static Task StartQuickInstall(string ipaddress, bool register)
        {
            string args = string.Format(
                "Quick Install Called with following options:\n\tIPAddress: {0}\n\tRegister: {1}",
                ipaddress, register);
            System.Console.WriteLine(args);
            TalriraLogger.Instance.LogMessage("MeldeBexConsole " + args);
            _dradaTiaServices = new DRADATIAServices();
            SendRunEvent();
            var driverHelper = new DriverInstallationHelper(_dradaTiaServices);
            driverHelper.QuickInstall(ipaddress, register);

            return Task.CompletedTask;
        }
        private static Task StartAdvancedInstall(string ipaddress, string queueName, string platformVersion, string pdl, bool installscan, bool register)
        {
            // With no queue name this is empty, so the "Queue Name" line is left out of the
            // summary. With "Office" it adds "Queue Name: Office" and a newline-tab.
            string queueDef = string.IsNullOrEmpty(queueName) ? "" : "Queue Name: " + queueName + "\n\t";
            string args = "Advance Install Called with following options:\n\t" +
                "IPAddress: " + ipaddress + "\n\t" +
                queueDef +
                "Platform Version: " + platformVersion + "\n\t" +
                string.Format(
                "Pdl: {0}\n\tInstall Scan: {1}\n\tRegister: {2}",
                pdl, installscan, register);

            System.Console.WriteLine(args);
            TalriraLogger.Instance.LogMessage("MeldeBexConsole " + args);

            _dradaTiaServices = new DRADATIAServices();
            SendRunEvent();

            // The check comes after SendRunEvent, so the run event is still sent in an IPP-only
            // environment even though nothing is installed.
            if (_dradaTiaServices.IsIPPOnlySupportedEnvironment())
            {
                TalriraLogger.Instance.LogMessage("IPP Only supported environment doesn't support this command");
                System.Console.WriteLine("IPP Only supported environment doesn't support this command");
                return Task.CompletedTask;
            }

            var driverHelper = new DriverInstallationHelper(_dradaTiaServices);
            driverHelper.AdvancedInstall(ipaddress, queueName, platformVersion, pdl, installscan, register);

            return Task.CompletedTask;
        }
        /// <summary>
        /// Every handler awaits this last. Telemetry is flushed before the logger is shut down.
        /// </summary>
        private static Task Cleanup()
        {
            // Flush TelemetryService
            _dradaTiaServices?.TelemetryService?.Flush();

            // Flush Logs
            TalriraLogger.Instance.FlushAndShutdown();

            return Task.CompletedTask;
        }
    }
}
