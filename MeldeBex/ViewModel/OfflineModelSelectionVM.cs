using System.Collections.Generic;
using System.Linq;
using ObvoTor;
using PrileRen;
using PrileRen.Enums;

namespace MeldeBex.ViewModel
{
    /// <summary>
    /// View model for choosing the model of a printer that cannot be reached; the chosen model
    /// is added as an offline printer and installed through the advanced install page.
    /// </summary>
    public class OfflineModelSelectionVM : IViewModel
    {
        XSSUIManager _xSSUIManager;

        public OfflineModelSelectionVM(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            PrinterModels = _xSSUIManager.dradaTiaServices.Manifest.GetPrinterModels().OrderBy(m => m.Name).ToList();
        }

        /// <summary>
        /// The manifest's models, by name.
        /// </summary>
        public List<IPrinterModel> PrinterModels { get; }

        public void SelectThisModel(IPrinterModel printerModel)
        {
            if (printerModel == null)
            {
                return;
            }
            TalriraLogger.Instance.LogMessage("OfflineModelSelectionVM::SelectThisModel " + printerModel.Name);
            _xSSUIManager.PrinterManager.AddOfflinePrinter(printerModel);
            _xSSUIManager.StateManager.GoToState(DradatiaState.ADVANCED_INSTALL);
        }

        public void OnClose()
        {
        }

        public void Refresh()
        {
        }
    }
}
