/*
 * Converts duct and pipe accessory family instances from a Revit document into exportable
 * component records. Each public extract method collects candidate instances by category and by a
 * type-level integer parameter. It then builds a record for each instance through a private
 * builder and drops any instance whose builder returned null. Each builder checks three
 * prerequisites in order: storey, connected system and service function. It stops at the first one
 * that is missing and adds a single error to the report service. The storey found first is later
 * reused to express the insertion position relative to that storey.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Extract.MEP
{
    public class ComponentExtractorService : IComponentExtractorService
    {
        /// <summary>
        /// Injected collaborators, set once in the constructor and only read afterwards; the
        /// builders rely on them for storey lookup, product data, geometry, ports, insulation and
        /// error reporting.
        /// </summary>
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly ILevelService _levelService;
        private readonly IRevitSystemService _revitSystemService;
        private readonly IProductDataService _productDataService;
        private readonly IProductGeometryService _productGeometryService;
        private readonly IConnectionPortService _connectionPortService;
        private readonly IInsulationService _insulationService;
        private readonly IReportService _reportService;

        public ComponentExtractorService(
            IFilteredElementCollectorFactory filteredElementCollectorFactory,
            ILevelService levelService,
            IRevitSystemService revitSystemService,
            IProductDataService productDataService,
            IProductGeometryService productGeometryService,
            IConnectionPortService connectionPortService,
            IInsulationService insulationService,
            IReportService reportService)
        {
            _filteredElementCollectorFactory = filteredElementCollectorFactory;
            _levelService = levelService;
            _revitSystemService = revitSystemService;
            _productDataService = productDataService;
            _productGeometryService = productGeometryService;
            _connectionPortService = connectionPortService;
            _insulationService = insulationService;
            _reportService = reportService;
        }

        public List<McVentComponent> ExtractDuctComponents(Document document)
        {
            using var collector = _filteredElementCollectorFactory.CreateElementCollector(document, true);

            // Instances whose type has magiPartTypeId equal to 210 are excluded; the default of 0
            // keeps types that lack the parameter.
            var components = collector
                .OfCategory(BuiltInCategory.OST_DuctAccessory)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => RevitParameterUtils.GetIntegerParameter(x.Symbol, "magiPartTypeId", 0) != 210)
                .ToList();

            // Builders return null for elements they reported as errors, so those elements are
            // left out of the result instead of failing the whole extraction.
            var mEPComponents = components
                .Select(component => GetDuctComponent(component))
                .Where(x => x != null)
                .OfType<McVentComponent>()
                .ToList();

            return mEPComponents;
        }

        public List<McPipeComponent> ExtractPipeComponents(Document document)
        {
            using var collector = _filteredElementCollectorFactory.CreateElementCollector(document, true);

            // Pipe accessories are taken unless their type has magiPartTypeId 318; mechanical
            // equipment is gathered separately below.
            var components = collector
                .OfCategory(BuiltInCategory.OST_PipeAccessory)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => RevitParameterUtils.GetIntegerParameter(x.Symbol, "magiPartTypeId", 0) != 318)
                .ToList();

            // Category filters on a collector accumulate, so a separate collector is needed to
            // query mechanical equipment.
            using var collector2 = _filteredElementCollectorFactory.CreateElementCollector(document, true);

            // Only mechanical equipment whose type has magiPartTypeId exactly 319 is added; types
            // without the parameter read as 0 and are skipped.
            var components2 = collector2
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => RevitParameterUtils.GetIntegerParameter(x.Symbol, "magiPartTypeId", 0) == 319)
                .ToList();
            // The result lists pipe accessories first, followed by the selected mechanical
            // equipment.
            components.AddRange(components2);

            var mEPComponents = components
                .Select(component => GetPipeComponent(component))
                .Where(x => x != null)
                .OfType<McPipeComponent>()
                .ToList();

            return mEPComponents;
        }

        #region PRIVATE METHODS

        private McVentComponent GetDuctComponent(FamilyInstance component)
        {
            // The storey is needed both for StoreyId and for the relative Z in GetPosition, so it
            // is resolved first and a missing storey stops the build.
            var cs = _levelService.GetDesignModelStoreyOfElement(component);
            if (cs == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, component);
                return null;
            }

            // The network is taken from the first End connector in the HVAC domain. A null
            // MEPModel or ConnectorManager, or a lack of such a connector, leaves system null and
            // is reported as having no system.
            var system = component.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainHvac).FirstOrDefault()?.MEPSystem;
            if (system == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, component);
                return null;
            }

            var serviceFunctionId = _productDataService.GetServiceFunctionId(component);
            if (serviceFunctionId == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, component);
                return null;
            }

            // Duct components take their geometry from the type's bounding box, so all instances
            // of one family type share it, and they carry no ServiceTypeId.
            var mEPComponent = new McVentComponent()
            {
                EntityId = RevitUtils.GetElementExportId(component),
                StoreyId = cs.BuildingStorey.EntityId,
                NetworkId = RevitUtils.GetElementExportId(system),
                ServiceFuctionId = serviceFunctionId,
                Position = GetPosition(component, cs),
                ProductData = _productDataService.GetProductData(component),
                Geometry = _productGeometryService.GetBoundingBoxGeometry(component.Symbol),
                Ports = _connectionPortService.GetConnectionPortsOfComponent(component),
                InsulationData = _insulationService.GetInsulation(component),
                UniqueId = component.UniqueId,
                FamilyUniqueId = component.Symbol.Family.UniqueId
            };

            return mEPComponent;
        }

        private McPipeComponent GetPipeComponent(FamilyInstance component)
        {
            var cs = _levelService.GetDesignModelStoreyOfElement(component);
            if (cs == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, component);
                return null;
            }

            // Same lookup as for ducts, but it only considers piping-domain End connectors.
            var system = component.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainPiping).FirstOrDefault()?.MEPSystem;
            if (system == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, component);
                return null;
            }

            var serviceFunctionId = _productDataService.GetServiceFunctionId(component);
            if (serviceFunctionId == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, component);
                return null;
            }

            // The service type comes from the connected system and decides which record class is
            // created below.
            var serviceTypeId = _revitSystemService.GetServiceTypeId(system);

            // A McDrainageComponent is stored in a McPipeComponent variable, so the shared
            // property assignments below serve both classes.
            McPipeComponent mEPComponent = null;

            if (serviceTypeId.Equals("HVAC_D")) // Pipe for discharge water
                mEPComponent = new McDrainageComponent();
            else
                mEPComponent = new McPipeComponent();

            mEPComponent.EntityId = RevitUtils.GetElementExportId(component);
            mEPComponent.StoreyId = cs.BuildingStorey.EntityId;
            mEPComponent.NetworkId = RevitUtils.GetElementExportId(system);
            mEPComponent.ServiceTypeId = serviceTypeId;
            mEPComponent.ServiceFuctionId = serviceFunctionId;
            mEPComponent.Position = GetPosition(component, cs);
            mEPComponent.ProductData = _productDataService.GetProductData(component);
            // Unlike ducts, pipe components take geometry from the instance itself rather than
            // from its type's bounding box.
            mEPComponent.Geometry = _productGeometryService.GetComponentGeometry(component);
            mEPComponent.Ports = _connectionPortService.GetConnectionPortsOfComponent(component);
            mEPComponent.InsulationData = _insulationService.GetInsulation(component);
            mEPComponent.UniqueId = component.UniqueId;
            mEPComponent.FamilyUniqueId = component.Symbol.Family.UniqueId;

            return mEPComponent;
        }




        private Position GetPosition(FamilyInstance component, Models.TORLENIX.BuildingStoreyData storeyData)
        {
            // Flip flags are applied before the cross product so that mirrored instances produce
            // the opposite normal.
            var handOrientation = component.HandFlipped ? component.HandOrientation.Negate() : component.HandOrientation;
            var facingOrientation = component.FacingFlipped ? component.FacingOrientation.Negate() : component.FacingOrientation;
            // Example: a hand orientation of (1,0,0) and a facing orientation of (0,1,0) give
            // (0,0,1), which equals BasisZ, so normal becomes null. If HandFlipped is set, the
            // hand orientation becomes (-1,0,0), the result is (0,0,-1) and that normal is kept.
            var normal = handOrientation.CrossProduct(facingOrientation).Normalize();
            if (normal.IsAlmostEqualTo(XYZ.BasisZ))
                normal = null;

            // The location is cast to LocationPoint, so this method expects point-based instances.
            var position = MC3GeometryUtils.CreateTransformedPosition((component.Location as LocationPoint).Point, component.HandOrientation, normal, UnitTypeId.Millimeters);
            // Z is made relative to the storey and rounded to three decimals. For example,
            // 3250.4567 on a storey at 3000 becomes 250.457.
            position.Point.Z = Math.Round(position.Point.Z - storeyData.BuildingStorey.Position.Z, 3);

            return position;
        }
        #endregion
    }
}
