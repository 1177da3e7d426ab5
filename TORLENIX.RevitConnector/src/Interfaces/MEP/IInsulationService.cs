using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    /// <summary>
    /// Reads the insulation class and thickness of an MEP element.
    /// </summary>
    public interface IInsulationService
    {
        /// <summary>
        /// Gets the insulation class and thickness from a given MEP element. 
        /// </summary>
        /// <param name="element">The MEP element.</param>
        /// <returns>The <see cref="InsulationData"/>.</returns>
        InsulationData GetInsulation(Element element);
    }
}
