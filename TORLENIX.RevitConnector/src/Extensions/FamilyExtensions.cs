/*
 * Returns the first type of a family, or null when the family has none, so callers can get a
 * placeable symbol from a loaded family.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;


namespace TORLENIX.RevitConnector.Extensions
{
    public static class FamilyExtensions
    {
        /// <summary>
        /// Lookup the first family symbol of a family
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static FamilySymbol LookupSymbol(this Family family)
        {
            if (family == null)
                throw new ArgumentNullException(nameof(family));
            // "First" follows the order of GetFamilySymbolIds, not any name order.
            ElementId elementId = family.GetFamilySymbolIds()?.FirstOrDefault();
            if (elementId == null || elementId == ElementId.InvalidElementId)
                return null;
            return family.Document.GetElement(elementId) as FamilySymbol;
        }
    }
}
