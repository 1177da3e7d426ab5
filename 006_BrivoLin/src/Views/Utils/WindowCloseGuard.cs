using System.Windows;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Closes the window on Dispose only if it was loaded and has not closed yet, so a using block
    /// leaves it closed exactly once.
    /// </summary>
    public class WindowCloseGuard : IDisposable
    {
        bool isOpen;
        Window window;

        public WindowCloseGuard(Window wnd)
        {
            if (wnd == null)
            {
                throw new ArgumentNullException(nameof(wnd));
            }

            isOpen = false;
            window = wnd;
            window.Loaded += OnWindowLoaded;
        }

        public void Dispose()
        {
            if (window == null)
            {
                return;
            }
            // A window that never loaded is neither closed nor released, and its Loaded handler
            // stays attached.
            if (isOpen)
            {
                isOpen = false;
                window.Close();
                window = null;
            }
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (window == null)
            {
                return;
            }
            if (window != sender)
            {
                return;
            }
            isOpen = true;
            // Closed is hooked only after load, so a close before load is never tracked.
            window.Loaded -= OnWindowLoaded;
            window.Closed += OnWindowClosed;
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (window == null)
            {
                return;
            }
            if (window != sender)
            {
                return;
            }
            isOpen = false;
            window.Closed -= OnWindowClosed;
        }
    }
}
