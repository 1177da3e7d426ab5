/*
 * Contract for reading curtain wall geometries from a Revit document into a list of curtain wall
 * models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface ICurtainWallExtractorService
    {
        public List<McCurtainWall> ExtractCurtainWallGeometries( Document document );
    }
}
