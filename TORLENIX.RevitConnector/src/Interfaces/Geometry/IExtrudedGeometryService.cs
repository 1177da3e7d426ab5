/*
 * Contract for turning one family instance into a list of extrusion geometries, with its document
 * passed alongside.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    public interface IExtrudedGeometryService
    {
        List<ExtrusionGeometry> ExtractAsExtrudedGeometries( FamilyInstance familyInstance, Document document );
    }
}
