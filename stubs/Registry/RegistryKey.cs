// Stand-in for Windows (not part of the program): a registry key kept in
// $DRADATIA_WINSTATE/registry.json, an object that maps each full key path
// ("HKEY_LOCAL_MACHINE\SYSTEM\...") to an object of its values. A JSON string is a REG_SZ, a
// number a REG_DWORD (or REG_QWORD when it does not fit), an array of strings a REG_MULTI_SZ.
// Key names compare without regard to case, as on Windows; the 32- and 64-bit views are one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Microsoft.Win32
{
    public sealed class RegistryKey : IDisposable
    {
        private const string StateFile = "registry.json";

        private readonly string _path;
        private readonly bool _writable;

        private RegistryKey(string path, bool writable)
        {
            _path = path;
            _writable = writable;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            switch (hKey)
            {
                case RegistryHive.LocalMachine:
                    return new RegistryKey("HKEY_LOCAL_MACHINE", true);
                case RegistryHive.CurrentUser:
                    return new RegistryKey("HKEY_CURRENT_USER", true);
                default:
                    throw new ArgumentException("Unsupported registry hive: " + hKey, nameof(hKey));
            }
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string path = Combine(name);
            JsonObject keys = ReadKeys();
            string stored = FindKey(keys, path);
            return stored == null ? null : new RegistryKey(stored, writable);
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            string path = Combine(subkey);
            string stored = WindowsState.Update(StateFile, new JsonObject(), node =>
            {
                JsonObject keys = node.AsObject();
                // Every missing key on the way down is created, as Windows does.
                string current = _path;
                foreach (string part in path.Substring(_path.Length).Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    current = FindKey(keys, current + "\\" + part) ?? current + "\\" + part;
                    if (!keys.ContainsKey(current))
                    {
                        keys[current] = new JsonObject();
                    }
                }
                return current;
            });
            return new RegistryKey(stored, true);
        }

        public string[] GetSubKeyNames()
        {
            JsonObject keys = ReadKeys();
            string prefix = _path + "\\";
            return keys.Select(k => k.Key)
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', prefix.Length) < 0)
                .Select(k => k.Substring(prefix.Length))
                .ToArray();
        }

        public string[] GetValueNames()
        {
            JsonObject values = Values(ReadKeys());
            return values == null ? new string[0] : values.Select(v => v.Key).ToArray();
        }

        public object GetValue(string name)
        {
            return GetValue(name, null);
        }

        public object GetValue(string name, object defaultValue)
        {
            JsonObject values = Values(ReadKeys());
            JsonNode value = null;
            if (values == null || !TryFind(values, name ?? "", out value) || value == null)
            {
                return defaultValue;
            }
            if (value is JsonArray array)
            {
                return array.Select(s => s.GetValue<string>()).ToArray();
            }
            JsonValue scalar = value.AsValue();
            if (scalar.TryGetValue(out string text))
            {
                return text;
            }
            long number = scalar.GetValue<long>();
            return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
        }

        public void SetValue(string name, object value)
        {
            // Here the kind becomes DWord for an int and String for anything else. The
            // three-argument overload then stores a long as a JSON number and a byte[] through
            // ToString. Windows, given a long through this overload, stores its digits as REG_SZ,
            // and stores a byte[] as REG_BINARY.
            SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            RequireWritable();
            JsonNode node;
            if (value is string[] strings)
            {
                node = new JsonArray(strings.Select(s => (JsonNode)JsonValue.Create(s)).ToArray());
            }
            else if (value is long wide)
            {
                node = JsonValue.Create(wide);
            }
            else if (valueKind == RegistryValueKind.DWord)
            {
                node = JsonValue.Create(Convert.ToInt32(value));
            }
            else
            {
                node = JsonValue.Create(value.ToString());
            }
            WindowsState.Update(StateFile, new JsonObject(), state =>
            {
                JsonObject values = Values(state.AsObject()) ?? throw new InvalidOperationException("Illegal operation attempted on a registry key that has been marked for deletion.");
                string existing = values.Select(v => v.Key).FirstOrDefault(k => string.Equals(k, name ?? "", StringComparison.OrdinalIgnoreCase));
                values[existing ?? name ?? ""] = node;
                return true;
            });
        }

        public void DeleteValue(string name)
        {
            RequireWritable();
            bool removed = WindowsState.Update(StateFile, new JsonObject(), state =>
            {
                JsonObject values = Values(state.AsObject());
                string existing = values?.Select(v => v.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                return existing != null && values.Remove(existing);
            });
            if (!removed)
            {
                throw new ArgumentException("No value exists with that name.", nameof(name));
            }
        }

        /// <summary>
        /// Every change is written to the state file at once, so there is nothing left to flush.
        /// </summary>
        public void Flush()
        {
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// The body is empty. Windows' RegistryKey releases its handle here, and later calls throw
        /// ObjectDisposedException. In this stub, a key keeps working after Dispose or Close,
        /// because each call reads or writes the state file itself.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString()
        {
            return _path;
        }

        private void RequireWritable()
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
        }

        private string Combine(string name)
        {
            string trimmed = (name ?? throw new ArgumentNullException(nameof(name))).Trim('\\');
            return trimmed.Length == 0 ? _path : _path + "\\" + trimmed;
        }

        private static JsonObject ReadKeys()
        {
            return WindowsState.Read(StateFile, new JsonObject()).AsObject();
        }

        /// <summary>
        /// The base keys always exist; any other key exists when it has an entry.
        /// </summary>
        private static string FindKey(JsonObject keys, string path)
        {
            if (path.IndexOf('\\') < 0)
            {
                return path;
            }
            return keys.Select(k => k.Key).FirstOrDefault(k => string.Equals(k, path, StringComparison.OrdinalIgnoreCase));
        }

        private JsonObject Values(JsonObject keys)
        {
            string stored = FindKey(keys, _path);
            if (stored == null)
            {
                return null;
            }
            if (!keys.ContainsKey(stored))
            {
                keys[stored] = new JsonObject();
            }
            return keys[stored].AsObject();
        }

        private static bool TryFind(JsonObject values, string name, out JsonNode value)
        {
            string existing = values.Select(v => v.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            value = existing == null ? null : values[existing];
            return existing != null;
        }
    }
}
