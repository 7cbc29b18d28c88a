/*
 * Declares a settable model string and a mimic filename string.
 */
namespace ObvoTor
{
    public interface IDeviceData
    {
        string Model { get; set; }
        string PrinterMimicFilename { get; set; }
    }
}
