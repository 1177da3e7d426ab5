/*
 * Extracts AHUs from a Revit document as a list of McAhu.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;
namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP;

public interface IAhuExtractorService
{
    List<McAhu> ExtractAhus(Document document);
}
