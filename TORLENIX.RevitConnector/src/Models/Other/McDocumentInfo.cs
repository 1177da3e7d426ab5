/*
 * Describes one document: its title and path, whether it is active or likely architectural, and
 * its phases as strings keyed by element id.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class McDocumentInfo
    {
        public bool IsLikelyArchitecturalDocument { get; set; }
        public bool IsActiveDocument { get; set; }
        public string Title { get; set; } = string.Empty;
        public string PathName { get; set; } = string.Empty;
        public Dictionary<ElementId, string> Phases { get; set; } = new();
    }
}
