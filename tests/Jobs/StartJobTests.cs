using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    [Collection("ConfigManager")]
    public class StartJobTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        // The add-in layout: the connector's folder, the loader in its Loader subfolder.
        private static string ConnectorFolder()
        {
            var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../004_TORLENIXRevitConnector/bin", configuration, "net10.0-windows"));
        }

        [Fact]
        public void LoaderServesTheConnectorFolderAndTheContainerResolvesEveryService()
        {
            var folder = ConnectorFolder();
            var loaderAssembly = Assembly.LoadFrom(Path.Combine(folder, "Loader", "TORLENIX.RevitConnector.Loader.dll"));
            var loader = Activator.CreateInstance(loaderAssembly.GetType("TORLENIX.RevitConnector.RevitConnectorLoader"));
            var isolator = loader.GetType().GetField("asmIsolator", Private).GetValue(loader);
            var resolve = isolator.GetType().GetMethod("HandleAssemblyResolve", Private);
            try
            {
                foreach (var name in new[] { "TORLENIX.RevitConnector", "TORLENIX.QuariLia.Common" })
                {
                    var assembly = (Assembly)resolve.Invoke(isolator, [null, new ResolveEventArgs(name, loaderAssembly)]);
                    Assert.Equal(Path.Combine(folder, name + ".dll"), assembly.Location);
                    Assert.Equal("RevitConnector_AsmLoadCtx", AssemblyLoadContext.GetLoadContext(assembly).Name);
                }
            }
            finally { isolator.GetType().GetMethod("Close").Invoke(isolator, null); }

            typeof(RevitConnector).GetMethod("RegisterServices", Private).Invoke(connector.Program, null);
            var provider = RevitConnector.ServiceProvider;
            var factory = typeof(ServiceProvider).GetProperty("CallSiteFactory", Private).GetValue(provider);
            var descriptors = (ServiceDescriptor[])factory.GetType().GetField("_descriptors", Private).GetValue(factory);
            using var scope = provider.CreateScope();
            Assert.All(descriptors.Where(d => !d.ServiceType.IsGenericTypeDefinition), d => Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType)));
        }

        // Revit raises DocumentOpened on the handler OnStartup subscribes.
        private void Open(Document document)
        {
            var revit = new Autodesk.Revit.ApplicationServices.ControlledApplication(document.Application);
            revit.DocumentOpened += (EventHandler<DocumentOpenedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<DocumentOpenedEventArgs>), connector.Program, "OnDocumentOpened");
            revit.RaiseDocumentOpened(document);
        }

        [Fact]
        public void OpeningADocumentWithStoredProjectInfoSelectsItsProject()
        {
            var document = new Document();
            BasePoint.GetProjectBasePoint(document).Position = new XYZ(10, 0, 0);
            connector.Service<IRevitProject>().SetProjectInfo(new RevitProjectInfo { ApplicationId = 2, ProjectId = "p-1", ProjectName = "Tower", ProjectCoordinateSystem = 2 }, document);
            Open(document);
            Assert.Equal("p-1", RevitConnector.Instance.SelectedProjectEntityId);
            Assert.Equal(QuariLia.Common.Enums.MCApplicationId.LCA, RevitConnector.Instance.CurrentApplicationId);
            Assert.True(RevitConnector.Instance.ActiveProjectTransform.Origin.IsAlmostEqualTo(new XYZ(-10, 0, 0)));
        }

        [Fact]
        public void ProjectChoiceIsStoredInTheDocumentAndDisconnectLeavesNoSelection()
        {
            var document = new Document();
            var service = connector.Service<IRevitProject>();
            var chosen = connector.Link(document, "vent", "pipe", "elec");
            chosen.CableTrayTypes["Ladder"] = "uid-1"; // a mapping an import saves rides along with the choice
            service.SetProjectInfo(chosen, document);
            var stored = connector.Service<IRevitProject>().GetProjectInfo(document);
            Assert.Equal((chosen.ApplicationId, chosen.ProjectId, chosen.ProjectName, chosen.VentDesignModelId, chosen.PipeDesignModelId, chosen.ElectricalDesignModelId, "uid-1"),
                (stored.ApplicationId, stored.ProjectId, stored.ProjectName, stored.VentDesignModelId, stored.PipeDesignModelId, stored.ElectricalDesignModelId, stored.CableTrayTypes.GetValueOrDefault("Ladder")));
            Assert.Equal(chosen.ProjectId, RevitConnector.Instance.SelectedProjectEntityId);

            service.RemoveProjectInfo(document);
            RevitConnector.Instance.ResetProjectInfo();
            Assert.Null(service.GetProjectInfo(document));
            Assert.Null(RevitConnector.Instance.SelectedProjectEntityId);
        }

        [Fact]
        public void OpeningADocumentWithoutProjectInfoSelectsNothingAndKeepsTheApplication()
        {
            Open(new Document());
            Assert.Null(RevitConnector.Instance.SelectedProjectEntityId);
            Assert.Equal(QuariLia.Common.Enums.MCApplicationId.EcoDesign, RevitConnector.Instance.CurrentApplicationId);
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            var about = (Localizations.AppName, Localizations.Message_AboutVersion + " " + RevitConnector.ApplicationVersion);
            int before = TaskDialog.Shown.Count(d => d == about);
            Assert.Equal(Result.Succeeded, connector.Run(new AboutCommand(), new Document()));
            Assert.Equal(before + 1, TaskDialog.Shown.Count(d => d == about));
        }
    }
}
