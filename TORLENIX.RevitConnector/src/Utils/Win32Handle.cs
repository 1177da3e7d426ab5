/*
 * Wraps a native window handle as an IWin32Window for Windows Forms calls that take an owner
 * window; a zero handle leaves _hwnd at zero.
 */
using System.Windows.Forms;

namespace TORLENIX.RevitConnector.Utils
{
    public class Win32Handle : IWin32Window
    {
        private nint _hwnd;
        public Win32Handle(nint h)
        {
            if (nint.Zero != h)
            {
                _hwnd = h;
            }
        }

        public static nint RevitMainWindowHandle(Autodesk.Revit.UI.UIApplication uiAPP)
        {
            return uiAPP.MainWindowHandle;
        }

        public nint Handle
        {
            get { return _hwnd; }
        }

    }
}
