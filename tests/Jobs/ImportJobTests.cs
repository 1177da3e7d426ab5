/*
 * Runs the import commands that place equipment from linked design models into a Revit document.
 * Plant builds the levels and the families that the imports place, with the parameters they write.
 * Commit posts storeys and units to a design model as one revision through the API client, and Run
 * executes a command through the connector. Tests then find the placed instances by family name
 * and compare their link data, level, location and parameter values with the committed design,
 * converting between feet and millimetres. Refused covers the failing paths and checks that the
 * element count stays the same.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Client;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    /// <summary>
    /// Sharing the ConfigManager collection keeps xUnit from running these tests in parallel with
    /// the other job tests.
    /// </summary>
    [Collection("ConfigManager")]
    public class ImportJobTests : IDisposable
    {
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        /// <summary>
        /// Millimetres to Revit's internal feet: e.g. 3000 mm / 304.8 ≈ 9.843 ft.
        /// </summary>
        private static double Mm(double mm) => mm / 304.8;
        private static McBuildingStorey Storey(string id, double z) => new() { EntityId = id, EntityName = id, Position = new GmPoint(0, 0, z) };
        /// <summary>
        /// Storeys 00 at 0 and 01 at 3000 mm, matching Plant's default levels.
        /// </summary>
        private static readonly McBuildingStorey[] Storeys = { Storey("00", 0), Storey("01", 3000) };

        // Levels 00 and 01 (3 m unless told); the early families the imports place, with parameters they write.
        private static Document Plant(double upper = 3000)
        {
            var document = new Document { PathName = "/tmp/Plant.rvt" };
            // Setup elements are created inside a started transaction, which is committed before
            // the document is returned.
            using var transaction = new Transaction(document, "setup");
            transaction.Start();
            new Level(document, 0) { Name = "00" };
            // upper moves level 01; the raised-level test uses 3500 so that storey 01 at 3000 mm
            // matches no level.
            new Level(document, Mm(upper)) { Name = "01" };
            foreach (var name in new[] { "AHU", "Piping Unit", "Component", "Switchboard", "Electrical Component" })
            {
                // Placed matches the family name prefix. Switchboards and electrical components go
                // in electrical equipment, the rest in mechanical equipment.
                var family = new Family(document) { Name = "BelviLix Early " + name, Category = Category.GetCategory(document,
                    name is "Switchboard" or "Electrical Component" ? BuiltInCategory.OST_ElectricalEquipment : BuiltInCategory.OST_MechanicalEquipment) };
                // Numeric parameters are keyed by their ParameterId GUIDs and read back with
                // get_Parameter.
                foreach (var id in new[] { ParameterId.Weight, ParameterId.WidthInstance, ParameterId.LengthInstance, ParameterId.ActivePower, ParameterId.ProtectiveDeviceRating })
                    family.InstanceParameters.Add(new ExternalDefinition(id.ToString(), id, StorageType.Double));
                foreach (var id in new[] { ParameterId.PanelCode, ParameterId.PowerSystemType, ParameterId.CableDescription })
                    family.InstanceParameters.Add(new ExternalDefinition(id.ToString(), id, StorageType.String));
                // These parameters have no GUID and are read back by name with LookupParameter.
                foreach (var (named, type) in new[] { ("Unit Size Name", StorageType.String), ("Maintenance Zone Visibility", StorageType.Integer), ("fan_flow_supply", StorageType.Double) })
                    family.InstanceParameters.Add(new InternalDefinition(named) { StorageType = type });
                new FamilySymbol(document, family) { Name = name };
            }
            transaction.Commit();
            return document;
        }

        /// <summary>
        /// Builds a unit at design x and z, with y fixed at 2000 mm; EntityId and Code are both id,
        /// and each (Id, V) pair becomes a unit property.
        /// </summary>
        private static T Unit<T>(string id, string storey, double x, double z, params (string Id, object V)[] props) where T : McServiceObject, new() => new()
        {
            EntityId = id, Code = id, StoreyId = storey, Position = new Position { Point = new GmPoint(x, 2000, z) },
            UnitProps = props.Select(p => new McProperty { Id = p.Id, V = p.V }).ToList()
        };

        private void Commit(string designModelId, IEnumerable<IMC3Entity> objects, params IMC3Entity[] deleted)
        {
            // Uses the connector session's access token, so the command under test reads what this
            // call wrote.
            var client = new MC3ApiClient(ConfigManager.Instance.MC3ApiUrl, connector.Session.GetAccessToken(), true);
            // Objects are upserted and the deleted entities removed in one request; .Result blocks
            // until it finishes, and a non-success status fails the test.
            Assert.True(client.PostSingleUpsertAsync(designModelId, new(null, objects, deleted, "design", true, "designer")).Result.IsSuccessStatusCode);
        }

        private static List<FamilyInstance> Placed(Document document, string family) => new FilteredElementCollector(document)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => x.Symbol.FamilyName == "BelviLix Early " + family).ToList();

        /// <summary>
        /// On failure, the assertion message lists every report message, so the cause of the failed
        /// run is visible.
        /// </summary>
        private void Run(IExternalCommand command, Document document) =>
            Assert.True(connector.Run(command, document) == Result.Succeeded, string.Join("\n", connector.Report.Result.Select(m => m.Message)));

        // The command fails with the message given (none: no message at all) and the document keeps its elements.
        private void Refused(IExternalCommand command, Document document, string message)
        {
            // Counted first, so the final check proves the refused command created or removed
            // nothing.
            int before = new FilteredElementCollector(document).Count();
            Assert.Equal(Result.Failed, connector.Run(command, document));
            // A null message means the report must stay empty.
            Assert.True(message == null ? connector.Report.Result.Count == 0 : connector.Report.Has(message), message);
            Assert.Equal(before, new FilteredElementCollector(document).Count());
        }

        /// <summary>
        /// Converts a feet parameter to mm, rounded to 6 places to absorb conversion error, so 800
        /// mm reads back as 800.
        /// </summary>
        private static double InMm(Element e, Guid id) => Math.Round(e.get_Parameter(id).AsDouble() * 304.8, 6);
        private static XYZ At(FamilyInstance instance) => ((LocationPoint)instance.Location).Point;
        private static string LevelOf(Element x) => x.Document.GetElement(x.LevelId).Name;
        /// <summary>
        /// The GUID and design model id that the import stored on the element.
        /// </summary>
        private static (string, string) LinkOf(Element x) => (new MC3DataStorage(x).MC3Guid, new MC3DataStorage(x).DesignModelId);

        [Fact]
        public void ImportAhusWithoutLinkedProjectSaysSoAndChangesNothing()
        {
            // A blank document with no link gives the missing-project message.
            Refused(new ImportAhusCommand(), new Document(), Localizations.Error_MissingProjectInfo);
        }

        [Fact]
        public void ImportAhusPlacesSizedLinkedUnitsAndKeepsThemInStepWithTheDesign()
        {
            var document = Plant();
            var info = connector.Link(document, "vent");
            // AHU1 sits on storey 01 at x 1000 and z 500. L_mm is 0 and S_mm is 2400; the expected
            // length below is 2400.
            var ahu = Unit<McServiceAhu>("AHU1", "01", 1000, 500, ("W_mm", 800.0), ("L_mm", 0.0), ("S_mm", 2400.0), ("weight_kg", 350.0),
                ("unitSizeName", "Size 4"), ("mntAreaFront_mm", 600.0));
            // A supply flow of 1500 l/s on service HVAC_V_SA, expected later in fan_flow_supply.
            ahu.Services = new List<Service> { new() { ServiceId = "HVAC_V_SA", SumProperties = new() { new McProperty { Id = "qvAirS_ls", V = 1500.0 } } } };
            // AHU2 stands at the origin on 00 and is deleted in the next revision.
            var gone = Unit<McServiceAhu>("AHU2", "00", 0, 0);
            // Storeys are committed with the units so that the import can match storey ids to
            // levels.
            Commit(info.VentDesignModelId, Storeys.Append<IMC3Entity>(ahu).Append(gone));

            Run(new ImportAhusCommand(), document);

            Assert.Equal(2, Placed(document, "AHU").Count);
            // Found by its link: the entity id AHU1 and the vent design model.
            var placed = Placed(document, "AHU").Single(x => LinkOf(x) == ("AHU1", info.VentDesignModelId));
            Assert.Equal("01", LevelOf(placed));
            // A new unit stands at its storey's height plus the design z.
            Assert.True(At(placed).IsAlmostEqualTo(new XYZ(Mm(1000), Mm(2000), Mm(3500))), At(placed).ToString());
            // Width and length are read back in mm and weight without conversion: 800, 2400 and
            // 350.
            Assert.Equal((800.0, 2400.0, 350.0), (InMm(placed, ParameterId.WidthInstance), InMm(placed, ParameterId.LengthInstance), placed.get_Parameter(ParameterId.Weight).AsDouble()));
            Assert.Equal("Size 4", placed.LookupParameter("Unit Size Name").AsString());
            // Expected 1 for this unit, which carries mntAreaFront_mm 600.
            Assert.Equal(1, placed.LookupParameter("Maintenance Zone Visibility").AsInteger());
            // The 1500 l/s flow is compared in internal units to 9 decimals.
            Assert.Equal(UnitUtils.ConvertToInternalUnits(1500, UnitTypeId.LitersPerSecond), placed.LookupParameter("fan_flow_supply").AsDouble(), 9);
            Assert.True(connector.Report.Has(Localizations.Message_AhuImportComplete));

            // The next revision moves AHU1 and drops AHU2: the same instance moves, the other goes.
            ahu.Position.Point = new GmPoint(4000, 2000, 500);
            // Passing gone as deleted removes AHU2 from the design model in this revision.
            Commit(info.VentDesignModelId, Storeys.Append<IMC3Entity>(ahu), gone);
            Run(new ImportAhusCommand(), document);

            var moved = Assert.Single(Placed(document, "AHU"));
            // The same ElementId shows the linked instance was moved, not recreated.
            Assert.Equal(placed.Id, moved.Id);
            // x moves to 4000 mm; z stays at 3000 + 500 = 3500 mm.
            Assert.True(At(moved).IsAlmostEqualTo(new XYZ(Mm(4000), Mm(2000), Mm(3500))), At(moved).ToString());
        }

        [Fact]
        public void ImportPipingUnitsPlacesHeatingAndCoolingUnitsTurnedOnTheirLevels()
        {
            var document = Plant();
            var info = connector.Link(document, "pipe");
            var cooling = Unit<McServiceCoolingUnit>("CU1", "01", 3000, 0);
            // A 90° angle in the XY plane, expected to leave the cooling unit's hand orientation
            // along +Y.
            cooling.Position.AngleInXyPlane = 90;
            Commit(info.PipeDesignModelId, Storeys.Append<IMC3Entity>(Unit<McServiceHeatingUnit>("HU1", "00", 1000, 0)).Append(cooling));

            Run(new ImportPipingUnitsCommand(), document);

            // Keyed by the linked entity id, HU1 or CU1.
            var placed = Placed(document, "Piping Unit").ToDictionary(x => LinkOf(x).Item1);
            Assert.All(placed.Values, x => Assert.Equal(info.PipeDesignModelId, LinkOf(x).Item2));
            Assert.Equal(("00", "01"), (LevelOf(placed["HU1"]), LevelOf(placed["CU1"])));
            Assert.True(placed["CU1"].HandOrientation.IsAlmostEqualTo(XYZ.BasisY), placed["CU1"].HandOrientation.ToString());
            Assert.True(connector.Report.Has(Localizations.Message_PipingUnitsImportComplete));
        }

        [Fact]
        public void ImportSwitchboardsPlacesElectricalEquipmentWithPowerSystemFuseAndCable()
        {
            var document = Plant();
            var info = connector.Link(document, "elec");
            // IFuse_A 63 is expected as the protective device rating, and the cable series and
            // size are expected joined as "AMCMK / 4x25".
            var board = Unit<McServiceSwitchboard>("SB1", "01", 1000, 0, ("IFuse_A", 63.0), ("cableSeriesName", "AMCMK"), ("cableSizeName", "4x25"));
            // Service ELEC_SD1 is expected to give the standby power system type.
            board.Services = new List<Service> { new() { ServiceId = "ELEC_SD1" } };
            Commit(info.ElectricalDesignModelId, Storeys.Append<IMC3Entity>(board));

            Run(new ImportSwitchboardsCommand(), document);

            var placed = Assert.Single(Placed(document, "Switchboard"));
            Assert.Equal((("SB1", info.ElectricalDesignModelId), "01"), (LinkOf(placed), LevelOf(placed)));
            Assert.Equal(Localizations.Elec_PowerSystemStandby, placed.get_Parameter(ParameterId.PowerSystemType).AsString());
            Assert.Equal(63.0, placed.get_Parameter(ParameterId.ProtectiveDeviceRating).AsDouble());
            Assert.Equal("AMCMK / 4x25", placed.get_Parameter(ParameterId.CableDescription).AsString());
            Assert.True(connector.Report.Has(Localizations.Message_SwitchboardImportComplete));
        }

        [Fact]
        public void ImportComponentsPlacesVentAndElectricalComponentsWithTheirPanel()
        {
            var document = Plant();
            // Linked to all three disciplines, so the components import reads both the vent and
            // the electrical models.
            var info = connector.Link(document, "vent", "pipe", "elec");
            Commit(info.VentDesignModelId, Storeys.Append<IMC3Entity>(Unit<McServiceComponent>("VC1", "00", 1000, 0, ("W_mm", 500.0))));
            var component = Unit<McServiceComponent>("EC1", "01", 2000, 0);
            // EC1's service is hosted by area A1, and A1 is hosted by switchboard SB1; the panel
            // code expected is SB1, at the end of that chain.
            component.Services = new List<Service> { new() { ServiceId = "ELEC_MD1", HostUnitId = "A1", SumProperties = new() { new McProperty { Id = "PEle_W", V = 2000.0 } } } };
            var area = Unit<McServiceArea>("A1", "01", 0, 0);
            area.HostUnitId = "SB1";
            Commit(info.ElectricalDesignModelId, Storeys.Append<IMC3Entity>(component).Append(Unit<McServiceSwitchboard>("SB1", "01", 0, 0)).Append(area));

            Run(new ImportComponentsCommand(), document);

            var vent = Assert.Single(Placed(document, "Component"));
            Assert.Equal(("VC1", info.VentDesignModelId), LinkOf(vent));
            Assert.Equal(500.0, InMm(vent, ParameterId.WidthInstance));
            var elec = Assert.Single(Placed(document, "Electrical Component"));
            Assert.Equal((("EC1", info.ElectricalDesignModelId), "01"), (LinkOf(elec), LevelOf(elec)));
            // 2000 W is compared in internal units to 9 decimals.
            Assert.Equal(UnitUtils.ConvertToInternalUnits(2000, UnitTypeId.Watts), elec.get_Parameter(ParameterId.ActivePower).AsDouble(), 9);
            Assert.Equal("SB1", elec.get_Parameter(ParameterId.PanelCode).AsString());
            Assert.True(connector.Report.Has(Localizations.Message_ComponentImportComplete));
        }

        // Design models without revisions (nothing to pick, no message), storeys off the levels, a revision without storeys.
        [Fact]
        public void ImportsFromUnusableDesignModelsSayWhyAndChangeNothing()
        {
            // Linked, but nothing committed, so no revision exists: the command fails and reports
            // nothing.
            var empty = Plant();
            connector.Link(empty, "vent", "pipe", "elec");
            Refused(new ImportComponentsCommand(), empty, null);

            // Level 01 at 3500 mm does not match storey 01 at 3000 mm, so the import names the
            // unmatched storey.
            var raised = Plant(upper: 3500);
            Commit(connector.Link(raised, "pipe").PipeDesignModelId, Storeys.Append<IMC3Entity>(Unit<McServiceHeatingUnit>("HU1", "01", 0, 0)));
            Refused(new ImportPipingUnitsCommand(), raised, $"{Localizations.Error_NoMatchingLevel}: 01");

            var bare = Plant();
            // The revision holds a switchboard but no storeys.
            Commit(connector.Link(bare, "elec").ElectricalDesignModelId, new[] { Unit<McServiceSwitchboard>("SB1", "00", 0, 0) });
            Refused(new ImportSwitchboardsCommand(), bare, Localizations.Error_NoStoreys);
        }
    }
}
