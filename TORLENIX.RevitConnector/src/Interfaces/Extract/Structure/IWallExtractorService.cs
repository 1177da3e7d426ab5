/*
 * Contract for reading wall geometries from a Revit document into a list of wall models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IWallExtractorService
    {
        public List<McWall> ExtractWallGeometries( Document document );
    }
}
