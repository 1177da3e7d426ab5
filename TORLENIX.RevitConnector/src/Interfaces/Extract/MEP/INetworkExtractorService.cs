/*
 * Contract for reading three kinds of MEP network from a document: ventilation, piping and
 * drainage, each returned as its own list.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP
{
    public interface INetworkExtractorService
    {
        public List<McVentNetwork> ExtractVentNetworks( Document document );
        public List<McPipeNetwork> ExtractPipeNetworks( Document document );
        public List<McDrainageNetwork> ExtractDrainageNetworks( Document document );
    }
}
