using PrileRen.Enums;

namespace MiviRa
{
    /// <summary>
    /// Generic information about one device, filled by the discovery that found it.
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Creates an empty device; callers set DiscoverMethod themselves.
        /// </summary>
        public DeviceInfo()
        {
        }

        /// <summary>
        /// Creates an empty device found by the given discovery.
        /// </summary>
        /// <param name="discoveryType">Discovery that found the device</param>
        public DeviceInfo(DiscoveryTypes discoveryType)
        {
            this.DiscoverMethod = discoveryType;
        }

        /// <summary>
        /// Get discovery method
        /// </summary>
        public DiscoveryTypes DiscoverMethod { get; set; }

        /// <summary>
        /// Get/Set Device Network Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get/Set Product Name
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Get/Set Physical Location
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Get/Set Device Model Name
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Get/Set SNMP Sys Oid
        /// </summary>
        public string SysObjId { get; set; }

        /// <summary>
        /// Get/Set PrinterIcon Path.
        /// </summary>
        public string printerIcon { get; set; }

        /// <summary>
        /// Get/Set Device Model Name
        /// </summary>
        public string DeviceModelName { get; set; }

        /// <summary>
        /// Get/Set Brivotix IPP Officeinfo
        /// </summary>
        public bool isIPPBrivotixSupported { get; set; }

        /// <summary>
        /// Get/Set PnpId/Device ID of USB Device.
        /// </summary>
        public string PNPID { get; set; }

        /// <summary>
        /// Get/Set VendorId.
        /// </summary>
        public string VID { get; set; }

        /// <summary>
        /// Get/Set ProductId.
        /// </summary>
        public string PID { get; set; }

        /// <summary>
        /// Get/Set IP Address
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// Get/Set Printer's IP Address Family
        /// </summary>
        public IPVersion IPAddressFamily { get; set; }

        /// <summary>
        /// Get/Set DNS Host Name
        /// </summary>
        public string DNSAddress { get; set; }

        /// <summary>
        /// Get/Set Device Custom Name
        /// </summary>
        public string CustomName { get; set; }

        /// <summary>
        /// Get/Set Local Queue Name
        /// </summary>
        public string LocalQueueName { get; set; }

        /// <summary>
        /// Get/Set Local Driver Name
        /// </summary>
        public string DriverName { get; set; }

        /// <summary>
        /// Get/Set Device Serial Number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Get/Set Device Capabilities
        /// </summary>
        public string Capabilities { get; set; }
    }
}
