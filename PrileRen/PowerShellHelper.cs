using System;
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace PrileRen
{
    /// <summary>
    /// Runs PowerShell scripts in this process through the PowerShell SDK.
    /// </summary>
    public class PowerShellHelper
    {
        private static readonly Lazy<PowerShellHelper> _instance = new Lazy<PowerShellHelper>(() => new PowerShellHelper());

        public static PowerShellHelper Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        private PowerShellHelper()
        {
        }

        /// <summary>
        /// Runs the script and returns its output objects. Errors are logged, not thrown: the
        /// output gathered so far, or an empty collection, comes back.
        /// </summary>
        public Collection<PSObject> GetQueryResults(string script)
        {
            Collection<PSObject> results = new Collection<PSObject>();
            try
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.AddScript(script);
                    // Output is collected as it streams, so a terminating error keeps what came before.
                    powerShell.Invoke(null, results);
                    if (powerShell.HadErrors)
                    {
                        foreach (ErrorRecord error in powerShell.Streams.Error)
                        {
                            TalriraLogger.Instance.LogMessage("PowerShellHelper::GetQueryResults Error for script '" + script + "': " + error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("PowerShellHelper::GetQueryResults Exception Occurred for script '" + script + "'. Error Message: " + ex.GetType().Name + ": " + ex.Message);
            }
            return results;
        }
    }
}
