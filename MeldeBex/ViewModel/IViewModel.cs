namespace MeldeBex.ViewModel
{
    /// <summary>
    /// A page's view model; OnClose runs when the state manager leaves the page.
    /// </summary>
    public interface IViewModel
    {
        void OnClose();

        void Refresh();
    }
}
