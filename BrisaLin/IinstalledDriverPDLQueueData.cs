/*
 * Flags describing which drivers are installed for a model, as returned by
 * GetInstalledDriverPDLAndQueueData: whether the recommended driver was found, which V3 and V4 PDL
 * drivers and the MS IPP driver are installed, and the installed driver types.
 */
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IinstalledDriverPDLQueueData
    {
        bool RecommendedDriverFound { get; set; }
        bool HasV3PSBeenInstalled { get; set; }
        bool HasV3PCL6BeenInstalled { get; set; }
        bool HasV3PCLmBeenInstalled { get; set; }
        bool HasV4PSBeenInstalled { get; set; }
        bool HasV4PCL6BeenInstalled { get; set; }
        bool HasV4PCLmBeenInstalled { get; set; }
        bool HasMSIPPBeenInstalled { get; set; }
        bool HasFoundV3orV4 { get; set; }
        InstalledDriverTypes InstalledDriverTypes { get; set; }
        
    }
}
