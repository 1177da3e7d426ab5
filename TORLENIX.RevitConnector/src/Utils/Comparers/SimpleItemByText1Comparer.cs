using System.Collections;
using System.Collections.Generic;
using BrivoLin.Utils;
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    /// <summary>
    /// Sorts list items by Text1 in natural order; items with a null Text1, or null items, sort
    /// before all others.
    /// </summary>
    public class SimpleItemByText1Comparer : IComparer, IComparer<SimpleItemVM>
    {
        bool invert;

        /// <summary>
        /// When invertSort is true, only the natural text order is reversed; null Text1 values
        /// still come first.
        /// </summary>
        public SimpleItemByText1Comparer(bool invertSort = false)
        {
            this.invert = invertSort;
        }

        public int Compare(object a, object b)
        {
            var a2 = a as SimpleItemVM;
            var b2 = b as SimpleItemVM;
            return Compare(a2, b2);
        }

        /// <summary>
        /// The three null checks run before the invert check, so null placement never flips with
        /// the sort direction.
        /// </summary>
        public int Compare(SimpleItemVM? a2, SimpleItemVM? b2)
        {
            if (a2?.Text1 != null && b2?.Text1 == null)
            {
                return 1;
            }
            if (a2?.Text1 == null && b2?.Text1 != null)
            {
                return -1;
            }
            if (a2?.Text1 == null && b2?.Text1 == null)
            {
                return 0;
            }

            if (invert)
            {
                return SafeNativeMethods.StrCmpLogicalW(b2?.Text1, a2?.Text1);
            }
            return SafeNativeMethods.StrCmpLogicalW(a2?.Text1, b2?.Text1);
        }
    }
}
