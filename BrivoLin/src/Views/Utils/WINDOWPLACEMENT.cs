using System.Runtime.InteropServices;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Win32 WINDOWPLACEMENT; the public fields are also the element names of the stored xml.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct POINT
    {
        public int X;
        public int Y;
    }
}
