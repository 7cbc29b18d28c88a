/*
 * Describes one driver entry taken from a manifest. It keeps the source XElement alongside name,
 * PDL, platform, version, x86 and x64 driver strings, INF, min and max OS build strings, and an OS
 * support check.
 */
using System.Xml.Linq;
using PrileRen.Enums;

namespace ObvoTor
{
    public interface IDriverItem
    {
        XElement DriverInfoFromManifest { get; }
        string ModelName { get; }
        string Name { get; }
        PlatformVersion PlatformVersion { get; }
        PDL DriverPdl { get; }
        string Version { get; }
        string x86Driver { get; }
        string x64Driver { get; }
        string InfFile { get; }
        string From { get; }
        OSTypes DriverOsType { get; }
        string DriverOsBuildMin { get; }
        string DriverOsBuildMax { get; }

        bool SupportsOs(OSTypes type, string build);
    }
}
