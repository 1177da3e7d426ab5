/*
 * Contract for importing routes into a Revit document, returning a bool.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Import
{
    public interface IImportRoutesService
    {
        public bool ImportRoutes( Document document );
    }
}
