/*
 * Starts the WPF application in one of two ways. In console mode it hands the arguments to the
 * console runner and exits. Otherwise Application_Startup takes a named mutex so that only one
 * instance runs, verifies the entry assembly's Authenticode signature and signer, and relaunches
 * itself through runas when the user is in the built-in Administrators group but the process is
 * not elevated. After that it maps the system theme into application resources and only then
 * creates MainWindow. A user preference change re-runs the theme mapping on a background task, and
 * a flag drops requests that overlap one already pending. Application_Exit waits briefly for
 * telemetry, flushes the logger and releases the mutex taken at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using PrileRen;
using System.Threading.Tasks;
using System.Timers;
using System.Management;
using System.Text;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace MeldeBex
{
    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using Windows.UI.ViewManagement;
    using Console;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Evaluated once when App's static members initialize, so it reflects the token this
        /// process started with; it is false if the check throws.
        /// </summary>
        public static bool IsAppRunningAsAdmin { get; } = AppRunningAsAdmin();
        /// <summary>
        /// Stays null in console mode and until startup reaches window creation, which is why
        /// SetTheme and Application_Exit reach it through null-conditional access.
        /// </summary>
        public static MainWindow _mainWindow { get; private set; }

        /// <summary>
        /// Written by SetTheme before any brush is replaced, so readers see the new theme as soon
        /// as resources start changing.
        /// </summary>
        public static ThemeType CurrentTheme { get; set; }

        public enum ThemeType { Light, Dark, LightAlt, DarkAlt, ContrastWhite, ContrastBlack }

        /// <summary>
        /// By the time Application_Exit runs, this is either a mutex this process owns or null, so
        /// a non-null value means it must be released.
        /// </summary>
        static Mutex _singleInstance = null;

        /// <summary>
        /// Attaches a new console to this GUI process so that console output has somewhere to go.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [STAThread]
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Console mode is decided before the mutex is created, so a console run never
                // takes the mutex and neither blocks nor is blocked by a windowed instance.
                if(e.Args != null && e.Args.Length > 0)
                {
                    // The switch is found case-insensitively anywhere inside any argument, so
                    // "/MODE=CONSOLE" or a longer token containing it also selects console mode.
                    if(e.Args.Any(a => a.ToLower().Contains("/mode=console")))
                    {
                        List<string> ConsoleArgs = new List<string>();
                        // Only arguments from the "/ARGS=" token onward reach the runner. For
                        // example, ["/mode=console", "/ARGS=scan", "-v"] gives ["scan", "-v"], and
                        // with no such token the runner gets an empty array.
                        for (int index = 0; index < e.Args.Length; index++)
                        {
                            var arg = e.Args[index];
                            if (arg.StartsWith("/ARGS=", StringComparison.OrdinalIgnoreCase))
                            {
                                var firstArg = arg.Substring("/ARGS=".Length);

                                // A bare "/ARGS=" adds nothing itself, yet the arguments after it
                                // are still passed.
                                if (!string.IsNullOrWhiteSpace(firstArg))
                                    ConsoleArgs.Add(firstArg);

                                for (int j = index + 1; j < e.Args.Length; j++)
                                    ConsoleArgs.Add(e.Args[j]);

                                // Stops at the first "/ARGS=" token; any later one is passed
                                // through as an ordinary argument.
                                break;
                            }
                        }

                        // A WPF process has no console of its own, so one must be allocated before
                        // the runner writes output. No window opens, so the process ends here with
                        // the runner's exit code.
                        AllocConsole();
                        Current.Shutdown(MeldeBexConsoleRunner.Run(ConsoleArgs.ToArray()));
                        return;

                    }
                }

            }
            catch (Exception ex)
            {
                // A failure here is logged and startup falls through to the windowed path.
                TalriraLogger.Instance.LogMessage("ERROR: App_OnStartup during Console check:" + ex.Message);
            }

            //Check Another Instance of DRADATIA already runninng ot not ?            
            bool createdNew;
            // Requests initial ownership; createdNew is false when another process already holds a
            // mutex of this name, and in that case this thread does not own it yet.
            _singleInstance = new Mutex(true, "MeldeBex", out createdNew);
            if (!createdNew)
            {
                // Wait 1.5 second to verify of another instance will exit 
                try
                {
                    // Waits up to 1.5 s to take ownership. This succeeds if the other instance
                    // exits and releases the mutex in time, for example an unelevated instance
                    // that has just relaunched this one through runas; on timeout this instance
                    // defers to the running one.
                    if (!_singleInstance.WaitOne(1500, true))
                    {
                        // Cleared so that Application_Exit does not try to release a mutex this
                        // process never owned.
                        _singleInstance = null;
                        BringExistingAppToFront();
                        Current.Shutdown();
                        return;
                    }
                }
                catch (Exception exp)
                {
                    // Any failure of the wait is handled exactly like a timeout: the existing
                    // window is brought forward and this instance shuts down.
                    TalriraLogger.Instance.LogMessage("Exception:" + exp.Message); _singleInstance = null;
                    BringExistingAppToFront(); Current.Shutdown();
                    return;
                }
            }

            // Runs before any elevation attempt, so an executable that fails the check ends with
            // exit code 1 and never relaunches itself.
            DoVerifyDLLSignature(); // Verify signature of Application

            //Get entry assembly
            if (!IsAppRunningAsAdmin)
            {
                // At this point the user's token carries the Administrators SID but the process is
                // not elevated, so a runas relaunch can raise it.
                if (IsCurrentLoggedInUserAdmin())
                {
                    // Restart program and run as admin
                    var exeName = Environment.ProcessPath; // XSSSTART-1918 Update assembly locator class 
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.UseShellExecute = true;
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    startInfo.FileName = exeName;
                    string args = null;
                    foreach (string s in Environment.GetCommandLineArgs())
                    {
                        // Arguments containing ".exe" are dropped so that the executable path
                        // itself is not passed back to the new process. The remaining arguments
                        // are joined with spaces, each quoted where it needs it.
                        if (!s.Contains(".exe"))
                        {
                            args = args + QuoteArgument(s);
                            args = args + " ";
                        }
                    }
                    // Example: ["C:\app\x.exe", "-name=A B"] gives "\"-name=A B\" " with a
                    // trailing space. With no arguments left, args stays null and the new process
                    // gets an empty command line.
                    startInfo.Arguments = args;
                    startInfo.Verb = "runas"; // Run as admin
                    try
                    {
                        // If the user declines the elevation prompt, Process.Start throws, and the
                        // catch below lets this instance carry on unelevated with the normal
                        // window.
                        Process.Start(startInfo);
                        TalriraLogger.Instance.LogMessage("SUCCESS: App_OnStartup Restarting the app as admin");
                        Current.Shutdown();

                        // Returning here keeps this instance from building its own window while it
                        // shuts down in favour of the elevated one.
                        return;
                    }
                    catch (Exception ex)
                    {
                        TalriraLogger.Instance.LogMessage("ERROR: App_OnStartup Running Process as admin:" + ex.Message);
                    }
                }
            }

            // Loads the App.xaml resources before MapColors writes theme brushes, so the themed
            // values are written after the XAML ones and not overwritten by them.
            InitializeComponent();
            // Startup already runs on the UI thread, so Invoke runs MapColors synchronously and
            // the brushes exist before MainWindow is constructed.
            Current.Dispatcher.Invoke(new Action(() => { MapColors(); }));
            _mainWindow = new MainWindow();
            _mainWindow?.Show();
            // Subscribed only after the window exists; each event goes through
            // UserPreferenceChanged, which ignores it while an earlier re-map is still pending.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (s, ex) => { UserPreferenceChanged(); };
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Cleared first, regardless of whether telemetry is still running.
            NetworkHelper.ClearDownloadDirectory();
            int count = 0;
            // Reads the flag at most four times (count 0 to 3) and sleeps 2 s after each true
            // reading, so exit waits about 8 s at most. Any null link in the chain reads as false
            // and ends the wait at once.
            while ((_mainWindow?.dradatiaUIManager?.dradaTiaServices?.InstallationItem?.TelemetryInprogress ?? false) && count <= 3)
            {
                TalriraLogger.Instance.LogMessage($"Application_Exit: Telemetry event still inprogress {_mainWindow?.dradatiaUIManager?.dradaTiaServices?.InstallationItem?.TelemetryInprogress}, recheck count {count}");
                count++;
                // A blocking wait on the thread that raised Exit.
                Task.Delay(2000).Wait();
            }
            TalriraLogger.Instance.LogMessage("Application_Exit: About to exit");
            // Flushed after the last log line so that the exit message is kept.
            TalriraLogger.Instance.FlushAndShutdown();
            if (_singleInstance != null)
            {
                // ReleaseMutex must run on the owning thread; both Startup and Exit are raised on
                // the application's UI thread, which created the mutex.
                _singleInstance.ReleaseMutex();
                _singleInstance = null;
            }
        }

        private static bool AppRunningAsAdmin()
        {
            // Starts true, but the try and both catch branches overwrite it.
            bool isAdmin = true;
            try
            {
                //if we are not running in admin mode we will need to elevate to run the process as admin for successfully useing diskcheck or installer
                isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                // IsInRole checks the effective token, so an administrator running unelevated
                // under UAC gets false here.
                TalriraLogger.Instance.LogMessage($"SUCCESS: IsAppRunningAsAdmin = {isAdmin}");
            }
            catch (UnauthorizedAccessException ex)
            {
                TalriraLogger.Instance.LogMessage("ERROR: IsAppRunningAsAdmin UnauthorizedAccessException:" + ex.Message);
                isAdmin = false;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("ERROR: IsAppRunningAsAdmin Exception:" + ex.Message);
                isAdmin = false;
            }
            return isAdmin;
        }

        /// <summary>
        /// Quotes one argument for a new command line when it holds a space, a tab or a quote, so
        /// that it reaches the new process as one argument: "-model=Zentra Alpha 3100" stays one
        /// argument. Quotes, and backslashes before a quote or the closing quote, are escaped as
        /// the command-line parser reads them.
        /// </summary>
        public static string QuoteArgument(string arg)
        {
            // Arguments without a space, tab or quote are returned unchanged.
            if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            // The inner replace doubles the backslashes before each quote and escapes the quote,
            // so a\"b becomes a\\\"b. The outer replace doubles trailing backslashes, so C:\My
            // Dir\ becomes "C:\My Dir\\" and the closing quote is not read as escaped.
            return "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Shuts this instance down on both paths, whether or not the elevated process started.
        /// </summary>
        public static void RunAsAdmin(string CustomArguments = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = Environment.ProcessPath;
            string args = null;
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            // Without custom arguments the current ones are reused and "-autoaccept" is appended
            // once. Any exact "-autoaccept" already present is dropped first, so repeated
            // relaunches do not pile it up: [x.exe, -autoaccept, -n=A B] gives "\"-n=A B\"
            // -autoaccept".
            if (string.IsNullOrEmpty(CustomArguments))
            {
                foreach (string s in commandLineArgs)
                {
                    if (!s.Contains(".exe") && !s.Equals("-autoaccept"))
                    {
                        args = args + QuoteArgument(s);
                        args = args + " ";
                    }
                }
                args = args + "-autoaccept";
            }
            else
            {
                // Custom arguments are passed verbatim, with no quoting applied.
                args = CustomArguments;
            }
            TalriraLogger.Instance.LogMessage("RunAsAdmin taking place with " + args);
            startInfo.Arguments = args;
            startInfo.Verb = "runas"; // Run as admin
            try
            {
                Process.Start(startInfo);
                Current.Shutdown();
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("ERROR: Running Process as admin:" + ex.Message);
                // This instance exits even when the launch fails, for example when the elevation
                // prompt is declined.
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Unlike AppRunningAsAdmin, this looks at the SIDs in the token's claims rather than at
        /// the effective role. It matches on claim value whatever the claim type, so the group is
        /// found even when UAC marks it deny-only.
        /// </summary>
        private bool IsCurrentLoggedInUserAdmin()
        {
            // Starts true, but each path below overwrites it.
            bool isAdmin = true;
            try
            {
                // Find the current user's window principal
                if (new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .Claims
                    .FirstOrDefault(c => c.Value == "S-1-5-32-544") != null) // check if claim value contains built-in admin S-1-5-32-544
                {
                    isAdmin = true;
                }
                else
                {
                    isAdmin = false;
                }

                TalriraLogger.Instance.LogMessage($"SUCCESS: IsCurrentLoggedInUserAdmin = {isAdmin}");
            }
            catch (UnauthorizedAccessException ex)
            {
                TalriraLogger.Instance.LogMessage("ERROR: IsCurrentLoggedInUserAdmin UnauthorizedAccessException:" + ex.Message);
                isAdmin = false;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("ERROR: IsCurrentLoggedInUserAdmin Exception:" + ex.Message);
                isAdmin = false;
            }
            return isAdmin;
        }

        /// <summary>
        /// Guards the running flag so that two preference events arriving together cannot both
        /// start a mapper task.
        /// </summary>
        static private readonly object lockObject = new object();
        private static Task colorMapper = null;
        /// <summary>
        /// True from the moment a task is scheduled until its MapColors finishes; events that
        /// arrive meanwhile are dropped, not queued.
        /// </summary>
        static bool running = false;
        public static void UserPreferenceChanged()
        {
            lock (lockObject)
            {
                if (running)
                    return;

                running = true;
            }

            // Runs on a thread-pool thread and waits 1 s before reading the registry. The
            // non-Windows 7 branches of MapColors marshal their resource writes to the UI thread
            // themselves.
            colorMapper = new Task(() => {
                Thread.Sleep(1000);
                try
                {
                    MapColors();
                }
                catch (Exception ex)
                {
                    TalriraLogger.Instance.LogMessage("UserPreferenceChanged Exception:" + ex.Message);
                }
                finally
                {
                    // Reset in finally so that later events can still trigger a re-map after an
                    // exception.
                    running = false;
                }
            });
            colorMapper.Start();
        }
        /// <summary>
        /// When true, the non-contrast branch picks LightAlt or DarkAlt, which SetTheme handles
        /// with the two accent entries only.
        /// </summary>
        static bool isAlt = false;
        public static void MapColors()
        {
            try
            {
                // Only the high-contrast branch overwrites this default before it is used.
                ThemeType appTheme = ThemeType.Light;
                if (OperatingSystemHelper.GetCurrentOSType() == PrileRen.Enums.OSTypes.Windows7)
                {
                    //WIN7 cannot determine this global theme, so setting the app to Light
                    //Because WIN7 does not have High Contrast capability it will match the current Light Theme
                    //Set custom color bacause on in Windows 7 it's Windows Blue

                    SetTheme(ThemeType.Light,
                             Color.FromRgb(0x1A, 0x6F, 0xC5));
                }
                else
                {
                    // High contrast is checked before the light/dark app preference, so it wins
                    // when both are set.
                    if (System.Windows.Forms.SystemInformation.HighContrast)
                    {
                        //                  SysColor: / Dark /|/ Light/
                        //  Default            1344411    13408512
                        //"Sepia"              9550148    11335110
                        //"Desert"             2110852    15124224
                        //"High Contrast #1"      1246     258303 <-- Light
                        //"High Contrast #2"       246    1226503 <-- Dark
                        //"High Contrast White"  1246     258303 <-- Light
                        //"High Contrast Black"   246    1226503 <-- Dark

                        // Known Bug: https://stackoverflow.com/questions/45400059/cant-determine-windows-10-high-contrast-mode-color

                        // Work around for high contrast mode to distinguish between available high contrast themes
                        string themeName = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes", "CurrentTheme", "");
                        TalriraLogger.Instance.LogMessage("highcontrast set themeName-" + themeName);
                        // EndsWith here is an ordinal, case-sensitive comparison, so the theme
                        // file path must match in case to give ContrastWhite.
                        if (themeName.EndsWith(@"Ease of Access Themes\hcwhite.theme"))
                            appTheme = ThemeType.ContrastWhite;
                        else //default to ContrastBlack if we cannot be certain
                            appTheme = ThemeType.ContrastBlack;

                        Current.Dispatcher.Invoke(new Action(() => {
                            SetTheme(appTheme,
                            SystemParameters.WindowGlassColor);
                        }));
                    }
                    else
                    {
                        // The default "1" is a string, so a missing value casts to null and
                        // GetValueOrDefault(1) below picks Light; a stored DWORD 0 selects Dark.
                        int? isLight = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", "1") as int?;
                        TalriraLogger.Instance.LogMessage($"not highcontrast islight={isLight}");
                        if (isLight.GetValueOrDefault(1) == 1) // Default to LightTheme if registry value is inconclusive
                        {
                            Current.Dispatcher.Invoke(new Action(() => {
                                SetTheme(isAlt ? ThemeType.LightAlt : ThemeType.Light,
                            SystemParameters.WindowGlassColor);
                            }));
                        }
                        else
                        {
                            Current.Dispatcher.Invoke(new Action(() => {
                                SetTheme(isAlt ? ThemeType.DarkAlt : ThemeType.Dark,
                            SystemParameters.WindowGlassColor);
                            }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the brushes from the previous mapping stay in place.
                TalriraLogger.Instance.LogMessage("MapColors Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// The brushes are built from the system accent palette read through UISettings; color
        /// appears in the log line.
        /// </summary>
        private static void SetTheme(ThemeType theme, Color color)
        {
            TalriraLogger.Instance.LogMessage($"SetTheme {theme} color {color}");
            CurrentTheme = theme;
            var uiSettings = new UISettings();
            var accent = uiSettings.GetColorValue(UIColorType.Accent);
            var background = uiSettings.GetColorValue(UIColorType.AccentDark1);
            var complement = uiSettings.GetColorValue(UIColorType.AccentLight2);
            var accentBrush = new SolidColorBrush(Color.FromArgb(accent.A, accent.R, accent.G, accent.B));
            var backgroundBrush = new SolidColorBrush(Color.FromArgb(background.A, background.R, background.G, background.B));
            var complementBrush = new SolidColorBrush(Color.FromArgb(complement.A, complement.R, complement.G, complement.B));
            
            // Both accent keys get the base accent first. The light and dark cases then replace
            // AccentBrush with a darker or lighter variant, while AccentBrushHeader keeps the base
            // accent. LightAlt and DarkAlt match no case, so only these two writes apply to them.
            Current.Resources["AccentBrush"] = accentBrush;
            Current.Resources["AccentBrushHeader"] = accentBrush;
            switch (theme)
            {
                // ContrastWhite shares the light palette. Elements that reference these keys as
                // DynamicResource repaint when an entry is replaced.
                case ThemeType.Light:
                case ThemeType.ContrastWhite:
                    Current.Resources["AccentBrush"] = backgroundBrush;
                    Current.Resources["AccentButtonForeground"] = new SolidColorBrush(Colors.White);
                    Current.Resources["UsercontrolBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#F3F3F3");
                    Current.Resources["UsercontrolForegroundColor"] = new SolidColorBrush(Colors.Black);
                    Current.Resources["FooterButtonBackgroundColor"] = new SolidColorBrush(Colors.White);
                    Current.Resources["FooterButtonForegroundColor"] = new SolidColorBrush(Colors.Black);
                    Current.Resources["AlertIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#E46800");
                    Current.Resources["TickIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#24882b");
                    Current.Resources["TickIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["QuestionMarkIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#177896");
                    Current.Resources["QuestionMarkIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["AlertIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["FooterButtonBorderBrushColor"] = new SolidColorBrush(Colors.LightGray);
                    Current.Resources["FooterButtonMouseOverColor"] = new SolidColorBrush(Colors.WhiteSmoke);
                    Current.Resources["BackgroundColorList"] = new SolidColorBrush(Colors.White);
                    Current.Resources["PrinterItemTextColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#595959");
                    Current.Resources["AboutVersionColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#757575");
                    Current.Resources["PrinterIconBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#EAEAEA");
                    Current.Resources["PopupBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#F4F4F4");
                    Current.Resources["MouseHoverPrinterListColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#D4EAF7");
                    Current.Resources["SuccessIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["SuccessIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#24882B");
                    Current.Resources["WarningIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["WarningIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#E46800");
                    Current.Resources["DotIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                    break;

                // ContrastBlack shares the dark palette, which uses the lighter accent with black
                // button text, the reverse of the light case.
                case ThemeType.Dark:
                case ThemeType.ContrastBlack:
                    Current.Resources["AccentBrush"] = complementBrush;
                    Current.Resources["AccentButtonForeground"] = new SolidColorBrush(Colors.Black);
                    Current.Resources["UsercontrolBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#202020");
                    Current.Resources["UsercontrolForegroundColor"] = new SolidColorBrush(Colors.White);
                    Current.Resources["FooterButtonBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#383838");
                    Current.Resources["FooterButtonForegroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    Current.Resources["AlertIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFCC6C");
                    Current.Resources["TickIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#7bc76f");
                    Current.Resources["TickIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["AlertIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["QuestionMarkIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#64BBD2");
                    Current.Resources["QuestionMarkIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["FooterButtonBorderBrushColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#454545");
                    Current.Resources["FooterButtonMouseOverColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#454545");
                    Current.Resources["BackgroundColorList"] = new SolidColorBrush(Color.FromRgb(41, 41, 41));
                    Current.Resources["PrinterItemTextColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#A6A6A6");
                    Current.Resources["AboutVersionColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#A6A6A6");
                    Current.Resources["PrinterIconBackgroundColor"] = new SolidColorBrush(Color.FromRgb(41, 41, 41));
                    Current.Resources["PopupBackgroundColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#202020");
                    Current.Resources["MouseHoverPrinterListColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["SuccessIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["SuccessIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#7BC76F");
                    Current.Resources["WarningIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
                    Current.Resources["WarningIconPrimaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFCC6C");
                    Current.Resources["DotIconSecondaryColor"] = (SolidColorBrush)new BrushConverter().ConvertFrom("#4C4C4C");

                    break;
            }

            // Still null during the first call at startup, because the window is created only
            // after MapColors returns.
            _mainWindow?.HandleUserPreferenceChange();
        }

        /// <summary>
        /// Finds the running instance by exact main window title; SingleOrDefault throws if more
        /// than one process matches. During startup this process has no main window yet, so it
        /// cannot match itself.
        /// </summary>
        public static void BringExistingAppToFront()
        {
            Process existingProcess = Process.GetProcesses().Where(
             p => p.MainWindowTitle == "MeldeBex").SingleOrDefault();

            if (existingProcess != null)
            {
                IntPtr hWnd = IntPtr.Zero;
                hWnd = existingProcess.MainWindowHandle;

                // A process without a main window reports a zero handle and is left alone.
                if (hWnd != IntPtr.Zero)
                {
                    SwitchToThisWindow(hWnd, true);
                }
            }
        }

        /// <summary>
        /// fAltTab true asks for the switch to be treated as an Alt+Tab switch.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);


        /// <summary>
        /// Checks the entry assembly file. On failure it shows a blocking message box, and after it
        /// is dismissed the process ends with exit code 1.
        /// </summary>
        private void DoVerifyDLLSignature()
        {
            string ProcessName = Assembly.GetEntryAssembly().Location;

            if (!IsSignedByObrefen(ProcessName))
            {
                TalriraLogger.Instance.LogMessage("DoVerifyDLLSignature Security Error: " + ProcessName + " is not signed by Obrefen. Application will exit");
                MessageBox.Show("Security Error: " + ProcessName + " is not signed by Obrefen.", "Signature Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Returns false on any failure: a missing file, a signature that does not verify, an
        /// invalid chain, a name mismatch, or an exception such as the one raised for an unsigned
        /// file.
        /// </summary>
        public static bool IsSignedByObrefen(string DllPath)
        {
            try
            {
                if (File.Exists(DllPath))
                {
                    // Throws for a file with no Authenticode signature, and the catch below turns
                    // that into false.
                    X509Certificate CERT = X509Certificate.CreateFromSignedFile(DllPath);
                    X509Certificate2 x5092 = new X509Certificate2(CERT);
                    TalriraLogger.Instance.LogMessage("cert " + CERT + " " + "X509 " + x5092);

                    // The certificate alone says nothing of the file: its signature must also
                    // match the file's contents, so a file changed after signing fails here.
                    if (!IsFileSignatureValid(DllPath))
                    {
                        TalriraLogger.Instance.LogMessage("IsSignedByObrefen file signature verification failed for " + DllPath);
                        return false;
                    }

                    // Requires the signer certificate to chain to a trusted root and to be valid
                    // for code signing.
                    if (!IsCodeSigningChainValid(x5092))
                    {
                        TalriraLogger.Instance.LogMessage("IsSignedByObrefen certificate chain validation failed for " + DllPath);
                        return false;
                    }
                    
                    // The name match runs only after the chain has been built. Either the subject
                    // or the issuer can satisfy it, and the common name must be the vendor's name
                    // itself (in any case), not merely contain it.
                    return string.Equals(x5092.GetNameInfo(X509NameType.SimpleName, false), "Obrefen", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x5092.GetNameInfo(X509NameType.SimpleName, true), "Obrefen", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("IsSignedByObrefen Got Exception " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy for a signed file.
        /// </summary>
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Mirrors the native WINTRUST_FILE_INFO layout; the Unicode CharSet makes the path marshal
        /// as a pointer to a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA field by field. Order and sizes must match the native struct,
        /// because WinVerifyTrust reads the fields by position within the size given in cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer, as the native GUID* parameter expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Verifies the file's Authenticode signature against its contents, without UI.
        /// Revocation is left to IsCodeSigningChainValid, which checks it online.
        /// </summary>
        private static bool IsFileSignatureValid(string filePath)
        {
            // cbStruct holds the marshaled size, which the native side reads as the extent of the
            // struct.
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            // StructureToPtr allocates a native copy of the path string, so DestroyStructure must
            // run before FreeHGlobal for that copy to be freed.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // dwUIChoice 2 is WTD_UI_NONE, dwUnionChoice 1 is WTD_CHOICE_FILE; the state
                // action stays WTD_STATEACTION_IGNORE, so no state is left to close.
                WinTrustData data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                // Zero means the signature verified; any other return, as for an unsigned or
                // modified file, gives false. fdwRevocationChecks stays 0.
                return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        private static bool IsCodeSigningChainValid(X509Certificate2 certificate)
        {
            using (X509Chain chain = new X509Chain())
            {
                // Checks revocation over the network for every certificate except the root.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                // Expired certificates and unknown revocation status do not fail the chain, so an
                // expired signing certificate or a machine without network access still passes; a
                // certificate reported as revoked still fails.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                    | X509VerificationFlags.IgnoreEndRevocationUnknown
                    | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown
                    | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                    | X509VerificationFlags.IgnoreRootRevocationUnknown;
                // Requires the chain to be valid for the code-signing usage.
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3")); // Code signing
                // Build returns false for any chain error not ignored by the flags above.
                return chain.Build(certificate);
            }
        }
    }
}
