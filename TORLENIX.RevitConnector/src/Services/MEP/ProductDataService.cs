/*
 * Builds product descriptions, property sets and a service function id for MEP elements in the
 * shape the export models expect. Type-level data such as manufacturer, URL, material, family and
 * product ids is read from the element type or family and cached by type id, so each type is read
 * once per service instance. Values that vary per element, product code and weight for curves and
 * fittings, are read from the instance on every call and laid over the cached data. Empty strings
 * become null, and zero weights are left out. The caches are never cleared, so data read for a
 * type stays fixed for the life of the instance.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Services.MEP;

public class ProductDataService : IProductDataService
{
    /// <summary>
    /// Keyed by MEPCurveType id, holding the data built for the first curve seen of that type.
    /// </summary>
    private readonly Dictionary<ElementId, ProductData> _cachedMepCurveData = new();
    /// <summary>
    /// Keyed by family symbol id; it holds type-level data only, and fitting overrides are applied
    /// after lookup.
    /// </summary>
    private readonly Dictionary<ElementId, ProductData> _cachedProductData = new();
    /// <summary>
    /// Keyed by type id; an empty list is cached too, so types without properties are not read
    /// again.
    /// </summary>
    private readonly Dictionary<ElementId, List<McPropertySet>> _cachedPropertySets = new();

    public ProductData? GetProductData(MEPCurve curve)
    {
        var mepCurveType = curve.Document.GetElement(curve.GetTypeId()) as MEPCurveType;

        string? productCode = null;
        double weight = 0;
        // On a cache hit, only the instance product code and weight are read fresh; everything
        // else comes from the type's cached entry.
        if (_cachedMepCurveData.ContainsKey(mepCurveType.Id))
        {
            var cachedData = _cachedMepCurveData[mepCurveType.Id];
            productCode = RevitParameterUtils.GetStringParameter(curve, ParameterId.ProductCodeInstance);
            weight = RevitParameterUtils.GetDoubleParameter(curve, ParameterId.WeightInstance, UnitTypeId.Kilograms);
            var productData1 = new ProductData
            {
                FamilyId = cachedData.FamilyId,
                FamilyCode = cachedData.FamilyCode,
                ProductId = cachedData.ProductId,
                ProductCode = string.IsNullOrEmpty(productCode) ? cachedData.ProductId : productCode,
                Manufacturer = cachedData.Manufacturer,
                Url = cachedData.Url,
                Weight = weight != 0 ? (double?)System.Math.Round(weight, 3) : null,
                PermaLink = cachedData.PermaLink,
                MaterialCode = cachedData.MaterialCode,
                MaterialName = cachedData.MaterialName
            };
            return productData1;
        }

        string? familyId = null;
        string? familyCode = null;
        string? productId = null;
        string? manufacturer = null;
        string? permalink = null;
        productCode = RevitParameterUtils.GetStringParameter(curve, ParameterId.ProductCodeInstance);
        manufacturer = RevitParameterUtils.GetStringParameter(mepCurveType, BuiltInParameter.ALL_MODEL_MANUFACTURER);
        var url = RevitParameterUtils.GetStringParameter(mepCurveType, BuiltInParameter.ALL_MODEL_URL);
        var material_code = RevitParameterUtils.GetStringParameter(mepCurveType, ParameterId.MaterialCode);
        var material_name = RevitParameterUtils.GetStringParameter(mepCurveType, ParameterId.MaterialName);
        weight = RevitParameterUtils.GetDoubleParameter(curve, ParameterId.WeightInstance, UnitTypeId.Kilograms);

        // Family code and permalink come only from MC3DataStorage on the type; when it is empty,
        // both stay null.
        var mc3DataStorage = new MC3DataStorage(mepCurveType);
        if (!mc3DataStorage.IsEmpty)
        {
            familyCode = mc3DataStorage.FamilyCode;
            permalink = mc3DataStorage.Permalink;
        }

        // With no MCProductData block, the family name, the curve's name and, if the instance has
        // no product code, that name as product code stand in for the ids.
        var productDataBlock = new MCProductData(mepCurveType);
        if (!productDataBlock.IsEmpty)
        {
            familyId = productDataBlock.GetValueString(ProductDataField.MagiProductFamilyId);
        }
        else
        {
            familyId = mepCurveType.FamilyName;
            productId = curve.Name;
            productCode = string.IsNullOrEmpty(productCode) ? productId : productCode;
        }

        // Every empty string is turned into null so that absent values and blank parameters look
        // the same in the export.
        var productData = new ProductData
        {
            FamilyId = string.IsNullOrEmpty(familyId) ? null : familyId,
            FamilyCode = string.IsNullOrEmpty(familyCode) ? null : familyCode,
            ProductId = string.IsNullOrEmpty(productId) ? null : productId,
            ProductCode = string.IsNullOrEmpty(productCode) ? null : productCode,
            Manufacturer = string.IsNullOrEmpty(manufacturer) ? null : manufacturer,
            Url = string.IsNullOrEmpty(url) ? null : url,
            Weight = weight != 0 ? (double?)System.Math.Round(weight, 3) : null,
            PermaLink = string.IsNullOrEmpty(permalink) ? null : permalink,
            MaterialCode = string.IsNullOrEmpty(material_code) ? null : material_code,
            MaterialName = string.IsNullOrEmpty(material_name) ? null : material_name
        };

        // Caching stores the full result of this first curve, including its instance-level values,
        // but cache hits overwrite only ProductCode and Weight.
        _cachedMepCurveData.Add(mepCurveType.Id, productData);
        return productData;
    }

    /// <summary>
    /// Returns type-level data from the cache or from the symbol and family; for duct and pipe
    /// fittings, product code and weight are then taken from the instance.
    /// </summary>
    public ProductData? GetProductData(FamilyInstance product)
    {
        ProductData? productData = null;
        if (_cachedProductData.ContainsKey(product.Symbol.Id))
        {
            productData = _cachedProductData[product.Symbol.Id];
        }
        else
        {
            string? familyId = null;
            string? familyCode = null;
            string? productId = null;
            string? productCode = null;
            string? manufacturer = null;
            string? permalink = null;
            productCode = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.ProductCode);
            manufacturer = RevitParameterUtils.GetStringParameter(product.Symbol, BuiltInParameter.ALL_MODEL_MANUFACTURER);
            var url = RevitParameterUtils.GetStringParameter(product.Symbol, BuiltInParameter.ALL_MODEL_URL);
            string? material_code = null, material_name = null;
            double weight = 0;
            // For fittings the symbol's material code and name are read and the symbol weight is
            // skipped; for other families the symbol weight is read and material stays null.
            if (product.Category.BuiltInCategory is BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_PipeFitting)
            {
                material_code = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.MaterialCode);
                material_name = RevitParameterUtils.GetStringParameter(product.Symbol, ParameterId.MaterialName);
            }
            else
            {
                weight = RevitParameterUtils.GetDoubleParameter(product.Symbol, ParameterId.Weight, UnitTypeId.Kilograms);
            }

            // MC3DataStorage and MCProductData are read from the symbol's family here, not from
            // the symbol itself as with curve types.
            var mc3DataStorage = new MC3DataStorage(product.Symbol.Family);
            if (!mc3DataStorage.IsEmpty)
            {
                familyCode = mc3DataStorage.FamilyCode;
                permalink = mc3DataStorage.Permalink;
            }

            var productDataBlock = new MCProductData(product.Symbol.Family);
            if (!productDataBlock.IsEmpty)
            {
                familyId = productDataBlock.GetValueString(ProductDataField.MagiProductFamilyId);
                // The product id comes from the symbol parameter named magiProductId only when the
                // family carries an MCProductData block.
                productId = RevitParameterUtils.GetStringParameter(product.Symbol, "magiProductId");
            }
            else
            {
                // Without an MCProductData block, family and symbol names stand in, and the symbol
                // name also fills an empty product code.
                familyId = product.Symbol.FamilyName;
                productId = product.Symbol.Name;
                productCode = string.IsNullOrEmpty(productCode) ? productId : productCode;
            }

            productData = new ProductData
            {
                FamilyId = string.IsNullOrEmpty(familyId) ? null : familyId,
                FamilyCode = string.IsNullOrEmpty(familyCode) ? null : familyCode,
                ProductId = string.IsNullOrEmpty(productId) ? null : productId,
                ProductCode = string.IsNullOrEmpty(productCode) ? null : productCode,
                Manufacturer = string.IsNullOrEmpty(manufacturer) ? null : manufacturer,
                Url = string.IsNullOrEmpty(url) ? null : url,
                Weight = weight != 0 ? (double?)System.Math.Round(weight, 3) : null,
                PermaLink = string.IsNullOrEmpty(permalink) ? null : permalink,
                MaterialCode = string.IsNullOrEmpty(material_code) ? null : material_code,
                MaterialName = string.IsNullOrEmpty(material_name) ? null : material_name
            };
            _cachedProductData.Add(product.Symbol.Id, productData);
        }

        // For fittings, the instance product code and weight replace the cached ones even when
        // they are empty or zero, so a symbol-level product code never reaches the output for
        // fittings.
        if (product.Category.BuiltInCategory is BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_PipeFitting)
        {
            var productCode = RevitParameterUtils.GetStringParameter(product, ParameterId.ProductCodeInstance);
            var weight = RevitParameterUtils.GetDoubleParameter(product, ParameterId.WeightInstance, UnitTypeId.Kilograms);
            var productDataMerged = new ProductData
            {
                FamilyId = productData.FamilyId,
                FamilyCode = productData.FamilyCode,
                ProductId = productData.ProductId,
                ProductCode = productCode,
                Manufacturer = productData.Manufacturer,
                Url = productData.Url,
                Weight = weight != 0 ? (double?)System.Math.Round(weight, 3) : null,
                PermaLink = productData.PermaLink,
                MaterialCode = productData.MaterialCode,
                MaterialName = productData.MaterialName
            };
            return productDataMerged;
        }

        return productData;
    }

    /// <summary>
    /// Returns up to two sets, COMMON and NATCLASS, each added only if at least one of its
    /// parameters on the element type has a value; it returns null when neither has one.
    /// </summary>
    public List<McPropertySet>? GetPropertySets(Element product)
    {
        var typeId = product.GetTypeId();

        // A cached empty list maps to null, matching what the first call returned for that type.
        if (_cachedPropertySets.TryGetValue(typeId, out var cached))
        {
            return cached.Count > 0 ? cached : null;
        }

        // All properties are read from the element type, so every instance of a type shares the
        // same sets.
        var elementType = product.Document.GetElement(typeId);
        var propertySets = new List<McPropertySet>();

        var commonProps = new McPropertySet
        {
            PSetId = "COMMON",
            Desc = "CommonProperties",
            Props = new List<McProperty>()
        };

        AddStringPropertyToSet(commonProps, elementType, ParameterId.UserCode, "userCode");
        if (commonProps.Props.Count > 0)
        {
            propertySets.Add(commonProps);
        }

        var natClassProps = new McPropertySet
        {
            PSetId = "NATCLASS",
            Desc = "NationalClassifications",
            Props = new List<McProperty>()
        };

        AddStringPropertyToSet(natClassProps, elementType, ParameterId.NatClassCode, "natClassCode");
        AddStringPropertyToSet(natClassProps, elementType, ParameterId.NatClassDescription, "natClassDesc");
        AddStringPropertyToSet(natClassProps, elementType, ParameterId.NatClassAbbreviation, "natClassAbbr");
        AddStringPropertyToSet(natClassProps, elementType, ParameterId.NatClassGroup, "natClassGroup");
        AddStringPropertyToSet(natClassProps, elementType, ParameterId.NatClassSubgroup, "natClassSubgroup");
        
        if (natClassProps.Props.Count > 0)
        {
            propertySets.Add(natClassProps);
        }

        // The list is cached before the empty check, so the null result for types without
        // properties is remembered as well.
        _cachedPropertySets.Add(typeId, propertySets);

        return propertySets.Count > 0 ? propertySets : null;
    }

    /// <summary>
    /// Adds a property with the given id only when the parameter value is non-empty; blank
    /// parameters leave the set unchanged.
    /// </summary>
    private void AddStringPropertyToSet(McPropertySet propertySet, Element element, Guid parameterId, string propertyId)
    {
        var value = RevitParameterUtils.GetStringParameter(element, parameterId);
        if (!string.IsNullOrEmpty(value))
        {
            propertySet.Props.Add(new McProperty { Id = propertyId, V = value });
        }
    }

    /// <summary>
    /// Returns the service function id from ProductClassMap for the symbol's magiPartTypeId, or
    /// null when the part type is missing, not positive, unmapped or maps to an empty id.
    /// </summary>
    public string? GetServiceFunctionId(FamilyInstance instance)
    {
        int partTypeId = RevitParameterUtils.GetIntegerParameter(instance.Symbol, "magiPartTypeId");
        // The positive check keeps zero and negative values from being cast to PartClassId and
        // looked up.
        if (partTypeId > 0 && 
            ProductClassMap.Instance.GetMC3Classification((PartClassId)partTypeId, out _, out var serviceFunctionId))
        {
            return string.IsNullOrEmpty(serviceFunctionId) ? null : serviceFunctionId;
        }

        return null;
    }
}
