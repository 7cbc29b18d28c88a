using System;
using System.Linq;
using System.Xml.Linq;
using PrileRen;
using PrileRen.Enums;

namespace ObvoTor
{
    /// <summary>
    /// Provides manifest-sourced data for a single device.
    /// </summary>
    public class ManifestInfo
    {
        public string Name { get; set; }
        public string Created { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public XDocument Xml { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Implements IScanManagerInfo
    /// </summary>
    public class ScanManagerInfo : IScanManagerInfo
    {
        public string Name { get; set; }
        public string ConnectScanQueryArguments { get; set; }
        public string ConnectScanAddArguments { get; set; }
        public Version VersionRequired { get; set; }
        public string ConnectScanKey { get; set; }
        public string X86Driver { get; set; }
        public string X64Driver { get; set; }
    }

    /// <summary>
    /// Implements IScannerInfo
    /// </summary>
    public class ScannerInfo : IScannerInfo
    {
        public string Name { get; set; }
        public Version VersionInstalled { get; set; }
        public Version VersionRequired { get; set; }
        public string Executable { get; set; }
        public bool IsInstalled { get; set; }
        public XElement Source { get; set; }
        public string DebugText { get; set; }
    }

    /// <summary>
    /// Implements IDeviceData
    /// </summary>
    public class DeviceData : IDeviceData
    {
        public string Model { get; set; }
        public string PrinterMimicFilename { get; set; }
    }
    /// <summary>
    /// Implements IStoreApp
    /// </summary>
    public class StoreApp : IStoreApp
    {
        public string Name { get; set; }
        public string PackagePath { get; set; }
        public string AppVersion { get; set; }
    }
    
    /// <summary>
    /// Contains information about a driver's OS and PDL compatibility, version, and other items
    /// </summary>
    public class DriverItem : IDriverItem
    {
        /// <summary>
        /// Not referenced by this class; bitness is carried by the separate x86Driver and x64Driver
        /// values.
        /// </summary>
        public enum OSBitsize
        {
            bits32,
            bits64
        }
        public PlatformVersion PlatformVersion { get; private set; }

        public string Name { get; private set; }

        public XElement DriverInfoFromManifest { get; private set; }

        public OSTypes DriverOsType { get; private set; }

        public PDL DriverPdl { get; private set; }

        /// <summary>
        /// Order used for ranking development versions of a model; lower numbers are more desirable
        /// </summary>
        public int Order { get; private set; }

        /// <summary>
        /// Source of this driver; returns null if source is unknown
        /// </summary>
        public string From { get; private set; }

        /// <summary>
        /// Version of this driver
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Inf File in the package that should be used to install it
        /// </summary>
        public string InfFile { get; private set; }

        /// <summary>
        /// Driver category (is it v3 or v4)
        /// </summary>
        public string Category { get; private set; }

        /// <summary>
        /// Reference to the model name this driver is for
        /// </summary>
        public string ModelName { get; private set; }
        public string x86Driver { get; private set; }
        public string x64Driver { get; private set; }
        public string DriverOsBuildMin { get; private set; }
        public string DriverOsBuildMax { get; private set; }

        /// <summary>
        /// Construct a Driver Item for use/display by internal code
        /// </summary>
        /// <param name="element">XElement containing the driver data from the manifest</param>
        /// <param name="modelName">Model name of the device this driver is for</param>
        public DriverItem(XElement element, string modelName)
        {
            // Tag names are compared lower-cased, so <V4> and <v4> are treated alike; child
            // element and attribute lookups below stay case-sensitive.
            var tag = element.Name.LocalName.ToLowerInvariant();
            DriverInfoFromManifest = element;

            From = element.Attribute("from")?.Value;

            // Order stays 0 when the attribute is missing or not an integer, which ranks such
            // entries as most desirable.
            if (int.TryParse(element.Attribute("Order")?.Value ?? "", out int order))
            {
                Order = order;
            }

            // Set from the attribute first, then overwritten for v4, driver and v3 tags; other
            // tags keep the attribute value, possibly null, and PlatformVersion keeps its default.
            Category = element.Attribute("Category")?.Value.ToLowerInvariant();
            // Throws if the element has no Name child, so every driver entry in the manifest must
            // carry one.
            Name = element.Elements("Name").First().Value;
            if ((tag == "v4") || (tag == "driver"))      // device driver <v4> or <driver> tag
            {
                Category = "v4";
                PlatformVersion = PlatformVersion.V4;
            }
            else if(tag == "v3")            // <v3> tag
            {
                Category = "v3";
                PlatformVersion = PlatformVersion.V3;
            }
            Version = element.Element("Version")?.Value;

            // <DriverOsType version="V3">V3</DriverOsType> or <DriverOsType>Any</DriverOsType>
            var os = element.Element("DriverOsType");
			if (os == null)
			{
				DriverOsType = OSTypes.Any;
			}
			else
			{
                // Build limits are read only when the element exists, so an entry without
                // DriverOsType has no build limits and matches any OS.
                DriverOsType = OperatingSystemHelper.MapOsType(os.Attribute("version")?.Value);
				DriverOsBuildMin = os.Attribute("min")?.Value;
				DriverOsBuildMax = os.Attribute("max")?.Value;
			}

			// Either may be null when the manifest lists no driver for that architecture.
			x86Driver = element.Element("x86Driver")?.Value;
			x64Driver = element.Element("x64Driver")?.Value;

			InfFile = element.Element("InfFile")?.Value;

            // <DriverPdl>PS</DriverPdl> or <DriverPdl>PCL6</DriverPdl>
            switch ((element.Element("DriverPdl")?.Value)?.ToUpperInvariant())
            {
                case "PS":
                    DriverPdl = PDL.PS3;
                    break;
                case "PCL6":
                    DriverPdl = PDL.PCLXL;
                    break;
                case "PCLM":
                    DriverPdl = PDL.PCLM;
                    break;
                case "PCL":
                    DriverPdl = PDL.PCL5;
                    break;
                case "PDF":
                    DriverPdl = PDL.PDF;
                    break;
                case "XPS":
                    DriverPdl = PDL.XPS;
                    break;
                default:
                    DriverPdl = PDL.Unknown;
                    break;
            }

            ModelName = modelName;
        }

        /// <summary>
        /// Verify this driver entry is compatible with the specified OS and build
        /// </summary>
		public bool SupportsOs(OSTypes type, string build = null)
		{
			// No specific OS requirement
			if (DriverOsType == OSTypes.Any)
			{
				return true;
			}

			// The driver OS is "earlier" (older) than the specified OS type
            // Note: comparing OSTypes Enums here compares their integer representation.
			if (type > DriverOsType)
			{
				return true;
			}

            // The driver OS is "later" than the specified OS type; not compatible
			if (type < DriverOsType)
			{
				return false;
			}

            // From this point forward, the driver OS type and Client OS type are the same so 
            // we need to compare builds.

            // Check the minimum build for the driver
			if (!string.IsNullOrEmpty(DriverOsBuildMin) && int.Parse(build) < int.Parse(DriverOsBuildMin))
			{
				return false;
			}

            // Check the maximum build for the driver
			if (!string.IsNullOrEmpty(DriverOsBuildMax) && int.Parse(build) > int.Parse(DriverOsBuildMax))
			{
				return false;
			}

            // if we have validated all possible build conditions, return true
			return true;
		}

	}

    /// <summary>
    /// General operation result class
    /// </summary>
    public class ManifestResult : IManifestResult
    {
        public ManifestParseResults Result { get; set; }
        public string DebugText { get; set; }
    }
}
