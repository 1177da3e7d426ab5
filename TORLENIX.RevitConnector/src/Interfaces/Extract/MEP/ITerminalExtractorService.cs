/*
 * Contract for collecting duct terminals and pipe terminals from a Revit document.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.MEP
{
    public interface ITerminalExtractorService
    {
        public List<McVentTerminal> ExtractDuctTerminals( Document document );
        /// <summary>
        /// Pipe terminals come back as the base terminal type, unlike duct terminals.
        /// </summary>
        public List<McTerminalBase> ExtractPipeTerminals( Document document );
    }
}
