/*
 * Contract for reading slab geometries from a Revit document into a list of slab models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface ISlabExtractorService
    {
        List<McSlab> ExtractSlabGeometries( Document document );
    }
}
