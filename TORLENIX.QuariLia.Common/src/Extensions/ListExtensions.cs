/*
 * Splits a list into consecutive batches of a fixed size.
 */
using System;
using System.Collections.Generic;

namespace TORLENIX.QuariLia.Common.Extensions
{
  public static class ListExtensions
  {
    public static List<List<T>> Split<T>(this List<T> items, int size)
    {
      var output = new List<List<T>>();
      for (var i = 0; i < items.Count; i += size)
      {
        // The last batch takes only what remains; for example, 5 items with size 2 give batches of
        // 2, 2 and 1.
        output.Add(items.GetRange(i, Math.Min(size, items.Count - i)));
      }
      return output;
    }
  }
}
