/*
 * Collects duct and pipe fitting family instances from a Revit document and turns each into an
 * export model: a vent fitting, a pipe fitting, a manifold or a drainage fitting. Each public
 * extract method gathers candidates through the collector factory, then maps every candidate
 * through a per-element builder. A builder drops an element, after logging an error through the
 * report service, when it lacks a storey, a system on its end connector or a service function ID.
 * The builders fill the export fields from the injected services and compute the placement locally
 * from the fitting's sorted end connectors.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;

namespace TORLENIX.RevitConnector.Services.Extract.MEP
{
    public class FittingExtractorService : IFittingExtractorService
    {
        /// <summary>
        /// Injected collaborators, assigned once in the constructor and only read afterwards; the
        /// builders delegate storey, system, product, geometry, port, insulation and error
        /// reporting work to them.
        /// </summary>
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly ILevelService _levelService;
        private readonly IRevitSystemService _revitSystemService;
        private readonly IProductDataService _productDataService;
        private readonly IProductGeometryService _productGeometryService;
        private readonly IConnectionPortService _connectionPortService;
        private readonly IInsulationService _insulationService;
        private readonly IReportService _reportService;

        public FittingExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory,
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

        /// <summary>
        /// Returns one McVentFitting per duct fitting instance that passes every check in
        /// GetDuctFitting; a document without duct fittings gives an empty list.
        /// </summary>
        public List<McVentFitting> ExtractDuctFittings(Document document)
        {
            using FilteredElementCollector fittingCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);

            //Include only proper ducts
            var fittingMeps = fittingCollector.OfCategory(BuiltInCategory.OST_DuctFitting)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .ToList();

            // Elements that GetDuctFitting rejected come back as null and are removed here, so the
            // result can be shorter than the collected list.
            var ducts = fittingMeps
                .Select(fitting => GetDuctFitting(fitting))
                .Where(x => x != null)
                .OfType<McVentFitting>()
                .ToList();

            return ducts;
        }

        /// <summary>
        /// Builds pipe-side exports from two sources: every pipe fitting instance, plus pipe
        /// accessories whose type has the integer parameter magiPartTypeId equal to 318.
        /// </summary>
        public List<McPipeFitting> ExtractPipeFittings(Document document)
        {
            using FilteredElementCollector fittingCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);

            //Include only proper pipes
            List<FamilyInstance> fittingMeps = fittingCollector.OfCategory(BuiltInCategory.OST_PipeFitting)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .ToList();

            using FilteredElementCollector manifoldFittingCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);

            // manifolds are also placed in pipe accessory category
            List<FamilyInstance> manifoldMeps = manifoldFittingCollector
                .OfCategory(BuiltInCategory.OST_PipeAccessory)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => x.Symbol.GetIntegerParameter("magiPartTypeId") == 318)
                .ToList();
            // A Revit element has a single category, so the two collected lists cannot share an
            // element and the merged list holds each candidate once.
            fittingMeps.AddRange(manifoldMeps);

            var pipes = fittingMeps
                .Select(fitting => GetPipeFitting(fitting))
                .Where(x => x != null)
                .OfType<McPipeFitting>()
                .ToList();

            return pipes;
        }

        /// <summary>
        /// Runs its checks in a fixed order of storey, then system, then service function ID. The
        /// first check that fails logs one error for the element and returns null, so later
        /// services are never called for it.
        /// </summary>
        private McVentFitting? GetDuctFitting(FamilyInstance fitting)
        {
            BuildingStoreyData? storeyData = _levelService.GetDesignModelStoreyOfElement(fitting);
            if (storeyData == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, fitting);
                return null;
            }

            // The system comes from the first end connector in the HVAC domain; a missing
            // MEPModel, a missing ConnectorManager, no such connector or an unassigned connector
            // all lead to the NoSystem error.
            MEPSystem? ductSystem = fitting.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainHvac)
                .FirstOrDefault()?
                .MEPSystem;

            if (ductSystem == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, fitting);
                return null;
            }

            string? serviceFunctionId = _productDataService.GetServiceFunctionId(fitting);
            if (serviceFunctionId == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, fitting);
                return null;
            }

            // From here on storeyData, ductSystem and serviceFunctionId are known to be non-null.
            var mcFitting = new McVentFitting();

            mcFitting.EntityId = fitting.GetElementExportId();
            mcFitting.StoreyId = storeyData.BuildingStorey.EntityId;
            mcFitting.NetworkId = ductSystem.GetElementExportId();
            mcFitting.ServiceTypeId = _revitSystemService.GetServiceTypeId(ductSystem);
            mcFitting.ServiceFuctionId = serviceFunctionId;
            // Position may still be null when GetPosition finds no end connectors; that does not
            // reject the fitting.
            mcFitting.Position = GetPosition(fitting, storeyData, serviceFunctionId);
            mcFitting.ProductData = _productDataService.GetProductData(fitting);
            mcFitting.Dimensions = _productGeometryService.GetFittingDimensions(fitting, serviceFunctionId);
            mcFitting.Ports = _connectionPortService.GetConnectionPortsOfFitting(fitting, serviceFunctionId);
            mcFitting.InsulationData = _insulationService.GetInsulation(fitting);

            mcFitting.UniqueId = fitting.UniqueId;
            mcFitting.FamilyUniqueId = fitting.Symbol.Family.UniqueId;

            return mcFitting;
        }

        /// <summary>
        /// Mirrors GetDuctFitting but reads the system from piping-domain connectors and chooses
        /// the concrete model type from the service function and the service type.
        /// </summary>
        private McPipeFitting? GetPipeFitting(FamilyInstance fitting)
        {
            BuildingStoreyData? storeyData = _levelService.GetDesignModelStoreyOfElement(fitting);
            if (storeyData == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, fitting);
                return null;
            }

            // Only an end connector in the piping domain counts here, so a pipe fitting whose end
            // connectors are all HVAC reports NoSystem.
            MEPSystem? pipeSystem = fitting.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainPiping)
                .FirstOrDefault()?
                .MEPSystem;

            if (pipeSystem == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoSystem, fitting);
                return null;
            }

            string? serviceFunctionId = _productDataService.GetServiceFunctionId(fitting);
            if (serviceFunctionId == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceFunction, fitting);
                return null;
            }

            // If the PipeFitting's service function ID is "PNP_MFD" we should have a manifold
            // else if the system's service type ID is "HVAC_D" we should have a drainage fitting
            bool isManifold = serviceFunctionId.Equals("PNP_MFD");
            // The service type is read for every fitting, including manifolds, because it also
            // decides between the drainage and the plain fitting branches.
            string? serviceTypeId = _revitSystemService.GetServiceTypeId(pipeSystem);

            McPipeFitting? mcFitting;
            // The manifold test runs first, so a fitting with service function PNP_MFD inside a
            // system of service type HVAC_D still becomes a McPipeManifold, not a drainage
            // fitting.
            if (isManifold)
            {
                mcFitting = new McPipeManifold();
            }
            else if (serviceTypeId.Equals("HVAC_D"))
            {
                mcFitting = new McDrainageFitting();
            }
            else
            {
                mcFitting = new McPipeFitting();
            }

            mcFitting.EntityId = fitting.GetElementExportId();
            mcFitting.StoreyId = storeyData.BuildingStorey.EntityId;
            mcFitting.NetworkId = pipeSystem.GetElementExportId();
            // Manifolds are exported without a service type and, on the dimensions line below,
            // without fitting dimensions; every other field is filled the same way for all three
            // model types.
            mcFitting.ServiceTypeId = isManifold ? null : serviceTypeId;
            mcFitting.ServiceFuctionId = serviceFunctionId;
            mcFitting.Position = GetPosition(fitting, storeyData, serviceFunctionId);
            mcFitting.ProductData = _productDataService.GetProductData(fitting);
            mcFitting.Dimensions = !isManifold ? _productGeometryService.GetFittingDimensions(fitting, serviceFunctionId) : null;
            mcFitting.Ports = _connectionPortService.GetConnectionPortsOfFitting(fitting, serviceFunctionId);
            mcFitting.InsulationData = _insulationService.GetInsulation(fitting);

            mcFitting.UniqueId = fitting.UniqueId;
            mcFitting.FamilyUniqueId = fitting.Symbol.Family.UniqueId;

            return mcFitting;
        }

        /// <summary>
        /// Uses the reference end connector, the first one in FittingConnectorComparer order, for
        /// the origin and the up direction, and gets the facing direction from GetNormal.
        /// </summary>
        private Position? GetPosition(FamilyInstance fitting, BuildingStoreyData storeyData, string serviceFunctionId)
        {
            // Both HVAC and piping end connectors are considered, so one method serves duct and
            // pipe fittings alike.
            List<Connector>? connectors = fitting.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping) && c.ConnectorType == ConnectorType.End)
                .OrderBy( c => c, new FittingConnectorComparer())
                .ToList();

            // A fitting without end connectors gets no position instead of an error.
            if (connectors == null || connectors.Count == 0) 
            {
                return null;
            }

            // The up vector is the reference connector's Z axis reversed and normalized.
            XYZ up = connectors[0].CoordinateSystem.BasisZ.Negate().Normalize();
            XYZ normal = GetNormal(connectors, serviceFunctionId);

            Position position = connectors[0].Origin.CreateTransformedPosition(up, normal, UnitTypeId.Millimeters);
            // The height is made relative to the storey and rounded to three decimals; for
            // example, a point Z of 3500.1234 with a storey Z of 3000 becomes 500.123.
            position.Point.Z = Math.Round(position.Point.Z - storeyData.BuildingStorey.Position.Z, 3);

            return position;
        }

        // determines the normal direction. 
        // Normal meaning that when a pipe goes e.g. downward through a 90 degree bend elbow, 
        // if watched from that normal direction we see the pipe going from left to right.
        private XYZ GetNormal(List<Connector> connectors, string serviceFunctionId)
        {
            // Bends and branch types derive the normal from a cross product of connector Z axes;
            // every other service function ID falls through to the reference connector's Y axis.
            switch (serviceFunctionId)
            {
                case "NWP_BEND":
                    // Crosses the second connector's Z axis with the first one's; for example,
                    // (1,0,0) crossed with (0,0,1) gives (0,-1,0).
                    return connectors[1].CoordinateSystem.BasisZ.CrossProduct(connectors[0].CoordinateSystem.BasisZ).Normalize();
                case "NWP_BRT":
                case "NWP_BRX":
                case "NWP_BRY":
                case "NWP_BRN":
                    // Looks for another connector whose Z axis is not the exact opposite of the
                    // reference one; an opposite axis would make the cross product zero and give
                    // no usable normal.
                    Connector? nonUpConnector = connectors
                        .Where(c => c.Id != connectors[0].Id)
                        .Where(c => !c.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectors[0].CoordinateSystem.BasisZ.Negate()))
                        .FirstOrDefault();

                    if (nonUpConnector != null)
                    {
                        return connectors[0].CoordinateSystem.BasisZ.CrossProduct(nonUpConnector.CoordinateSystem.BasisZ).Normalize();
                    }
                    // If every other connector points opposite the reference, the switch exits and
                    // the default normal below is used.
                    break;
            }
            // This fallback skips the cross product and is not re-normalized.
            return connectors[0].CoordinateSystem.BasisY;
        }
    }
}
