/*
 * Builds the install complete page's state once, in the constructor, from the selected printer and
 * the services' installation item, and provides the actions the page's buttons call. The
 * visibilities follow the data. Registration shows only with a registration URI, and the test page
 * only with a created queue. Repair shows only when the app association failed, and then the plain
 * done button is hidden. The actions call the services, start an external process, switch the
 * state manager's page, or start the program again elevated with arguments that point back at the
 * same printer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the install complete page: registration, knowledge base, test page,
    /// repair of a failed app association and installing another printer.
    /// </summary>
    public class InstallCompleteVM : IViewModel, INotifyPropertyChanged
    {
        XSSUIManager _xSSUIManager;
        IInstallationItem _installationItem;

        public InstallCompleteVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            // Captured once, so a later change of the services' installation item is not seen by
            // this page.
            _installationItem = _xSSUIManager.dradaTiaServices.InstallationItem;
            IPrinterItem printerItem = _xSSUIManager.dradaTiaServices.GetSelectedPrinter();
            // The null-conditionals let a missing printer or installation item through. The names
            // stay null, and registration, test page and repair collapse, which leaves only the
            // done button visible.
            FriendlyName = printerItem?.FriendlyName;
            ModelName = printerItem?.ModelName;
            Location = printerItem?.Location;
            TalriraLogger.Instance.LogMessage($"InstallCompleteVM::InstallCompleteVM {FriendlyName} state {_installationItem?.InstallationState} queue {_installationItem?.CreatedQueue}");
            RegisterVisibility = string.IsNullOrEmpty(printerItem?.RegistrationUri) ? Visibility.Collapsed : Visibility.Visible;
            PrintTestPageVisibility = string.IsNullOrEmpty(_installationItem?.CreatedQueue) ? Visibility.Collapsed : Visibility.Visible;
            RepairVisibility = (_installationItem != null && _installationItem.ExtensionAssociationFailed) ? Visibility.Visible : Visibility.Collapsed;
            // The repair offer has its own done button beside it.
            DoneVisibility = RepairVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public void OnDone()
        {
            TalriraLogger.Instance.LogMessage("InstallCompleteVM::OnDone");
            Application.Current.Shutdown();
        }

        public void OnRegisterDevice()
        {
            _xSSUIManager.dradaTiaServices.Register();
        }

        public void OnViewObrefenKnowledge()
        {
            _xSSUIManager.dradaTiaServices.ViewObrefenKnowledge();
        }

        /// <summary>
        /// Prints Windows' test page on the queue the installation created.
        /// </summary>
        public void OnPrintTestPage()
        {
            // Repeats the constructor's visibility test at click time, so a call with no created
            // queue only logs and returns.
            string queue = _installationItem?.CreatedQueue;
            TalriraLogger.Instance.LogMessage("InstallCompleteVM::OnPrintTestPage " + queue);
            if (string.IsNullOrEmpty(queue))
            {
                return;
            }
            try
            {
                // rundll32 calls the print UI entry point, where /k prints the test page and /n
                // names the queue. The queue name is quoted so a name with spaces stays one
                // argument. The process starts without a console window, and a failed start is
                // logged and swallowed.
                Process.Start(new ProcessStartInfo("rundll32.exe", $"printui.dll,PrintUIEntry /k /n \"{queue}\"") { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("InstallCompleteVM::OnPrintTestPage " + ex.Message);
            }
        }

        /// <summary>
        /// Back to a fresh printer list; a targeted run becomes a normal one.
        /// </summary>
        public void OnInstallAnotherDevice()
        {
            // Set before GoToState, so the mode is already NORMAL when the state change runs.
            _xSSUIManager.CmdLineArgs.Mode = DRADATIAMode.NORMAL;
            _xSSUIManager.StateManager.GoToState(DradatiaState.PRINTER_SELECTION, true);
        }

        /// <summary>
        /// Associating the app needs administrator rights; a non-elevated copy starts again
        /// elevated with the printer as target and the app's result (-xpse=), which the repair
        /// page shows.
        /// </summary>
        public void OnRepair()
        {
            if (App.IsAppRunningAsAdmin)
            {
                _xSSUIManager.StateManager.GoToState(DradatiaState.REPAIR);
                return;
            }
            IPrinterItem printerItem = _installationItem.PrinterItem;
            // Joins the three app fields with backslashes, with the status written as its enum's
            // integer. For example, status 3, version 1.2 and description Ok give 3\1.2\Ok.
            string xpseDetails = $"{(int)_installationItem.StoreAppStatus}\\{_installationItem.StoreAppVersion}\\{_installationItem.StoreAppStatusDescription}";
            // -target prefers the DNS address and falls back to the IP address only when the DNS
            // address is null, not when it is empty. The whole -xpse argument is quoted so a
            // description with spaces stays one argument. The first three arguments match the ones
            // DiscoveredPrinterDataVM builds for its relaunch.
            App.RunAsAdmin($"-target={printerItem.deviceInfo.DNSAddress ?? printerItem.deviceInfo.IPAddress} -mode=targeted -autoaccept \"-xpse={xpseDetails}\"");
        }

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _FriendlyName;
        string _ModelName;
        string _Location;
        /// <summary>
        /// These are fixed by the constructor, but their setters still raise PropertyChanged, so
        /// setting one later updates the page.
        /// </summary>
        Visibility _RegisterVisibility;
        Visibility _PrintTestPageVisibility;
        Visibility _RepairVisibility;
        Visibility _DoneVisibility;

        public string FriendlyName
        {
            get { return _FriendlyName; }
            set { _FriendlyName = value; OnPropertyChanged(nameof(FriendlyName)); }
        }
        public string ModelName
        {
            get { return _ModelName; }
            set { _ModelName = value; OnPropertyChanged(nameof(ModelName)); }
        }
        public string Location
        {
            get { return _Location; }
            set { _Location = value; OnPropertyChanged(nameof(Location)); }
        }
        public Visibility RegisterVisibility
        {
            get { return _RegisterVisibility; }
            set { _RegisterVisibility = value; OnPropertyChanged(nameof(RegisterVisibility)); }
        }
        public Visibility PrintTestPageVisibility
        {
            get { return _PrintTestPageVisibility; }
            set { _PrintTestPageVisibility = value; OnPropertyChanged(nameof(PrintTestPageVisibility)); }
        }
        public Visibility RepairVisibility
        {
            get { return _RepairVisibility; }
            set { _RepairVisibility = value; OnPropertyChanged(nameof(RepairVisibility)); }
        }
        public Visibility DoneVisibility
        {
            get { return _DoneVisibility; }
            set { _DoneVisibility = value; OnPropertyChanged(nameof(DoneVisibility)); }
        }
        #endregion

        public void OnClose()
        {
        }

        public void Refresh()
        {
        }
    }
}
