using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Resources;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    [Collection("ConfigManager")]
    public class ImportJobTests : IDisposable
    {
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        [Fact]
        public void ImportAhusWithoutLinkedProjectSaysSoAndChangesNothing()
        {
            var document = new Document();
            int before = new FilteredElementCollector(document).Count();
            Assert.Equal(Result.Failed, connector.Run(new ImportAhusCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_MissingProjectInfo));
            Assert.Equal(before, new FilteredElementCollector(document).Count());
        }
    }
}
