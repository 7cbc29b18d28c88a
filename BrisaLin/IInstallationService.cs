using System;
using System.Threading;
using PrileRen.Enums;
using ObvoTor;

namespace BrisaLin
{
    /// <summary>
    /// provides the functionality of a service that can be used to install drivers
    /// </summary>
    public interface IInstallationService
    {
        /// <summary>
        /// Raised once an installation item has finished; the installed item is passed in the event
        /// arguments.
        /// </summary>
        event EventHandler<IPrinterInstallationCompleteEventArgs> PrinterInstallationComplete;

        /// <summary>
        /// Gets the status of scan driver installed for the provided queue.
        /// </summary>
        /// <param name="printerItem">The printer item.</param>
        /// <returns> Status after comparison with driver and version</returns>
        ScanDriverStatus GetScanDriverStatus(IPrinterItem printerItem);

        UpToDateStatus IsDriverUpToDate(IPrinterItem item, IQueueInfo queueInfo);


        IInstallationItem InitializeInstallationItem(IPrinterItem selectedPrinter);
                
        /// <summary>
        /// instruct receives the CancellationTokenSource so the caller can cancel the running
        /// operation.
        /// </summary>
        void PerformInstallationOperation (IInstallationItem installationItem, Action<System.Threading.CancellationTokenSource> instruct);
        void PerformPSAExtensionINFInstallationOperation(IInstallationItem installationItem, Action<System.Threading.CancellationTokenSource> instruct);
        void PerformUpdateOperation(IInstallationItem installationItem);

        void InstallStoreApp(IInstallationItem installationItem, IStoreApp app);
        void InstallXPSE( IInstallationItem installationItem, Action<CancellationTokenSource> instruct)    ;
        /// <summary>
        /// These methods check whether a driver install is needed for a fresh install or for an
        /// update.
        /// </summary>
        bool NeedToInstallDriver(IPrinterItem PrinterItem);

        bool NeedToInstallDriverForUpdate(IInstallationItem installationItem);

        /// <summary>
        /// app is passed by ref so the method can replace it with the scanner that actually needs
        /// installing.
        /// </summary>
        bool NeedToInstallScannerDriver(IInstallationItem installationItem, ref IScannerInfo app);

        /// <summary>
        /// Set by installs that need a restart, so the caller can ask for one afterwards.
        /// </summary>
        bool NeedsReboot { get; set; }

        bool OnlyComponentsInstalled { get; set; }



    }
}
