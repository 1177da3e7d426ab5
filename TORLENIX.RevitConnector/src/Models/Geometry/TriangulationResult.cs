using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    /// <summary>
    /// Result of a mesh triangulation containing flattened triangle indices and vertices.
    /// </summary>
    public class TriangulationResult
    {
        /// <summary>
        /// Gets or sets the flattened triangle indices array. Every three consecutive elements
        /// form one triangle, where each value is an index into the Vertices array.
        /// </summary>
        public int[] TriangleIndices { get; set; }

        /// <summary>
        /// Gets or sets the vertices of the triangulated mesh.
        /// </summary>
        public XYZ[] Vertices { get; set; }
    }
}
