using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    /// <summary>
    /// Service to extract the panel and mullion geometry of a Revit <see cref="CurtainGrid"/>.
    /// </summary>
    public interface ICurtainGridGeometryService
    {
        /// <summary>
        /// Extracts the geometry of all panels and mullions of a curtain grid.
        /// Positions are expressed in metres, relative to the given start position.
        /// </summary>
        /// <param name="curtainGrid">The curtain grid to extract geometry from.</param>
        /// <param name="document">The Revit document containing the curtain grid.</param>
        /// <param name="startPositionMm">The position of the wall start point in millimetres.</param>
        /// <param name="angleRadians">The wall direction angle in radians.</param>
        /// <returns>A list of curtain grid part geometries (panels and mullions).</returns>
        List<CurtainGridPartGeometry> ExtractCurtainGridGeometry( CurtainGrid curtainGrid, Document document, XYZ startPositionMm, double angleRadians );
    }
}
