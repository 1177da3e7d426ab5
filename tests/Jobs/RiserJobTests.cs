/*
 * Calls the riser import service's non-public steps by reflection against design models committed
 * through the API client. Building makes a document with levels 00 and 01 at a unique path. Commit
 * posts storeys, risers, units and cable trays as revisions. GetDesignModel returns the step's out
 * values through the reflection argument array. The curve test feeds MepCurveData to
 * CreateAndUpdateMepCurve and shares one updated dictionary across calls, so
 * DeleteObsoleteElements can tell which linked risers the run touched.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.QuariLia.ApiClient.Client;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Models.MEP;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    // Jobs 14-16. ImportRisers and ImportCableTrays create their WPF windows in their own bodies, so neither method can be
    // JIT-ed here; what runs is the step both make first, before the window: GetDesignModel (design model, revision, storeys),
    // and the step they make per riser or tray after it, CreateAndUpdateMepCurve. The steps reading the window's choices take
    // its view model, whose collection views are WPF, and are not run.
    [Collection("ConfigManager")]
    public class RiserJobTests : IDisposable
    {
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        private static McBuildingStorey Storey(string id, double z) => new() { EntityId = id, EntityName = id, Position = new GmPoint(0, 0, z) };

        private static Document Building()
        {
            // A new GUID in the path gives each document its own file name.
            var document = new Document { PathName = $"/tmp/Risers{Guid.NewGuid():N}.rvt" };
            using var transaction = new Transaction(document, "setup");
            transaction.Start();
            new Level(document, 0) { Name = "00" };
            // Level 01 at 3000 mm, converted to feet.
            new Level(document, 3000 / 304.8) { Name = "01" };
            transaction.Commit();
            return document;
        }

        /// <summary>
        /// A riser on storey 00 with one HVAC_V_SA service of the given diameter at (1000, 2000, 0)
        /// mm. fncId is stored as FunctionId, and series is the id of the property whose value is
        /// S1.
        /// </summary>
        private static McRiser Riser(string id, string fncId, string series, double diameter) => new()
        {
            EntityId = id, FunctionId = fncId, StoreyId = "00", Services = new List<Service> { new() { ServiceId = "HVAC_V_SA",
                Size = new PortSize { Diameter = diameter }, Position = new ServicePosition { Point = new GmPoint(1000, 2000, 0) },
                ServiceProperties = new List<McProperty> { new() { Id = series, V = "S1" } } } }
        };

        private void Commit(string designModelId, IEnumerable<object> objects, params object[] deleted)
        {
            // Uses the connector session's token, so the service under test reads what this call
            // wrote.
            var client = new MC3ApiClient(ConfigManager.Instance.MC3ApiUrl, connector.Session.GetAccessToken(), true);
            var request = new SingleUpsertRequest(null, objects, deleted, "design", true, "designer");
            // GetAwaiter().GetResult() blocks like .Result but throws the original exception
            // instead of an AggregateException.
            Assert.True(client.PostSingleUpsertAsync(designModelId, request).GetAwaiter().GetResult().IsSuccessStatusCode);
        }

        // One of the riser service's private steps, called as its import methods call it.
        private static object Call(IImportRisersService service, string step, object[] args) =>
            service.GetType().GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        // The service's first step, as ImportRisers(document, discipline) / ImportCableTrays(document) make it.
        private bool GetDesignModel(Document document, DisciplineId discipline, out string designModelId, out int? revision, IImportRisersService service = null)
        {
            // Without a given service, one is resolved from the connector; the curve test passes
            // its own so that every step runs on one instance.
            service ??= connector.Service<IImportRisersService>();
            // The two null slots receive the design model id and revision, read back after the
            // call.
            var args = new object[] { document, discipline, null, null };
            var done = (bool)Call(service, "GetDesignModel", args);
            (designModelId, revision) = ((string)args[2], (int?)args[3]);
            return done;
        }

        /// <summary>
        /// Typed as object so that Commit accepts them alongside risers and trays.
        /// </summary>
        private static readonly object[] Storeys = { Storey("00", 0), Storey("01", 3000) };

        [Fact]
        public void RiserAndCableTrayImportsReadTheirOwnDesignModelAtTheNewestRevision()
        {
            var document = Building();
            var info = connector.Link(document, "vent", "pipe", "elec");
            var old = Riser("OLD", "RT_ROOT", "ductSeriesName", 100);
            // The first vent revision holds only the riser OLD.
            Commit(info.VentDesignModelId, Storeys.Append(old));
            // The second revision adds R1, B1 and AHU1 and deletes OLD, so the newest revision
            // should yield B1 and R1 only.
            Commit(info.VentDesignModelId, Storeys.Concat(new object[] { Riser("R1", "RT_ROOT", "ductSeriesName", 250), Riser("B1", "BS_ROOT", "ductSeriesName", 250),
                new McServiceAhu { EntityId = "AHU1", StoreyId = "00" } }), old);
            Commit(info.PipeDesignModelId, Storeys.Append(Riser("P1", "RT_ROOT", "pipeSeriesName", 50)));
            // One tray series CT and a segment on storey 00 that refers to it.
            Commit(info.ElectricalDesignModelId, Storeys.Concat(new object[] { new McCableTraySeries { EntityId = "CT", EntityName = "Ladder" },
                new McCableTraySegment { EntityId = "SEG1", StoreyId = "00", SeriesId = "CT", Position = new Position { Point = new GmPoint(0, 0, 0) } } }));
            // One OperationResult is shared by all the queries below.
            var api = connector.Service<IMC3ApiService>();
            var result = new OperationResult();

            // The riser jobs: each discipline its own model, at the newest revision, risers and busbars only (what the window maps).
            foreach (var (discipline, model, ids) in new[] { (DisciplineId.Ventilation, info.VentDesignModelId, "B1 R1"), (DisciplineId.Piping, info.PipeDesignModelId, "P1") })
            {
                Assert.True(GetDesignModel(document, discipline, out var designModelId, out var revision), string.Join("\n", connector.Report.Result.Select(m => m.Message)));
                Assert.Equal(model, designModelId);
                Assert.True(api.GetRisers(designModelId, revision, out var risers, result));
                // Entity ids are sorted and space-joined so that the comparison does not depend on
                // order.
                Assert.Equal(ids, string.Join(" ", risers.Select(x => x.EntityId).Order()));
                // Only Diameter is set on each service size, and every returned riser's size must
                // be round.
                Assert.All(risers, x => Assert.True(x.Services.Single().Size.IsRound));
            }

            // The cable tray job: the electrical model's series and segments.
            Assert.True(GetDesignModel(document, DisciplineId.Electrical, out var electrical, out var trayRevision));
            Assert.Equal(info.ElectricalDesignModelId, electrical);
            Assert.True(api.GetCableTraySeries(electrical, trayRevision, out var series, result));
            Assert.True(api.GetCableTraySegments(electrical, trayRevision, out var segments, result));
            Assert.Equal(("Ladder", "CT"), (series.Single().EntityName, segments.Single().SeriesId));
            // No step wrote anything to the report.
            Assert.Empty(connector.Report.Result);
        }

        [Fact]
        public void RiserAndCableTrayImportsStopBeforeTheWindowWithTheirMistake()
        {
            void Check(Document document, DisciplineId discipline, string message)
            {
                // Counted first to prove that a failed step leaves the document unchanged.
                int before = new FilteredElementCollector(document).Count();
                Assert.False(GetDesignModel(document, discipline, out _, out _));
                Assert.True(connector.Report.Has(message), string.Join("\n", connector.Report.Result.Select(m => m.Message)));
                Assert.Equal(before, new FilteredElementCollector(document).Count());
            }
            // An unlinked document: missing project info.
            Check(Building(), DisciplineId.Ventilation, Localizations.Error_MissingProjectInfo);
            var document = Building();
            var info = connector.Link(document, "vent", "elec");
            // Linked without pipe, so there is no piping design model to select.
            Check(document, DisciplineId.Piping, Localizations.Error_DesignModelNotSelected);
            // An electrical revision that holds a tray series but no storeys.
            Commit(info.ElectricalDesignModelId, new object[] { new McCableTraySeries { EntityId = "CT", EntityName = "Ladder" } });
            Check(document, DisciplineId.Electrical, Localizations.Error_NoStoreys);
        }

        // What both imports do for each riser or tray once the window is confirmed (CreateAndUpdateMepCurve): a curve of the
        // chosen series and size, in its system, insulated and linked to its entity; found again, it is moved in place; linked
        // risers the run left alone are deleted.
        [Fact]
        public void RiserCurveIsMadeOfTheChosenSeriesMovedInPlaceNextTimeAndSweptWhenGone_AnUnlistedSizeIsRefused()
        {
            var document = Building();
            var info = connector.Link(document, "vent", "elec");
            // Storeys are committed to both models so that GetDesignModel succeeds for ventilation
            // and electrical.
            Commit(info.VentDesignModelId, Storeys);
            Commit(info.ElectricalDesignModelId, Storeys);
            var service = connector.Service<IImportRisersService>();
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Single(x => x.Name == "00").Id;
            using var transaction = new Transaction(document, "risers");
            transaction.Start();
            var round = new DuctType(document, ConnectorProfileType.Round) { Name = "Round" }.Id;
            var system = new MechanicalSystemType(document, MEPSystemClassification.SupplyAir).Id;
            var insulation = new DuctInsulationType(document).Id;
            var tray = new CableTrayType(document).Id;
            // 250 mm is the only listed round duct size, so the later 260 mm riser is refused.
            DuctSizeSettings.GetDuctSizeSettings(document).AddSize(DuctShape.Round, new MEPSize(250 / 304.8, 0, 0, true, true));
            // Tray sizes 100 and 300 mm are listed; the tray below uses width 300 and height 100.
            foreach (var size in new[] { 100, 300 }) CableTraySizes.GetCableTraySizes(document).AddSize(new MEPSize(size / 304.8, 0, 0, true, true));
            // CreateAndUpdateMepCurve adds each curve's element id with its entity id here; the
            // sweep deletes linked curves that are missing from it.
            var updated = new Dictionary<ElementId, string>();
            MEPCurve Make(string id, ElementId serie, PortSize size, XYZ start, MEPCurve existing = null)
            {
                // Each curve runs 10 ft straight up from start, with 50 mm of insulation of the
                // given type.
                var data = new MepCurveData { EntityId = id, Size = size, StartPoint = start, EndPoint = start + new XYZ(0, 0, 10), LevelId = level, SerieId = serie,
                    SystemTypeId = system, InsulationSerieId = insulation, InsulationThickness = 50 / 304.8, ExistingCurve = existing };
                // The last slot receives the created or updated curve.
                var args = new object[] { document, data, updated, null };
                // null when the step returns false.
                return (bool)Call(service, "CreateAndUpdateMepCurve", args) ? (MEPCurve)args[3] : null;
            }
            static double Mm(Parameter parameter) => Math.Round(UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Millimeters));

            // Runs on the same service instance that then makes the curves, in the order the
            // import uses.
            Assert.True(GetDesignModel(document, DisciplineId.Ventilation, out _, out _, service));
            // Starts at (1, 2, 0) ft with the listed 250 mm diameter.
            var duct = Assert.IsType<Duct>(Make("R1", round, new PortSize { Diameter = 250 }, new XYZ(1, 2, 0)));
            Assert.Equal((round, system, 250.0), (duct.GetTypeId(), duct.MEPSystem.GetTypeId(), Mm(duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM))));
            // Exactly one insulation lining is attached to the new duct.
            var lining = (InsulationLiningBase)document.GetElement(Assert.Single(InsulationLiningBase.GetInsulationIds(document, duct.Id)));
            Assert.Equal((insulation, 50.0), (lining.GetTypeId(), Math.Round(UnitUtils.ConvertFromInternalUnits(lining.Thickness, UnitTypeId.Millimeters))));
            // The entity id R1 is stored on the duct and recorded in updated under its element id.
            Assert.Equal(("R1", "R1"), (new MC3DataStorage(duct).MC3Guid, updated[duct.Id]));

            // Passing the existing duct returns the same object, moved to the new start.
            Assert.Same(duct, Make("R1", round, new PortSize { Diameter = 250 }, new XYZ(5, 2, 0), duct));
            Assert.True(duct.StartConnector().Origin.IsAlmostEqualTo(new XYZ(5, 2, 0)));
            // Moving the duct did not add a second lining.
            Assert.Single(InsulationLiningBase.GetInsulationIds(document, duct.Id));

            // 260 mm is not listed: no curve is made, and the error names the duct type Round.
            Assert.Null(Make("R2", round, new PortSize { Diameter = 260 }, new XYZ(9, 2, 0)));
            Assert.True(connector.Report.Has(Localizations.Error_RiserInvalidDuctSize + ": Round / "));
            // Only the first duct exists.
            Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Duct)));

            // The sweep after the run (DeleteObsoleteElements) deletes a linked riser this run did not make or update.
            var old = Make("OLD", round, new PortSize { Diameter = 250 }, new XYZ(9, 2, 0));
            // Removing OLD from updated makes it look untouched by this run.
            updated.Remove(old.Id);
            Call(service, "DeleteObsoleteElements", [document, updated, false]);
            // The sweep removed OLD and kept R1, which is still in updated.
            Assert.Equal(duct.Id, Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Duct))).Id);

            // Switches the service to the electrical model before the tray is made.
            Assert.True(GetDesignModel(document, DisciplineId.Electrical, out _, out _, service));
            // Width 300 and height 100 are both listed tray sizes.
            var cableTray = Assert.IsType<CableTray>(Make("T1", tray, new PortSize { Width = 300, Height = 100 }, new XYZ(0, 0, 0)));
            Assert.Equal((300.0, 100.0), (Mm(cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM)), Mm(cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM))));
            // No insulation is added to the tray, though the data carries an insulation type and
            // thickness.
            Assert.Empty(InsulationLiningBase.GetInsulationIds(document, cableTray.Id));
        }
    }
}
