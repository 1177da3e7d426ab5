/*
 * Contract for gathering a document's ventilation elements and piping elements, each into its own
 * collection result type.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP
{
    public interface IMEPExtractorService
    {
        public VentCollectionResult ExtractVentilationElements( Document document );
        public PipeCollectionResult ExtractPipingElements( Document document );
    }
}
