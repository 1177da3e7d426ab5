/*
 * Builds product data for MEP curves and family instances, caching the result per type id in two
 * dictionaries that live as long as the service instance. For curves, the cached type-level fields
 * are reused on later calls, while the instance product code and weight are read again each time.
 * For family instances, the cached value is returned as is, except for pipe and duct fittings,
 * which get a new copy with instance-level product code and weight laid over it. A separate lookup
 * maps a symbol's part type id to a service function id through ProductClassMap. Parameter changes
 * made after the first call for a type are not seen while the same service instance is used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Collections.Generic;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace TORLENIX.RevitConnector.Services.MEP
{
    public class ProductDataService : IProductDataService
    {
        /// <summary>
        /// Keyed by curve type id; the stored value also holds the product code and weight of the
        /// first curve of that type, but these are replaced with the current curve's values on
        /// every later hit.
        /// </summary>
        private readonly Dictionary<ElementId, ProductData> _cachedMepCurveData = new Dictionary<ElementId, ProductData>();
        /// <summary>
        /// Keyed by family symbol id; for non-fitting categories the stored object itself is handed
        /// back to callers.
        /// </summary>
        private readonly Dictionary<ElementId, ProductData> _cachedProductData = new Dictionary<ElementId, ProductData>();

        public ProductData GetProductData(MEPCurve curve)
        {
            MEPCurveType curveType = curve.Document.GetElement(curve.GetTypeId()) as MEPCurveType;
            string productCode = null;
            double weight = 0;

            // Cache hit: only the instance product code and weight are read again; everything else
            // comes from the first curve of this type.
            if (_cachedMepCurveData.ContainsKey(curveType.Id))
            {
                var cachedMepCurveData = _cachedMepCurveData[curveType.Id];

                // On a hit an empty instance code falls back to the cached ProductId, not the
                // cached ProductCode; e.g. instance code empty and cached ProductId "A" gives
                // ProductCode "A", and a null cached ProductId gives null.
                productCode = RevitParameterUtils.GetStringParameter(curve, ParameterId.ProductCodeInstance, string.Empty);
                // A weight of exactly zero is stored as null rather than 0, in both branches.
                weight = RevitParameterUtils.GetDoubleParameter(curve, ParameterId.WeightInstance, UnitTypeId.Kilograms);

                ProductData returnValue = new ProductData
                {
                    FamilyId = cachedMepCurveData.FamilyId,
                    FamilyCode = cachedMepCurveData.FamilyCode,
                    ProductId = cachedMepCurveData.ProductId,
                    ProductCode = string.IsNullOrEmpty(productCode) ? cachedMepCurveData.ProductId : productCode,
                    Manufacturer = cachedMepCurveData.Manufacturer,
                    Url = cachedMepCurveData.Url,
                    Weight = weight != 0 ? Math.Round(weight, 3) : null,
                    PermaLink = cachedMepCurveData.PermaLink,
                    MaterialCode = cachedMepCurveData.MaterialCode,
                    MaterialName = cachedMepCurveData.MaterialName
                };

                return returnValue;
            }
            else
            {
                string familyId = null;
                string familyCode = null;
                string productId = null;
                string permaLink = null;
                string manufacturer = null;
                string url = null;

                // Cache miss: the product code and weight come from the curve instance, while
                // manufacturer, URL and material come from the curve type.
                productCode = RevitParameterUtils.GetStringParameter(curve, ParameterId.ProductCodeInstance, string.Empty);
                manufacturer = RevitParameterUtils.GetStringParameter(curveType, BuiltInParameter.ALL_MODEL_MANUFACTURER, string.Empty);
                url = RevitParameterUtils.GetStringParameter(curveType, BuiltInParameter.ALL_MODEL_URL, string.Empty);
                string materialCode = RevitParameterUtils.GetStringParameter(curveType, ParameterId.MaterialCode, string.Empty);
                string materialName = RevitParameterUtils.GetStringParameter(curveType, ParameterId.MaterialName, string.Empty);
                weight = RevitParameterUtils.GetDoubleParameter(curve, ParameterId.WeightInstance, UnitTypeId.Kilograms);

                // Family code and permalink are taken only when this storage on the curve type is
                // not empty; otherwise they stay null.
                MC3DataStorage mc3DataStorage = new MC3DataStorage(curveType);
                if (!mc3DataStorage.IsEmpty)
                {
                    familyCode = mc3DataStorage.FamilyCode;
                    permaLink = mc3DataStorage.Permalink;
                }
                // With product data present, the family id comes from it and ProductId stays null.
                // Without it, the type's family name and the curve's Name are used, and an empty
                // instance code falls back to that name.
                MCProductData productData = new MCProductData(curveType);
                if (!productData.IsEmpty)
                {
                    familyId = productData.GetValueString(ProductDataField.MagiProductFamilyId);
                }
                else
                {
                    familyId = curveType.FamilyName;
                    productId = curve.Name;
                    productCode = string.IsNullOrEmpty(productCode) ? productId : productCode;
                }

                // Empty strings become null and a zero weight becomes null; weights are rounded to
                // three decimals, e.g. 12.34567 kg becomes 12.346.
                ProductData returnValue = new ProductData
                {
                    FamilyId = string.IsNullOrEmpty(familyId) ? null : familyId,
                    FamilyCode = string.IsNullOrEmpty(familyCode) ? null : familyCode,
                    ProductId = string.IsNullOrEmpty(productId) ? null : productId,
                    ProductCode = string.IsNullOrEmpty(productCode) ? null : productCode,
                    Manufacturer = string.IsNullOrEmpty(manufacturer) ? null : manufacturer,
                    Url = string.IsNullOrEmpty(url) ? null : url,
                    Weight = weight != 0 ? Math.Round(weight, 3) : null,
                    PermaLink = string.IsNullOrEmpty(permaLink) ? null : permaLink,
                    MaterialCode = string.IsNullOrEmpty(materialCode) ? null : materialCode,
                    MaterialName = string.IsNullOrEmpty(materialName) ? null : materialName
                };

                // Reached only on a miss, so the key is never present yet and Add cannot throw for
                // a duplicate.
                _cachedMepCurveData.Add(curveType.Id, returnValue);
                return returnValue;
            }
        }

        public ProductData GetProductData(FamilyInstance product)
        {
            ProductData returnValue = null;

            // Cached per symbol, so all instances of one type share the type-level fields read on
            // the first call.
            if (_cachedProductData.ContainsKey(product.Symbol.Id))
            {
                returnValue = _cachedProductData[product.Symbol.Id];
            }
            else
            {
                string familyId = null;
                string familyCode = null;
                string productId = null;
                string productCode = null;
                string permaLink = null;
                string manufacturer = null;
                string url = null;

                // Unlike the curve overload, the product code here is read from the type (symbol),
                // not from the instance.
                productCode = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.ProductCode, string.Empty);
                manufacturer = RevitParameterUtils.GetStringParameter(product.Symbol, BuiltInParameter.ALL_MODEL_MANUFACTURER, string.Empty);
                url = RevitParameterUtils.GetStringParameter(product.Symbol, BuiltInParameter.ALL_MODEL_URL, string.Empty);

                string materialCode = null;
                string materialName = null;
                double weight = 0;

                //magiWeightでは単位ポンドの重量が返される現象発生（直近4.1リリースのガードレールに代わる修正対応)
                if (product.Category.BuiltInCategory == BuiltInCategory.OST_PipeFitting || product.Category.BuiltInCategory == BuiltInCategory.OST_DuctFitting)
                {
                    // Fittings get material code and name from the type and leave the type-level
                    // weight at 0. Other categories get the type Weight parameter in kilograms and
                    // no material.
                    materialCode = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.MaterialCode, string.Empty);
                    materialName = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.MaterialName, string.Empty);
                }
                else
                {
                    double convertedWeightParam = RevitParameterUtils.GetDoubleParameter(product.Symbol, ParameterId.Weight, UnitTypeId.Kilograms);
                    weight = convertedWeightParam;
                }

                // Read from the family rather than the symbol, so every type of a family gets the
                // same family code and permalink.
                MC3DataStorage mc3DataStorage = new MC3DataStorage(product.Symbol.Family);
                if (!mc3DataStorage.IsEmpty)
                {
                    familyCode = mc3DataStorage.FamilyCode;
                    permaLink = mc3DataStorage.Permalink;
                }
                MCProductData productData = new MCProductData(product.Symbol.Family);
                if (!productData.IsEmpty)
                {
                    familyId = productData.GetValueString(ProductDataField.MagiProductFamilyId);
                    // With product data present, the product id comes from the symbol's own text
                    // parameter; otherwise the symbol name is used, and it also fills an empty
                    // product code.
                    productId = RevitParameterUtils.GetStringParameter(product.Symbol, "magiProductId");
                }
                else
                {
                    familyId = product.Symbol.FamilyName;
                    productId = product.Symbol.Name;
                    productCode = string.IsNullOrEmpty(productCode) ? productId : productCode;
                }

                returnValue = new ProductData
                {
                    FamilyId = string.IsNullOrEmpty(familyId) ? null : familyId,
                    FamilyCode = string.IsNullOrEmpty(familyCode) ? null : familyCode,
                    ProductId = string.IsNullOrEmpty(productId) ? null : productId,
                    ProductCode = string.IsNullOrEmpty(productCode) ? null : productCode,
                    Manufacturer = string.IsNullOrEmpty(manufacturer) ? null : manufacturer,
                    Url = string.IsNullOrEmpty(url) ? null : url,
                    Weight = weight != 0 ? Math.Round(weight, 3) : null,
                    PermaLink = string.IsNullOrEmpty(permaLink) ? null : permaLink,
                    MaterialCode = string.IsNullOrEmpty(materialCode) ? null : materialCode,
                    MaterialName = string.IsNullOrEmpty(materialName) ? null : materialName
                };
                // Only the type-level result is cached; the fitting overlay below is never stored.
                _cachedProductData.Add(product.Symbol.Id, returnValue);
            }

            //magiWeightでは単位ポンドの重量が返される現象発生（直近4.1リリースのガードレールに代わる修正対応)
            if (product.Category.BuiltInCategory == BuiltInCategory.OST_PipeFitting || product.Category.BuiltInCategory == BuiltInCategory.OST_DuctFitting)
            {
                // For fittings a new object is built on each call so the cached entry is not
                // altered. ProductCode is the instance value as read, with no fallback to
                // ProductId and no empty-to-null conversion. Weight follows the same zero-to-null
                // and three-decimal rule.
                string productCode = RevitParameterUtils.GetStringParameter(product, ParameterId.ProductCodeInstance, string.Empty);
                double weight = RevitParameterUtils.GetDoubleParameter(product, ParameterId.WeightInstance, UnitTypeId.Kilograms);

                ProductData returnValue2 = new ProductData
                {
                    FamilyId = returnValue.FamilyId,
                    FamilyCode = returnValue.FamilyCode,
                    ProductId = returnValue.ProductId,
                    ProductCode = productCode,
                    Manufacturer = returnValue.Manufacturer,
                    Url = returnValue.Url,
                    Weight = weight != 0 ? Math.Round(weight, 3) : null,
                    PermaLink = returnValue.PermaLink,
                    MaterialCode = returnValue.MaterialCode,
                    MaterialName = returnValue.MaterialName
                };
                return returnValue2;
            }
            else
            {
                // The cached object is returned by reference, so a caller that changes it also
                // changes what later calls for this symbol receive.
                return returnValue;
            }
        }

        public string GetServiceFunctionId(FamilyInstance instance)
        {
            // A part type id of zero or below skips the lookup and yields null.
            int partTypeId = RevitParameterUtils.GetIntegerParameter(instance.Symbol, "magiPartTypeId");
            if (partTypeId > 0)
            {
                // The integer is cast to PartClassId and the first classification output is
                // discarded; a failed lookup falls through to the final null.
                if(ProductClassMap.Instance.GetMC3Classification((PartClassId)partTypeId, out _, out string serviceFunctionId))
                {
                    // An empty service function id is turned into null, so the method returns
                    // either a non-empty id or null.
                    if (!string.IsNullOrEmpty(serviceFunctionId))
                    {
                        return serviceFunctionId;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
