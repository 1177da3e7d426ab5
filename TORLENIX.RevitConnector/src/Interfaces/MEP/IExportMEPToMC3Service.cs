using TORLENIX.QuariLia.Common.Model;
using TORLENIX.RevitConnector.Models.Other;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    /// <summary>
    /// Service for exporting MEP data to the cloud (TORLENIX).
    /// </summary>
    public interface IExportMEPToMC3Service
    {
        /// <summary>
        /// Exports MEP data from a Revit document to the cloud.
        /// </summary>
        /// <param name="document">The Revit document containing MEP data.</param>
        /// <param name="exportParameters">Export parameters.</param>
        /// <returns>Entity creation or update information.</returns>
        EntityUploadInformation ExportToTORLENIX( Document document, ExportToMC3Parameters exportParameters );
    }
}
