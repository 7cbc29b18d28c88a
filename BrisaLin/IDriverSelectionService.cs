using System.Collections.Generic;
using ObvoTor;


namespace BrisaLin
{
    /// <summary>
    /// provides functionality to analyze driver lists and pick two: the
    /// recommended driver and the generic print driver
    /// </summary>
    public interface IDriverSelectionService
    {
        /// <summary>
        /// This must succeed before a driver is chosen from the manifest lists.
        /// </summary>
        bool Initialize();

        IDriverItem ChooseDriver(IPrinterItem printerItem);

        IInstallationData GetDefaultInstallationData(IInstallationItem installationItem);
        IEnumerable<IDriverItem> GetExtraDrivers(IPrinterItem printerItem, string driverName);
        IEnumerable<IDriverItem> GetPossibleDrivers(IPrinterItem printerItem);
        /// <summary>
        /// Returns the driver set on the item, as opposed to ChooseDriver, which works out a
        /// recommendation.
        /// </summary>
        IDriverItem SelectChosenDriver(IInstallationItem installationItem);
    }
}
