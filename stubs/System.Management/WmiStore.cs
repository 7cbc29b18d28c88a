// Stand-in for Windows (not part of the program): the WMI repository of root\cimv2, reduced to the
// classes the program uses. Instances of Win32_Printer, Win32_TCPIPPrinterPort,
// Win32_PrinterDriver and Win32_Product are kept in $DRADATIA_WINSTATE/wmi/<class>.json (a JSON
// array of objects, one per instance, property name to value); Win32_ComputerSystemProduct
// describes this machine. Win32_PrinterDriver.AddPrinterDriver also records the driver's registry
// key, as the spooler does. Only the WQL the program sends is understood:
// SELECT * | p1, p2 FROM class [WHERE p = 'v' | p LIKE 'v' [AND ...]].
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    internal static class WmiStore
    {
        private const uint ERROR_FILE_NOT_FOUND = 2;
        private const uint ERROR_INVALID_PARAMETER = 87;
        private const uint ERROR_UNKNOWN_PRINTER_DRIVER = 1797;
        private const uint ERROR_PRINTER_ALREADY_EXISTS = 1802;

        private static readonly Dictionary<string, string> KeyProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Win32_Printer", "DeviceID" },
            { "Win32_TCPIPPrinterPort", "Name" },
            { "Win32_PrinterDriver", "Name" },
            { "Win32_Product", "Name" },
        };

        internal static void CheckNamespace(string scope)
        {
            string name = (scope ?? "").Replace('/', '\\').TrimStart('\\');
            if (name.StartsWith(".\\", StringComparison.Ordinal))
            {
                name = name.Substring(2);
            }
            if (!string.Equals(name, @"root\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
        }

        internal static void CheckClass(string className)
        {
            if (!KeyProperties.ContainsKey(className) && !string.Equals(className, "Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found");
            }
        }

        internal static string KeyOf(ManagementBaseObject obj)
        {
            return Convert.ToString(obj[KeyProperties[obj.ClassName]]);
        }

        internal static List<ManagementObject> Query(string wql)
        {
            Match m = Regex.Match(wql ?? "", @"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = m.Groups["cls"].Value;
            CheckClass(className);
            List<Func<ManagementBaseObject, bool>> conditions = ParseWhere(m.Groups["where"].Value);
            string[] fields = m.Groups["fields"].Value.Trim() == "*" ? null : m.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject obj in Instances(className))
            {
                if (conditions.All(c => c(obj)))
                {
                    if (fields != null)
                    {
                        Dictionary<string, object> selected = fields.ToDictionary(f => f, f => obj[f]);
                        result.Add(new ManagementObject(className, selected, KeyProperties.ContainsKey(className) ? KeyOf(obj) : null));
                    }
                    else
                    {
                        result.Add(obj);
                    }
                }
            }
            return result;
        }

        private static List<Func<ManagementBaseObject, bool>> ParseWhere(string where)
        {
            List<Func<ManagementBaseObject, bool>> conditions = new List<Func<ManagementBaseObject, bool>>();
            if (string.IsNullOrWhiteSpace(where))
            {
                return conditions;
            }
            // Conditions may use only = and LIKE, joined by AND. OR, NOT, <> and the other
            // comparisons that WQL accepts raise "Invalid query" here.
            Regex condition = new Regex(@"\G\s*(?<prop>\w+)\s*(?<op>=|LIKE)\s*'(?<lit>(?:\\.|[^'\\])*)'\s*(?<and>AND\b)?", RegexOptions.IgnoreCase);
            int position = 0;
            while (position < where.Length)
            {
                Match c = condition.Match(where, position);
                if (!c.Success)
                {
                    throw new ManagementException("Invalid query");
                }
                string property = c.Groups["prop"].Value;
                string literal = Regex.Replace(c.Groups["lit"].Value, @"\\(.)", "$1");
                if (c.Groups["op"].Value == "=")
                {
                    conditions.Add(o => string.Equals(Convert.ToString(o[property]), literal, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // WQL LIKE: % any run, _ one character, [..] a set; case-insensitive.
                    string pattern = "^" + Regex.Replace(literal, @"\[[^\]]*\]|%|_|[^\[%_]+", t =>
                        t.Value == "%" ? ".*" : t.Value == "_" ? "." : t.Value.StartsWith("[", StringComparison.Ordinal) ? t.Value.Replace("\\", "\\\\") : Regex.Escape(t.Value)) + "$";
                    Regex like = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    conditions.Add(o => o[property] != null && like.IsMatch(Convert.ToString(o[property])));
                }
                position = c.Index + c.Length;
                if (!c.Groups["and"].Success && position < where.Length)
                {
                    throw new ManagementException("Invalid query");
                }
            }
            return conditions;
        }

        private static IEnumerable<ManagementObject> Instances(string className)
        {
            if (string.Equals(className, "Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { ThisMachine() };
            }
            JsonArray array = WindowsState.Read(FileOf(className), new JsonArray()).AsArray();
            return array.Select(n => ToObject(className, n.AsObject())).ToList();
        }

        internal static string Put(ManagementObject obj, string storedKey, PutType type)
        {
            string className = obj.ClassName;
            if (!KeyProperties.ContainsKey(className))
            {
                throw new ManagementException("Provider is not capable of the attempted operation");
            }
            if (string.Equals(className, "Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                // A printer's Name and DeviceID are the same; setting Name renames the queue.
                if (storedKey != null && obj["Name"] != null && !string.Equals(Convert.ToString(obj["Name"]), storedKey, StringComparison.Ordinal))
                {
                    obj["DeviceID"] = obj["Name"];
                }
                obj["Name"] = obj["DeviceID"];
                string driver = Convert.ToString(obj["DriverName"]);
                if (string.IsNullOrEmpty(driver) || !DriverInstalled(driver))
                {
                    throw new ManagementException("Generic failure");
                }
            }
            string key = KeyOf(obj);
            if (string.IsNullOrEmpty(key))
            {
                throw new ManagementException("Invalid parameter");
            }
            WindowsState.Update(FileOf(className), new JsonArray(), node =>
            {
                JsonArray array = node.AsArray();
                string keyProperty = KeyProperties[className];
                JsonObject existing = Find(array, keyProperty, storedKey ?? key);
                if (existing == null && type == PutType.UpdateOnly)
                {
                    throw new ManagementException("Not found");
                }
                if (existing != null && storedKey == null && type == PutType.CreateOnly)
                {
                    throw new ManagementException("Already exists");
                }
                if (!string.Equals(storedKey ?? key, key, StringComparison.OrdinalIgnoreCase) && Find(array, keyProperty, key) != null)
                {
                    throw new ManagementException("Already exists");
                }
                if (existing == null)
                {
                    existing = new JsonObject();
                    array.Add(existing);
                }
                foreach (KeyValuePair<string, object> pair in obj.Values)
                {
                    string name = existing.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, pair.Key, StringComparison.OrdinalIgnoreCase)) ?? pair.Key;
                    existing[name] = ToJson(pair.Value);
                }
                return true;
            });
            return key;
        }

        internal static void Delete(string className, string key)
        {
            bool removed = WindowsState.Update(FileOf(className), new JsonArray(), node =>
            {
                JsonArray array = node.AsArray();
                JsonObject existing = Find(array, KeyProperties[className], key);
                return existing != null && array.Remove(existing);
            });
            if (!removed)
            {
                throw new ManagementException("Not found");
            }
        }

        internal static object InvokeInstanceMethod(ManagementObject obj, string storedKey, string methodName, object[] args)
        {
            if (!string.Equals(obj.ClassName, "Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid method");
            }
            string key = storedKey ?? KeyOf(obj);
            switch (methodName)
            {
                case "SetDefaultPrinter":
                    return WindowsState.Update(FileOf(obj.ClassName), new JsonArray(), node =>
                    {
                        JsonArray array = node.AsArray();
                        JsonObject printer = Find(array, "DeviceID", key) ?? throw new ManagementException("Not found");
                        foreach (JsonObject other in array.Select(n => n.AsObject()))
                        {
                            other["Default"] = ReferenceEquals(other, printer);
                        }
                        return 0u;
                    });
                case "RenamePrinter":
                    string newName = Convert.ToString(args?.FirstOrDefault());
                    return WindowsState.Update(FileOf(obj.ClassName), new JsonArray(), node =>
                    {
                        JsonArray array = node.AsArray();
                        JsonObject printer = Find(array, "DeviceID", key) ?? throw new ManagementException("Not found");
                        if (string.IsNullOrEmpty(newName))
                        {
                            return ERROR_INVALID_PARAMETER;
                        }
                        if (Find(array, "DeviceID", newName) != null)
                        {
                            return ERROR_PRINTER_ALREADY_EXISTS;
                        }
                        printer["DeviceID"] = newName;
                        printer["Name"] = newName;
                        return 0u;
                    });
                // Win32_Printer in Windows also has Pause, Resume, PrintTestPage and
                // CancelAllJobs, but this stub throws "Invalid method" for every method other than
                // these two.
                default:
                    throw new ManagementException("Invalid method");
            }
        }

        internal static uint InvokeClassMethod(string className, string methodName, ManagementBaseObject inParameters)
        {
            if (!string.Equals(className, "Win32_PrinterDriver", StringComparison.OrdinalIgnoreCase) || methodName != "AddPrinterDriver")
            {
                throw new ManagementException("Invalid method");
            }
            ManagementBaseObject info = inParameters?["DriverInfo"] as ManagementBaseObject;
            string name = Convert.ToString(info?["Name"]);
            string infName = Convert.ToString(info?["InfName"]);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(infName))
            {
                return ERROR_INVALID_PARAMETER;
            }
            int version = info["Version"] == null ? 3 : Convert.ToInt32(info["Version"]);
            if (version != 3 && version != 4)
            {
                return ERROR_INVALID_PARAMETER;
            }
            string infPath = infName.Contains(Path.DirectorySeparatorChar) || info["FilePath"] == null ? infName : Path.Combine(Convert.ToString(info["FilePath"]), infName);
            if (!File.Exists(infPath))
            {
                return ERROR_FILE_NOT_FOUND;
            }
            string inf = File.ReadAllText(infPath);
            // The model must be one the INF names ("Name" = section, hardware id).
            if (!inf.Contains("\"" + name + "\"", StringComparison.OrdinalIgnoreCase))
            {
                return ERROR_UNKNOWN_PRINTER_DRIVER;
            }
            Match driverVer = Regex.Match(inf, @"^\s*DriverVer\s*=\s*[^,\r\n]*,\s*(?<v>[^\s;]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!driverVer.Success)
            {
                return ERROR_INVALID_PARAMETER;
            }
            string environment = Convert.ToString(info["SupportedPlatform"]);
            if (string.IsNullOrEmpty(environment))
            {
                environment = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "Windows ARM64" : RuntimeInformation.OSArchitecture == Architecture.X86 ? "Windows NT x86" : "Windows x64";
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Control\Print\Environments\{environment}\Drivers\Version-{version}\{name}"))
            {
                key.SetValue("DriverVersion", driverVer.Groups["v"].Value, RegistryValueKind.String);
                key.SetValue("InfPath", infPath, RegistryValueKind.String);
            }
            ManagementObject driver = new ManagementObject("Win32_PrinterDriver", new Dictionary<string, object>
            {
                { "Name", name },
                { "Version", version },
                { "SupportedPlatform", environment },
                { "InfName", infPath },
                { "FilePath", Path.GetDirectoryName(infPath) },
                { "DriverPath", infPath },
            }, null);
            driver.Put(new PutOptions { Type = PutType.UpdateOrCreate });
            return 0;
        }

        private static bool DriverInstalled(string driverName)
        {
            // Drivers that ship with Windows ("Microsoft IPP Class Driver", ...) are always there.
            return driverName.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)
                || Instances("Win32_PrinterDriver").Any(d => string.Equals(Convert.ToString(d["Name"]), driverName, StringComparison.OrdinalIgnoreCase));
        }

        private static ManagementObject ThisMachine()
        {
            string uuid = ReadMachineFile("/sys/class/dmi/id/product_uuid");
            if (string.IsNullOrEmpty(uuid))
            {
                string machineId = ReadMachineFile("/etc/machine-id");
                uuid = machineId.Length == 32 ? Guid.ParseExact(machineId, "N").ToString() : "";
            }
            return new ManagementObject("Win32_ComputerSystemProduct", new Dictionary<string, object>
            {
                { "UUID", uuid.ToUpperInvariant() },
                { "IdentifyingNumber", ReadMachineFile("/sys/class/dmi/id/product_serial") },
                { "Name", ReadMachineFile("/sys/class/dmi/id/product_name") },
                { "Vendor", ReadMachineFile("/sys/class/dmi/id/sys_vendor") },
            }, null);
        }

        private static string ReadMachineFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string FileOf(string className)
        {
            return Path.Combine("wmi", KeyProperties.Keys.First(k => string.Equals(k, className, StringComparison.OrdinalIgnoreCase)) + ".json");
        }

        private static JsonObject Find(JsonArray array, string keyProperty, string key)
        {
            return array.Select(n => n.AsObject()).FirstOrDefault(o =>
                o.Any(p => string.Equals(p.Key, keyProperty, StringComparison.OrdinalIgnoreCase) && p.Value != null && string.Equals(p.Value.ToString(), key, StringComparison.OrdinalIgnoreCase)));
        }

        private static ManagementObject ToObject(string className, JsonObject json)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JsonNode> pair in json)
            {
                values[pair.Key] = FromJson(pair.Value);
            }
            ManagementObject obj = new ManagementObject(className, values, null);
            return new ManagementObject(className, values, KeyOf(obj));
        }

        private static object FromJson(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }
            JsonValue value = node.AsValue();
            if (value.TryGetValue(out string text))
            {
                return text;
            }
            if (value.TryGetValue(out bool flag))
            {
                return flag;
            }
            long number = value.GetValue<long>();
            return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
        }

        private static JsonNode ToJson(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case bool flag:
                    return JsonValue.Create(flag);
                case string text:
                    return JsonValue.Create(text);
                case int or uint or long or short or ushort or byte:
                    return JsonValue.Create(Convert.ToInt64(value));
                default:
                    return JsonValue.Create(Convert.ToString(value));
            }
        }
    }
}
