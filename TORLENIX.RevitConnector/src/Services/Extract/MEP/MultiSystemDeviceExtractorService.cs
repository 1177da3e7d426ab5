/*
 * Turns mechanical equipment instances whose type's magiPartTypeId equals a caller-given part
 * class into fan coil unit or climate beam records. ExtractDevices gets the elements from a
 * factory-built collector and passes each match to GetMultiSystemDevice. That method drops the
 * device and adds a warning to the report service when the storey, the system or the service
 * function is missing. Otherwise it fills the record from the level, product data, geometry and
 * connection port services, and adds cooling and heating power from GetPerformanceData.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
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
    public class MultiSystemDeviceExtractorService : IMultiSystemDeviceExtractorService
    {
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly ILevelService _levelService;
        private readonly IProductDataService _productDataService;
        private readonly IProductGeometryService _productGeometryService;
        private readonly IConnectionPortService _connectionPortService;
        private readonly IReportService _reportService;

        public MultiSystemDeviceExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory, 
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

        /// <summary>
        /// partClassId serves two purposes: it selects the elements, and it decides which record
        /// subtype GetMultiSystemDevice creates.
        /// </summary>
        public List<McMultiSystemDeviceBase> ExtractDevices(Document document, int partClassId)
        {
            using (var collector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.PHASE_CREATED))
            {
                var elementsResult = collector
                        .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .ToList();

                var devices = elementsResult
                        .Where(x => x.Symbol.GetIntegerParameter("magiPartTypeId", 0) == partClassId)
                        .Select(device => GetMultiSystemDevice(device, partClassId))
                        .Where(x => x != null)
                        .Cast<McMultiSystemDeviceBase>()
                        .ToList();

                return devices;
            }
        }

        private McMultiSystemDeviceBase GetMultiSystemDevice(FamilyInstance device, int partClassId)
        {
            var storeyData = _levelService.GetDesignModelStoreyOfElement(device);
            if (storeyData is null)
            {
                _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Warning, Localizations.Error_ElementsStoreyMissing, device);
                return null; 
            }
            
            // Accepts HVAC end connectors, and piping connectors of any connector type whose
            // system is supply or return hydronic. After sorting by the Domain enum value, the
            // first connector's system becomes the NetworkId.
            var system = device.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => (c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainHvac)
                    || (c.Domain == Domain.DomainPiping && (c.PipeSystemType == PipeSystemType.SupplyHydronic || c.PipeSystemType == PipeSystemType.ReturnHydronic)))
                .OrderBy(c => c.Domain) // Divides same MEP system to separate flow and pipe systems
                .FirstOrDefault()?.MEPSystem;

            if (system is null)
            {
                _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Warning, Localizations.Error_NoSystem, device);
                return null;
            }

            var serviceFunctionId = _productDataService.GetServiceFunctionId(device);
            // Here a missing service function rejects the device. The AHU extractor, by contrast,
            // assigns the value without checking it.
            if (serviceFunctionId is null)
            {
                _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Warning, Localizations.Error_NoServiceFunction, device);
                return null;
            }
            
            McMultiSystemDeviceBase mcDevice;
            // Only part class 401 produces a climate beam, and every other value produces a fan
            // coil unit, for example 402 or 0.
            if (partClassId != 401)
                mcDevice = new McFanCoilUnit();
            else
                mcDevice = new McClimateBeam();

            mcDevice.EntityId = device.GetElementExportId();
            mcDevice.StoreyId = storeyData.BuildingStorey.EntityId;
            mcDevice.NetworkId = system.GetElementExportId();
            mcDevice.ServiceFuctionId = serviceFunctionId;
            mcDevice.Position = _productGeometryService.GetInstancePosition(device, storeyData);
            mcDevice.ProductData = _productDataService.GetProductData(device);
            mcDevice.Geometry = _productGeometryService.GetBoundingBoxGeometry(device.Symbol);
            mcDevice.PerformanceData = GetPerformanceData(device);
            // Ports come from the terminal variant of the connection port service, not from the
            // AHU variant.
            mcDevice.Ports = _connectionPortService.GetConnectionPortsOfTerminal(device);
            mcDevice.UniqueId = (device).UniqueId;
            mcDevice.FamilyUniqueId = (device).Symbol.Family.UniqueId;
            return mcDevice;
        }

        /// <summary>
        /// A power that reads exactly zero is stored as null, so absent data and zero look the same
        /// in the output. Other values are rounded to three decimals, for example 1500.12345 W
        /// becomes 1500.123. Heating power is read from the PipingPower parameter.
        /// </summary>
        private PerformanceData GetPerformanceData(FamilyInstance device)
        {
            var coolingPower = device.GetDoubleParameter(ParameterId.CoolingPower, UnitTypeId.Watts);
            var heatingPower = device.GetDoubleParameter(ParameterId.PipingPower, UnitTypeId.Watts);
            var performanceData = new PerformanceData()
            {
                CoolingPower = coolingPower == 0 ? null : Math.Round(coolingPower, 3),
                HeatingPower = heatingPower == 0 ? null : Math.Round(heatingPower, 3),
            };

            return performanceData;
        }
    }
}
