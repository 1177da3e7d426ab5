/*
 * Contract for reading stair geometries from a Revit document into a list of stair models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IStairExtractorService
    {
        public List<McStair> ExtractStairGeometries( Document document );
    }
}
