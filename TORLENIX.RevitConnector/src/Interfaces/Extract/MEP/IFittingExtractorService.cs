/*
 * Extracts duct and pipe fittings from a Revit document as separate lists, one method for each
 * discipline.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;
namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP;

public interface IFittingExtractorService
{
    List<McVentFitting> ExtractDuctFittings(Document document);
    List<McPipeFitting> ExtractPipeFittings(Document document);
}
