/*
 * Runs the structural and MEP export jobs on hand-built Revit documents and reads back what
 * reached the cloud store that the connector's services hold. House and Vent build the documents.
 * ExportStructures and ExportVent resolve services from a fresh DI scope and chain extraction,
 * upload and, for structures, statistics, stopping at the first null. Zip and Uploaded open an
 * uploaded content.json archive so that tests can assert on single entities. Tests that expect
 * success link the document to a project through the connector first, and the connector is
 * disposed after each test.
 */
using System.IO.Compression;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using CloudStub;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Interfaces.Extract;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    // The export commands show a progress bar (WinForms) or a window (WPF) and cannot run here; each job is run from the
    // first calls below them, with the options the command/window gives.
    [Collection("ConfigManager")]
    public class ExportJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own connector,
        /// released by Dispose when the test ends.
        /// </summary>
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();
        /// <summary>
        /// Resolved from the connector's application services on every access; tests read its
        /// Folders, Containers, Files and Statistics after an export.
        /// </summary>
        private CloudStore Cloud => connector.App.Services.GetRequiredService<CloudStore>();
        /// <summary>
        /// Each call creates a new DI scope, so scoped services are not shared between two exports
        /// made in one test.
        /// </summary>
        private IServiceProvider Scope() => RevitConnector.ServiceProvider.CreateScope().ServiceProvider;

        // A box solid from a to b, six planar faces.
        private static Solid Box(XYZ a, XYZ b)
        {
            // Corner i of the box: bit 0 picks X, bit 1 picks Y and bit 2 picks Z, each taken from
            // a when the bit is clear and from b when it is set; e.g. i = 5 (binary 101) gives
            // (b.X, a.Y, b.Z).
            XYZ P(int i) => new((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
            // Builds one face from four corner indices, closing the loop by joining each corner to
            // the next and, through (i + 1) % 4, the last corner back to the first; n is the face
            // normal.
            PlanarFace F(XYZ n, params int[] c) => new(new List<CurveLoop> { new(c.Select((p, i) => (Curve)Line.CreateBound(P(p), P(c[(i + 1) % 4])))) }, n);
            // The corner indices of each face share the bit of its normal's axis; e.g. the bottom
            // face 0, 2, 3, 1 has bit 2 clear at every corner, so all its corners lie at z = a.Z.
            return new Solid(new Face[] { F(-XYZ.BasisZ, 0, 2, 3, 1), F(XYZ.BasisZ, 4, 5, 7, 6), F(-XYZ.BasisY, 0, 1, 5, 4),
                F(XYZ.BasisY, 2, 6, 7, 3), F(-XYZ.BasisX, 0, 4, 6, 2), F(XYZ.BasisX, 1, 3, 7, 5) });
        }

        // Storeys 00 and 01, a 20 ft wall (a given box) and room 101 "Office" on 00.
        private static Document House(bool levels = true)
        {
            // The export takes its name from the path; the folder test expects "House", the file
            // name without its extension.
            var document = new Document { PathName = "/tmp/House.rvt" };
            // Without levels the document has no storeys, which the failing-export test relies on.
            if (!levels) return document;
            var ground = new Level(document, 0) { Name = "00" };
            // Level 01 at elevation 10 holds nothing; it only adds the second storey that the
            // summary counts.
            new Level(document, 10) { Name = "01" };
            // The wall box spans y -0.5 to 0.5 around the location line to match Width 1, and it
            // rises 10 ft; its 20 ft length gives the largest point, 6096 mm, that the test
            // checks.
            new Wall(document, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), ground.Id)
                { Width = 1, Geometry = new GeometryElement(new[] { Box(new XYZ(0, -0.5, 0), new XYZ(20, 0.5, 10)) }) };
            // The room outline runs from the wall's inner face at y = 0.5 to y = 10, a 20 x 9.5
            // rectangle that contains the room point (5, 5).
            var p = new[] { new XYZ(0, 0.5, 0), new XYZ(20, 0.5, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            new Room(document, ground, new UV(5, 5)) { Name = "Office", Number = "101",
                Boundary = new List<IList<BoundarySegment>> { p.Select((q, i) => new BoundarySegment(Line.CreateBound(q, p[(i + 1) % 4]), null)).ToList() } };
            return document;
        }

        /// <summary>
        /// Reads the content.json entry of an uploaded archive as a JSON array of exported
        /// entities.
        /// </summary>
        private static JArray Zip(byte[] data) =>
            JArray.Parse(new StreamReader(new ZipArchive(new MemoryStream(data)).GetEntry("content.json").Open()).ReadToEnd());

        // ExportStructuralCommand under its progress bar: extract, upload, statistics.
        private bool ExportStructures(Document document)
        {
            // Mirrors the command's order: extract, then upload the extracted data, then upload
            // statistics. A null from either of the first two steps ends the chain and returns
            // false, so the failure tests check the report instead.
            var services = Scope();
            var data = services.GetRequiredService<IExtractDataForMC3Service>().ExtractExportData(document, new ExportToMC3Options());
            var info = data == null ? null : services.GetRequiredService<IExportToMC3Service>().ExportToTORLENIX(data);
            // Statistics are built with a null first argument and a fixed one-second duration, so
            // they depend only on data and info.
            return info != null && services.GetRequiredService<IMC3ApiService>().UploadExportStatistics(
                ExportStructuralCommand.CreateStatisticsJson(null, TimeSpan.FromSeconds(1), data, info));
        }

        [Fact]
        public void ExportStructuresUploadsStoreysSpacesAndWall()
        {
            var document = House();
            // Linking supplies the project info that the export needs; its ProjectId is compared
            // with the uploaded statistics at the end.
            var project = connector.Link(document);

            Assert.True(ExportStructures(document));

            var folder = Assert.Single(Cloud.Folders);
            Assert.Equal("House", (string)folder["name"]);
            // One wall, one room and two storeys, from levels 00 and 01.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { "wallCount", "spaceCount", "storeyCount" }.Select(k => (int)folder["done"]["summary"][k]));
            // Finds the single container of the given data type and opens the file stored under
            // its entityId.
            JArray Content(string type) => Zip(Cloud.Files[(string)Cloud.Containers.Single(c => (string)c["dataType"] == type)["entityId"]]);
            var spaces = Content("mcSpace|mcBuildingStorey");
            Assert.Equal(new[] { "00", "01" }, spaces.Where(e => (string)e["entityType"] == "mcBuildingStorey").Select(e => (string)e["entityName"]));
            // The first entity of the storey and space content is taken as storey 00; the space
            // and the wall must both point to it.
            var ground = (string)spaces[0]["entityId"];
            var space = spaces.Single(e => (string)e["entityType"] == "mcSpace");
            Assert.Equal(ground, (string)space["storeyId"]);
            // The space code comes from the room number 101.
            Assert.Equal("101", (string)space["psets"][0]["props"].Single(p => (string)p["id"] == "spaceCode")["v"]);
            var wall = Content("mcWall").Single(e => (string)e["entityType"] == "mcWall");
            Assert.Equal(ground, (string)wall["storeyId"]);
            // 20 ft x 304.8 = 6096 mm: the geometry points are in millimetres, and the wall's far
            // end gives the largest coordinate.
            Assert.Equal(6096.0, wall["advancedGeometryDefinition"]["points"].Max(v => (double)v));
            var statistics = Assert.Single(Cloud.Statistics);
            Assert.Equal(project.ProjectId, (string)statistics["projectId"]);
            Assert.Equal(1, (int)statistics["performanceData"].Single(d => (string)d["entityClassIdentifier"] == "mcWall")["countOfElements"]);
        }

        /// <summary>
        /// Finds one element in the uploaded content of the given type by its RevitUtils export id;
        /// Single fails if the container or the entity is missing or duplicated.
        /// </summary>
        private JToken Uploaded(string type, Element element) => Zip(Cloud.Files[(string)Cloud.Containers.Single(c => (string)c["dataType"] == type)["entityId"]])
            .Single(e => (string)e["entityId"] == RevitUtils.GetElementExportId(element));

        private static Level Ground(Document document) => new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "00");

        // A level not marked as a building storey is not uploaded and not counted in the summary.
        [Fact]
        public void ExportStructuresCountsOnlyBuildingStoreys()
        {
            var document = House();
            // Setting LEVEL_IS_BUILDING_STORY to 0 keeps this third level out, so the storey count
            // stays at 2.
            new Level(document, 20) { Name = "Attic" }.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).Set(0);
            connector.Link(document);
            Assert.True(ExportStructures(document));
            Assert.Equal(2, (int)Assert.Single(Cloud.Folders)["done"]["summary"]["storeyCount"]);
        }

        // A 3 ft x 7 ft door whose type geometry holds a frame box and a nested panel family.
        [Fact]
        public void ExportStructuresUploadsTheDoorsWidthHeightAndWholeMesh()
        {
            var document = House();
            var symbol = new FamilySymbol(document, new Family(document) { Name = "Door", Category = Category.GetCategory(document, BuiltInCategory.OST_Doors) });
            symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).Set(3.0);
            symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM).Set(7.0);
            // The panel is a nested instance inside the type geometry, so a whole mesh has to
            // reach geometry two instance levels deep.
            var panel = new GeometryInstance(new GeometryElement(new[] { Box(new XYZ(0, 0, 0), new XYZ(3, 0.1, 7)) }), Transform.Identity);
            var type = new GeometryElement(new GeometryObject[] { Box(new XYZ(-0.2, -0.5, 0), new XYZ(3.2, 0.5, 7.2)), panel });
            // The instance geometry wraps the type geometry in one more GeometryInstance at the
            // identity transform.
            var instance = new FamilyInstance(document, symbol, new XYZ(5, 0, 0), Ground(document)) { Geometry = new GeometryElement(new[] { new GeometryInstance(type, Transform.Identity) }) };
            connector.Link(document);

            Assert.True(ExportStructures(document));
            var door = Uploaded("mcDoor", instance);
            // 3 ft and 7 ft times 304.8 give 914.4 and 2133.6 mm; rounding to 3 places absorbs
            // floating-point error.
            Assert.Equal(new[] { 914.4, 2133.6 }, new[] { Math.Round((double)door["dimensions"]["width"], 3), Math.Round((double)door["dimensions"]["height"], 3) });
            var mesh = door["advancedGeometryDefinition"];
            // Points are flat x, y, z triples, so the highest index must be the last vertex; e.g.
            // 24 values make 8 vertices and a highest index of 7.
            Assert.Equal(mesh["points"].Count() / 3 - 1, mesh["indexes"].Max(i => (int)i));
        }

        // A quarter-circle wall about the origin from (0, 10) to (-10, 0) starts heading -X.
        [Fact]
        public void ExportStructuresGivesACurvedWallItsStartDirection()
        {
            var document = House();
            // An arc of radius 10 from angle π/2 to π in the XY plane starts at (0, 10), where its
            // counter-clockwise tangent points along -X.
            var wall = new Wall(document, Arc.Create(XYZ.Zero, 10, Math.PI / 2, Math.PI, XYZ.BasisX, XYZ.BasisY), Ground(document).Id)
                { Width = 1, Geometry = new GeometryElement(new[] { Box(new XYZ(-10, 0, 0), new XYZ(0, 10, 10)) }) };
            connector.Link(document);

            Assert.True(ExportStructures(document));
            var direction = Uploaded("mcWall", wall)["position"]["direction"];
            // Rounding to 6 places absorbs trigonometric error such as cos(π/2) not being exactly
            // 0.
            Assert.Equal(new[] { -1.0, 0.0 }, new[] { Math.Round((double)direction["x"], 6), Math.Round((double)direction["y"], 6) });
        }

        [Fact]
        public void ExportStructuresWithoutStoreysOrProjectSaysSoAndUploadsNothing()
        {
            // Neither document is linked. Without levels, the export fails and reports missing
            // storeys.
            Assert.False(ExportStructures(House(levels: false)));
            Assert.True(connector.Report.Has(Localizations.Error_StoreysMissingFromArc));
            // With levels but still unlinked, the export fails on the missing project info
            // instead.
            Assert.False(ExportStructures(House()));
            Assert.True(connector.Report.Has(Localizations.Error_MissingProjectInfo));
            // Neither failure leaves a folder or statistics in the store.
            Assert.Empty(Cloud.Folders);
            Assert.Empty(Cloud.Statistics);
        }

        // The cloud service as a server that refuses to mark the container ready answers it.
        public class ReadyRefused : DispatchProxy
        {
            /// <summary>
            /// The real service that each call not intercepted is forwarded to; it must be set
            /// before the proxy is used.
            /// </summary>
            public IMC3ApiService Api;
            /// <summary>
            /// MarkAsReady answers false, boxed for the object return; every other method is
            /// invoked on Api with the same arguments.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == nameof(IMC3ApiService.MarkAsReady) ? false : method.Invoke(Api, args);
        }

        [Fact]
        public void ExportStructuresFailsWhenTheContainerIsNotMarkedReady()
        {
            var document = House();
            connector.Link(document);
            var services = Scope();
            var data = services.GetRequiredService<IExtractDataForMC3Service>().ExtractExportData(document, new ExportToMC3Options());
            // DispatchProxy.Create returns an object that is both an IMC3ApiService and a
            // ReadyRefused, hence the cast that sets Api.
            var api = DispatchProxy.Create<IMC3ApiService, ReadyRefused>();
            ((ReadyRefused)api).Api = services.GetRequiredService<IMC3ApiService>();

            // The export service is built directly around the proxy, so only this call sees the
            // refusal; a null result means the upload failed.
            Assert.Null(new Services.Export.Structure.ExportToMC3Service(api, connector.Report).ExportToTORLENIX(data));
            Assert.True(connector.Report.Has(Localizations.Error_UploadStructures));
        }

        // ExportMEPCommand's Export for ventilation, with the design model of the project info and the window's description.
        private Document Vent(bool duct, out RevitProjectInfo project, params string[] disciplines)
        {
            var document = new Document { PathName = "/tmp/Vent.rvt" };
            var level = new Level(document, 0) { Name = "00" };
            // The system type name SA reappears in the service type id that the MEP test expects.
            var system = new MechanicalSystemType(document, MEPSystemClassification.SupplyAir) { Name = "SA" };
            var type = new DuctType(document, ConnectorProfileType.Round) { Name = "Round" };
            // The duct runs from x 0 to x 10 at height 9, which is 10 ft or 3048 mm, with diameter
            // 1.
            if (duct) new Duct(document, system.Id, type.Id, level.Id, new XYZ(0, 0, 9), new XYZ(10, 0, 9)) { Diameter = 1 };
            // With no disciplines the document stays unlinked and project is null.
            project = disciplines.Length > 0 ? connector.Link(document, disciplines) : null;
            return document;
        }

        private object ExportVent(Document document, string designModelId)
        {
            var services = Scope();
            var options = new ExportToMC3Options { DisciplineId = DisciplineId.Ventilation, DesignModelId = designModelId, RevisionDescription = "Supply" };
            var data = services.GetRequiredService<IExtractMEPDataForMC3Service>().ExtractExportData(document, options, true);
            // The MEP export takes the document as well as the extracted data.
            return data == null ? null : services.GetRequiredService<IExportMEPToMC3Service>().ExportToTORLENIX(document, data);
        }

        [Fact]
        public void ExportMEPUploadsTheDuctToTheVentDesignModel()
        {
            var document = Vent(true, out var project, "vent");

            Assert.NotNull(ExportVent(document, project.VentDesignModelId));

            var api = connector.Service<IMC3ApiService>();
            // Exactly one revision exists, carrying the description set in the options.
            Assert.True(api.GetRevisions(project.VentDesignModelId, out var revisions, true, new OperationResult()));
            Assert.Equal("Supply", Assert.Single(revisions).Description);
            Assert.True(api.GetEntitiesFromDesignModel(project.VentDesignModelId, new List<string> { "mcVentSeg", "mcVentNetwork" }, 1, out var entities, new OperationResult()));
            var segment = Assert.IsType<McVentSegment>(entities.Single(e => e is McVentSegment));
            // The 10 ft duct is exported as 3048 mm.
            Assert.Equal(3048.0, segment.Dimensions.Length);
            // The expected service type ends with the system type name SA.
            Assert.Equal("HVAC_V_SA", segment.ServiceTypeId);
            Assert.Contains(entities, e => e is McVentNetwork n && n.EntityId == segment.NetworkId);
            // The report counts the one duct exported.
            Assert.True(connector.Report.Has(Localizations.Vent_DuctCount + ": 1"));
        }

        // A 90° round elbow (magiPartTypeId pcdElbow) from the duct's end into a second duct along Y, in the same system.
        private static void Elbow(Document document)
        {
            // Single holds because the duct was created by Vent and no second duct exists yet.
            var duct = new FilteredElementCollector(document).OfClass(typeof(Duct)).Cast<Duct>().Single();
            var family = new Family(document) { Name = "Elbow", Category = Category.GetCategory(document, BuiltInCategory.OST_DuctFitting) };
            var symbol = new FamilySymbol(document, family) { Name = "90" };
            new Parameter(symbol, "magiPartTypeId", StorageType.Integer).Set((int)PartClassId.pcdElbow);
            // Two connectors facing -X and +Y, 90° apart, each with radius 0.5 to match the duct
            // diameter of 1.
            foreach (var d in new[] { -XYZ.BasisX, XYZ.BasisY }) symbol.ConnectorElements.Add(new ConnectorElement { Origin = d, Direction = d, Radius = 0.5 });
            // Placed at (11, 0, 9), the -X connector sits at (10, 0, 9), the duct's end, and the
            // +Y connector sits at (11, 1, 9), where the next duct starts.
            var ends = new FamilyInstance(document, symbol, new XYZ(11, 0, 9), (Level)document.GetElement(duct.LevelId)).MEPModel.ConnectorManager.Connectors.ToList();
            var next = new Duct(document, duct.MEPSystem.GetTypeId(), duct.GetTypeId(), duct.LevelId, new XYZ(11, 1, 9), new XYZ(11, 10, 9)) { Diameter = 1 };
            // Joins the elbow's first connector to the first duct's last connector and its second
            // connector to the new duct's first connector.
            ends[0].ConnectTo(duct.ConnectorManager.Connectors.Last());
            ends[1].ConnectTo(next.ConnectorManager.Connectors.First());
        }

        [Fact]
        public void ExportMEPUploadsTheElbowWithItsBendFunctionAndAngle()
        {
            var document = Vent(true, out var project, "vent");
            Elbow(document);

            Assert.NotNull(ExportVent(document, project.VentDesignModelId));

            // Only mcVentFit entities are requested, so the single result is the elbow.
            Assert.True(connector.Service<IMC3ApiService>().GetEntitiesFromDesignModel(project.VentDesignModelId, new List<string> { "mcVentFit" }, 1, out var entities, new OperationResult()));
            var elbow = Assert.IsType<McVentFitting>(Assert.Single(entities));
            Assert.Equal("NWP_BEND", elbow.ServiceFuctionId);
            Assert.Equal(90.0, elbow.Dimensions.Angle);
            Assert.Equal(1.0, elbow.Dimensions.Crd);
        }

        // The upload answers a new family code while the permalink stays the same: the new code is written to the family.
        [Fact]
        public void ExportMEPWritesBackAChangedFamilyCodeWhenThePermalinkIsUnchanged()
        {
            var document = new Document();
            // The segment's FamilyUniqueId ties it to this family, which receives the written
            // code.
            var family = new Family(document) { Name = "Round" };
            var segment = new McVentSegment { EntityId = "S1", FamilyUniqueId = family.UniqueId, ProductData = new ProductData { FamilyCode = "old", PermaLink = "p" } };
            var service = Scope().GetRequiredService<IExportMEPToMC3Service>();
            // UpdateProductData is called by reflection with the responses, the vent collection
            // and an empty pipe collection. The response matches segment S1 by EntityId; its code
            // differs while its permalink is the same.
            service.GetType().GetMethod("UpdateProductData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { document,
                new List<ProductDataResponse> { new() { EntityId = "S1", EntityType = "mcVentSeg", FamilyCode = "new", Permalink = "p" } },
                new VentCollectionResult { Ducts = { segment } }, new PipeCollectionResult() });
            // The family code read back from the family's stored data is now the one from the
            // response.
            Assert.Equal("new", new MC3DataStorage(family).FamilyCode);
        }

        [Fact]
        public void ExportMEPWithoutProjectOrDuctsSaysSoAndUploadsNothing()
        {
            // An unlinked document: the export gives null and reports the missing project info.
            Assert.Null(ExportVent(Vent(true, out _), null));
            Assert.True(connector.Report.Has(Localizations.Error_MissingProjectInfo));
            var document = Vent(false, out var project, "vent");
            // Linked but with no ducts, the export still returns a result; it reports that there
            // is nothing to export and creates no revision.
            Assert.NotNull(ExportVent(document, project.VentDesignModelId));
            Assert.True(connector.Report.Has(Localizations.Message_NoVentElementsToExport));
            Assert.True(connector.Service<IMC3ApiService>().GetRevisions(project.VentDesignModelId, out var revisions, true, new OperationResult()));
            Assert.Empty(revisions);
        }

        // ExportToLocalFileCommand, structural, with what LocalExportOptionsWindow gives (walls, all objects, rooms).
        [Fact]
        public void ExportStructuresToLocalFileWritesStoreysRoomsAndWallAsJson()
        {
            var document = House();
            // The document is passed twice; JsonPath names the written file, which is deleted once
            // read.
            var path = connector.Service<IExportToLocalFileService>().ExportStructuresToLocalFile(document, document, StructureType.Walls, false, true).JsonPath;

            var content = JArray.Parse(File.ReadAllText(path));
            File.Delete(path);
            // Entity order: project info, model header, the two storeys, the room, then the wall.
            Assert.Equal(new[] { "mcProjectInfo", "mcModelHdr", "mcBuildingStorey", "mcBuildingStorey", "mcSpace", "mcWall" },
                content.Take(6).Select(e => (string)e["entityType"]));
            // The wall refers to its geometry by id, and that geometry entity follows it at index
            // 6.
            Assert.Equal((string)content[5]["geometryDefinition"]["geometryReference"]["id"], (string)content[6]["entityId"]);
            // The geometry points are in millimetres, so the 20 ft wall reaches 6096.
            Assert.Equal(6096.0, content[6]["points"].Max(v => (double)v));
        }
    }
}
