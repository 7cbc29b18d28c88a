/*
 * Owned by the main window and kept off the taskbar, the dialog fills its text once at
 * construction, logs what it shows, and closes on the close handler or Escape.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using PrileRen;

namespace MeldeBex.View
{
    /// <summary>
    /// Interaction logic for AboutPageDialog.xaml: the application's version and the manifest's
    /// version and description, opened from the header bar.
    /// </summary>
    public partial class AboutPageDialog : Window
    {
        private XSSUIManager _xSSUIManager;

        public AboutPageDialog(XSSUIManager xSSUIManager)
        {
            _xSSUIManager = xSSUIManager;
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            ShowInTaskbar = false;
            // GetEntryAssembly can return null, and a null version concatenates as empty, so the
            // text then reads just "Version ".
            AppVersionTextBlock.Text = "Version " + Assembly.GetEntryAssembly()?.GetName().Version;
            // Without services (no manifest loaded yet) only the application's version shows.
            string manifestVersion = _xSSUIManager?.dradaTiaServices?.Manifest?.ManifestVersion;
            if (string.IsNullOrEmpty(manifestVersion))
            {
                ManifestVersionTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Reached only when the null-conditional chain produced a value, so services and
                // manifest were non-null when read.
                ManifestVersionTextBlock.Text = "Manifest " + manifestVersion + " " + _xSSUIManager.dradaTiaServices.Manifest.ManifestDescription();
            }
            // When no manifest version exists, it logs as an empty string after the version text.
            TalriraLogger.Instance.LogMessage("AboutPageDialog::AboutPageDialog " + AppVersionTextBlock.Text + " " + manifestVersion);
        }

        private void On_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AboutPageDialog_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys are left unhandled and pass through.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
