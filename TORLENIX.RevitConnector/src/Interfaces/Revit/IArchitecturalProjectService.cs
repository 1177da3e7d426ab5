/*
 * Contract for picking the likeliest architectural project among the active document and its
 * linked documents.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    public interface IArchitecturalProjectService
    {
        public Document GetMostLikelyArchitecturalProjectDocument( Document activeDocument, List<Document> linkedDocuments );
    }
}
