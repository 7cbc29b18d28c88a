using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using PrileRen;
using PrileRen.Enums;

namespace MiviRa.Discover
{
    /// <summary>
    /// Identifies one device by an IPP Get-Printer-Attributes request over http to port 631.
    /// </summary>
    internal class IPPDiscovery
    {
        #region Private Members

        /// <summary>
        /// IPP request timeout in milliseconds.
        /// </summary>
        private ushort m_Timeout;

        /// <summary>
        /// IPP port of the printer.
        /// </summary>
        private const int IPP_PORT = 631;

        /// <summary>
        /// Printer resource asked for.
        /// </summary>
        private const string IPP_RESOURCE = "/ipp/print";

        /// <summary>
        /// Attributes read from the printer.
        /// </summary>
        private static readonly string[] RequestedAttributes = { "printer-make-and-model", "printer-name", "printer-location", "printer-device-id" };

        #endregion Private Members

        /// <summary>
        /// Returns Discovery Type
        /// </summary>
        public DiscoveryTypes GetDiscoveryType => DiscoveryTypes.DT_IPP;

        /// <summary>
        /// Constructor for IPP Discovery
        /// </summary>
        /// <param name="timeout">IPP request timeout in milliseconds</param>
        public IPPDiscovery(ushort timeout)
        {
            this.m_Timeout = timeout;
        }

        /// <summary>
        /// Gets the printer's attributes and returns a new device object, or null when no IPP
        /// printer answers at the address.
        /// </summary>
        /// <param name="ip">Device IP address or host name</param>
        /// <returns>Basic device with information.</returns>
        public DeviceInfo GetDeviceBasicInfo(string ip)
        {
            try
            {
                if (string.IsNullOrEmpty(ip))
                {
                    return null;
                }
                string host = ip.Contains(":") ? "[" + ip + "]" : ip;
                string printerUri = "ipp://" + host + ":" + IPP_PORT + IPP_RESOURCE;

                Dictionary<string, string> attributes;
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(m_Timeout) })
                using (var request = new HttpRequestMessage(HttpMethod.Post, "http://" + host + ":" + IPP_PORT + IPP_RESOURCE))
                {
                    request.Content = new ByteArrayContent(BuildGetPrinterAttributes(printerUri));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        using (var stream = new MemoryStream())
                        {
                            response.Content.ReadAsStream().CopyTo(stream);
                            attributes = ParseResponse(stream.ToArray());
                        }
                    }
                }
                if (attributes == null)
                {
                    return null;
                }

                // Fill the printer details the way SNMP discovery does: Name from the printer's
                // name, ProductName and ModelName from its make and model.
                DeviceInfo printerInfo = new DeviceInfo(DiscoveryTypes.DT_IPP);
                attributes.TryGetValue("printer-make-and-model", out string makeAndModel);
                attributes.TryGetValue("printer-name", out string name);
                attributes.TryGetValue("printer-location", out string location);
                attributes.TryGetValue("printer-device-id", out string deviceId);
                printerInfo.ProductName = makeAndModel ?? string.Empty;
                printerInfo.ModelName = printerInfo.ProductName;
                printerInfo.Name = name ?? printerInfo.ProductName;
                printerInfo.Location = location ?? string.Empty;
                printerInfo.SerialNumber = GetDeviceIdValue(deviceId, "SN", "SERN", "SERIALNUMBER");
                printerInfo.IPAddress = ip;
                printerInfo.DNSAddress = ip;
                printerInfo.IPAddressFamily = NetworkHelper.GetIpAddressFamily(ip);
                return printerInfo;
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, as in SNMPDiscovery.
                TalriraLogger.Instance.LogMessage("IPPDiscovery::GetDeviceBasicInfo - IP=" + ip + ", Exception=" + ex.Message);
            }
            return null;
        }

        #region Private Methods

        /// <summary>
        /// Encodes an IPP/2.0 Get-Printer-Attributes request (RFC 8010).
        /// </summary>
        private static byte[] BuildGetPrinterAttributes(string printerUri)
        {
            var buffer = new List<byte> { 0x02, 0x00, 0x00, 0x0B, 0x00, 0x00, 0x00, 0x01, 0x01 };
            AddAttribute(buffer, 0x47, "attributes-charset", "utf-8");
            AddAttribute(buffer, 0x48, "attributes-natural-language", "en");
            AddAttribute(buffer, 0x45, "printer-uri", printerUri);
            for (int i = 0; i < RequestedAttributes.Length; i++)
            {
                // Further values of a multi-valued attribute carry an empty name.
                AddAttribute(buffer, 0x44, i == 0 ? "requested-attributes" : string.Empty, RequestedAttributes[i]);
            }
            buffer.Add(0x03);
            return buffer.ToArray();
        }

        private static void AddAttribute(List<byte> buffer, byte tag, string name, string value)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] valueBytes = Encoding.UTF8.GetBytes(value);
            buffer.Add(tag);
            buffer.Add((byte)(nameBytes.Length >> 8));
            buffer.Add((byte)nameBytes.Length);
            buffer.AddRange(nameBytes);
            buffer.Add((byte)(valueBytes.Length >> 8));
            buffer.Add((byte)valueBytes.Length);
            buffer.AddRange(valueBytes);
        }

        /// <summary>
        /// Reads the text attributes of a successful IPP response (first value of each); null when
        /// the reply is not one.
        /// </summary>
        private static Dictionary<string, string> ParseResponse(byte[] data)
        {
            // Status codes 0x0000-0x00FF are successful-ok and its variants.
            if (data.Length < 9 || data[0] < 1 || ((data[2] << 8) | data[3]) > 0x00FF)
            {
                return null;
            }
            var attributes = new Dictionary<string, string>();
            int position = 8;
            string name = string.Empty;
            while (position < data.Length)
            {
                byte tag = data[position++];
                if (tag == 0x03)
                {
                    return attributes;
                }
                if (tag < 0x10)
                {
                    // Group delimiter.
                    continue;
                }
                int nameLength = (data[position] << 8) | data[position + 1];
                position += 2;
                if (nameLength > 0)
                {
                    name = Encoding.UTF8.GetString(data, position, nameLength);
                }
                position += nameLength;
                int valueLength = (data[position] << 8) | data[position + 1];
                position += 2;
                // text, name, keyword, uri and the like (0x41-0x49) are kept as strings.
                if (tag >= 0x41 && tag <= 0x49 && !attributes.ContainsKey(name))
                {
                    attributes[name] = Encoding.UTF8.GetString(data, position, valueLength);
                }
                position += valueLength;
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the first of the keys found in an IEEE 1284 device id
        /// ("MFG:...;MDL:...;SN:...;"), or an empty string.
        /// </summary>
        private static string GetDeviceIdValue(string deviceId, params string[] keys)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return string.Empty;
            }
            foreach (string key in keys)
            {
                foreach (string pair in deviceId.Split(';'))
                {
                    int colon = pair.IndexOf(':');
                    if (colon > 0 && pair.Substring(0, colon).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Substring(colon + 1).Trim();
                    }
                }
            }
            return string.Empty;
        }

        #endregion Private Methods
    }
}
