/*
 * Gathers the rigid and flex duct and pipe curves of a Revit document and turns each one into an
 * export segment model. A curve is exported only if it has a design-model storey and an MEP
 * system. If either is missing, an error is reported against the element and the curve is left
 * out. The remaining data comes from injected services: product data, service type, ports and
 * insulation. The position is taken from one end connector, with its height made relative to the
 * storey. Pipes whose service type id is "HVAC_D" become McDrainageSegment instances; all others
 * stay McPipeSegment.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Element = Autodesk.Revit.DB.Element;

namespace TORLENIX.RevitConnector.Services.Extract.MEP;

public class MEPCurveExtractorService : IMEPCurveExtractorService
{
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly ILevelService _levelService;
    private readonly IRevitSystemService _revitSystemService;
    private readonly IProductDataService _productDataService;
    private readonly IInsulationService _insulationService;
    private readonly IConnectionPortService _connectionPortService;
    /// <summary>
    /// Receives one error message for each curve that is skipped for a missing storey or system.
    /// </summary>
    private readonly IReportService _reportService;
    
    public MEPCurveExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory,
        ILevelService levelService, IRevitSystemService revitSystemService, IProductDataService productDataService,
        IInsulationService insulationService, IConnectionPortService connectionPortService, IReportService reportService)
    {
        _filteredElementCollectorFactory = filteredElementCollectorFactory;
        _levelService = levelService;
        _revitSystemService = revitSystemService;
        _productDataService = productDataService;
        _insulationService = insulationService;
        _connectionPortService = connectionPortService;
        _reportService = reportService;
    }

    public List<McVentSegment> ExtractDucts(Document document)
    {
        using FilteredElementCollector collector = _filteredElementCollectorFactory.CreateElementCollector(document);
        // The category filter keeps both rigid and flex ducts, and OfClass keeps only MEPCurve
        // instances, so the Cast cannot fail. ToList materialises the results before the using
        // declaration disposes the collector at the end of the method.
        List<MEPCurve> mepCurves = collector
            .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_DuctCurves),
                new ElementCategoryFilter(BuiltInCategory.OST_FlexDuctCurves))).OfClass(typeof(MEPCurve))
            .Cast<MEPCurve>().ToList();

        // GetDuct returns null for each reported element, and those nulls are dropped here, so the
        // result holds only converted ducts, in collector order.
        List<McVentSegment> ducts = mepCurves.Select(GetDuct).Where(x => x != null).OfType<McVentSegment>().ToList();

        return ducts;
    }

    public List<McPipeSegment> ExtractPipes(Document document)
    {
        using FilteredElementCollector collector = _filteredElementCollectorFactory.CreateElementCollector(document);
        List<MEPCurve> mepCurves = collector
            .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves),
                new ElementCategoryFilter(BuiltInCategory.OST_FlexPipeCurves))).OfClass(typeof(MEPCurve))
            .Cast<MEPCurve>().ToList();

        // Cast keeps each item's runtime type, so McDrainageSegment objects created in GetPipe
        // stay drainage segments inside this list.
        List<McPipeSegment> pipes = mepCurves.Select(GetPipe).Where(x => x != null).Cast<McPipeSegment>()
            .ToList();

        return pipes;
    }

    private McVentSegment? GetDuct(MEPCurve duct)
    {
        // The storey is checked first because both StoreyId and GetPosition depend on it. A curve
        // that lacks both a storey and a system is therefore reported only for the storey.
        BuildingStoreyData? storeyData = _levelService.GetDesignModelStoreyOfElement(duct);
        if (storeyData == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_ElementsStoreyMissing, duct);
            return null;
        }

        // This check guards the later uses of duct.MEPSystem for NetworkId and the service type
        // id.
        if (duct.MEPSystem == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_NoSystem, duct);
            return null;
        }

        // The type element can be null; FamilyUniqueId is then null through the null-conditional
        // access.
        Element? ductType = duct.Document.GetElement(duct.GetTypeId());

        // Length is read in millimetres and rounded to three decimals, so 1234.56789 becomes
        // 1234.568. IsFlex is true only for the flex duct category and null, not false, for rigid
        // ducts.
        var ventDuct = new McVentSegment
        {
            EntityId = duct.GetElementExportId(),
            StoreyId = storeyData.BuildingStorey.EntityId,
            NetworkId = duct.MEPSystem.GetElementExportId(),
            ServiceTypeId = _revitSystemService.GetServiceTypeId(duct.MEPSystem),
            Position = GetPosition(duct, storeyData),
            ProductData = _productDataService.GetProductData(duct),
            Dimensions = new PartDimensions
            {
                Length = Math.Round(duct.GetDoubleLengthParameterMm(BuiltInParameter.CURVE_ELEM_LENGTH), 3),
                IsFlex = duct.Category.Id.Value == (long)BuiltInCategory.OST_FlexDuctCurves ? true : null
            },
            Ports = _connectionPortService.GetConnectionPortsOfMEPCurve(duct),
            InsulationData = _insulationService.GetInsulation(duct),
            UniqueId = duct.UniqueId,
            FamilyUniqueId = ductType?.UniqueId
        };

        return ventDuct;
    }

    private McPipeSegment? GetPipe(MEPCurve pipe)
    {
        BuildingStoreyData? storeyData = _levelService.GetDesignModelStoreyOfElement(pipe);
        if (storeyData == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_ElementsStoreyMissing, pipe);
            return null;
        }

        if (pipe.MEPSystem == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_NoSystem, pipe);
            return null;
        }

        Element? pipeType = pipe.Document.GetElement(pipe.GetTypeId());
        // The service type is fetched once, both to choose the subclass and to store on the
        // segment.
        string serviceTypeId = _revitSystemService.GetServiceTypeId(pipe.MEPSystem);

        McPipeSegment pipeSegment;
        
        // This is an exact, case-sensitive match. Only the created type differs between the
        // branches; every property assigned below is set the same way for both.
        if (serviceTypeId.Equals("HVAC_D"))
            pipeSegment = new McDrainageSegment();
        else
            pipeSegment = new McPipeSegment();

        pipeSegment.EntityId = pipe.GetElementExportId();
        pipeSegment.StoreyId = storeyData.BuildingStorey.EntityId;
        pipeSegment.NetworkId = pipe.MEPSystem.GetElementExportId();
        pipeSegment.ServiceTypeId = serviceTypeId;
        pipeSegment.Position = GetPosition(pipe, storeyData);
        pipeSegment.ProductData = _productDataService.GetProductData(pipe);
        pipeSegment.Dimensions = new PartDimensions
        {
            Length = Math.Round(pipe.GetDoubleLengthParameterMm(BuiltInParameter.CURVE_ELEM_LENGTH), 3),
            IsFlex = pipe.Category.Id.Value == (long)BuiltInCategory.OST_FlexPipeCurves ? true : null
        };
        pipeSegment.Ports = _connectionPortService.GetConnectionPortsOfMEPCurve(pipe);
        pipeSegment.InsulationData = _insulationService.GetInsulation(pipe);
        pipeSegment.UniqueId = pipe.UniqueId;
        pipeSegment.FamilyUniqueId = pipeType?.UniqueId;

        return pipeSegment;
    }

    /// <summary>
    /// Gets the position of the mep curve
    /// </summary>
    private Position GetPosition(MEPCurve mepCurve, BuildingStoreyData storeyData)
    {
        // Only HVAC or piping end connectors are considered, and the one with the lowest Id is
        // chosen, so the same connector is picked for the same curve each time.
        Connector connector = mepCurve.ConnectorManager.Connectors.Cast<Connector>()
            .Where(c => c.Domain is Domain.DomainHvac or Domain.DomainPiping &&
                        c.ConnectorType == ConnectorType.End).OrderBy(c => c.Id).FirstOrDefault();
        
        
        // The main arrow is the connector's local Z axis reversed, and the reference arrow is its
        // local Y axis reversed.
        XYZ mainArrowVector = connector.CoordinateSystem.BasisZ.Negate();
        XYZ referenceArrowVector = connector.CoordinateSystem.BasisY.Negate();

        // When the reversed Y axis matches global +Z within Revit's default tolerance, no
        // reference vector is passed on.
        if (referenceArrowVector.IsAlmostEqualTo(XYZ.BasisZ)) referenceArrowVector = null;

        Position position = MC3GeometryUtils.CreateTransformedPosition(connector.Origin, mainArrowVector,
            referenceArrowVector, UnitTypeId.Millimeters);
        // The height becomes relative to the storey: a point Z of 3500 with a storey Z of 3000
        // gives 500, rounded to three decimals.
        position.Point.Z = Math.Round(position.Point.Z - storeyData.BuildingStorey.Position.Z, 3);

        return position;
    }
}
