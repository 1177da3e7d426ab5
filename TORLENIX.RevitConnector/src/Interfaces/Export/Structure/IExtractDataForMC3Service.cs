/*
 * Builds export parameters from a Revit document and the given export options.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Interfaces.Export.Structure;

public interface IExtractDataForMC3Service
{
    ExportToMC3Parameters ExtractExportData(Document activeDocument, ExportToMC3Options exportToCloudOptions);
}
