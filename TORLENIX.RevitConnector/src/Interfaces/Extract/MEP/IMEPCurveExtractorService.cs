using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP
{
    /// <summary>
    /// Turns the ducts and pipes of a document into cloud segment models.
    /// </summary>
    public interface IMEPCurveExtractorService
    {
        /// <summary>
        /// Extracts the ductwork from the given document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <returns>A <see cref="List{T}"/> of the ducts.</returns>
        List<McVentSegment> ExtractDucts( Document document );

        /// <summary>
        /// Extracts the piping from the given <see cref="Document"/>.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <returns>A <see cref="List{T}"/> of the pipes.</returns>
        List<McPipeSegment> ExtractPipes( Document document );
    }
}
