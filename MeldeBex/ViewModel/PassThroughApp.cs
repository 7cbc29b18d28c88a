/*
 * Holds one application name, set at construction and changeable later.
 */
namespace MeldeBex.ViewModel
{
    public class PassThroughApp
    {
        public PassThroughApp(string AppName)
        {
            this.AppName = AppName;
        }

        public string AppName { get; set; }
    }
}
