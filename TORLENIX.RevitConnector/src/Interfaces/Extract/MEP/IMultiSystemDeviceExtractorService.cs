/*
 * Contract for pulling multi-system devices out of a Revit document, given a part class id.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Other;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP
{
    public interface IMultiSystemDeviceExtractorService
    {
        /// <summary>
        /// Results are typed by their common base class, so entries may be any derived device kind.
        /// </summary>
        public List<McMultiSystemDeviceBase> ExtractDevices( Document document, int partClassId );
    }
}
