/*
 * Picks whichever of the active document and its linked documents looks most like an architectural
 * model, scoring each by how many of doors, windows and rooms it holds as placed elements. The
 * public method wraps every document in a DocumentInfo through GetDocumentInfo, which runs one
 * collector query per category through HasCategory, then ranks the documents by score and falls
 * back to the active document when nothing scores.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Interfaces.Revit;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Revit
{
    public class ArchitecturalProjectService : IArchitecturalProjectService
    {
        public Document GetMostLikelyArchitecturalProjectDocument(Document activeDocument, List<Document> linkedDocuments)
        {
            // With no links the active document is returned without running any collector queries.
            if (!linkedDocuments.Any()) { return activeDocument; }

            // The active document is appended last, and OrderByDescending keeps input order on
            // ties, so a linked document wins an equal score; a link scoring 2 still loses to an
            // active document scoring 3.
            var mostLikelyDocuments = linkedDocuments.Concat(new[] { activeDocument })
                .Select(GetDocumentInfo)
                .Where(d => d.ArchitecturalProjectLikeliness > 0)
                .OrderByDescending(x => x.ArchitecturalProjectLikeliness)
                .ToList();

            return mostLikelyDocuments.FirstOrDefault()?.Document ?? activeDocument;
        }

        private DocumentInfo GetDocumentInfo(Document doc)
        {
            return new DocumentInfo
            {
                Document = doc,
                HasDoors = this.HasCategory(doc, BuiltInCategory.OST_Doors),
                HasWindows = this.HasCategory(doc, BuiltInCategory.OST_Windows),
                HasRooms = this.HasCategory(doc, BuiltInCategory.OST_Rooms),
            };
        }

        protected class DocumentInfo
        {
            public Document Document { get; set; }
            public bool HasWindows { get; set; }
            public bool HasDoors { get; set; }
            public bool HasRooms { get; set; }

            /// <summary>
            /// Score ranges from 0 to 3, one point per category present.
            /// </summary>
            public int ArchitecturalProjectLikeliness => (HasDoors ? 1 : 0)
                + (HasWindows ? 1 : 0)
                + (HasRooms ? 1 : 0);
        }

        private bool HasCategory(Document doc, BuiltInCategory category)
        {
            using (var fec = new FilteredElementCollector(doc))
            {
                // Element types are excluded, so a loaded door family with no placed instance does
                // not count.
                var elements = fec.OfCategory(category)
                                   .WhereElementIsNotElementType()
                                   .ToElements();

                return elements.Any();
            }
        }
    }
}
