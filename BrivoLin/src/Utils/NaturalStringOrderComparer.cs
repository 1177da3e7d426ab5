using System.Collections.Generic;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Natural string order ("Item 2" before "Item 10"); null is treated as an empty string.
  /// </summary>
  public class NaturalStringOrderComparer : IComparer<string>
  {
    public int Compare(string x, string y)
    {
      return SafeNativeMethods.StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
    }
  }
}
