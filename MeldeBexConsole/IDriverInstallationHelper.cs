/*
 * Declares two install calls for a printer address: a quick one and one with custom options.
 */
namespace MeldeBex.Console
{
    public interface IDriverInstallationHelper
    {
        void QuickInstall(string iporhostname, bool register = false);
        void AdvancedInstall(string iporhostname, string queueName, string platformversion, string pdl, bool installscan = false, bool register = false);
    }
}
