using MeldeBex.ViewModel;

namespace MeldeBex
{
    /// <summary>
    /// A page that the state manager places into the main window; its view model is set before
    /// the page is shown.
    /// </summary>
    public interface IView
    {
        object DataContext { get; set; }

        void SetViewModel(IViewModel vm);
    }
}
