/*
 * Contract for reading roof geometries from a Revit document into a list of roof models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IRoofExtractorService
    { 
        public List<McRoof> ExtractRoofGeometries( Document document );
    }
}
