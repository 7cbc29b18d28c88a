/*
 * Answers two questions for the rest of the program: whether the current process holds
 * administrator or root rights, and what exit code an external program ends with when run to
 * completion. Both methods catch every exception, log it through TalriraLogger and return a
 * fallback value (false or -1), so callers learn of a failure only through that value.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace PrileRen
{
    /// <summary>
    /// Starts external programs and tells whether this process has administrator rights.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// True when the process runs as a Windows administrator; off Windows, when it runs as root.
        /// </summary>
        public static bool IsAppRunningAsAdmin()
        {
            try
            {
                // WindowsIdentity exists only on Windows and throws elsewhere, so the platform
                // check has to come first.
                if (OperatingSystem.IsWindows())
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        // Under UAC, an administrator's unelevated process has a filtered token,
                        // so this gives false until the process is started elevated.
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                return Environment.IsPrivilegedProcess;
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("ProcessHelper::IsAppRunningAsAdmin Exception Occurred. Error Message: " + ex.GetType().Name + ": " + ex.Message);
                // Any failure is reported as not being an administrator.
                return false;
            }
        }

        /// <summary>
        /// Runs fileName with the arguments, waits for it to end and returns its exit code; -1 when
        /// it cannot be started.
        /// </summary>
        public static int GetProcessResult(string arguments, string fileName, bool useShellExecute, bool noWindow, string workingDirectory)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments ?? string.Empty,
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = noWindow
                };
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }

                TalriraLogger.Instance.LogMessage("ProcessHelper::GetProcessResult Starting " + fileName + " " + arguments);
                // Process.Start can return null when shell execution passes the request to a
                // process that is already running; there is then no exit code to wait for.
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        TalriraLogger.Instance.LogMessage("ProcessHelper::GetProcessResult No process started for " + fileName);
                        return -1;
                    }
                    // This waits with no timeout, so the caller blocks until the program ends.
                    process.WaitForExit();
                    TalriraLogger.Instance.LogMessage("ProcessHelper::GetProcessResult " + fileName + " exited with " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // A missing file usually surfaces here as a Win32Exception, and an empty fileName
                // as an InvalidOperationException.
                TalriraLogger.Instance.LogMessage("ProcessHelper::GetProcessResult Exception Occurred for " + fileName + ". Error Message: " + ex.GetType().Name + ": " + ex.Message);
                return -1;
            }
        }
    }
}
