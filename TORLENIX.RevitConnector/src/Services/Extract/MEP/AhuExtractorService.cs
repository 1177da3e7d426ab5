/*
 * Collects family instances in the mechanical equipment and duct accessory categories and turns
 * those whose type has a magiPartTypeId of 210 into McAhu records. ExtractAhus gets the elements
 * from a collector built by the factory and passes each match to GetAhu. GetAhu skips the element
 * and adds a warning to the report service when the element has no design model storey or no HVAC
 * system on its end connectors. Otherwise it fills the record from the level, product data,
 * geometry and connection port services. GetFans reads fan data either from separate supply and
 * exhaust parameters or from the single ventilation parameters.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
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
    public class AhuExtractorService : IAhuExtractorService
    {
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly ILevelService _levelService;
        private readonly IProductDataService _productDataService;
        private readonly IProductGeometryService _productGeometryService;
        private readonly IConnectionPortService _connectionPortService;
        private readonly IReportService _reportService;

        public AhuExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory, 
            ILevelService levelService, 
            IProductDataService productDataService,
            IProductGeometryService productGeometryService,
            IConnectionPortService connectionPortService,
            IReportService reportService)
        {
            _filteredElementCollectorFactory = filteredElementCollectorFactory;
            _levelService = levelService;
            _productDataService = productDataService;
            _productGeometryService = productGeometryService;
            _connectionPortService = connectionPortService;
            _reportService = reportService;
        }

        public List<McAhu> ExtractAhus(Document document)
        {
            // The using block disposes the collector at the end, so the results are copied with
            // ToList before it is released.
            using (var collector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.PHASE_CREATED))
            {
                // An element passes this OR filter if it belongs to either category, so duct
                // accessories can count as AHUs too.
                var ahuCategoryFilter = new LogicalOrFilter(
                    new ElementCategoryFilter(BuiltInCategory.OST_MechanicalEquipment),
                    new ElementCategoryFilter(BuiltInCategory.OST_DuctAccessory));

                var elementsResult = collector
                        .WherePasses(ahuCategoryFilter)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .ToList();

                // Elements that GetAhu rejects come back as null and are removed here, so the list
                // holds only fully built records.
                var ahus = elementsResult
                        .Where(x => x.Symbol.GetIntegerParameter("magiPartTypeId", 0) == 210)
                        .Select(ahu => GetAhu(ahu))
                        .Where(x => x != null)
                        .OfType<McAhu>()
                        .ToList();

                return ahus;
            }
        }

        /// <summary>
        /// Returns null after logging a warning in two cases: the storey can't be found, or no HVAC
        /// system can be found. The caller filters those out.
        /// </summary>
        private McAhu GetAhu(FamilyInstance ahu)
        {
            var storeyData = _levelService.GetDesignModelStoreyOfElement(ahu);
            if (storeyData is null)
            {
                _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Warning, Localizations.Error_ElementsStoreyMissing, ahu);
                return null; 
            }
            
            // The result is null if the instance has no MEP model or connector manager, if no end
            // connector is in the HVAC domain, or if the chosen connector has no system. The first
            // connector by DuctSystemType enum value decides the NetworkId.
            var system = ahu.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainHvac)
                .OrderBy(c => c.DuctSystemType) // Divides same MEP system to supply air and return air connectors
                .FirstOrDefault()?.MEPSystem;

            if (system is null)
            {
                _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Warning, Localizations.Error_NoSystem, ahu);
                return null;
            }


            // The storey data found above is reused for the position, so the position is computed
            // relative to that storey.
            var mcAhu = new McAhu()
            {
                EntityId = ahu.GetElementExportId(),
                StoreyId = storeyData.BuildingStorey.EntityId,
                NetworkId = system.GetElementExportId(),
                ServiceFuctionId = _productDataService.GetServiceFunctionId(ahu),
                Position = _productGeometryService.GetInstancePosition(ahu, storeyData),
                ProductData = _productDataService.GetProductData(ahu),
                Geometry = _productGeometryService.GetBoundingBoxGeometry(ahu.Symbol),
                Ports = _connectionPortService.GetConnectionPortsOfAhu(ahu),
                Fans = GetFans(ahu),
                UniqueId = (ahu).UniqueId,
                FamilyUniqueId = (ahu).Symbol.Family.UniqueId
            };

            return mcAhu;
        }


        /// <summary>
        /// Always returns one or two fans. The first branch adds a fan for each separate flow
        /// parameter that is present, and the second branch adds exactly one.
        /// </summary>
        private List<AirFan> GetFans(FamilyInstance ahu)
        {
            var result = new List<AirFan>();
            // If either separate flow parameter is present, the separate supply and exhaust
            // parameters are used and the ventilation parameters are not read.
            if (ahu.ParameterExists("fan_flow_supply") || ahu.ParameterExists("fan_flow_exhaust"))
            {
                // Use old logic where supply and exhaust fans are in separate ducts
                if (ahu.ParameterExists("fan_flow_supply"))
                {
                    // The pressure is read from fan_pressure_supply even though only
                    // fan_flow_supply was checked. Values are converted to litres per second and
                    // pascals and then rounded to three decimals, for example 1234.56789 becomes
                    // 1234.568.
                    result.Add(new AirFan()
                    {
                        ServiceTypeId = "HVAC_V_SA",
                        AirFlow = Math.Round(ahu.GetDoubleParameter("fan_flow_supply", UnitTypeId.LitersPerSecond), 3),
                        TotalPressureRise = Math.Round(ahu.GetDoubleParameter("fan_pressure_supply", UnitTypeId.Pascals), 3)
                    });
                }
                if (ahu.ParameterExists("fan_flow_exhaust"))
                {
                    result.Add(new AirFan()
                    {
                        ServiceTypeId = "HVAC_V_EA",
                        AirFlow = Math.Round(ahu.GetDoubleParameter("fan_flow_exhaust", UnitTypeId.LitersPerSecond), 3),
                        TotalPressureRise = Math.Round(ahu.GetDoubleParameter("fan_pressure_exhaust", UnitTypeId.Pascals), 3)
                    });
                }
            }
            else
            {
                // Use new logic where supply and exhaust are in same duct. Determine service type of AHU by the air flow direction.
                bool? isSupplyAir = ahu.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainHvac 
                    && c.DuctSystemType == Autodesk.Revit.DB.Mechanical.DuctSystemType.SupplyAir).Any();
                // A missing MEP model or connector manager gives null here, so the fan is typed as
                // exhaust, just as when no supply air connector exists.
                bool isSA = isSupplyAir ?? false;
                result.Add(new AirFan()
                {
                    ServiceTypeId = isSA ? "HVAC_V_SA" : "HVAC_V_EA",
                    AirFlow = Math.Round(ahu.GetDoubleParameter(ParameterId.VentilationFlow, UnitTypeId.LitersPerSecond), 3),
                    TotalPressureRise = Math.Round(ahu.GetDoubleParameter(ParameterId.VentilationPressureDrop, UnitTypeId.Pascals), 3)
                });
            }          
            return result;
        }
    }
}
