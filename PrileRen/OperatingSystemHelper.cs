using System;
using System.Runtime.InteropServices;
using PrileRen.Enums;

namespace PrileRen
{
    /// <summary>
    /// Answers which Windows version, build and architecture the program runs on, and reads the
    /// process environment.
    /// </summary>
    public static class OperatingSystemHelper
    {
        /// <summary>
        /// Build reported when the program does not run on Windows: there it runs on the Windows
        /// stand-ins, which act as Windows 10 22H2.
        /// </summary>
        private const string StandInWindowsBuild = "19045";

        /// <summary>
        /// True when the operating system runs on an ARM64 processor.
        /// </summary>
        public static bool IsArm64Device()
        {
            return RuntimeInformation.OSArchitecture == Architecture.Arm64;
        }

        /// <summary>
        /// True for a 64-bit operating system, ARM64 included.
        /// </summary>
        public static bool Is64BitOS()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True for a 32-bit operating system.
        /// </summary>
        public static bool Is32BitOS()
        {
            return !Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Maps the running Windows version to OSTypes; builds from 22000 on are Windows 11. Off
        /// Windows it reports Windows 10, the version the stand-ins act as.
        /// </summary>
        public static OSTypes GetCurrentOSType()
        {
            if (!OperatingSystem.IsWindows())
            {
                return OSTypes.Windows10;
            }

            Version version = Environment.OSVersion.Version;
            if (version.Major == 6 && version.Minor == 1)
            {
                return OSTypes.Windows7;
            }
            if (version.Major == 6 && version.Minor == 2)
            {
                return OSTypes.Windows8;
            }
            if (version.Major == 6 && version.Minor == 3)
            {
                return OSTypes.Windows81;
            }
            if (version.Major == 10)
            {
                return (version.Build >= 22000) ? OSTypes.Windows11 : OSTypes.Windows10;
            }
            return OSTypes.Unsupported;
        }

        /// <summary>
        /// Maps a manifest OS value such as "10", "8.1", "Windows11" or "Any" to OSTypes; a missing
        /// value is Any and an unknown one Unsupported.
        /// </summary>
        public static OSTypes MapOsType(string osType)
        {
            string value = (osType ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "");
            if (value.StartsWith("windows"))
            {
                value = value.Substring("windows".Length);
            }
            else if (value.StartsWith("win"))
            {
                value = value.Substring("win".Length);
            }

            switch (value)
            {
                case "":
                case "any":
                    return OSTypes.Any;
                case "7":
                    return OSTypes.Windows7;
                case "8":
                    return OSTypes.Windows8;
                case "8.1":
                case "81":
                    return OSTypes.Windows81;
                case "10":
                    return OSTypes.Windows10;
                case "11":
                    return OSTypes.Windows11;
                default:
                    TalriraLogger.Instance.LogMessage("OperatingSystemHelper::MapOsType Unknown OS type: " + osType);
                    return OSTypes.Unsupported;
            }
        }

        /// <summary>
        /// Returns the Windows build number as a string that int.Parse accepts, e.g. "19045". Off
        /// Windows it reports the build of the Windows stand-ins.
        /// </summary>
        public static string GetCurrentOSBuild()
        {
            if (!OperatingSystem.IsWindows())
            {
                return StandInWindowsBuild;
            }
            return Environment.OSVersion.Version.Build.ToString();
        }

        /// <summary>
        /// Reads a variable from the process environment; null when it is not set.
        /// </summary>
        public static string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        /// <summary>
        /// Returns the Program Files folder of this machine.
        /// </summary>
        public static string GetProgramFilesDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
    }
}
