// Stand-in for Windows (not part of the program): the state folder shared by the Windows stand-ins
// (registry, WMI, PowerShell cmdlets, pnputil). Each file is plain JSON, read and written whole
// under a lock file so that several processes can share it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace Microsoft.Win32
{
    internal static class WindowsState
    {
        /// <summary>
        /// The state folder: $DRADATIA_WINSTATE, or /tmp/dradatia-windows when unset.
        /// </summary>
        internal static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("DRADATIA_WINSTATE");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "dradatia-windows");
                }
                Directory.CreateDirectory(folder);
                // The native stand-ins (stubs/win32) read the process environment, which
                // Environment.SetEnvironmentVariable leaves alone off Windows: keep it the same.
                if (!OperatingSystem.IsWindows() && Marshal.PtrToStringUTF8(getenv("DRADATIA_WINSTATE")) != folder)
                {
                    setenv("DRADATIA_WINSTATE", folder, 1);
                }
                return folder;
            }
        }

        /// <summary>
        /// Reads the JSON file (relative to the state folder), or returns the given empty node.
        /// </summary>
        internal static JsonNode Read(string relativePath, JsonNode empty)
        {
            using (Lock())
            {
                return ReadUnlocked(relativePath, empty);
            }
        }

        /// <summary>
        /// Reads, changes and writes back one JSON file under the state lock.
        /// </summary>
        internal static T Update<T>(string relativePath, JsonNode empty, Func<JsonNode, T> change)
        {
            using (Lock())
            {
                JsonNode node = ReadUnlocked(relativePath, empty);
                T result = change(node);
                string path = Path.Combine(Folder, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, true);
                return result;
            }
        }

        [DllImport("libc")]
        private static extern IntPtr getenv(string name);

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private static JsonNode ReadUnlocked(string relativePath, JsonNode empty)
        {
            string path = Path.Combine(Folder, relativePath);
            if (!File.Exists(path))
            {
                return empty;
            }
            string text = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(text) ? empty : JsonNode.Parse(text);
        }

        private static FileStream Lock()
        {
            string lockPath = Path.Combine(Folder, ".lock");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 500)
                {
                    Thread.Sleep(20);
                }
            }
        }
    }
}
