/*
 * Contract for reading product data from MEP curves or family instances, and a service function id
 * from an instance.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    public interface IProductDataService
    {
        ProductData GetProductData( MEPCurve mepCurve);
        ProductData GetProductData( FamilyInstance product);
        string GetServiceFunctionId( FamilyInstance instance );
    }
}
