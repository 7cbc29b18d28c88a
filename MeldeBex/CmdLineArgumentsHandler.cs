/*
 * Parses the process's command-line switches once, in the constructor, into public properties that
 * the rest of the UI reads. Each argument is trimmed and matched without regard to case. Unknown
 * arguments are ignored, and a later copy of the same switch overwrites an earlier one. After
 * parsing, a target address on its own forces the targeted mode, and the result is logged.
 */
using System;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex
{
    /// <summary>
    /// Reads the switches the program is started with. They are the ones the relaunch code
    /// writes: -target=address, -mode=targeted|minimal, -autoaccept, -ad (advanced install),
    /// -offlineinstall, -model=name and -xpse=status\version\description.
    /// </summary>
    public class CmdLineArgumentsHandler
    {
        private XSSUIManager _xSSUIManager;

        public CmdLineArgumentsHandler(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            Mode = DRADATIAMode.NORMAL;
            string[] args = Environment.GetCommandLineArgs();
            // The first element is the program itself.
            for (int index = 1; index < args.Length; index++)
            {
                string arg = args[index].Trim();
                if (arg.StartsWith("-target=", StringComparison.OrdinalIgnoreCase))
                {
                    TargetDeviceIP = arg.Substring("-target=".Length);
                }
                else if (arg.StartsWith("-mode=", StringComparison.OrdinalIgnoreCase))
                {
                    // The mode value is lowercased before the comparison, so -mode=Minimal selects
                    // MINIMAL. Any other value leaves the mode as it was: NORMAL unless an earlier
                    // -mode= set it.
                    string mode = arg.Substring("-mode=".Length).ToLower();
                    if (mode == "targeted")
                    {
                        Mode = DRADATIAMode.TARGETED;
                    }
                    else if (mode == "minimal")
                    {
                        Mode = DRADATIAMode.MINIMAL;
                    }
                }
                else if (arg.Equals("-autoaccept", StringComparison.OrdinalIgnoreCase))
                {
                    AutoAccept = true;
                }
                else if (arg.Equals("-ad", StringComparison.OrdinalIgnoreCase))
                {
                    AdvancedInstall = true;
                }
                else if (arg.Equals("-offlineinstall", StringComparison.OrdinalIgnoreCase))
                {
                    OfflineInstall = true;
                }
                else if (arg.StartsWith("-model=", StringComparison.OrdinalIgnoreCase))
                {
                    // Quotes around the model are stripped, so -model="X 100" gives X 100; the
                    // prefix test ignores case, but the value keeps its own case.
                    Model = arg.Substring("-model=".Length).Trim('"');
                }
                else if (arg.StartsWith("-xpse=", StringComparison.OrdinalIgnoreCase))
                {
                    // The xpse value is kept here as one unsplit string.
                    XPSEDetails = arg.Substring("-xpse=".Length);
                }
            }
            // A target without a mode is a targeted run.
            if (Mode == DRADATIAMode.NORMAL && !string.IsNullOrEmpty(TargetDeviceIP))
            {
                // A -target= given with no -mode= ends as TARGETED, while one given with
                // -mode=minimal stays MINIMAL, since only NORMAL is promoted.
                Mode = DRADATIAMode.TARGETED;
            }
            TalriraLogger.Instance.LogMessage($"CmdLineArgumentsHandler::CmdLineArgumentsHandler Mode={Mode} Target={TargetDeviceIP} AutoAccept={AutoAccept} Advanced={AdvancedInstall} Offline={OfflineInstall} Model={Model}");
        }

        public DRADATIAMode Mode { get; set; }
        public string TargetDeviceIP { get; set; }
        public bool AutoAccept { get; set; }
        public bool AdvancedInstall { get; set; }
        public bool OfflineInstall { get; set; }
        public string Model { get; set; }
        public string XPSEDetails { get; set; }
    }
}
