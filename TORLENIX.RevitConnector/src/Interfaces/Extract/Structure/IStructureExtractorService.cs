/*
 * Contract for collecting several structure kinds in one call, where the StructureType argument
 * names which kinds to include.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IStructureExtractorService
    {
        public StructureCollectionResult ExtractStructures( Document document, StructureType includedStructureTypes );
    }
}
