/*
 * Contract for building export parameters from an MEP document, the export options and an
 * extractStoreys flag.
 */
using TORLENIX.RevitConnector.Models.Other;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    public interface IExtractMEPDataForMC3Service
    {
        ExportToMC3Parameters ExtractExportData( Document mepDocument, ExportToMC3Options exportToCloudOptions, bool extractStoreys );
    }
}
