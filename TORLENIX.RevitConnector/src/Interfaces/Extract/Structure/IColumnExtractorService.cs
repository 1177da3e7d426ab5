/*
 * Contract for reading column geometries from a Revit document into a list of column models.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IColumnExtractorService
    {
        public List<McColumn> ExtractColumnGeometries( Document document );
    }
}
