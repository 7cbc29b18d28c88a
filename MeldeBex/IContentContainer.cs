namespace MeldeBex
{
    /// <summary>
    /// The window that hosts one page at a time (MainWindow).
    /// </summary>
    public interface IContentContainer
    {
        void SetContent(IView content);

        void ResetContentSize();

        void ProcessCloseRequest();

        void UpdateDiscoveryState();

        void InsertPrinterNotFoundElements();

        void RemovePrinterNotFoundElements();

        void InsertDiscoveringPrintersElements();

        void RemoveDiscoveringPrintersElements();
    }
}
