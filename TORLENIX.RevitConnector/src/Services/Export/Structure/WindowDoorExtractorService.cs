/*
 * Collects doors, windows or both from a Revit document, depending on the StructureType given, and
 * excludes doors hosted by curtain walls. Each instance becomes an McUnconnectedWindow or an
 * McUnconnectedDoor with its storey, a storey-relative position, width, height and thickness, a
 * triangle mesh and a colour. An instance with no resolvable storey is reported as a warning and
 * skipped. Results whose mesh has no points are removed. The direction comes from a chain of
 * fallbacks that ends in an exception, which stops the whole extraction.
 */
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Export.Structure
{
    public class WindowDoorExtractorService : IWindowDoorExtractorService
    {
        /// <summary>
        /// Thickness used when the host is not a Wall. In the other case the host wall width is
        /// converted with ConvertFromInternalUnitsLengthMm.
        /// </summary>
        private static readonly double DefaultWallDepth = 300;

        private readonly ISolidTriangulatorService _triangulatorService;
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly IRevitMaterialService _revitMaterialService;
        private readonly ILevelService _levelService;
        private readonly IReportService _reportService;

        public WindowDoorExtractorService(
            ISolidTriangulatorService triangulatorService,
            IFilteredElementCollectorFactory filteredElementCollectorFactory,
            IRevitMaterialService revitMaterialService,
            ILevelService levelService,
            IReportService reportService)
        {
            _triangulatorService = triangulatorService;
            _filteredElementCollectorFactory = filteredElementCollectorFactory;
            _revitMaterialService = revitMaterialService;
            _levelService = levelService;
            _reportService = reportService;
        }

        public List<McUnconnectedOpening> ExtractWindowAndDoorGeometries(Document document, List<McWall> wallGeometries, StructureType collectableEntities = StructureType.WindowsAndDoors)
        {
            ElementFilter windowOrDoorFilter;
            // Only the three StructureType values handled below are accepted. Any other value
            // throws ArgumentException before the collector is created.
            switch (collectableEntities)
            {
                case StructureType.WindowsAndDoors:
                    // Matches elements in either category, so one pass collects both doors and
                    // windows.
                    windowOrDoorFilter = new LogicalOrFilter(
                        new ElementCategoryFilter(BuiltInCategory.OST_Doors),
                        new ElementCategoryFilter(BuiltInCategory.OST_Windows));
                    break;
                case StructureType.Windows:
                    windowOrDoorFilter = new ElementCategoryFilter(BuiltInCategory.OST_Windows);
                    break;
                case StructureType.Doors:
                    windowOrDoorFilter = new ElementCategoryFilter(BuiltInCategory.OST_Doors);
                    break;
                default:
                    throw new ArgumentException($"Invalid {nameof(collectableEntities)} parameter value {collectableEntities}");
            }

            // The using declaration disposes the collector when the method returns. The ToList
            // below has already materialized the instances by then.
            using var wallOpeningCollectors = _filteredElementCollectorFactory.CreateElementCollector(
                document,
                true,
                BuiltInParameter.DOOR_NUMBER);

            // WherePasses restricts the categories, and OfClass keeps only FamilyInstance so the
            // cast succeeds. Doors in curtain walls are then removed.
            List<FamilyInstance> windowsAndDoors = wallOpeningCollectors
                .WherePasses(windowOrDoorFilter)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(familyInstance => !IsCurtainWallDoor(familyInstance))
                .ToList();

            int windowsAndDoorsCount = windowsAndDoors.Count;
            // OfType drops the nulls from instances without a storey. The Where keeps only
            // TriangleMesh geometry with at least one point. A null Points list makes the
            // comparison false, so such items are also removed.
            var windowOrDoorGeometries = windowsAndDoors
                .Select((windowOrDoor, index) => GetWindowOrDoorElementGeometry(windowOrDoor, index, windowsAndDoorsCount))
                .OfType<McUnconnectedOpening>()
                .Where(windowOrDoorGeometry => (windowOrDoorGeometry.AdvancedGeometryDefinition as TriangleMesh)?.Points?.Count > 0)
                .ToList();

            return windowOrDoorGeometries;
        }


        private McUnconnectedOpening? GetWindowOrDoorElementGeometry(FamilyInstance windowOrDoor, int index, int windowsAndDoorsCount)
        {
            // The instance's own category decides whether a window or a door object is built. Any
            // category other than windows produces a door.
            BuiltInCategory category = (BuiltInCategory)windowOrDoor.Category.Id.Value;

            var storeyInformation = GetWindowOrDoorStorey(windowOrDoor);
            if (storeyInformation == null)
            {
                _reportService.AddMessage(ResultType.Warning, TORLENIX.RevitConnector.Resources.Localizations.Error_ElementsStoreyMissing, windowOrDoor);
                return null;
            }

            // A host Wall's width is used as the opening thickness; any other host, or none, gives
            // the default.
            double depth = windowOrDoor.Host is Wall hostWall
                    ? hostWall.Width.ConvertFromInternalUnitsLengthMm()
                    : DefaultWallDepth;

            // StructureType for the triangulator is read from the type's category, not the
            // instance's. Only doors map to Doors; everything else maps to Windows.
            StructureType structureType = windowOrDoor.Symbol.Category.BuiltInCategory == BuiltInCategory.OST_Doors
                ? StructureType.Doors
                : StructureType.Windows;
            string elementExportId = RevitUtils.GetElementExportId(windowOrDoor);

            var (position, originalDirection) = GetWindowOrDoorPositionAndDirection(windowOrDoor);

            // The mesh is built from the whole instance here, not from the extracted position.
            TriangleMesh triangleMesh = _triangulatorService.GetTriangleMesh(windowOrDoor, structureType, true, false);


            Position transformedPosition = MC3GeometryUtils.CreateTransformedPosition(position, originalDirection, null, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            // Z is replaced in the same way as for walls: the origin's Z in millimetres minus the
            // storey elevation and the reference level offset, rounded to 3 places. An origin at
            // 4200 mm on a storey at 3000 with offset 0 gives 1200.
            transformedPosition.Point.Z = Math.Round(UnitUtils.ConvertFromInternalUnits(position.Z, UnitTypeId.Millimeters) - storeyInformation.Value.Elevation - storeyInformation.Value.ReferenceLevelOffset, 3);

            if (category == BuiltInCategory.OST_Windows)
            {
                // Width and height come from the type's family width and height parameters,
                // converted to millimetres. The door branch below builds the same fields.
                var mcUnconnectedWindow = new McUnconnectedWindow
                {
                    // Common entity properties
                    EntityId = elementExportId,
                    StoreyId = storeyInformation.Value.BuildingStoreyId,
                    Position = transformedPosition,

                    // Common opening properties
                    Dimensions = new Dimensions
                    {
                        Width = windowOrDoor.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).AsDouble().ConvertFromInternalUnitsLengthMm(),
                        Height = windowOrDoor.Symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM).AsDouble().ConvertFromInternalUnitsLengthMm(),
                        Thickness = depth
                    },
                    AdvancedGeometryDefinition = triangleMesh,
                    GeometryDefinition = new GeometryDefinition
                    {
                        GeometryReference = new GeometryReference
                        {
                            Id = triangleMesh.EntityId
                        },
                        Rgb = _revitMaterialService.GetColor(windowOrDoor)
                    },
                };

                return mcUnconnectedWindow;
            }
            else
            {
                var mcUnconnectedDoor = new McUnconnectedDoor
                {
                    // Common entity properties
                    EntityId = elementExportId,
                    StoreyId = storeyInformation.Value.BuildingStoreyId,
                    Position = transformedPosition,

                    // Common opening properties
                    Dimensions = new Dimensions
                    {
                        Width = windowOrDoor.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).AsDouble().ConvertFromInternalUnitsLengthMm(),
                        Height = windowOrDoor.Symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM).AsDouble().ConvertFromInternalUnitsLengthMm(),
                        Thickness = depth
                    },
                    AdvancedGeometryDefinition = triangleMesh,
                    GeometryDefinition = new GeometryDefinition
                    {
                        GeometryReference = new GeometryReference
                        {
                            Id = triangleMesh.EntityId
                        },
                        Rgb = _revitMaterialService.GetColor(windowOrDoor)
                    },
                };

                return mcUnconnectedDoor;
            }
        }

        private (XYZ origin, XYZ direction) GetWindowOrDoorPositionAndDirection(FamilyInstance windowOrDoor)
        {
            XYZ direction = GetWindowOrDoorDirection(windowOrDoor);
            // The origin is the total transform's origin in internal units; the conversion to
            // millimetres happens in CreateTransformedPosition and in the Z rebase.
            XYZ origin = windowOrDoor.GetTotalTransform().Origin;

            return (origin, direction);
        }

        private (string BuildingStoreyId, double ReferenceLevelOffset, double Elevation)? GetWindowOrDoorStorey(FamilyInstance windowOrDoor)
        {
            // Same lookup as for walls: an empty parameter list, and a null result signals a
            // missing storey.
            BuildingStoreyQueryResult? buildingStoreyByElementParametersOrPosition = _levelService.GetBuildingStoryByElementParametersOrPosition(windowOrDoor, new List<BuiltInParameter>());
            if (buildingStoreyByElementParametersOrPosition == null)
            {
                return null;
            }
            return (
                    buildingStoreyByElementParametersOrPosition.StoreyId,
                    buildingStoreyByElementParametersOrPosition.ReferenceLevelOffset,
                    buildingStoreyByElementParametersOrPosition.StoreyData.BuildingStorey.Position.Z);
        }

        /// <summary>
        /// Only doors are excluded. A window hosted in a curtain wall returns false and is still
        /// exported, as is a door with no host or a host that is not a Wall.
        /// </summary>
        private bool IsCurtainWallDoor(FamilyInstance familyInstance)
        {
            if (familyInstance.Symbol.Category.BuiltInCategory == BuiltInCategory.OST_Doors)
            {
                Wall? hostWall = familyInstance.Host as Wall;
                if (hostWall != null && hostWall.CurtainGrid != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tried in order: a non-identity geometry transform when the host is not a Wall; then the
        /// rotation of a LocationPoint; then a non-identity transform even for wall-hosted
        /// instances. If none applies, it throws.
        /// </summary>
        private XYZ GetWindowOrDoorDirection(FamilyInstance windowOrDoor)
        {
            Transform? highestTransform = windowOrDoor.GetGeometryWithFineDetailLevel().GetHighestTransform();
            if (highestTransform != null && !highestTransform.IsIdentity && !(windowOrDoor.Host is Autodesk.Revit.DB.Wall))
            {
                return highestTransform.BasisX;
            }
            // Try alternative direction sources
            if (windowOrDoor.Location is LocationPoint locationPoint)
            {
                // A rotation built from the LocationPoint angle; its BasisX is the X axis turned
                // by that angle.
                Transform rotatedTransform = RevitGeometryUtils.CreateRotationTransformWithAngle(locationPoint.Rotation);
                return rotatedTransform.BasisX;
            }
            else if (highestTransform != null && !highestTransform.IsIdentity)
            {
                return highestTransform.BasisX;
            }
            else
            {
                // Ultimate fallback - this should rarely happen
                throw new InvalidOperationException($"No position/direction found for window or door with element id {windowOrDoor.Id.Value}");
            }
        }
    }
}
