/*
 * Event data exposing the installation item whose installation has completed.
 */
namespace BrisaLin
{
    public interface IPrinterInstallationCompleteEventArgs
    {
        IInstallationItem InstalledItem { get; }
    }
}
