using PrileRen.Enums;

namespace BrisaLin
{
    /// <summary>
    /// Which driver type and PDL mix is already installed for a model; every flag starts false.
    /// </summary>
    public class installedDriverPDLQueueData : IinstalledDriverPDLQueueData
    {
        public bool RecommendedDriverFound { get; set; }
        public bool HasV3PSBeenInstalled { get; set; }
        public bool HasV3PCL6BeenInstalled { get; set; }
        public bool HasV3PCLmBeenInstalled { get; set; }
        public bool HasV4PSBeenInstalled { get; set; }
        public bool HasV4PCL6BeenInstalled { get; set; }
        public bool HasV4PCLmBeenInstalled { get; set; }
        public bool HasMSIPPBeenInstalled { get; set; }
        public bool HasFoundV3orV4 { get; set; }
        public InstalledDriverTypes InstalledDriverTypes { get; set; }
    }
}
