/*
 * Contract for triangulating geometry: a family instance into a triangle mesh, or a geometry
 * element into vertex and index lists.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Enums;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    public interface ISolidTriangulatorService
    {
        /// <summary>
        /// localCoordinates and subtractMinZ both default to false, so a plain call leaves both
        /// options off.
        /// </summary>
        TriangleMesh GetTriangleMesh( FamilyInstance familyInstance, StructureType structureType, bool localCoordinates = false, bool subtractMinZ = false );
        (List<XYZ> Vertices, List<int> Indices) GetTriangulationGeometry( GeometryElement geometry );
        (List<XYZ> Vertices, List<int> Indices) GetTriangulationGeometry( GeometryElement geometry, bool localCoordinates, Transform totalTransform = null );
    }
}
