/*
 * These tests check the connector's smaller helpers one at a time. They cover the 22-character
 * GlobalId format and point conversion through the active project transform in both directions.
 * They also cover lookups in the product class map, the two JSON shapes of unitProps and how the
 * report resets its messages.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.ApiClient.Serialization;
using TORLENIX.RevitConnector.Enums;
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
            // A fixed GUID pins the exact 22-character output.
            Assert.Equal("0S19MSAm5PYvEJOZ80etcC", GlobalId.Format(Guid.Parse("1c04959c-2b01-598b-9393-623200a3798c")));
        }

        [Fact]
        public void ApiPointsGoThroughTheProjectTransformBothWays()
        {
            var program = new RevitConnector();
            // The static instance and its transform are set directly, since the point helpers read
            // them.
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.Instance)).SetValue(null, program);
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.ActiveProjectTransform))
                .SetValue(program, Transform.CreateTranslation(new XYZ(-10, 0, 0)));

            // 1000 mm becomes 1000/304.8 ft and 304.8 mm becomes 1 ft. With a translation of -10
            // ft set, x comes out 10 ft larger, so API points pass through the inverse transform.
            var revit = new GmPoint(1000, 0, 304.8).CreateTransformedXYZ(UnitTypeId.Millimeters);
            Assert.True(revit.IsAlmostEqualTo(new XYZ(1000 / 304.8 + 10, 0, 1)));
            // The point goes back to millimetres. No up direction is passed, so UpDirection stays
            // null.
            var back = revit.CreateTransformedPosition(XYZ.BasisX);
            Assert.Equal(1000, back.Point.X, 6);
            Assert.Equal(304.8, back.Point.Z, 6);
            Assert.Null(back.UpDirection);
        }

        [Fact]
        public void ProductClassMapLooksUpBothWaysAndMissesAreEmpty()
        {
            Assert.True(ProductClassMap.Instance.GetMC3Classification(PartClassId.pcpElbow, out var entityType, out var serviceFunction));
            // The classification found for an elbow maps back to the same part class.
            Assert.True(ProductClassMap.Instance.GetPartClassId(entityType, serviceFunction, out var partClass));
            Assert.Equal(PartClassId.pcpElbow, partClass);
            // A miss returns false and leaves the out value as pcNone.
            Assert.False(ProductClassMap.Instance.GetPartClassId("none", "none", out partClass));
            Assert.Equal(PartClassId.pcNone, partClass);
        }

        [Fact]
        public void ServiceObjectUnitPropsReadAsObjectOrList()
        {
            var converter = new McServiceObjectConverter();
            // unitProps given as an object is read into UnitProperties.
            var asObject = JsonConvert.DeserializeObject<McServiceAhu>("{\"entityId\":\"a\",\"unitProps\":{\"W_mm\":500}}", converter);
            Assert.Equal(500, asObject.UnitProperties.Width_mm);
            // The same key given as a list of id/value pairs is read into UnitProps, and
            // serializing writes it back under "unitProps".
            var asList = JsonConvert.DeserializeObject<McServiceAhu>("{\"entityId\":\"b\",\"unitProps\":[{\"id\":\"W_mm\",\"v\":400}]}", converter);
            Assert.Equal("W_mm", Assert.Single(asList.UnitProps).Id);
            Assert.Contains("\"unitProps\"", JsonConvert.SerializeObject(asList, converter));
        }

        [Fact]
        public void ReportCollectsMessagesUntilReportingStartsAgain()
        {
            var report = new ReportService();
            report.StartReporting();
            report.AddMessage(ResultType.Info, "read");
            // An Info message alone counts as neither error nor warning.
            Assert.False(report.HasErrorsOrWarnings());
            report.AddMessage(ResultType.Error, "failed");
            Assert.True(report.HasErrorsOrWarnings());
            // Starting again clears the earlier error.
            report.StartReporting();
            Assert.False(report.HasErrorsOrWarnings());
        }
    }
}
