/*
 * Contract for reading beam geometries from a Revit document into a list of beam models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IBeamExtractorService
    {
        public List<McBeam> ExtractBeamGeometries( Document document );
    }
}
