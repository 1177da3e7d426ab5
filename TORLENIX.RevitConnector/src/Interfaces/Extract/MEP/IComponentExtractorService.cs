/*
 * Extracts duct and pipe components from a Revit document as separate lists, one method for each
 * discipline.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;
namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP;

public interface IComponentExtractorService
{
    List<McVentComponent> ExtractDuctComponents(Document document);
    List<McPipeComponent> ExtractPipeComponents(Document document);
}
