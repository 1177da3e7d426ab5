using BrivoLin.Views.Interfaces;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Tracks whether the pointer is over an element, including a window's title bar and borders,
    /// and calls the handler's OnEnter once on entry and OnLeave only after a short delay confirms
    /// the pointer is really gone.
    /// </summary>
    public class MouseEnterLeaveHandler
    {
        #region Private Fields

        // Custom Message constants
        internal const int WM_NCMOUSEHOVER = 0x02A0;
        internal const int WM_NCMOUSELEAVE = 0x02A2;
        internal const int WM_NCMOUSEMOVE = 0x00A0;
        internal const int WM_NCLBUTTONDOWN = 0x00A1;
        internal const int WM_NCLBUTTONUP = 0x00A2;
        internal const int WM_NCMBUTTONDOWN = 0x00A7;
        internal const int WM_NCRBUTTONDOWN = 0x00A4;

        /// <summary>
        /// Delay in milliseconds before a leave is confirmed; a MouseEnter or non-client move
        /// within this time cancels the leave.
        /// </summary>
        private static int leaveDelayms = 250;

        private DispatcherTimer timer;

        private FrameworkElement frameworkElement;
        private IEnterLeaveHandler handler;
        private bool clientAreaHovering;
        private bool nonClientAreaHovering;
        /// <summary>
        /// Set while the left button is down in the non-client area, so a leave message sent during
        /// a title bar drag does not clear the hover state.
        /// </summary>
        private bool lockNonClientAreaHovering;
        /// <summary>
        /// Guards OnEnter from the non-client hook so it fires once per entry rather than on every
        /// move.
        /// </summary>
        private bool entered;

        #endregion Private Fields

        #region Public Constructors

        public MouseEnterLeaveHandler(FrameworkElement element, IEnterLeaveHandler enterLeaveHandler)
        {
            frameworkElement = element;
            handler = enterLeaveHandler;
            clientAreaHovering = false;
            nonClientAreaHovering = false;
            lockNonClientAreaHovering = false;
            entered = false;
            Start();
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Must be called to unhook the element's events; the element holds this object alive
        /// through its handlers until then. The non-client window hook is removed here as well.
        /// </summary>
        public void Dispose()
        {
            frameworkElement.MouseEnter -= OnMouseEnter;
            frameworkElement.MouseLeave -= OnMouseLeave;

            Window w = frameworkElement as Window;
            if(w != null)
            {
                w.Deactivated -= OnWindowDeactivated;
                // A closed window has no handle left, and FromHwnd throws for a zero handle.
                IntPtr handle = new WindowInteropHelper(w).Handle;
                if (handle != IntPtr.Zero)
                {
                    HwndSource.FromHwnd(handle)?.RemoveHook(WindowProc);
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void Start()
        {
            frameworkElement.MouseEnter += OnMouseEnter;
            frameworkElement.MouseLeave += OnMouseLeave;
            // Starts from the pointer's current position, so an element created under the pointer
            // counts as already entered and gets no OnEnter until it is left and re-entered.
            clientAreaHovering = frameworkElement.IsMouseOver;
            entered = clientAreaHovering;

            Window wnd = frameworkElement as Window;
            if (wnd != null)
            {
                wnd.Deactivated += OnWindowDeactivated;
                // Windows with no style have no title bar or borders, so there is nothing to watch
                // outside the client area.
                if (wnd.WindowStyle != WindowStyle.None)
                {
                    MonitorNonClientArea(wnd);
                }
            }
        }

        private void OnWindowDeactivated(object? sender, EventArgs e)
        {
            // Deactivating cancels a pending leave without calling OnLeave, and resets the entry
            // flag so the next move or enter calls OnEnter again.
            entered = false;
            StopLeaveTimer();
        }

        // Window responding to MouseLeave by starting a timer that when elapsed will trigger the MouseLeave handler.
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            clientAreaHovering = false;
            StartLeaveTimer();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            clientAreaHovering = true;
            entered = true;
            nonClientAreaHovering = false;
            StopLeaveTimer();
            // Focus is taken on entry.
            frameworkElement.Focus();
            handler.OnEnter(frameworkElement.DataContext);
        }



        // Sometimes the window leaves the mouse down the top of the window.
        // So a timer is used to wait the the window has responded with a MouseEnter handling and
        // checks that the mouse pointer is in the window and if its not Leave the window,
        // else we let it ride until the MouseEnter handler kills it.
        private void StartLeaveTimer()
        {
            // Only one leave timer runs at a time; a new leave restarts the full delay.
            StopLeaveTimer();

            var leaveTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, leaveDelayms) };
            leaveTimer.Tick += (object sender, EventArgs args) =>
            {
                leaveTimer.Stop();
                // A non-client hover means the pointer moved onto the title bar or border, which
                // still counts as inside the window.
                if ((frameworkElement.IsMouseOver) || nonClientAreaHovering)
                {
                    return;
                }
                // Capturing briefly makes GetPosition return coordinates relative to the element
                // even when the pointer is outside it.
                Mouse.Capture(frameworkElement, CaptureMode.SubTree);
                Point pt = Mouse.GetPosition(frameworkElement);
                Mouse.Capture(null);
                Rect rect = new Rect(0, 0, frameworkElement.ActualWidth, frameworkElement.ActualHeight);
                // The pointer can still be within the element's bounds while IsMouseOver is false,
                // so the position is checked against the actual size too.
                if (rect.Contains(pt))
                {
                    return;
                }
                entered = false;
                handler.OnLeave(frameworkElement.DataContext);
            };
            timer = leaveTimer;
            leaveTimer.Start();
        }

        private void StopLeaveTimer()
        {
            // A timer that has already fired is stopped but stays referenced; only a running timer
            // is cleared here.
            if (timer?.IsEnabled ?? false)
            {
                timer.Stop();
                timer = null;
            }
        }

        // Hook to allow monitoring of the non-client area to capture Mouse Move events in the non-client area
        private void MonitorNonClientArea(Window wnd)
        {
            var helper = new WindowInteropHelper(wnd);
            var source = HwndSource.FromHwnd(helper.Handle);
            // The handle is zero before the window is shown, and then no hook is added; this runs
            // on Loaded, when the handle exists.
            source?.AddHook(WindowProc);
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCMOUSEMOVE:
                    // Entering by the title bar gives no MouseEnter, so the entry is reported from
                    // here.
                    if (!entered)
                    {
                        entered = true;
                        frameworkElement.Focus();
                        handler.OnEnter(frameworkElement.DataContext);
                    }
                    lockNonClientAreaHovering = false;
                    nonClientAreaHovering = true;
                    StopLeaveTimer();
                    break;
                case WM_NCLBUTTONDOWN:
                    lockNonClientAreaHovering = true;
                    break;
                case WM_NCLBUTTONUP:
                    lockNonClientAreaHovering = false;
                    break;
                case WM_NCMOUSELEAVE:
                    // A leave while the button is held belongs to a drag or resize and is ignored
                    // until the button is released.
                    if (!lockNonClientAreaHovering)
                    {
                        nonClientAreaHovering = false;
                        // Moving from the border into the client area has already been handled by
                        // MouseEnter, so no leave timer is needed.
                        if (!clientAreaHovering)
                        {
                            StartLeaveTimer();
                        }
                    }
                    break;
            }
            // Messages are only observed: handled stays false so the window still processes them
            // normally.
            return IntPtr.Zero;
        }

        #endregion Private Methods
    }
}
