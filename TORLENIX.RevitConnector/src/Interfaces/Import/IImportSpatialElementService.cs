/*
 * Contract for importing rooms and spaces into a document, each call returning a bool.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Import
{
    public interface IImportSpatialElementService
    {
        public bool ImportRooms( Document document );
        public bool ImportSpaces( Document document );
    }
}
