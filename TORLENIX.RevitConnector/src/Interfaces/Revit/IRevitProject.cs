/*
 * Contract for getting, setting and removing a document's project information as a
 * RevitProjectInfo.
 */
using TORLENIX.RevitConnector.Models.Other;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    public interface IRevitProject
    {
        public RevitProjectInfo GetProjectInfo( Document document );
        /// <summary>
        /// Note the argument order: the info comes first and the document second.
        /// </summary>
        public void SetProjectInfo( RevitProjectInfo revitProjectInfo, Document document );
        public void RemoveProjectInfo( Document document );
    }
}
