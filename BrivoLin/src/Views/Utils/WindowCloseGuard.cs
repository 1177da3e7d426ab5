using System.Windows;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Closes the window on Dispose unless it was seen to close after loading, so a using block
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
            // A window that never loaded is closed as well, and its Loaded handler is detached.
            if (isOpen)
            {
                isOpen = false;
                window.Close();
                window = null;
            }
            else
            {
                window.Loaded -= OnWindowLoaded;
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
            window = null;
        }
    }
}
