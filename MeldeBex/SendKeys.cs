using System.Windows.Input;

namespace MeldeBex
{
    /// <summary>
    /// Sends a key press to the active input source
    /// </summary>
    public static class SendKeys
    {
        public static void Send(Key key)
        {
            // Without a keyboard or an active presentation source the key is silently dropped.
            if (Keyboard.PrimaryDevice != null && Keyboard.PrimaryDevice.ActiveSource != null)
            {
                // A timestamp of 0 is used; the event is raised as KeyDown only.
                var e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, key) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(e);
            }
        }
    }
}
