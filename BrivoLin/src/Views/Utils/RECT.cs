/*
 * Holds a rectangle as four integer edges, laid out sequentially in declared order so the struct
 * marshals field by field to native code.
 */
using System.Runtime.InteropServices;

namespace BrivoLin.Views.Utils
{
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct RECT
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }
}
