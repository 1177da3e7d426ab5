using Autodesk.Revit.DB;
using ApiGeometry = TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    /// <summary>
    /// Result of a FacetedBRep computation with facets and vertices.
    /// </summary>
    public class FacetedBRepResult
    {
        /// <summary>
        /// Gets or sets the facets that define the geometry.
        /// Each facet contains indices into the Vertices array organized as loops for holes.
        /// </summary>
        public int[][][] Facets { get; set; } = Array.Empty<int[][]>();

        /// <summary>
        /// Gets or sets the vertices of the geometry.
        /// </summary>
        public XYZ[] Vertices { get; set; } = Array.Empty<XYZ>();
    }
}
