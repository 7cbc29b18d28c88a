using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using MiviRa.Utils;
using PrileRen;
using static PrileRen.DiscoveryHelper;

namespace MiviRa.Discover
{
    /// <summary>
    /// This class is responsible for getting the list of printers which are directly connected to windows machine and is serviced by usb print provider.
    /// </summary>
    /// 
    public class USBDiscovery
    {
        #region Private Data Members
        /// <summary>
        /// Call Back method called whenever devices are discovered.
        /// </summary>
        /// 
        private event DeviceDiscovererCallbackDelegate DeviceFound;

        #endregion
        #region Constructor
        /// <summary>
        /// This constructor initializes corresponding members
        /// </summary>
        /// <param name="deviceFoundEvent">Callback delegate whenever devices are discovered</param>
        public USBDiscovery(DeviceDiscovererCallbackDelegate deviceFoundEvent)
        {
            // The callback is added without a null check, but it is invoked with one, so null is
            // tolerated.
            this.DeviceFound += deviceFoundEvent;
        }
        #endregion
        /// <summary>
        /// Returns Discovery Type
        /// </summary>
        /// 
        public DiscoveryTypes GetDiscoveryType => DiscoveryTypes.DT_USB;

        /// <summary>
        /// Performs the Discovery of all the printers connected directly to a windows machine.
        /// </summary>
        public Task StartDiscoverAsync(CancellationToken ct)
        {
            // Get usb connected devicies which are not serviced by usb print provider.
            return Task.Run(() =>
            {
                // Each tuple supplies PNP id, PID and model, in that order.
                IEnumerable<(string, string, string)> deviceIDs = DiscoveryHelper.GetUSBConnectedDeviceInfos();
                foreach (var usbDevice in deviceIDs)
                {
                    var devInfo = new DeviceInfo(DiscoveryTypes.DT_USB);
                    // The vendor id is fixed for every device reported here.
                    devInfo.VID = "0924";
                    devInfo.PNPID = usbDevice.Item1;
                    devInfo.PID = usbDevice.Item2;
                    devInfo.ModelName = usbDevice.Item3;
                    devInfo.ProductName = usbDevice.Item3;

                    DeviceFound?.Invoke(DiscoveryStatus.LOCAL_MACHINE_DEVICE_FOUND, devInfo);
                }
            },ct);
            
        }

        /// <summary>
        /// Matches queueName against queue names exactly and case-sensitively; a null argument
        /// throws. When several queues match, the last one wins, and null is returned when none
        /// match.
        /// </summary>
        public DeviceInfo GetDeviceBasicInfo(string queueName)
        {
            List<(string, string, string, string)> usbDeviceInfos = GetLocalMachineUSBQueuesInfos();
            DeviceInfo usbDeviceInfo = null;
            foreach (var usbDevice in usbDeviceInfos)
            {
                if(queueName.Equals(usbDevice.Item4))
                {
                    usbDeviceInfo = new DeviceInfo(DiscoveryTypes.DT_USB);
                    usbDeviceInfo.VID = "0924";
                    usbDeviceInfo.PNPID = usbDevice.Item1;
                    usbDeviceInfo.PID = usbDevice.Item2;
                    usbDeviceInfo.ModelName = usbDevice.Item3;
                    usbDeviceInfo.ProductName = usbDevice.Item3;
                }
            }
            return usbDeviceInfo;
        }

    }
}
