using PrileRen;
using PrileRen.Enums;

namespace MiviRa
{
    public enum DiscoveryStatus
    {
        /// <summary>
        /// Device found in local machine
        /// </summary>
        LOCAL_MACHINE_DEVICE_FOUND,

        /// <summary>
        /// Device found in local network
        /// </summary>
        LOCAL_NETWORK_DEVICE_FOUND,

        /// <summary>
        /// Device found in Extended network
        /// </summary>
        EXTENDED_NETWORK_DEVICE_FOUND,

        /// <summary>
        /// Device Discovery of local machine completed
        /// </summary>
        LOCAL_MACHINE_DEVICE_COMPLETE,

        /// <summary>
        /// Device Discovery in local network has completed
        /// </summary>
        LOCAL_NETWORK_DISCOVERY_COMPLETE,

        /// <summary>
        /// Device Discovery in extended network completed
        /// </summary>
        EXTENDED_NETWORK_DISCOVERY_COMPLETE,

        /// <summary>
        /// All Device Discovery has completed
        /// </summary>
        ALL_DISCOVERY_COMPLETE,

        /// <summary>
        /// Device Discovery Cancelled by the client
        /// </summary>
        DISCOVERY_CANCELLED_BY_CLIENT
    };
    /// <summary>
    /// The explicit values pin the numbers in case they are stored or exchanged.
    /// </summary>
    public enum DiscoveryMethod
    {
        DM_MANUAL = 0,
        DM_AUTO = 1,
    }

    /// <summary>
    /// Call back delegate
    /// </summary>
    public delegate void DeviceDiscovererCallbackDelegate(DiscoveryStatus eType, DeviceInfo pDeviceFound);
    /// <summary>
    /// The explicit values pin the numbers; existing entries must not be renumbered.
    /// </summary>
    public enum DiscoveryTypes
    {
        DT_USB = 0,      // Discover printers connected directly to pc (USB Connection)

        DT_SNMP = 1,     // Discover printers using SNMP Method

        DT_IPP = 2,       // Discover printers using IPP/IPPE

        DT_XBDS = 3,      // Discover printers using XBDS

        DT_LOCAL = 4,     // Discover printers connected directly to local machine

        USB = DT_USB,
        USBDiscovery = DT_USB,
        NetworkDiscovery = DT_SNMP,
        IppDiscovery = DT_IPP,
        BonjourPrinter = DT_IPP,
        WSD = DT_XBDS,
    }

    /// <summary>
    /// This is the base interface providing generic information about any type of device.
    /// </summary>
    public interface IDeviceInfo
    {
        /// <summary>
        /// Get discovery method
        /// </summary>
        DiscoveryTypes DiscoverMethod { get; set; }
        /// <summary>
        /// Get/Set Device Network Name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Get/Set Product Name
        /// </summary>
        string ProductName { get; set; }

        /// <summary>
        /// Get/Set Physical Location
        /// </summary>
        string Location { get; set; }

        /// <summary>
        /// Get/Set Device Model Name
        /// </summary>
        string ModelName { get; set; }

        /// <summary>
        /// Get/Set SNMP Sys Oid
        /// </summary>
        string SysObjId { get; set; }
        
        /// <summary>
        /// Get/Set PrinterIcon Path.
        /// </summary>
        string printerIcon { get; set; }

        /// <summary>
        /// Get/Set Device Model Name
        /// </summary>
        string DeviceModelName { get; set; }

        /// <summary>
        /// Get/Set Brivotix IPP Officeinfo
        /// </summary>
        bool isIPPBrivotixSupported { get; set; }

        /// <summary>
        /// Get/Set PnpId/Device ID of USB Device.
        /// </summary>
        string PNPID { get; set; }

        /// <summary>
        /// Get/Set VendorId.
        /// </summary>
        string VID { get; set; }

        /// <summary>
        /// Get/Set ProductId.
        /// </summary>
        string PID { get; set; }

        /// <summary>
        /// Get/Set IP Address
        /// </summary>
        string IPAddress { get; set; }

        /// <summary>
        /// Get/Set Printer's IP Address Family
        /// </summary>
        IPVersion IPAddressFamily { get; set; }

        /// <summary>
        /// Get/Set DNS Host Name
        /// </summary>
        string DNSAddress { get; set; }

        /// <summary>
        /// Get/Set Device Custom Name
        /// </summary>
        string CustomName { get; set; }

        /// <summary>
        /// Get/Set Local Queue Name
        /// </summary>
        string LocalQueueName { get; set; }

        /// <summary>
        /// Get/Set Local Driver Name
        /// </summary>
        string DriverName { get; set; }
        
        /// <summary>
        /// Get/Set Device Serial Number
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Get/Set Device Capabilities
        /// </summary>
        string Capabilities { get; set; }
    }
}
