using MiviRa.Discover;

namespace MiviRa.Utils
{
    /// <summary>
    /// Reads details of printers attached over USB to a workstation.
    /// </summary>
    public static class USBHelper
    {
        /// <summary>
        /// Gets the summary information of a USB attached device.
        /// </summary>
        /// <param name="queueName">Print queue name</param>
        /// <returns>Return DeviceInfo object containing device info.</returns>
        public static DeviceInfo GetDeviceBasicInfo(string queueName)
        {
            // A fresh discovery object is created on every call; nothing is cached between calls.
            USBDiscovery discovery = new USBDiscovery(null);
            return discovery.GetDeviceBasicInfo(queueName);
        }
    }
}
