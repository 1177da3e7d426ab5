/*
 * Checks the space-boundary download against the cloud app that Connector starts. Each test links
 * a document with two levels to a vent design model, uploads storeys and spaces, runs
 * DownloadSpaceBoundariesCommand and inspects the room separation lines left in the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    [Collection("ConfigManager")]
    public class BoundaryJobTests : IDisposable
    {
        private readonly Connector connector = new();
        private readonly Document document = new();
        public void Dispose() => connector.Dispose();

        /// <summary>
        /// Converts millimetres to Revit's internal feet: 3048 mm gives 10 ft, and 3000 mm gives
        /// about 9.84 ft.
        /// </summary>
        private static double Mm(double mm) => mm / 304.8;

        // Levels 00 and 01 (3 m), each with its floor plan.
        public BoundaryJobTests()
        {
            using var transaction = new Transaction(document, "setup");
            transaction.Start();
            // Elevations are given in millimetres and converted, so the levels sit at the heights
            // of the storeys ST0 and ST1 that Upload sends.
            foreach (var (name, z) in new[] { ("00", 0.0), ("01", 3000.0) })
                new ViewPlan(document, new Level(document, Mm(z)) { Name = name });
            transaction.Commit();
        }

        private static McBuildingStorey Storey(string id, double z) => new() { EntityId = id, EntityName = id, Position = new GmPoint(0, 0, z) };
        /// <summary>
        /// The space id also becomes its spaceCode in the ARC_BSD property set; corners are in
        /// millimetres.
        /// </summary>
        private static McSpace Space(string id, string storeyId, params (double X, double Y)[] corners) =>
            new() { EntityId = id, StoreyId = storeyId, BorderPts = corners.Select(c => new Gm2dPoint { X = c.X, Y = c.Y }).ToList(),
                Psets = [new() { PSetId = "ARC_BSD", Props = [new() { Id = "spaceCode", V = id }] }] };

        // Uploads the vent design model's storeys (matched to the levels by elevation) and the spaces given.
        private void Upload(params McSpace[] spaces)
        {
            var info = connector.Link(document, "vent");
            var entities = new List<IMC3Entity> { Storey("ST0", 0), Storey("ST1", 3000) }.Concat(spaces).ToList();
            Assert.True(connector.Service<IMC3ApiService>().UploadMEPElements(info.VentDesignModelId, "spaces", true, entities, "u", out _, new OperationResult()));
        }

        private List<ModelCurve> Lines() => new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_RoomSeparationLines).OfType<ModelCurve>().ToList();

        [Fact]
        public void DownloadDrawsEachSpaceOutlineOnItsLevelAndReplacesTheLinesOfTheLastRun()
        {
            Upload(Space("SQ", "ST0", (0, 0), (3048, 0), (3048, 3048), (0, 3048)), Space("TR", "ST1", (1000, 0), (4000, 0), (1000, 2000)));

            // Two runs check that the second replaces the first run's lines rather than adding to
            // them; on failure the report's messages become the assertion text.
            for (int run = 0; run < 2; run++)
                Assert.True(connector.Run(new DownloadSpaceBoundariesCommand(), document) == Result.Succeeded, string.Join("\n", connector.Report.Result.Select(m => m.Message)));

            var lines = Lines().ToLookup(x => new MC3DataStorage(x).MC3Guid);
            // The square gives 4 lines and the triangle 3, and a total of 7 means no line of the
            // first run is left.
            Assert.Equal((4, 3, 7), (lines["SQ"].Count(), lines["TR"].Count(), Lines().Count));
            Assert.All(lines["TR"], x => Assert.Equal("01", ((Level)document.GetElement(x.LevelId)).Name));
            var starts = lines["TR"].Select(x => x.GeometryCurve.GetEndPoint(0)).ToList();
            // Each triangle corner must start some line; the line's own Z is reused, so only plan
            // position is compared.
            foreach (var (x, y) in new[] { (1000.0, 0.0), (4000.0, 0.0), (1000.0, 2000.0) })
                Assert.Contains(starts, p => p.IsAlmostEqualTo(new XYZ(Mm(x), Mm(y), p.Z)));
        }

        [Fact]
        public void DownloadWithoutProjectOrSpacesSaysSoAndDrawsNothing()
        {
            // With no design model linked the command fails; after storeys alone are uploaded it
            // fails with the no-spaces message and draws nothing.
            Assert.Equal(Result.Failed, connector.Run(new DownloadSpaceBoundariesCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_DesignModelNotSelected));

            Upload();
            Assert.Equal(Result.Failed, connector.Run(new DownloadSpaceBoundariesCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_NoSpaces));
            Assert.Empty(Lines());
        }
    }
}
