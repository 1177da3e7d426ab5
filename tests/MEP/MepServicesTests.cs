/*
 * These tests check the connector's MEP services against the Revit API used in tests. Each test
 * creates its own Connector and in-memory Document and builds elements inside a transaction. It
 * then asks a resolved service for a system's service type id, a product code, a storey or a
 * curve's connection ports, or runs the route import. The route test uploads entities through
 * IMC3ApiService before each import and uploads again to check that parts no longer present are
 * deleted. Mm turns Revit's internal feet into millimetres for the assertions.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using Connector = TORLENIX.RevitConnector.Tests.Jobs.Connector;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.MEP
{
    /// <summary>
    /// Tests in this collection never run in parallel with the other ConfigManager tests.
    /// </summary>
    [Collection("ConfigManager")]
    public class MepServicesTests
    {
        /// <summary>
        /// One internal foot is 304.8 mm, so Mm(1) is 304.8.
        /// </summary>
        private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        [Fact]
        public void ServiceTypeIds_FollowTheSystemClassification_AndTheCoolingChoice()
        {
            using var connector = new Connector();
            var document = new Document();
            using var transaction = new Transaction(document, "systems");
            transaction.Start();
            var exhaust = new MechanicalSystem(document, new MechanicalSystemType(document, MEPSystemClassification.ExhaustAir).Id);
            // Heating and cooling share the SupplyHydronic classification. They differ only in the
            // cooling type being recorded under "CoolingSupply" below.
            var heating = new PipingSystem(document, new PipingSystemType(document, MEPSystemClassification.SupplyHydronic).Id);
            var coolingType = new PipingSystemType(document, MEPSystemClassification.SupplyHydronic);
            var cooling = new PipingSystem(document, coolingType.Id);
            var drainage = new PipingSystem(document, new PipingSystemType(document, MEPSystemClassification.Sanitary).Id);
            transaction.Commit();
            var info = new RevitProjectInfo { ProjectId = "p" };
            // The cooling type is recorded by its UniqueId, which alone turns its system's id from
            // HVAC_HS into HVAC_CS.
            info.PipeSystems["CoolingSupply"] = coolingType.UniqueId;
            connector.Service<IRevitProject>().SetProjectInfo(info, document);

            var service = connector.Service<IRevitSystemService>();
            Assert.Equal("HVAC_V_EA", service.GetServiceTypeId(exhaust));
            Assert.Equal("HVAC_HS", service.GetServiceTypeId(heating));
            Assert.Equal("HVAC_CS", service.GetServiceTypeId(cooling));
            Assert.Equal("HVAC_D", service.GetServiceTypeId(drainage));
        }

        // Without product data or product codes, every duct of a type gets the type's name as product code, not only the first.
        [Fact]
        public void ProductCode_FallsBackToTheProductIdForEveryCurveOfAType()
        {
            using var connector = new Connector();
            var document = new Document();
            using var transaction = new Transaction(document, "ducts");
            transaction.Start();
            var level = new Level(document, 0);
            var systemType = new MechanicalSystemType(document, MEPSystemClassification.SupplyAir);
            var ductType = new DuctType(document, ConnectorProfileType.Round) { Name = "Round" };
            // Two ducts of the same type, 5 ft apart in y.
            var ducts = new[] { 0, 5 }.Select(y => Duct.Create(document, systemType.Id, ductType.Id, level.Id, new XYZ(0, y, 3), new XYZ(10, y, 3))).ToList();
            ducts.ForEach(d => d.Name = "Round");

            var service = connector.Service<IProductDataService>();
            Assert.Equal(new[] { "Round", "Round" }, ducts.Select(d => service.GetProductData(d).ProductCode));
        }

        // An instance with no level is given the storey at its height (levels at 0 and 10 ft, instance at 11 ft).
        [Fact]
        public void StoreyOfAnInstanceWithoutLevel_IsTheOneBelowItsHeight()
        {
            using var connector = new Connector();
            // Each run gets a distinct document path.
            var document = new Document { PathName = $"/tmp/Levels{Guid.NewGuid():N}.rvt" };
            using var transaction = new Transaction(document, "levels");
            transaction.Start();
            new Level(document, 0) { Name = "00" };
            new Level(document, 10) { Name = "01" };
            var family = new Family(document) { Name = "Terminal", Category = Category.GetCategory(document, BuiltInCategory.OST_DuctTerminal) };
            // The instance stands at 11 ft and is given no level.
            var terminal = new FamilyInstance(document, new FamilySymbol(document, family) { Name = "T" }, new XYZ(0, 0, 11), null);

            Assert.Equal("01", connector.Service<ILevelService>().GetDesignModelStoreyOfElement(terminal).Level.Name);
        }

        [Fact]
        public void DuctPorts_AreItsEndsInTheSegmentsOwnFrame()
        {
            using var connector = new Connector();
            var document = new Document();
            using var transaction = new Transaction(document, "ducts");
            transaction.Start();
            var level = new Level(document, 0);
            var systemType = new MechanicalSystemType(document, MEPSystemClassification.SupplyAir);
            var ductType = new DuctType(document, ConnectorProfileType.Rectangular);
            // Runs along -Y from (10,5,3) ft, so the frame turns the world.
            var duct = Duct.Create(document, systemType.Id, ductType.Id, level.Id, new XYZ(10, 5, 3), new XYZ(10, 0, 3));
            // Width 1 ft and height 0.5 ft come back as 304.8 and 152.4 mm at the end of the test.
            duct.Width = 1;
            duct.Height = 0.5;
            var next = Duct.Create(document, systemType.Id, ductType.Id, level.Id, new XYZ(10, 0, 3), new XYZ(15, 0, 3));
            // The duct's end at (10,0,3) is joined to the start of the next duct.
            duct.ConnectorManager.Connectors.ElementAt(1).ConnectTo(next.ConnectorManager.Connectors.ElementAt(0));

            var ports = connector.Service<IConnectionPortService>().GetConnectionPortsOfMEPCurve(duct);

            Assert.Equal(2, ports.Count);
            // The start (10,5,3) is the frame's origin, so the first port sits at (0,0,0).
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, new[] { ports[0].Position.Point.X, ports[0].Position.Point.Y, ports[0].Position.Point.Z });
            // The other end is 5 ft along the run, which is 1524 mm on local x, so local x follows
            // the duct's -Y direction.
            Assert.Equal(1524, ports[1].Position.Point.X, 3);
            Assert.Equal(0, ports[1].Position.Point.Y, 3);
            // Port directions point away from the segment: -X at the start and +X at the end.
            Assert.Equal(-1, ports[0].Position.Direction.X, 6);
            Assert.Equal(1, ports[1].Position.Direction.X, 6);
            // A rectangular profile leaves the diameter null.
            Assert.Equal((null, 304.8, 152.4), (ports[1].Size.Diameter, ports[1].Size.Width, ports[1].Size.Height));
        }

        [Fact]
        public void RouteParts_BecomeJoinedSizedInstances_AndGoneOnesAreDeleted()
        {
            using var connector = new Connector();
            var document = new Document();
            using (var transaction = new Transaction(document, "setup"))
            {
                transaction.Start();
                // The level is at 3000 mm, given in feet.
                new Level(document, 3000 / 304.8);
                var family = new Family(document) { Name = FamilyNames.ServiceRouteFamily };
                // The route family takes its length, width and height as instance parameters.
                foreach (var (name, id) in new[] { ("L", ParameterId.LengthInstance), ("W", ParameterId.WidthInstance), ("H", ParameterId.HeightInstance) })
                    family.InstanceParameters.Add(new ExternalDefinition(name, id, StorageType.Double));
                new FamilySymbol(document, family) { Name = "Route" };
                transaction.Commit();
            }
            // Not linked to a project yet: the route job says so and places nothing.
            Assert.Equal(Result.Failed, connector.Run(new ImportServiceRoutesCommand(), document));
            // The report carries the missing-project-info error for the failed run.
            Assert.True(connector.Report.Has(Localizations.Error_MissingProjectInfo));
            Assert.Empty(new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)));

            // Linking with only a vent model gives the routes a design model to be uploaded to.
            var info = connector.Link(document, "vent");
            ServiceNetworkPart Part(int id, GmPoint start, GmPoint end, int? startNode, int? endNode) => new()
            {
                Id = id, StartPoint = start, EndPoint = end, StartNeighbourId = startNode, EndNeighbourId = endNode,
                Size = new PortSize { Width = 400, Height = 200 }
            };
            // Each upload sends storey S1 at 3000 mm and route R1 with the given parts to the vent
            // design model.
            void Upload(params ServiceNetworkPart[] parts)
            {
                var entities = new List<IMC3Entity>
                {
                    new McBuildingStorey { EntityId = "S1", EntityName = "1", Position = new GmPoint(0, 0, 3000) },
                    new McServiceRoute { EntityId = "R1", StoreyId = "S1", Parts = parts.ToList() }
                };
                Assert.True(connector.Service<IMC3ApiService>().UploadMEPElements(info.VentDesignModelId, "routes", true, entities, "u", out _, new OperationResult()));
            }
            // Ordering by length puts the longer instance first.
            List<FamilyInstance> Routes() => new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .OrderByDescending(x => x.get_Parameter(ParameterId.LengthInstance).AsDouble()).ToList();

            // An L-turn at node 10: the first part runs on past the corner, the second starts at its side.
            var along = Part(1, new GmPoint(0, 0, 500), new GmPoint(3000, 0, 500), null, 10);
            Upload(along, Part(2, new GmPoint(3000, 0, 500), new GmPoint(3000, 2000, 500), 10, null));
            Assert.Equal(Result.Succeeded, connector.Run(new ImportServiceRoutesCommand(), document));

            var routes = Routes();
            Assert.Equal(2, routes.Count);
            // Part 1 runs 200 mm past the corner, half the 400 mm width: 3000 + 200 = 3200.
            Assert.Equal(3200, Mm(routes[0].get_Parameter(ParameterId.LengthInstance).AsDouble()), 3);
            // Part 2 starts 200 mm into its run, so 2000 - 200 = 1800.
            Assert.Equal(1800, Mm(routes[1].get_Parameter(ParameterId.LengthInstance).AsDouble()), 3);
            Assert.Equal(400, Mm(routes[1].get_Parameter(ParameterId.WidthInstance).AsDouble()), 3);
            Assert.Equal(200, Mm(routes[1].get_Parameter(ParameterId.HeightInstance).AsDouble()), 3);
            var start = ((LocationPoint)routes[1].Location).Point;
            // Part 2's start is shifted 200 mm in y, and its 500 mm height is added to the
            // storey's 3000 mm, giving 3500.
            Assert.Equal((3000.0, 200.0, 3500.0), (Math.Round(Mm(start.X), 3), Math.Round(Mm(start.Y), 3), Math.Round(Mm(start.Z), 3)));
            // The hand points along part 2's run, world +Y.
            Assert.True(routes[1].HandOrientation.IsAlmostEqualTo(XYZ.BasisY));

            // Uploading only part 1 leaves node 10 with no other part.
            Upload(along);
            Assert.True(connector.Service<IImportRoutesService>().ImportRoutes(document));
            // Part 1 keeps its plain 3000 mm length, and the instance for part 2 is deleted.
            Assert.Equal(3000, Mm(Assert.Single(Routes()).get_Parameter(ParameterId.LengthInstance).AsDouble()), 3);
        }
    }
}
