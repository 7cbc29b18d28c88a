/*
 * Static helpers wrap Microsoft.Win32 registry calls so that every failure is caught, logged
 * through TalriraLogger and turned into null, false or no effect instead of an exception.
 * GetRegistry and SetRegistry open the hive themselves in the default view and dispose everything
 * they open. The typed Read/Write helpers and the iterators work on a RegistryKey the caller has
 * already opened and still owns and disposes. Read helpers use a default value as a sentinel for
 * "missing", and write helpers flush after each write.
 */
using Microsoft.Win32;
using System;

namespace PrileRen
{
    public class RegistryHelper
    {
        /// <summary>
        /// Opens the hive read-only in the default view, which follows the process bitness, and
        /// returns the raw value object; null means the subkey is missing, the value is missing, or
        /// an exception was logged.
        /// </summary>
        public static object GetRegistry(RegistryHive hKey, string path, string item)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hKey, RegistryView.Default))
                {
                    using var subKey = baseKey.OpenSubKey(path);
                    // The null-conditional turns a missing subkey into a null result instead of an
                    // exception.
                    return subKey?.GetValue(item);
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:GetRegistry Exception with " +
                    $"Path:{path} key:{item}. Error Message: {e.GetType().Name}: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// The value kind is inferred by SetValue from the runtime type, so an int is stored as a
        /// DWORD and a string as a string.
        /// </summary>
        public static void SetRegistry(RegistryHive hKey, string path, string item, object value)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hKey, RegistryView.Default))
                {
                    // Opening with writable true is needed for SetValue; opening read-only would
                    // make SetValue throw.
                    var subKey = baseKey.OpenSubKey(path, true);
                    if (subKey == null)
                    {
                        // CreateSubKey also creates any missing intermediate keys of path.
                        subKey = baseKey.CreateSubKey(path);
                    }

                    // Disposes the subkey whether it was opened or created above.
                    using (subKey)
                    {
                        subKey.SetValue(item, value);
                    }
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:SetRegistry Exception with " +
                $"Path:{path} key:{item} value:{value}. Error Message: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Maps a DWORD to a tri-state: a missing value reads as the default -1 and becomes null, 0
        /// becomes false, and any other number becomes true, so 1 and 5 both give true. A stored
        /// 0xFFFFFFFF also reads as -1 and becomes null.
        /// </summary>
        public static bool? ReadBooleanFromRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey)
        {
            try
            {
                // A non-integer value such as a string makes this cast throw InvalidCastException,
                // which is logged and returns null.
                int value = (int)baseKey.GetValue(sRegKey, -1);

                switch (value)
                {
                    case -1:
                        return null;
                    case 0:
                        return false;
                    default:
                        return true;
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:ReadBooleanFromRegistry Exception with " +
                    $"Path:{baseKey} key:{sRegKey}. Error Message: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Stores true as 1 and false as 0, so ReadBooleanFromRegistry reads it back unchanged;
        /// baseKey must be open for writing or SetValue throws and the error is only logged.
        /// </summary>
        public static void WriteBooleanToRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey, bool value)
        {
            try
            {
                baseKey.SetValue(sRegKey, value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                // Flush writes the change to disk before returning instead of leaving it to the
                // system's lazy write.
                baseKey.Flush();
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:WriteBooleanToRegistry Exception Occurred with " +
                    $"Path:{baseKey} key:{sRegKey} value:{value}. Error Message: {e.GetType().Name}: {e.Message}");
            }
        }

        public static string ReadStringFromRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey)
        {
            try
            {
                // The empty-string default and the as-cast make a missing value, an empty string
                // and a non-string value such as a DWORD all end up as null without throwing.
                string value = baseKey.GetValue(sRegKey, "") as string;

                if (value == "")
                {
                    return null;
                }

                return value;
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:ReadStringFromRegistry Exception Occurred with " +
                    $"Path:{baseKey} key:{sRegKey}. Error Message: {e.GetType().Name}: {e.Message}");
            }

            return null;
        }

        public static void WriteStringToRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey, string value)
        {
            try
            {
                // A null value makes SetValue throw ArgumentNullException, which is caught and
                // logged, so nothing is written.
                baseKey.SetValue(sRegKey,
                           value,
                     Microsoft.Win32.RegistryValueKind.String);
                baseKey.Flush();
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:WriteStringToRegistry Exception Occurred with " +
                    $"Path:{baseKey} key:{sRegKey}. Error Message: {e.GetType().Name} : {e.Message}");
            }
        }

        /// <summary>
        /// Uses int.MaxValue as the "missing" sentinel, so a stored 2147483647 is also reported as
        /// null. A QWORD or string value fails the cast and is logged as null.
        /// </summary>
        public static int? ReadIntegerFromRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey)
        {
            try
            {
                int value = (int)baseKey.GetValue(sRegKey, int.MaxValue);

                if (value == int.MaxValue)
                {
                    return null;
                }

                return value;
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:ReadIntegerFromRegistry Exception Occurred with " +
                    $"Path:{baseKey} key:{sRegKey}. Error Message: {e.GetType().Name} : {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Always writes a 32-bit DWORD; baseKey must be writable.
        /// </summary>
        public static void WriteIntegerToRegistry(Microsoft.Win32.RegistryKey baseKey, string sRegKey, int value)
        {
            try
            {
                baseKey.SetValue(sRegKey, value, Microsoft.Win32.RegistryValueKind.DWord);
                baseKey.Flush();
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:WriteIntegerToRegistry Exception Occurred with " +
                    $"Path:{baseKey} key:{sRegKey}. Error Message: {e.GetType().Name} : {e.Message}");
            }
        }

        // This function tries to visit all registry keys of reg=HKEY_LOCAL_MACHINE (or HKEY_CLASSES_ROOT, etc.), subkey=path
        // E.g.: .../software/abc/test/1, .../software/abc/test/2, .../software/abc/test/3, etc.
        // With each key, it also accesses the item=item_in_key value first. If the value satisfies the condition in the
        // external function func, then stop accessing further and return true.
        // If no registry keys match by the end of the iteration, return false.
        public static bool IterateRegistryKeys(RegistryKey reg, string path, string item, Func<string, string, object, bool> func)
        {
            // An exception from opening, reading or the callback itself is logged and yields
            // false, even if earlier children were already checked.
            try
            {
                using (RegistryKey rk = reg.OpenSubKey(path))
                {
                    if (rk == null)
                    {
                        return false;
                    }
                    var subKeyNames = rk.GetSubKeyNames();
                    foreach (var subKeyName in subKeyNames)
                    {
                        // Each child key is opened read-only and disposed before the next one is
                        // opened, so only one child handle is open at a time.
                        using (var readKey = rk.OpenSubKey(subKeyName))
                        {
                            // The callback gets the parent path, the child key name and the item's
                            // value, or null when the child has no such value.
                            bool ret = func(path, subKeyName, readKey.GetValue(item));
                            if (ret)
                            {
                                return ret;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:IterateRegistryKeys Exception Occurred with " +
                    $"Path:{path} key:{item}. Error Message: {e.GetType().Name} : {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Same early-exit scan as IterateRegistryKeys, but over the value names of the key at path
        /// itself; the callback gets the path, the value name and its data.
        /// </summary>
        public static bool IterateRegistryValues(RegistryKey reg, string path, Func<string, string, object, bool> func)
        {
            try
            {
                using (RegistryKey rk = reg.OpenSubKey(path))
                {
                    if (rk == null)
                    {
                        return false;
                    }

                    var subKeyNames = rk.GetValueNames();
                    foreach (var subKeyName in subKeyNames)
                    {
                        bool ret = func(path, subKeyName, rk.GetValue(subKeyName));
                        if (ret)
                        {
                            return ret;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:IterateRegistryValues Exception Occurred with " +
                    $"Path:{path}. Error Message: {e.GetType().Name} : {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns only the direct child key names; null when the key is missing or an error was
        /// logged. Any hive's key can be passed as reg.
        /// </summary>
        public static string[] GetKeyNamesMachine(RegistryKey reg, string path)
        {
            try
            {
                using (RegistryKey rk = reg.OpenSubKey(path))
                {
                    return rk?.GetSubKeyNames();
                }
            }
            catch (Exception e)
            {
                TalriraLogger.Instance.LogMessage($"OperatingSystemHelper:GetKeyNamesMachine Exception Occurred with " +
                    $"Path:{path}. Error Message: {e.GetType().Name} : {e.Message}");
            }

            return null;
        }

    }
}
