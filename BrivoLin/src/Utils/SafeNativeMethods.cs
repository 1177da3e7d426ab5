using System.Runtime.InteropServices;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Windows shell functions.
  /// </summary>
  public static class SafeNativeMethods
  {
    /// <summary>
    /// Compares strings as the Windows shell sorts names, so "Item 2" comes before "Item 10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    public static extern int StrCmpLogicalW(string psz1, string psz2);
  }
}
