// Stand-in for Windows (not part of the program): the registry entry points the program calls,
// over the keys kept in the Windows stand-in state folder.
using System;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        CurrentUser = unchecked((int)0x80000001),
        LocalMachine = unchecked((int)0x80000002),
    }

    public enum RegistryView
    {
        Default = 0,
        Registry64 = 0x100,
        Registry32 = 0x200,
    }

    public enum RegistryValueKind
    {
        String = 1,
        DWord = 4,
    }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

        public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

        /// <summary>
        /// Reads a value by full key name ("HKEY_CURRENT_USER\..."); null when the key is missing,
        /// defaultValue when only the value is missing.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            int slash = keyName.IndexOf('\\');
            string root = slash < 0 ? keyName : keyName.Substring(0, slash);
            RegistryKey baseKey = string.Equals(root, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? LocalMachine
                : string.Equals(root, "HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase) ? CurrentUser
                : throw new ArgumentException("Unsupported registry root: " + root, nameof(keyName));
            RegistryKey key = slash < 0 ? baseKey : baseKey.OpenSubKey(keyName.Substring(slash + 1));
            return key?.GetValue(valueName, defaultValue);
        }
    }
}
