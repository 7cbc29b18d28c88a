/*
 * Builds an Application Insights client from an embedded XML configuration and sends custom events
 * enriched with machine and user identifiers. The constructor sets up per-instance identity once.
 * It queries WMI and the domain join state and hashes hardware and user fields into InstallationID
 * and OperatorId. It also creates a SessionID and detects the OS, which stores the build number in
 * a static field. TrackEvent checks the optional Context XML to decide whether an event goes out,
 * stamps the client context, fills a standard property set, logs it and passes everything to the
 * client, and Flush pushes buffered items.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Globalization;
using System.Management;
using System.Net.Sockets;
using System.Security.Policy;
using System.Management.Automation;

namespace PrileRen
{
    public class Telemetry : IXTelemetry
    {
        /// <summary>
        /// GetInstrumentationKey picks one of these three; production is used when xTelemetryMode
        /// is unset or holds anything other than test or dev.
        /// </summary>
        const string ProductionTelemetryKey = "<production-instrumentation-key>";
        const string TestTelemetryKey = "<test-instrumentation-key>";
        const string DevelopmentTelemetryKey = "<development-instrumentation-key>";

        /// <summary>
        /// Return code of NetGetJoinInformation on success; any other code skips reading the group
        /// name.
        /// </summary>
        private const int ErrorSuccess = 0;

        /// <summary>
        /// Client used by every TrackEvent and Flush; built in the constructor and replaceable
        /// through setTelemetryClient.
        /// </summary>
        private TelemetryClient tc;
        /// <summary>
        /// Hash of WMI UUID, serial number and Fqdn, or "unhashed" when hashing fails; sent as the
        /// device Id and as the device_Id property.
        /// </summary>
        public string InstallationID { get; set; }
        /// <summary>
        /// Hash of user name and Fqdn, sent as the context user Id; "unhashed" on failure.
        /// </summary>
        public string OperatorId { get; set; }
        public string ConnectionString { get; private set; }
        /// <summary>
        /// A new GUID per instance, so each Telemetry object reports its own session.
        /// </summary>
        public string SessionID { get; set; }

        private static string _productName;
        /// <summary>
        /// Static, so the value is shared by all instances.
        /// </summary>
        public static string PRODUCT_NAME
        {
            get { return _productName; }
            set { _productName = value; }
        }

        /// <summary>
        /// When non-null, each override replaces the detected value in TrackEvent: this one
        /// replaces the device OS, and the others replace the matching property.
        /// </summary>
        public string OperatingSystemOverride { get; set; }
        public string OperatingSystemBuildOverride { get; set; }
        public string OperatingSystemVersionOverride { get; set; }
        public string OperatingSystemLangOverride { get; set; }
        public string ArchOverride { get; set; }
        public string OperatingSystemPlaceOverride { get; set; }

        public string ApplicationName { get; set; }
        /// <summary>
        /// When true, TrackEvent adds WPP_Mode = 1 to every event.
        /// </summary>
        public bool WPPModeStatus { get; set; }
        public string ApplicationVersion { get; set; }
        /// <summary>
        /// Starts true and is only set false by GetInstrumentationKey in test or dev mode; when
        /// false, TrackEvent also sends the plain computer, user and domain names.
        /// </summary>
        public bool Production { get; set; } = true;
        /// <summary>
        /// Text built during construction recording the join status code, group, fqdn, the raw
        /// identity fields and their hashes.
        /// </summary>
        public string DebugInfo { get; private set; }
        /// <summary>
        /// The last 8 hex digits of InstallationID as an unsigned number, for example an ID ending
        /// in 80000000 gives 2147483648. It is 0 when hashing failed, and it drives ratio sampling
        /// in TrackEvent.
        /// </summary>
        private uint InstallationInt;
        private XElement _context;

        /// <summary>
        /// Setting it reruns GetInstrumentationKey, so ConnectionString and Production follow the
        /// environment variable as it is at that moment.
        /// </summary>
        public XElement Context
        {
            get => _context; set
            {
                _context = value;
                ConnectionString = GetInstrumentationKey();
            }
        }

        /// <summary>
        /// InstallationInt times this gives a fraction from 0 to 1, for example 2147483648 gives
        /// about 0.5.
        /// </summary>
        private double denominator = 1.0 / uint.MaxValue;

        // debug fields
        private string DebugUserName; // user debug on prod
        private string DebugComputerName; // host debug on prod
        private string DebugUserDomainName; // info for dev

        private readonly string os;
        /// <summary>
        /// Written by GetCurrentOS as a side effect; being static, it holds the build read by the
        /// most recently constructed instance and is unchanged if GetVersionEx fails.
        /// </summary>
        private static int buildNumber;
        /// <summary>
        /// Product type for a workstation; GetCurrentOS compares wProductType with it to tell
        /// client releases from server releases.
        /// </summary>
        private const int VER_NT_WORKSTATION = 1;
        private const int VER_NT_DOMAIN_CONTROLLER = 2;
        private const int VER_NT_SERVER = 3;
        private const int VER_SUITE_SMALLBUSINESS = 1;
        private const int VER_SUITE_ENTERPRISE = 2;
        private const int VER_SUITE_TERMINAL = 16;
        private const int VER_SUITE_DATACENTER = 128;
        private const int VER_SUITE_SINGLEUSERTS = 256;
        private const int VER_SUITE_PERSONAL = 512;
        private const int VER_SUITE_BLADE = 1024;

        /// <summary>
        /// The API allocates the buffer returned in domain; the constructor releases it with
        /// NetApiBufferFree in a finally block.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);
        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Members follow the native enum order 0 to 3; only the workgroup and domain states carry
        /// a usable name.
        /// </summary>
        private enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,

            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        /// <summary>
        /// The sequential layout matches the native structure, and dwOSVersionInfoSize must hold
        /// its marshaled size before GetVersionEx is called, as GetCurrentOS does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// A fixed inline buffer of 128 characters keeps the marshaled size equal to the native
            /// one.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll")]
        static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo
        );

        private const int GEO_FRIENDLYNAME = 8;
        /// <summary>
        /// Character capacity of the buffer GetPlace passes to GetGeoInfo.
        /// </summary>
        private const int PlaceLength = 100;

        private enum RegionClass
        {
            Location = 14,
            Country = 16
        }
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetUserGeoID(RegionClass geoClass);

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, int geoType,
          StringBuilder lpGeoData,
          int cchData,
          int langid);

        /// <summary>
        /// Configuration parsed by the constructor: it adds initializers, modules and two adaptive
        /// sampling processors, one for every type except Event and one for Event only, each capped
        /// at 5 items per second, plus the server telemetry channel. It carries no key, so the
        /// connection string is set in code.
        /// </summary>
        private readonly string xml = @"
<ApplicationInsights xmlns='http://schemas.microsoft.com/ApplicationInsights/2013/Settings'>
	<TelemetryInitializers>
		<Add Type = 'Microsoft.ApplicationInsights.DependencyCollector.HttpDependenciesParsingTelemetryInitializer, Microsoft.AI.DependencyCollector' />

        <Add Type='Microsoft.ApplicationInsights.WindowsServer.AzureRoleEnvironmentTelemetryInitializer, Microsoft.AI.WindowsServer' />
		<Add Type = 'Microsoft.ApplicationInsights.WindowsServer.AzureWebAppRoleEnvironmentTelemetryInitializer, Microsoft.AI.WindowsServer' />

        <Add Type='Microsoft.ApplicationInsights.WindowsServer.BuildInfoConfigComponentVersionTelemetryInitializer, Microsoft.AI.WindowsServer' />
	</TelemetryInitializers>
	<TelemetryModules>
		<Add Type = 'Microsoft.ApplicationInsights.DependencyCollector.DependencyTrackingTelemetryModule, Microsoft.AI.DependencyCollector' >
            <ExcludeComponentCorrelationHttpHeadersOnDomains>
				<Add>core.windows.net</Add>
				<Add>core.chinacloudapi.cn</Add>
				<Add>core.cloudapi.de</Add>
				<Add>core.usgovcloudapi.net</Add>
				<Add>localhost</Add>
				<Add>127.0.0.1</Add>
			</ExcludeComponentCorrelationHttpHeadersOnDomains>
			<IncludeDiagnosticSourceActivities>
				<Add>Microsoft.Azure.EventHubs</Add>
				<Add>Microsoft.Azure.ServiceBus</Add>
			</IncludeDiagnosticSourceActivities>
		</Add>
        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.AppServicesHeartbeatTelemetryModule, Microsoft.AI.WindowsServer' />

        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.AzureInstanceMetadataTelemetryModule, Microsoft.AI.WindowsServer' >

		</Add>
		<Add Type = 'Microsoft.ApplicationInsights.WindowsServer.DeveloperModeWithDebuggerAttachedTelemetryModule, Microsoft.AI.WindowsServer' />

        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.UnhandledExceptionTelemetryModule, Microsoft.AI.WindowsServer' />

        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.UnobservedExceptionTelemetryModule, Microsoft.AI.WindowsServer' >
        </Add>

    </TelemetryModules>

    <ApplicationIdProvider Type= 'Microsoft.ApplicationInsights.Extensibility.Implementation.ApplicationId.ApplicationInsightsApplicationIdProvider, Microsoft.ApplicationInsights' />

    <TelemetryProcessors>

        <Add Type= 'Microsoft.ApplicationInsights.Extensibility.AutocollectedMetricsExtractor, Microsoft.ApplicationInsights' />

        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel.AdaptiveSamplingTelemetryProcessor, Microsoft.AI.ServerTelemetryChannel' >

            <MaxTelemetryItemsPerSecond>5</MaxTelemetryItemsPerSecond>

            <ExcludedTypes>Event</ExcludedTypes>

        </Add>

        <Add Type= 'Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel.AdaptiveSamplingTelemetryProcessor, Microsoft.AI.ServerTelemetryChannel' >

            <MaxTelemetryItemsPerSecond>5</MaxTelemetryItemsPerSecond>

            <IncludedTypes>Event</IncludedTypes>

        </Add>

    </TelemetryProcessors>

    <TelemetryChannel Type= 'Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel.ServerTelemetryChannel, Microsoft.AI.ServerTelemetryChannel' />
</ApplicationInsights>
";
        /// <summary>
        /// The order matters: the client is ready first, the identity fields next, and GetCurrentOS
        /// last, which must run before TrackEvent reads buildNumber.
        /// </summary>
        public Telemetry()
        {
            TelemetryConfiguration configuration = TelemetryConfiguration.CreateFromConfiguration(xml);
            ConnectionString = GetInstrumentationKey();
            configuration.ConnectionString = ConnectionString;
            tc = new TelemetryClient(configuration);

            // create instance for fields
            ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct");

            // Only the first WMI row is used; the loop breaks after one.
            var searchResults = search.Get();
            ManagementObject product = null;
            foreach (ManagementObject item in searchResults)
            {
                product = item;
                break;
            }

            // product stays null if WMI returns no rows, and this indexer then throws; the constructor
            // does not guard against that.
            var uuid = product["UUID"];
            var serialNumber = product["IdentifyingNumber"];

            string group = "";

            // Starting at Zero lets the finally block free only a buffer the API actually
            // returned.
            IntPtr groupPtr = IntPtr.Zero;
            NetJoinStatus joinStatus = NetJoinStatus.NetSetupUnknownStatus;

            StringBuilder DebugInfo = new StringBuilder();
            try
            {
                int statusType = NetGetJoinInformation(null, out groupPtr, out joinStatus);
                DebugInfo.Append($"statusType={statusType}.  ");
                if (statusType == ErrorSuccess)
                {
                    // Only workgroup or domain states give a name; unjoined or unknown leave group
                    // empty.
                    if (joinStatus == NetJoinStatus.NetSetupDomainName || joinStatus == NetJoinStatus.NetSetupWorkgroupName)
                    {
                        group = Marshal.PtrToStringAuto(groupPtr);
                        DebugInfo.Append($"group={group}.  ");
                    }
                }
            }
            finally
            {
                if (groupPtr != IntPtr.Zero) NetApiBufferFree(groupPtr);
            }

            string DnsName = Dns.GetHostName();
            DebugComputerName = DnsName;
            // Fqdn always joins host name, user domain and IP domain with dots, whatever the join
            // status, so an empty IP domain still leaves a trailing dot. This value feeds both
            // hashes.
            StringBuilder rawFqdn = new StringBuilder(DnsName);
            rawFqdn.Append(".");
            rawFqdn.Append(Environment.UserDomainName);
            rawFqdn.Append(".");
            rawFqdn.Append(IPGlobalProperties.GetIPGlobalProperties().DomainName);

            string Fqdn = rawFqdn.ToString();

            // myFqdn is only written to DebugInfo: a domain join uses Fqdn, a workgroup uses host
            // plus group, and otherwise the bare host name is used. DebugUserDomainName is set to
            // match.
            string myFqdn;
            if (joinStatus == NetJoinStatus.NetSetupDomainName)
            {
                myFqdn = Fqdn;
                DebugUserDomainName = Environment.UserDomainName;
            }
            else if (joinStatus == NetJoinStatus.NetSetupWorkgroupName)
            {
                StringBuilder sb = new StringBuilder(DnsName);
                sb.Append(".");
                sb.Append(group);
                DebugUserDomainName = group;
                myFqdn = sb.ToString();
            }
            else
            {
                myFqdn = DnsName;
                DebugUserDomainName = "";
            }
            DebugInfo.AppendLine("fqdn=" + myFqdn + ".  ");

            try
            {
                // Lowercasing before hashing means case differences in the inputs do not change
                // the resulting ID.
                var plain = $"{uuid} : {serialNumber} : {Fqdn}".ToLowerInvariant();
                DebugInfo.AppendLine("device_Id fields:" + plain);
                string result = SHA256Hash(plain);
                DebugInfo.AppendLine("hashed device_Id:" + result);
                InstallationID = result;
                // The last 8 characters of the GUID text are all hex digits and are parsed base
                // 16. If SHA256Hash returned an empty string, Substring throws and the catch below
                // sets the fallbacks.
                InstallationInt = Convert.ToUInt32(InstallationID.Substring(InstallationID.Length - 8), 16);

                var userIdFields = (Environment.UserName + " : " + Fqdn).ToLowerInvariant();
                DebugInfo.AppendLine("user_Id fields:" + userIdFields);
                DebugUserName = Environment.UserName;
                result = SHA256Hash(userIdFields);
                DebugInfo.AppendLine("hashed user_Id:" + result);
                OperatorId = result;
            }
            catch (Exception)
            {
                // With InstallationInt 0 the sampling fraction is 0, so every non-negative ratio
                // lets events through.
                InstallationID = "unhashed";
                InstallationInt = 0;
                OperatorId = "unhashed";
            }

            SessionID = Guid.NewGuid().ToString();
            os = GetCurrentOS();
            // The local builder above shadows the property; this is the only place the property is
            // assigned.
            this.DebugInfo = DebugInfo.ToString();
        }

        /// <summary>
        /// TrackEvent writes its context fields on every call, so a swapped-in client gets them on
        /// the next event.
        /// </summary>
        public void setTelemetryClient(TelemetryClient client)
        {
            tc = client;
        }

        /// <summary>
        /// Always reads the 64-bit view of the fixed Telemetry subkey, whatever the process
        /// bitness; returns null when the key or value is missing.
        /// </summary>
        private object ValueOfKey(string keyname, RegistryHive hive = RegistryHive.LocalMachine)
        {
            using (RegistryKey rk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Obrefen\Telemetry"))
            {
                return rk?.GetValue(keyname);
            }
        }

        /// <summary>
        /// Opens the subkey for writing, or creates it if absent; exceptions are not caught here
        /// and reach the caller.
        /// </summary>
        private void SetKey(string keyname, object value, RegistryHive hive = RegistryHive.LocalMachine)
        {
            string keyPath = @"SOFTWARE\Obrefen\Telemetry";
            var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using (RegistryKey rk = baseKey.OpenSubKey(keyPath, true) ?? baseKey.CreateSubKey(keyPath))
            {
                rk.SetValue(keyname, value);
            }
        }

        /// <summary>
        /// Keeps the first 16 of the 32 SHA-256 bytes as 32 hex digits and parses them as a GUID,
        /// so the result has the 8-4-4-4-12 text form. Any exception returns an empty string, and
        /// callers detect that when their own parsing of it throws.
        /// </summary>
        private static string SHA256Hash(string input)
        {
            try
            {
                using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())
                {
                    var bytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
                    var guidByteArray = new byte[16];
                    Buffer.BlockCopy(bytes, 0, guidByteArray, 0, 16);
                    Guid guid = Guid.Parse(BitConverter.ToString(guidByteArray).Replace("-", ""));
                    return guid.ToString();
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Connecting a UDP socket sends nothing but makes the OS choose a local route, so
        /// LocalEndPoint holds the IPv4 address of the outgoing interface; any failure yields
        /// 0.0.0.0.
        /// </summary>
        private string GetIPAddress()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                string ret;
                try
                {
                    socket.Connect("1.2.3.4", 12345);
                    ret = (socket.LocalEndPoint as System.Net.IPEndPoint).Address.ToString();
                }
                catch
                {
                    ret = "0.0.0.0";
                }

                return ret;
            }
        }

        public void TrackEvent(string eventType, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null)
        {
            // With no Context or no matching event element, the event is always sent.
            var eventElement = _context?.XPathSelectElement(@"//Telemetry//event[@name=""" + eventType + @"""]");

            if (eventElement != null)
            {
                // With enabled set to ? and ratio 0.25, an installation whose fraction is 0.5
                // returns early while one at 0.1 sends. Because the fraction is fixed per
                // installation, the same installations are sampled every time, and an unparseable
                // ratio drops the event.
                switch (eventElement.Attribute("enabled")?.Value)
                {
                    case "?":
                        if (double.TryParse(eventElement.Attribute("ratio")?.Value, out var ratio))
                        {
                            if (ratio < InstallationInt * denominator) return;
                        }
                        else return;
                        break;
                    case "y":
                        break;
                    case "n":
                        return;
                }

                // Drops the event for any other enabled value, including a missing attribute,
                // which fell through the switch.
                if (eventElement.Attribute("enabled")?.Value != "y" && eventElement.Attribute("enabled")?.Value != "?") return;
            }

            tc.Context.User.Id = OperatorId;
            tc.Context.Session.Id = SessionID;
            tc.Context.Device.OperatingSystem = OperatingSystemOverride ?? os;
            tc.Context.Device.Id = InstallationID;

            try
            {
                // Host and user names are sent only as hashes; an empty hash makes the Guid
                // constructor throw, and both fields become "unhashed".
                tc.Context.Cloud.RoleInstance = new Guid(SHA256Hash(Dns.GetHostName())).ToString();
                tc.Context.Cloud.RoleName = new Guid(SHA256Hash(Environment.UserName)).ToString();
            }
            catch (Exception)
            {
                tc.Context.Cloud.RoleInstance = "unhashed";
                tc.Context.Cloud.RoleName = "unhashed";
            }
            // A caller's dictionary is filled in place, so the standard keys below overwrite
            // caller entries with the same names.
            if (properties == null) properties = new Dictionary<string, string>();
            if (!Production)
            {
                properties["device_Id_Name"] = DebugComputerName;
                properties["user_Id_Name"] = DebugUserName;
                properties["userDomain_Name"] = DebugUserDomainName;
            }
            // Both language keys get the same value.
            properties["ClientAppLang"] = properties["ClientOSLang"] = OperatingSystemLangOverride ?? CultureInfo.CurrentUICulture.Name;
            properties["Arch"] = ArchOverride ?? (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            // On ARM64 this replaces the value set above and ignores ArchOverride; IsArm64Device
            // runs a PowerShell CIM query on every event.
            if (IsArm64Device())
            {
                properties["Arch"] = "ARM64";
            }
            else
            {
                properties["Arch"] = ArchOverride ?? (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            }  
            properties["ClientOSRegion"] = OperatingSystemPlaceOverride ?? GetPlace();
            properties["device_Id"] = InstallationID;
            // Gives an empty string when ReleaseId is absent.
            properties["ClientOSVersion"] = OperatingSystemVersionOverride ?? GetOsReleaseId();
            properties["ClientOSBuild"] = OperatingSystemBuildOverride ?? buildNumber.ToString();
            properties["ApplicationName"] = ApplicationName;
            properties["ApplicationVersion"] = ApplicationVersion;

            if (WPPModeStatus)
            {
                properties["WPP_Mode"] = "1";
            }

            if (properties != null)
            {
               // Logs the values being sent, recomputing each one; the Arch line here uses only
               // the override or the bitness.
               string debugTrackEvent = "Track Event data:-\n\tDevice_Id_Name   :" + DebugComputerName
                       + "\n\tUser_Id_Name \t:" + DebugUserName
                       + "\n\tUserDomain_Name  :" + DebugUserDomainName
                       + "\n\tArch             :" + (ArchOverride ?? (Environment.Is64BitOperatingSystem ? "x64" : "x86"))
                       + "\n\tDevice_Id        :" + InstallationID
                       + "\n\tApplicationName  :" + ApplicationName
                       + "\n\tApplicationVersn :" + ApplicationVersion
                       + "\n\tClientAppLang    :" + (OperatingSystemLangOverride ?? CultureInfo.CurrentUICulture.Name)
                       + "\n\tClientOSLang     :" + (OperatingSystemLangOverride ?? CultureInfo.CurrentUICulture.Name)
                       + "\n\tClientOSRegion   :" + (OperatingSystemPlaceOverride ?? GetPlace())
                       + "\n\tClientOSVersion  :" + (OperatingSystemVersionOverride ?? GetOsReleaseId())
                       + "\n\tClientOSBuild    :" + (OperatingSystemBuildOverride ?? buildNumber.ToString())
                       + "\n";
                TalriraLogger.Instance.LogMessage(debugTrackEvent);
            }


            if (metrics != null)
                tc.TrackEvent(eventType, properties, metrics);
            else
                tc.TrackEvent(eventType, properties, null);
        }

        /// <summary>
        /// Reads ReleaseId from the 64-bit view; returns an empty string when the key or value is
        /// missing.
        /// </summary>
        private string GetOsReleaseId()
        {
            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                return (rk?.GetValue("ReleaseId") ?? "").ToString();
            }
        }

        /// <summary>
        /// Pushes items buffered by the telemetry channel.
        /// </summary>
        public void Flush()
        {
            tc.Flush();
        }

        /// <summary>
        /// For example, major 10 with build 22631 gives Win11, major 10 minor 0 workstation below
        /// 22000 gives Win10, and major 6 minor 1 on a server gives WinServer2008. Major versions
        /// other than 6 and 10, and a failing GetVersionEx, give Unsupported.
        /// </summary>
        private string GetCurrentOS()
        {
            var osVersion = new OSVERSIONINFOEX
            {
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            };
            if (GetVersionEx(ref osVersion))
            {
                var major = osVersion.dwMajorVersion;
                var minor = osVersion.dwMinorVersion;
                buildNumber = osVersion.dwBuildNumber;

                switch (major)
                {
                    case 10:
                        {
                            // The build check comes before the product type, so a server with
                            // build 22000 or above is also reported as Win11.
                            if (buildNumber >= 22000)
                            {
                                return "Win11";
                            }
                            else if (minor == 0 && osVersion.wProductType == VER_NT_WORKSTATION)
                            {
                                return "Win10";
                            }
                            else
                            {
                                return "WinServer2016";
                            }
                        }
                    case 6:
                        switch (minor)
                        {
                            case 0:
                                return osVersion.wProductType == VER_NT_WORKSTATION ? "Unsupported" : "WinServer2008";
                            case 1:
                                return osVersion.wProductType == VER_NT_WORKSTATION ? "Win7" : "WinServer2008";
                            case 2:
                                return osVersion.wProductType == VER_NT_WORKSTATION ? "Win8" : "WinServer2012";
                            case 3:
                                return osVersion.wProductType == VER_NT_WORKSTATION ? "Win81" : "WinServer2012";
                            default:
                                return "Unsupported";
                        }
                    default:
                        return "Unsupported";
                }
            }

            return "Unsupported";
        }

        /// <summary>
        /// Runs Get-CimInstance for Win32_OperatingSystem in an in-process PowerShell runspace and
        /// checks whether the first result's OSArchitecture text contains ARM; a null output
        /// returns false.
        /// </summary>
        public static bool IsArm64Device()
        {
            using PowerShell PowerShellInstance = PowerShell.Create();
            // use "AddScript" to add the contents of a script file to the end of the execution pipeline.
            // use "AddCommand" to add individual commands/cmdlets to the end of the execution pipeline.
            PowerShellInstance.AddCommand("Get-CimInstance");
            PowerShellInstance.AddParameter("-ClassName", "Win32_OperatingSystem");

            // invoke execution on the pipeline (collecting output)
            var PSOutput = PowerShellInstance.Invoke();

            // Clear the commands or else the next PowerShellInstance iteration holds PSOutput info.
            PowerShellInstance.Commands.Clear();
            if (PSOutput != null)
            {
                return Convert.ToString(PSOutput[0].Properties["OSArchitecture"].Value).Contains("ARM");
            }
            else
                return false;
        }

        /// <summary>
        /// Side effect: test or dev sets Production false. Any other value keeps the production key
        /// and leaves Production as it was, and matching ignores case through ToLower.
        /// </summary>
        private string GetInstrumentationKey()
        {
            string key = ProductionTelemetryKey;
            switch (Environment.GetEnvironmentVariable("xTelemetryMode")?.ToLower())
            {
                case "test":
                    key = TestTelemetryKey;
                    Production = false;
                    break;
                case "dev":
                    key = DevelopmentTelemetryKey;
                    Production = false;
                    break;
            }
            return @"InstrumentationKey=" + key;
        }

        /// <summary>
        /// Asks for the user's country geo ID and the display name in the user's default locale,
        /// and returns whatever text GetGeoInfo leaves in the buffer, trimmed.
        /// </summary>
        public string GetPlace()
        {
            int geoID = GetUserGeoID(RegionClass.Country);
            int langID = GetUserDefaultLCID();
            StringBuilder sb = new StringBuilder(PlaceLength);
            GetGeoInfo(geoID, GEO_FRIENDLYNAME, sb, sb.Capacity, langID);
            return sb.ToString().Trim();
        }

    }
}
