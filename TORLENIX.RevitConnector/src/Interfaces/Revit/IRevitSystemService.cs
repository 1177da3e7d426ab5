/*
 * Contract for MEP system queries: a system's service type id, and the duct and hydronic system
 * types of a document.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    public interface IRevitSystemService
    {
        #region Serialization
        public string GetServiceTypeId( MEPSystem system );
        #endregion

        #region Ductwork
        /// <summary>
        /// System types come back as separate supply and return lists through out parameters; the
        /// hydronic method has the same shape.
        /// </summary>
        public void GetRevitDuctSystemTypes( Document document, out List<MEPSystemType> supplyTypes, out List<MEPSystemType> returnTypes );
        #endregion

        #region Piping
        public void GetRevitHydronicSystemTypes( Document document, out List<MEPSystemType> supplyTypes, out List<MEPSystemType> returnTypes );
        #endregion
    }
}
