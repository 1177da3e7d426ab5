/*
 * Holds faceted boundary geometry as an array of Revit points plus nested integer facet arrays,
 * both empty by default.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class FacetedBRepResult
    {
        public int[][][] Facets { get; set; } = [];
        public XYZ[] Vertices { get; set; } = [];
    }
}
