/*
 * Sorts report item view models with null items first, then by Role, then by Text3 and Text1
 * through NaturalStringComparer, and last by ElementReference, so two items tie only when all four
 * keys match.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;

using TORLENIX.RevitConnector.UI.ViewModels.Report;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    public class ReportItemComparer : IComparer<ReportItemVM>
    {
        public int Compare(ReportItemVM? x, ReportItemVM? y)
        {
            if (x != null && y == null)
            {
                return 1;
            }
            if (x == null && y != null)
            {
                return -1;
            }
            if (x == null && y == null)
            {
                return 0;
            }

            // Past the three null checks both x and y are non-null, which is why the
            // null-forgiving operators hold.
            int result;
            if (x!.Role == y!.Role)
            {
                result = NaturalStringComparer.CompareNatural(x.Text3, y.Text3);
                if (result == 0)
                {
                    result = NaturalStringComparer.CompareNatural(x.Text1, y.Text1);
                    if (result == 0)
                    {
                        // Final tie-breaker: ElementReference 5 against 7 gives -1, so among items
                        // with equal Role, Text3 and Text1 the smaller reference comes first.
                        if (x.ElementReference == y.ElementReference)
                        {
                            return 0;
                        }
                        if (x.ElementReference > y.ElementReference)
                        {
                            result = 1;
                        }
                        else
                        {
                            result = -1;
                        }
                        return result;
                    }
                    return result;
                }
                return result;
            }

            // Different roles decide the order alone, giving only 1 or -1 without looking at the
            // text keys.
            if (x.Role > y.Role)
            {
                result = 1;
            }
            else
            {
                result = -1;
            }
            return result;
        }
    }
}
