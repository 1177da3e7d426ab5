using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Services.Common;
using TORLENIX.RevitConnector.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Rules
{
    [Collection("ConfigManager")]
    public class ConnectorRulesTests
    {
        [Fact]
        public void GlobalIdIsTheTwentyTwoCharacterIfcCompression()
        {
            Assert.Equal("0S19MSAm5PYvEJOZ80etcC", GlobalId.Format(Guid.Parse("1c04959c-2b01-598b-9393-623200a3798c")));
        }

        [Fact]
        public void ApiPointsGoThroughTheProjectTransformBothWays()
        {
            var program = new RevitConnector();
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.Instance)).SetValue(null, program);
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.ActiveProjectTransform))
                .SetValue(program, Transform.CreateTranslation(new XYZ(-10, 0, 0)));

            var revit = new GmPoint(1000, 0, 304.8).CreateTransformedXYZ(UnitTypeId.Millimeters);
            Assert.True(revit.IsAlmostEqualTo(new XYZ(1000 / 304.8 + 10, 0, 1)));
            var back = revit.CreateTransformedPosition(XYZ.BasisX);
            Assert.Equal(1000, back.Point.X, 6);
            Assert.Equal(304.8, back.Point.Z, 6);
            Assert.Null(back.UpDirection);
        }

        [Fact]
        public void ReportCollectsMessagesUntilReportingStartsAgain()
        {
            var report = new ReportService();
            report.StartReporting();
            report.AddMessage(ResultType.Info, "read");
            Assert.False(report.HasErrorsOrWarnings());
            report.AddMessage(ResultType.Error, "failed");
            Assert.True(report.HasErrorsOrWarnings());
            report.StartReporting();
            Assert.False(report.HasErrorsOrWarnings());
        }
    }
}
