/*
 * Chooses the list-item template that shows a discovered printer and, as a side effect, writes the
 * item's status text, tick or alert icons and status-icon flags. A printer with no queues gets a
 * new-queue template. A printer with queues starts as installed, and the statuses of its queues
 * can move it to update or repair. In an IPP-only environment, a set of store and manifest
 * conditions switches to the IPP variant. Service checks go through the main window's UI manager,
 * so the main window must be a MainWindow with that manager set up.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeBex.TextResources;
using System.Xml.XPath;

namespace MeldeBex.View
{
    public class InstallSelectorTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template property defaults to an empty DataTemplate, and that empty template is
        /// what gets returned for any case whose template is not assigned in XAML.
        /// </summary>
        public DataTemplate NewQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate IPPNewQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate InstalledQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate IPPInstalledQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate ScanListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate UpdateQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate IPPUpdateQueueListItemTemplate { get; set; } = new DataTemplate();
        public DataTemplate IPPRepairQueueListItemTemplate { get; set; } = new DataTemplate();

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplate template = null;
            if (item != null)
            {
                PrileRen.TalriraLogger.Instance.LogMessage(string.Format("SelectTemplate for {0} with {1} queues", (item as BrisaLin.IPrinterItem).ModelName, (item as BrisaLin.IPrinterItem)?.AllQueues?.Count));
                var mainwindow = Application.Current.MainWindow as MainWindow;
                var printerItem = item as BrisaLin.IPrinterItem;
                // Both icon flags are cleared first, so an item that was templated before does not
                // keep an earlier state. Each branch below turns on only the flag it needs.
                printerItem.ShowUpdateStatusIcon = false;
                printerItem.ShowInstalledStatusIcon = false;

                if (printerItem.AllQueues.Count == 0)
                {
                    printerItem.StatusWithFriendlyName = (printerItem.FriendlyName ?? "");
                    PrileRen.TalriraLogger.Instance.LogMessage("SelectTemplate no queues - new");
                    if (mainwindow.dradatiaUIManager.dradaTiaServices.IsIPPOnlySupportedEnvironment())
                    {
                        // True when the model's manifest entry has no Drivers/V4 element anywhere
                        // beneath it.
                        bool isDriverV3Exists = (printerItem.PrinterModelInfoFromManifest.XPathSelectElements(".//Drivers/V4").Count() == 0);                       
                        // The IPP template is chosen when the store XPSE is up to date and either
                        // no PSA extension INF update is needed or there is no V4 driver, or when
                        // the manifest has no store app info, or when AutoAccept is set. Otherwise
                        // the method falls back to the plain new-queue template.
                        if ((mainwindow.dradatiaUIManager.dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate()
                            && (!mainwindow.dradatiaUIManager.dradaTiaServices.IsPSAExtensionINFUpdatedNeeded || isDriverV3Exists))
                            || ((mainwindow.dradatiaUIManager.dradaTiaServices.Manifest.StoreAppInfo == null || mainwindow.dradatiaUIManager.dradaTiaServices.AutoAccept)))
                            return IPPNewQueueListItemTemplate;                       
                    }
                    return NewQueueListItemTemplate;
                }

                // Any printer with queues starts as installed with tick icons, and the queue loop
                // below may change this.
                printerItem.PrimaryStatusIcon = Application.Current.Resources["TickIconPrimaryColor"].ToString();
                printerItem.SecondaryStatusIcon = Application.Current.Resources["TickIconSecondaryColor"].ToString();
                printerItem.ShowUpdateStatusIcon = false;
                printerItem.ShowInstalledStatusIcon = true;
                printerItem.StatusWithFriendlyName = TextResources.TextResources.IDS_INSTALLED + " " + printerItem.FriendlyName;
                template = InstalledQueueListItemTemplate;
                if (mainwindow.dradatiaUIManager.dradaTiaServices.IsIPPOnlySupportedEnvironment())
                {

                    // This is the same condition as in the no-queue branch. When it holds, the IPP
                    // installed template is returned before any queue status is examined, so the
                    // tick icons remain.
                    bool isDriverV3Exists = (printerItem.PrinterModelInfoFromManifest.XPathSelectElements(".//Drivers/V4").Count() == 0);                    
                    if ((mainwindow.dradatiaUIManager.dradaTiaServices.InstallationHelperService.IsXPSEOnStoreIsUpToDate()
                            && (!mainwindow.dradatiaUIManager.dradaTiaServices.IsPSAExtensionINFUpdatedNeeded || isDriverV3Exists))
                            || ((mainwindow.dradatiaUIManager.dradaTiaServices.Manifest.StoreAppInfo == null || mainwindow.dradatiaUIManager.dradaTiaServices.AutoAccept)))
                            return IPPInstalledQueueListItemTemplate;                        
                }
                // Stays true unless some queue reports a driver-level update status. A queue that
                // is missing only store app components leaves it true.
                bool isInstalledDriverPDL = true;
                // Check if state or Driver PDL are set for update or repair
                foreach (var queueItem in printerItem.AllQueues.ToArray())
                {
                    PrileRen.TalriraLogger.Instance.LogMessage(string.Format("SelectTemplate queue={0}", queueItem.Status));
                    // Statuses not listed leave the current template as it is, so a printer whose
                    // queues are all in other states keeps the installed template.
                    switch (queueItem.Status)
                    {
                        case PrileRen.Enums.QueueItemStatus.MISSING_COMPONENTS:
                        case PrileRen.Enums.QueueItemStatus.NEW_SOFTWARE_RECOMMENDED:
                        case PrileRen.Enums.QueueItemStatus.UPDATES_AVAILABLE:
                        case PrileRen.Enums.QueueItemStatus.NEW_OR_UPDATE_AVAILABLE:
                            PrileRen.TalriraLogger.Instance.LogMessage("SelectTemplate Update Or ComponentMissingOrOutOfDate");
                            template = UpdateQueueListItemTemplate;
                            isInstalledDriverPDL = false;
                            break;
                        case PrileRen.Enums.QueueItemStatus.MISSING_STOREAPP_COMPONENTS:
                            PrileRen.TalriraLogger.Instance.LogMessage("SelectTemplate Store App component missing");
                            template = UpdateQueueListItemTemplate;
                            break;
                        case PrileRen.Enums.QueueItemStatus.MISSING_EXTENSION_INF_COMPONENTS:
                            PrileRen.TalriraLogger.Instance.LogMessage("SelectTemplate Extension inf component missing");
                            // Update outranks repair in either order. Queues
                            // [MISSING_EXTENSION_INF_COMPONENTS, UPDATES_AVAILABLE] go to repair
                            // and then to update. Queues [UPDATES_AVAILABLE,
                            // MISSING_EXTENSION_INF_COMPONENTS] keep update, because this check
                            // finds it already set.
                            template = (template != UpdateQueueListItemTemplate)
                                ? IPPRepairQueueListItemTemplate
                                : template;
                            break;
                    }
                }                

                if (template == UpdateQueueListItemTemplate)
                {
                    printerItem.StatusWithFriendlyName = TextResources.TextResources.IDS_UPDATE_REQUIRED + " " + printerItem.FriendlyName;
                    // Alert icons are set before the IPP check, so the IPP update template shows
                    // them too.
                    printerItem.PrimaryStatusIcon = Application.Current.Resources["AlertIconPrimaryColor"].ToString();
                    printerItem.SecondaryStatusIcon = Application.Current.Resources["AlertIconSecondaryColor"].ToString();
                    printerItem.ShowUpdateStatusIcon = true;
                    printerItem.ShowInstalledStatusIcon = false;
                    if (mainwindow.dradatiaUIManager.dradaTiaServices.IsIPPOnlySupportedEnvironment())
                        return IPPUpdateQueueListItemTemplate;                                                            

                    // check for admin rights and installed driver is PDL
                    if (App.IsAppRunningAsAdmin || isInstalledDriverPDL)
                    {
                        // Example: a process not running as admin with one UPDATES_AVAILABLE queue
                        // gets false. The same printer whose only problem is
                        // MISSING_STOREAPP_COMPONENTS gets true.
                        printerItem.installedDriverPDLQueueData.RecommendedDriverFound = true;
                    }
                    else
                    {
                        printerItem.installedDriverPDLQueueData.RecommendedDriverFound = false;
                    }
                }
                else if (template == IPPRepairQueueListItemTemplate)
                {
                    printerItem.StatusWithFriendlyName =TextResources.TextResources.IDS_REPAIR + " " + printerItem.FriendlyName;
                    printerItem.PrimaryStatusIcon = Application.Current.Resources["AlertIconPrimaryColor"].ToString();
                    printerItem.SecondaryStatusIcon = Application.Current.Resources["AlertIconSecondaryColor"].ToString();
                    printerItem.ShowUpdateStatusIcon = true;
                    printerItem.ShowInstalledStatusIcon = false;
                    // Repair returns its IPP template whatever the environment, unlike the update
                    // branch.
                    return IPPRepairQueueListItemTemplate;
                }
            }
            // Reached with the installed template when no queue needed action, with the non-IPP
            // update template, or with null for a null item.
            return template;
        }
    }
}
