using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Models.Other;
using Document = Autodesk.Revit.DB.Document;

namespace TORLENIX.RevitConnector.Interfaces.Extract;

/// <summary>
/// The architectural document may be null, in which case rooms are taken from the active document.
/// </summary>
public interface IExportToLocalFileService
{

    /// <summary>
    /// Exports the chosen types from the project to a file in the filesystem after selecting the save location.
    /// </summary>
    /// <param name="activeDocument">The document instance from which to extract</param>
    /// <param name="architecturalDocument">The linked document instance from which to extract room objects,
    /// or null to extract the rooms form the current document.</param>
    /// <returns></returns>
    ExportLocalCommandResult ExportStructuresToLocalFile
    (
        Document activeDocument,
        Document architecturalDocument,
        StructureType includedStructureTypes,
        bool exportOnlyObjectsInView,
        bool collectRooms
    );

    /// <summary>
    /// Exports MEP data of one discipline to a local file.
    /// </summary>
    ExportLocalCommandResult ExportMEPToLocalFile(Document activeDocument, DisciplineId discipline);

}
