/*
 * Contract for importing risers for a chosen discipline, and cable trays, into a document, each
 * call returning a bool.
 */
using TORLENIX.RevitConnector.Enums;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Import
{
    public interface IImportRisersService
    {
        public bool ImportRisers( Document document, DisciplineId disciplineId );
        public bool ImportCableTrays( Document document );
    }
}
