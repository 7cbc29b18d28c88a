using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BrisaLin;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for the list of discovered printers; the buttons of each row (chosen by
    /// InstallSelectorTemplateSelector) run these commands with the row's printer.
    /// </summary>
    public class DiscoveredPrinterDataVM : IViewModel
    {
        XSSUIManager _xSSUIManager;

        public DiscoveredPrinterDataVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            QuickInstallCommand = new PrinterCommand(OnQuickInstall);
            UpdateCommand = new PrinterCommand(OnUpdate);
            RepairCommand = new PrinterCommand(OnRepair);
            MoreOptionsCommand = new PrinterCommand(OnMoreOptions);
        }

        public ObservableCollection<IPrinterItem> DiscoveredPrinters
        {
            get { return _xSSUIManager.PrinterManager.GetDiscoveredPrinters(); }
        }

        public ICommand QuickInstallCommand { get; }
        public ICommand UpdateCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand MoreOptionsCommand { get; }

        /// <summary>
        /// The arguments a copy started as administrator gets to come back to this printer.
        /// </summary>
        private string GetRelaunchArguments(IPrinterItem printerItem)
        {
            return $"-target={printerItem.deviceInfo.DNSAddress ?? printerItem.deviceInfo.IPAddress} -mode=targeted -autoaccept";
        }

        private void OnQuickInstall(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("DiscoveredPrinterDataVM::OnQuickInstall " + printerItem.FriendlyName);
            SelectAndGoTo(printerItem, DradatiaState.INSTALLATION);
        }

        private void OnUpdate(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("DiscoveredPrinterDataVM::OnUpdate " + printerItem.FriendlyName);
            SelectAndGoTo(printerItem, DradatiaState.UPDATE);
        }

        /// <summary>
        /// Without the recommended driver a non-elevated copy cannot install, so the
        /// installation page starts the program again as administrator.
        /// </summary>
        private void SelectAndGoTo(IPrinterItem printerItem, DradatiaState state)
        {
            _xSSUIManager.PrinterManager.StopDiscovery();
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem, null);
            if (!App.IsAppRunningAsAdmin && !printerItem.installedDriverPDLQueueData.RecommendedDriverFound)
            {
                printerItem.RestartRequired = true;
                printerItem.RelaunchArguments = GetRelaunchArguments(printerItem);
            }
            _xSSUIManager.StateManager.GoToState(state);
        }

        /// <summary>
        /// Repair needs administrator rights; without them the program starts again elevated
        /// with this printer as its target.
        /// </summary>
        private void OnRepair(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("DiscoveredPrinterDataVM::OnRepair " + printerItem.FriendlyName);
            _xSSUIManager.PrinterManager.StopDiscovery();
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem, null);
            if (!App.IsAppRunningAsAdmin)
            {
                App.RunAsAdmin(GetRelaunchArguments(printerItem));
                return;
            }
            _xSSUIManager.StateManager.GoToState(DradatiaState.REPAIR);
        }

        private void OnMoreOptions(IPrinterItem printerItem)
        {
            TalriraLogger.Instance.LogMessage("DiscoveredPrinterDataVM::OnMoreOptions " + printerItem.FriendlyName);
            _xSSUIManager.PrinterManager.StopDiscovery();
            _xSSUIManager.dradaTiaServices.AddSelectedPrinter(printerItem, null);
            _xSSUIManager.StateManager.GoToState(DradatiaState.ADVANCED_INSTALL);
        }

        public void OnClose()
        {
        }

        public void Refresh()
        {
        }

        /// <summary>
        /// Runs an action with the printer given as the command parameter. A row's button may
        /// bind its command before its parameter, and CanExecuteChanged is never raised, so the
        /// command stays executable and only runs with a printer.
        /// </summary>
        private class PrinterCommand : ICommand
        {
            private readonly Action<IPrinterItem> _action;

            public PrinterCommand(Action<IPrinterItem> action)
            {
                _action = action;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                if (parameter is IPrinterItem printerItem)
                {
                    _action(printerItem);
                }
            }
        }
    }
}
