/*
 * Tests importing rooms and spaces from the cloud into an in-memory Revit document, through a
 * per-test Connector from the Jobs tests. The constructor prepares a level with a floor plan and
 * binds the connector's shared parameters, and Upload links the document and puts one storey and
 * one square space into the vent design model. With the elec discipline it also puts a copy
 * carrying an electrical load into the electrical model. Command tests run ImportRoomsCommand or
 * ImportSpacesCommand through the connector, with AcceptingReview swapped in for the import
 * service so no window opens. Other tests call the space service directly for geometry comparison
 * and room matching.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Import;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Services.Import;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.Utils;
using Connector = TORLENIX.RevitConnector.Tests.Jobs.Connector;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Spatial
{
    // The spaces review is the one WPF step of ImportSpaces; here the user accepts only the supply airflow and estimated load columns.
    public class AcceptingReview(IRevitProject p, IMC3ApiService m, ILevelService l, IDesignModelOptionService d, IReportService r, IRevitSpaceService s)
        : ImportSpatialElementService(p, m, l, d, r, s)
    {
        /// <summary>
        /// Ignores the model and returns the same two columns, so every other column read from the
        /// cloud is dropped.
        /// </summary>
        protected override List<SpaceColumnType> ShowImportSpacesWindow(SpaceParameterUpdateModel model) => [SpaceColumnType.eColSupplyFlow, SpaceColumnType.eColEstimatedLoad];
    }

    /// <summary>
    /// Shares the ConfigManager collection, so these tests never run in parallel with the sign-in
    /// tests.
    /// </summary>
    [Collection("ConfigManager")]
    public class SpatialTests : IDisposable
    {
        /// <summary>
        /// A new connector and document per test instance keep linked projects and created elements
        /// from leaking between tests.
        /// </summary>
        private readonly Connector connector = new();
        private readonly Document document = new();
        private readonly Level level;
        public void Dispose() => connector.Dispose();

        // A level with a floor plan, and the connector's shared parameters bound as in a prepared project.
        public SpatialTests()
        {
            // Level, view and parameter bindings all change the document, so they are made inside
            // one committed transaction.
            using var transaction = new Transaction(document, "setup");
            transaction.Start();
            level = new Level(document, 0);
            new ViewPlan(document, level);
            // MC3Guid is bound to rooms and spaces; the names below only to spaces.
            Bind([BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces], "MC3Guid");
            Bind([BuiltInCategory.OST_MEPSpaces], "SpaceType", "ServiceAreaSupplyAir", "ServiceAreaReturnAir", "ServiceAreaHeating", "ServiceAreaCooling",
                "ServiceAreaElecMain", "ServiceAreaElecStandby", "ServiceAreaElecUps", "DesignTemperatureHeating", "DesignTemperatureCooling",
                "EstimatedLoad", "EstimatedLoadStandby", "EstimatedLoadUps");
            transaction.Commit();
        }

        /// <summary>
        /// Each name must match a public static Guid field on ParameterId, or GetField returns null
        /// and binding throws. Names starting with Design or Estimated get Double storage, others
        /// String: EstimatedLoad is a double, SpaceType a string.
        /// </summary>
        private void Bind(BuiltInCategory[] categories, params string[] names)
        {
            var set = new CategorySet();
            foreach (var category in categories) set.Insert(document.Settings.Categories[category]);
            foreach (var name in names)
                document.ParameterBindings.Insert(new ExternalDefinition(name, (Guid)typeof(ParameterId).GetField(name).GetValue(null),
                    name.StartsWith("Design") || name.StartsWith("Estimated") ? StorageType.Double : StorageType.String), new InstanceBinding(set), GroupTypeId.Data);
        }

        // A 3048 mm square shifted dx mm along X, numbered 101 "Office", with 30 l/s supply and 20 l/s return air.
        private static McSpace Square(string storeyId, double dx) => new()
        {
            EntityId = "SP1", StoreyId = storeyId,
            BorderPts = [new() { X = dx, Y = 0 }, new() { X = dx + 3048, Y = 0 }, new() { X = dx + 3048, Y = 3048 }, new() { X = dx, Y = 3048 }],
            Psets =
            [
                new() { PSetId = "ARC_BSD", Props = [new() { Id = "spaceCode", V = "101" }, new() { Id = "spaceDesc", V = "Office" }] },
                new() { PSetId = "1410", Props = [new() { Id = "qvAirS_ls", V = 30.0 }, new() { Id = "qvAirE_ls", V = 20.0 }] }
            ]
        };

        private void Upload(params string[] disciplines)
        {
            // The vent discipline is always linked; extra disciplines such as elec are appended
            // after it.
            var info = connector.Link(document, ["vent", .. disciplines]);
            // The storey goes first at the origin with id ST, and the space points to it by that
            // id.
            var entities = new List<IMC3Entity> { new McBuildingStorey { EntityId = "ST", EntityName = "1", Position = new GmPoint(0, 0, 0) }, Square("ST", 0) };
            Assert.True(connector.Service<IMC3ApiService>().UploadMEPElements(info.VentDesignModelId, "spaces", true, entities, "u", out _, new OperationResult()));
            // The vent model is uploaded before the 1417 set is added, so only the electrical
            // model's copy carries the 500 W load.
            if (disciplines.Contains("elec"))
            {
                // The electrical model's copy of the space carries its loads: 500 W of equipment.
                ((McSpace)entities[1]).Psets.Add(new() { PSetId = "1417", Props = [new() { Id = "PEleEquips_W", V = 500.0 }] });
                Assert.True(connector.Service<IMC3ApiService>().UploadMEPElements(info.ElectricalDesignModelId, "spaces", true, entities, "u", out _, new OperationResult()));
            }
        }

        private T Service<T>() => connector.Service<T>();

        [Fact]
        public void SpaceWhoseBoundaryMovedCountsAsChanged()
        {
            // Revit's internal length unit is the foot, and 10 ft is 3048 mm, so this square
            // matches Square(storeyId, 0) exactly.
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0), new XYZ(0, 10, 0) };
            var space = new Space(document, level, new UV(5, 5));
            // (i + 1) % 4 closes the loop: the fourth segment runs from corners[3] back to
            // corners[0].
            space.Boundary = [corners.Select((p, i) => new BoundarySegment(Line.CreateBound(p, corners[(i + 1) % 4]), ElementId.InvalidElementId)).ToList()];
            var service = Service<IRevitSpaceService>();
            // The storey id comes from the level's export id so the cloud space lies on this
            // level.
            string storeyId = RevitUtils.GetElementExportId(level);

            Assert.False(service.HasSpaceGeometryChanged(space, new SpaceRoomInformation(Square(storeyId, 0))));
            // The same square moved 1000 mm along X no longer lines up with the Revit boundary, so
            // it counts as changed.
            Assert.True(service.HasSpaceGeometryChanged(space, new SpaceRoomInformation(Square(storeyId, 1000))));
        }

        [Fact]
        public void ExistingRoomMatchesByNumberAndNameUnlessLinkedToAnotherGuid()
        {
            var service = Service<IRevitSpaceService>();
            var linked = new Room(document, level, new UV(1, 1)) { Number = "101", Name = "Office" };
            // Linking to OTHER makes this room belong to a different cloud element, so it must not
            // match SP1 despite the same number and name.
            Assert.True(service.LinkToMC3Room(linked, "OTHER"));
            var free = new Room(document, level, new UV(2, 2)) { Number = "101", Name = "Office" };
            // Same name but number 102, so it is also not a match; only the unlinked 101 Office
            // room remains.
            new Room(document, level, new UV(3, 3)) { Number = "102", Name = "Office" };

            Assert.True(service.SpatialElementExists(document, SpatialElementType.Room, service.GetRevitSpatialElements(document, SpatialElementType.Room),
                service.GetNumbersAndNames(document, SpatialElementType.Room), new SpaceRoomInformation(Square("ST", 0)), out var match));
            Assert.Same(free, match);
        }

        [Fact]
        public void ImportRoomsCreatesALinkedBoundedRoomAndDeletesOnesGoneFromTheCloud()
        {
            Upload();
            // Linked to a GUID that the upload does not contain, so the import treats it as
            // removed from the cloud.
            var gone = new Room(document, level, new UV(30, 30)) { Number = "9" };
            Assert.True(Service<IRevitSpaceService>().LinkToMC3Room(gone, "GONE"));

            Assert.Equal(Result.Succeeded, connector.Run(new ImportRoomsCommand(), document));
            var room = Assert.Single(Service<IRevitSpaceService>().GetRevitRooms(document));
            Assert.True(Service<IRevitSpaceService>().GetMC3Guid(room, out var guid) && guid == "SP1");
            Assert.Equal(("101", "Office"), Service<IRevitSpaceService>().GetNumberAndName(room));
            var lines = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_RoomSeparationLines).ToList();
            // One separation line per side of the square, each storing the new room's id as its
            // linked element.
            Assert.Equal(4, lines.Count);
            Assert.All(lines, line => Assert.Equal(room.Id.ToString(), new MC3DataStorage(line).LinkedElementId));
            // The report line counts deletions; GONE is the only room removed, so it reads 1.
            Assert.True(connector.Report.Has($"{Localizations.Message_RoomsDeleted}: 1"));
        }

        [Fact]
        public void ImportSpacesCreatesTheSpaceAndWritesOnlyTheAcceptedColumns()
        {
            Upload();
            connector.Replace(ServiceDescriptor.Scoped<IImportSpatialElementService, AcceptingReview>());
            Assert.Equal(Result.Succeeded, connector.Run(new ImportSpacesCommand(), document));

            var space = Assert.Single(Service<IRevitSpaceService>().GetRevitSpaces(document));
            Assert.True(Service<IRevitSpaceService>().GetMC3Guid(space, out var guid) && guid == "SP1");
            // 30 l/s comes from qvAirS_ls after converting from internal units; the 20 l/s return
            // air is not written because its column was not accepted.
            Assert.Equal(30, UnitUtils.ConvertFromInternalUnits(space.DesignSupplyAirflow, UnitTypeId.LitersPerSecond), 6);
            Assert.Equal(0, space.DesignReturnAirflow);
        }

        [Fact]
        public void ImportSpacesWritesTheEstimatedLoadFromTheElectricalDesignModel()
        {
            Upload("elec");
            connector.Replace(ServiceDescriptor.Scoped<IImportSpatialElementService, AcceptingReview>());
            Assert.Equal(Result.Succeeded, connector.Run(new ImportSpacesCommand(), document));

            var space = Assert.Single(Service<IRevitSpaceService>().GetRevitSpaces(document));
            // The 500 W load comes from the electrical model's copy; supply air is still taken
            // from the vent model.
            Assert.Equal(500, RevitParameterUtils.GetDoubleParameter(space, ParameterId.EstimatedLoad, UnitTypeId.Watts), 6);
            Assert.Equal(30, UnitUtils.ConvertFromInternalUnits(space.DesignSupplyAirflow, UnitTypeId.LitersPerSecond), 6);
        }

        [Fact]
        public void ImportsOfRoomsAndSpacesWithoutProjectOrSpacesSayWhyAndChangeNothing()
        {
            connector.Replace(ServiceDescriptor.Scoped<IImportSpatialElementService, AcceptingReview>());
            // No project is linked yet, so the command fails and the report names the missing
            // project info.
            Assert.Equal(Result.Failed, connector.Run(new ImportSpacesCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_MissingProjectInfo));

            var info = connector.Link(document, "vent");
            var storey = new McBuildingStorey { EntityId = "ST", EntityName = "1", Position = new GmPoint(0, 0, 0) };
            // Only the storey is uploaded, so the model has no spaces.
            Assert.True(Service<IMC3ApiService>().UploadMEPElements(info.VentDesignModelId, "spaces", true, [storey], "u", out _, new OperationResult()));
            Assert.Equal(Result.Failed, connector.Run(new ImportRoomsCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_NoSpaces));
            // Neither failed import leaves a room or space behind.
            Assert.Empty(Service<IRevitSpaceService>().GetRevitRooms(document));
            Assert.Empty(Service<IRevitSpaceService>().GetRevitSpaces(document));
        }
    }
}
