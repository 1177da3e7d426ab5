/*
 * Contract for reading an element's color and for setting a color material through a named
 * parameter; transparency is optional.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    public interface IRevitMaterialService
    {
        public Rgb GetColor( Element element );
        public bool SetColorMaterial( Element element, string materialParameterName, string color, int? transparency = null );
    }
}
