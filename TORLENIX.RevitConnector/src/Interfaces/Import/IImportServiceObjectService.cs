/*
 * Contract for importing Ahus, components, piping units and switchboards into a document, with one
 * bool-returning call for each.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Import
{
    public interface IImportServiceObjectService
    {
        public bool ImportAhus( Document document );
        public bool ImportComponents( Document document );
        public bool ImportPipingUnits( Document document );
        public bool ImportSwitchboards( Document document );
    }
}
