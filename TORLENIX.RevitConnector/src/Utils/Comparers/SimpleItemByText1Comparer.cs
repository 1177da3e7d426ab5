/*
 * Orders SimpleItemVM objects by Text1 using SafeNativeMethods.StrCmpLogicalW, with an optional
 * reversed order chosen at construction.
 */
using System.Collections;
using System.Collections.Generic;
using BrivoLin.Utils;
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    public class SimpleItemByText1Comparer : IComparer, IComparer<SimpleItemVM>
    {
        bool invert;

        public SimpleItemByText1Comparer(bool invertSort = false)
        {
            this.invert = invertSort;
        }

        public int Compare(object a, object b)
        {
            // An argument that is not a SimpleItemVM becomes null and is then ranked like an item
            // with no Text1.
            var x = a as SimpleItemVM;
            var y = b as SimpleItemVM;
            return Compare(x, y);
        }

        public int Compare(SimpleItemVM? x, SimpleItemVM? y)
        {
            // A null item and a null Text1 count the same and sort first, and invert does not
            // reverse this ranking.
            if (x?.Text1 != null && y?.Text1 == null)
            {
                return 1;
            }
            if (x?.Text1 == null && y?.Text1 != null)
            {
                return -1;
            }
            if (x?.Text1 == null && y?.Text1 == null)
            {
                return 0;
            }

            if (invert)
            {
                return SafeNativeMethods.StrCmpLogicalW(y?.Text1, x?.Text1);
            }
            return SafeNativeMethods.StrCmpLogicalW(x?.Text1, y?.Text1);
        }
    }
}
