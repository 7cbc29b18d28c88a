/*
 * Calls MiviRa's discovery helpers directly against printers answering on loopback addresses and
 * compares the DeviceInfo fields they return with the values those printers serve. Further tests
 * cover failure paths: no answer, a host name too long to resolve, and a failure recorded in the
 * current user's registry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using MiviRa;
using MiviRa.Discover;
using MiviRa.Utils;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>
    /// MiviRa's discovery against the printer stand-ins that stubs/printers/up.sh starts: SNMP
    /// printers on 127.0.0.1 (enterprise 253) and 127.0.0.2 (enterprise 641), IPP on 127.0.0.3.
    /// </summary>
    public class MiviRaTests
    {
        [Fact]
        public void GetDeviceBasicInfo_ReadsSnmpPrinterWithCapabilities()
        {
            DeviceInfo info = DeviceDiscoveryHelper.GetDeviceBasicInfo("127.0.0.2");

            Assert.NotNull(info);
            Assert.Equal(DiscoveryTypes.DT_SNMP, info.DiscoverMethod);
            Assert.Equal("1.3.6.1.4.1.641.2.1.1", info.SysObjId);
            Assert.Equal("Zentra Beta 5200", info.ProductName);
            Assert.Equal("ZENTRA-BETA", info.Name);
            Assert.Equal("Lab 2", info.Location);
            Assert.Equal("BETA0002", info.SerialNumber);
            // Each capability ends with a newline, including the last.
            Assert.Equal("Color Printing\n2-Sided Printing\nStapling\nHole Punching\n", info.Capabilities);
        }

        [Fact]
        public void SnmpDiscovery_SendsToDradatiaSnmpAddress()
        {
            Environment.SetEnvironmentVariable("DRADATIA_SNMP", "127.0.0.1");
            var found = new ConcurrentQueue<DeviceInfo>();
            using (var reported = new ManualResetEventSlim())
            {
                // The callback may run on another thread, hence the concurrent queue. The event is
                // set on the first report, and Assert.Single afterwards requires that exactly one
                // device was reported by then.
                var discovery = new SNMPDiscovery((status, device) => { found.Enqueue(device); reported.Set(); }, 1000);
                // Discover is called before StartDiscover, the order this test exercises.
                discovery.Discover(CancellationToken.None);
                discovery.StartDiscover();

                Assert.True(reported.Wait(5000));
            }
            DeviceInfo info = Assert.Single(found);
            Assert.Equal("127.0.0.1", info.IPAddress);
            Assert.Equal("ZENTRA-ALPHA", info.Name);
            Assert.Equal("Zentra Alpha 3100", info.ProductName);
            // Unlike GetDeviceBasicInfo, this discovery reports the device without capabilities.
            Assert.Null(info.Capabilities);
        }

        [Fact]
        public void GetDeviceBasicInfo_NothingAnswering_GivesNoDevice()
        {
            Assert.Null(DeviceDiscoveryHelper.GetDeviceBasicInfo("127.0.0.9", 300));
        }

        [Fact]
        public void IdentifyAddress_RemovesRecordedFailure()
        {
            const string failures = @"SOFTWARE\Obrefen\utility\LastFailedGetIdentification";
            // A value named after the address marks an earlier failed identification, and
            // identifying the address must delete it.
            Registry.CurrentUser.CreateSubKey(failures).SetValue("127.0.0.1", 1);

            DeviceDiscoveryHelper.IdentifyAddress("127.0.0.1", out _, out _, out _, out _);

            Assert.Null(Registry.CurrentUser.OpenSubKey(failures).GetValue("127.0.0.1"));
        }

        [Fact]
        public void MapNetworkName_NameThatFailedBefore_FailsForAddressLists()
        {
            // Longer than a host name may be, so the lookup fails here without asking DNS.
            string name = new string('p', 300);

            // The single-address overload fails first, and then the overload with address lists is
            // asked about the same name and must fail too.
            Assert.False(DeviceDiscoveryHelper.MapNetworkName(name, out _, out string _));
            Assert.False(DeviceDiscoveryHelper.MapNetworkName(name, out _, out string[] _, out string[] _));
        }

        [Fact]
        public void SnmpHelperMapNetworkName_NameThatFailedBefore_FailsForAddressLists()
        {
            string name = new string('q', 300);

            Assert.False(SNMPHelper.MapNetworkName(name, out _, out string _));
            Assert.False(SNMPHelper.MapNetworkName(name, out _, out string[] _, out string[] _));
        }

        [Fact]
        public void GetDeviceBasicInfo_ReadsIppPrinter()
        {
            DeviceInfo info = DeviceDiscoveryHelper.GetDeviceBasicInfo("127.0.0.3", 3000);

            Assert.NotNull(info);
            Assert.Equal(DiscoveryTypes.DT_IPP, info.DiscoverMethod);
            Assert.Equal("Zentra Gamma 700", info.ProductName);
            Assert.Equal("ZENTRA-GAMMA", info.Name);
            Assert.Equal("Lab 3", info.Location);
        }
    }
}
