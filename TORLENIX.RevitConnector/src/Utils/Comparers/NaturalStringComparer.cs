/*
 * Orders strings through SafeNativeMethods.StrCmpLogicalW; every entry point first maps a null
 * string or null object to the empty string, and the untyped overload compares the objects'
 * ToString text.
 */
using System.Collections;
using System.Collections.Generic;
using BrivoLin.Utils;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    public sealed class NaturalStringComparer : IComparer<string>, IComparer
    {
        public static int CompareNatural(string a, string b)
        {
            return SafeNativeMethods.StrCmpLogicalW(a ?? string.Empty, b ?? string.Empty);
        }

        public int Compare(string a, string b)
        {
            return CompareNatural(a, b);
        }

        public int Compare(object? a, object? b)
           => SafeNativeMethods.StrCmpLogicalW(a?.ToString() ?? string.Empty, b?.ToString() ?? string.Empty);
    }

}
