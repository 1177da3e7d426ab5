/*
 * These tests start the add-in the way Revit would and check what the connector does once it is
 * running. The first test launches a second process from a temporary copy of this assembly, in
 * which RevitHost.Main reads the add-in manifest, starts the application and prints each command
 * it finds and each load context. The test compares that output, then resolves every registered
 * non-generic service. The other tests raise DocumentOpened on the connector's handler, store and
 * remove project info, and run the About command. Each test gets a fresh Connector, which Dispose
 * releases.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;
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
    /// <summary>
    /// Tests in the same named collection never run in parallel with each other, which matters here
    /// because they read and write static state such as RevitConnector.Instance.
    /// </summary>
    [Collection("ConfigManager")]
    public class StartJobTests : IDisposable
    {
        /// <summary>
        /// Reaches the non-public instance members used below: RegisterServices, the provider's
        /// CallSiteFactory and its _descriptors field.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Connector.
        /// </summary>
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        // The add-in layout: the connector's folder, the loader in its Loader subfolder.
        private static string ConnectorFolder()
        {
            // With a base directory of ".../bin/Debug/net10.0-windows/", trimming the separator
            // and taking the parent's name gives "Debug", so the connector build is looked up
            // under the same configuration.
            var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
            // Going up four levels leaves the test project's output tree, so the connector's own
            // bin folder is reached.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../TORLENIX.RevitConnector/bin", configuration, "net10.0-windows"));
        }

        [Fact]
        public void RevitStartsTheLoaderAndFindsEveryCommandOfTheManifestAndTheContainerResolvesEveryService()
        {
            // Revit's probing holds its own API and the Loader folder, never the connector: a copy of this assembly beside RevitAPI only.
            var folder = ConnectorFolder();
            // The temporary folder stands in for Revit's install folder, so nothing from the
            // connector's output can be found by default probing.
            var revit = Directory.CreateTempSubdirectory("revit").FullName;
            // The runtimeconfig is needed for dotnet exec to start the test assembly as an
            // application, and RevitAPI is the only Revit reference placed beside it.
            foreach (var file in new[] { "TORLENIX.RevitConnector.Tests.dll", "TORLENIX.RevitConnector.Tests.runtimeconfig.json", "RevitAPI.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(revit, file));
            var manifest = Path.Combine(AppContext.BaseDirectory, "../../../../TORLENIX.RevitConnector.Loader/TORLENIX.RevitConnector.addin");
            // args[0] is the connector folder and args[1] the manifest, matching what
            // RevitHost.Main reads. Output is redirected so the test can check it.
            var run = Process.Start(new ProcessStartInfo("dotnet", ["exec", Path.Combine(revit, "TORLENIX.RevitConnector.Tests.dll"), folder, manifest]) { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            // The copy is removed before any assertion, so a failing run still leaves no temporary
            // folder behind.
            Directory.Delete(revit, true);
            // On a non-zero exit the whole output becomes the failure message.
            Assert.True(run.ExitCode == 0, output);
            // Cutting at ", Version" drops the rest of an assembly's full name, so
            // "'PresentationFramework, Version=..." compares as "'PresentationFramework".
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(", Version")[0]).ToList();
            // The first 14 lines are 1 application, 1 start-up message, 10 commands and 2
            // load-context lines, in manifest order and then context order.
            Assert.Equal(["Application TORLENIX.RevitConnector.RevitConnectorLoader",
                // the connector's OnStartup names WPF, which does not run here
                "OnStartup: Could not load file or assembly 'PresentationFramework",
                .. "ExportToLocalFile UploadIfcFile DownloadIFCFile CreateProject DeleteMEPElements DownloadFromMC3 DownloadSpaceBoundaries ImportCableTrays ImportPipingUnits ImportSwitchboards"
                    .Split(' ').Select(c => $"Command TORLENIX.RevitConnector.Commands.{c}Command_Loader"),
                // Revit loads the loader; the loader's resolver serves the connector and its libraries from the folder above
                "Default " + Path.Combine(folder, "Loader", "TORLENIX.RevitConnector.Loader.dll"),
                "RevitConnector_AsmLoadCtx " + Path.Combine(folder, "TORLENIX.RevitConnector.dll")], lines.Take(14));
            // Any further assembly loaded from the connector folder must sit in the connector's
            // own context and never in Default.
            Assert.All(lines.Skip(14), line => Assert.StartsWith("RevitConnector_AsmLoadCtx ", line));

            // Registration fills the static RevitConnector.ServiceProvider read on the next line.
            typeof(RevitConnector).GetMethod("RegisterServices", Private).Invoke(connector.Program, null);
            var provider = RevitConnector.ServiceProvider;
            // CallSiteFactory and its _descriptors field are internals of the dependency-injection
            // library's ServiceProvider, read here to list every registration.
            var factory = typeof(ServiceProvider).GetProperty("CallSiteFactory", Private).GetValue(provider);
            var descriptors = (ServiceDescriptor[])factory.GetType().GetField("_descriptors", Private).GetValue(factory);
            // A scope lets scoped registrations resolve as well as singletons and transients.
            using var scope = provider.CreateScope();
            // Open generic definitions are skipped because they cannot be resolved without type
            // arguments. Every other descriptor must resolve to non-null, so a missing dependency
            // fails here.
            Assert.All(descriptors.Where(d => !d.ServiceType.IsGenericTypeDefinition), d => Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType)));
        }

        // Revit raises DocumentOpened on the handler OnStartup subscribes.
        private void Open(Document document)
        {
            var revit = new Autodesk.Revit.ApplicationServices.ControlledApplication(document.Application);
            // Binds the program's OnDocumentOpened method by name, so the real handler runs on the
            // raised event.
            revit.DocumentOpened += (EventHandler<DocumentOpenedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<DocumentOpenedEventArgs>), connector.Program, "OnDocumentOpened");
            revit.RaiseDocumentOpened(document);
        }

        [Fact]
        public void OpeningADocumentWithStoredProjectInfoSelectsItsProject()
        {
            var document = new Document();
            // The project base point is placed 10 ft along x before the info is stored.
            BasePoint.GetProjectBasePoint(document).Position = new XYZ(10, 0, 0);
            // ApplicationId 2 is expected back below as MCApplicationId.LCA.
            connector.Service<IRevitProject>().SetProjectInfo(new RevitProjectInfo { ApplicationId = 2, ProjectId = "p-1", ProjectName = "Tower", ProjectCoordinateSystem = 2 }, document);
            Open(document);
            Assert.Equal("p-1", RevitConnector.Instance.SelectedProjectEntityId);
            Assert.Equal(QuariLia.Common.Enums.MCApplicationId.LCA, RevitConnector.Instance.CurrentApplicationId);
            // The transform's origin is the base point negated: a base point at x = 10 ft gives an
            // origin of x = -10 ft.
            Assert.True(RevitConnector.Instance.ActiveProjectTransform.Origin.IsAlmostEqualTo(new XYZ(-10, 0, 0)));
        }

        [Fact]
        public void ProjectChoiceIsStoredInTheDocumentAndDisconnectLeavesNoSelection()
        {
            var document = new Document();
            var service = connector.Service<IRevitProject>();
            // Link returns the chosen info with three named design models.
            var chosen = connector.Link(document, "vent", "pipe", "elec");
            chosen.CableTrayTypes["Ladder"] = "uid-1"; // a mapping an import saves rides along with the choice
            service.SetProjectInfo(chosen, document);
            var stored = connector.Service<IRevitProject>().GetProjectInfo(document);
            // A tuple compares every stored field in one assertion, including the cable tray
            // mapping.
            Assert.Equal((chosen.ApplicationId, chosen.ProjectId, chosen.ProjectName, chosen.VentDesignModelId, chosen.PipeDesignModelId, chosen.ElectricalDesignModelId, "uid-1"),
                (stored.ApplicationId, stored.ProjectId, stored.ProjectName, stored.VentDesignModelId, stored.PipeDesignModelId, stored.ElectricalDesignModelId, stored.CableTrayTypes.GetValueOrDefault("Ladder")));
            // After linking and storing, the running instance already selects the chosen project.
            Assert.Equal(chosen.ProjectId, RevitConnector.Instance.SelectedProjectEntityId);

            // Removing the info from the document and resetting the instance are separate steps.
            // The two null checks below need both.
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
            // With nothing stored, the current application stays EcoDesign.
            Assert.Equal(QuariLia.Common.Enums.MCApplicationId.EcoDesign, RevitConnector.Instance.CurrentApplicationId);
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            var about = (Localizations.AppName, Localizations.Message_AboutVersion + " " + RevitConnector.ApplicationVersion);
            // TaskDialog.Shown may already hold dialogs from earlier tests, so the test counts
            // before and after instead of expecting exactly one.
            int before = TaskDialog.Shown.Count(d => d == about);
            Assert.Equal(Result.Succeeded, connector.Run(new AboutCommand(), new Document()));
            Assert.Equal(before + 1, TaskDialog.Shown.Count(d => d == about));
        }
    }

    // Plays Revit in a process of its own: reads the manifest, constructs and starts the application, finds each command.
    public static class RevitHost
    {
        /// <summary>
        /// args[0] is the connector folder and args[1] the manifest path.
        /// </summary>
        public static void Main(string[] args)
        {
            foreach (var addIn in XDocument.Load(args[1]).Root.Elements("AddIn"))
            {
                // The Type attribute selects the interface checked below, for example
                // "Application" matches IExternalApplication.
                var kind = addIn.Attribute("Type").Value;
                // The manifest's backslash path loses its first segment and is rejoined under the
                // connector folder, so "a\Loader\b.dll" becomes "<folder>/Loader/b.dll".
                var path = Path.Combine(args[0], string.Join('/', addIn.Element("Assembly").Value.Split('\\').Skip(1)));
                // GetType with throwOnError set means a missing class ends the process with a
                // non-zero exit code.
                var type = Assembly.LoadFrom(path).GetType(addIn.Element("FullClassName").Value, true);
                // A line is printed only when the type implements the interface its Type names, so
                // a mismatch shows up as a missing line.
                if (type.GetInterface("Autodesk.Revit.UI.IExternal" + kind) != null)
                    Console.WriteLine(kind + " " + type.FullName);
                // Commands are only found, never run.
                if (kind != "Application")
                    continue;
                var application = (IExternalApplication)Activator.CreateInstance(type);
                // A start-up exception is printed instead of ending the process, so the test can
                // assert on its message.
                try { application.OnStartup(new UIControlledApplication(new Autodesk.Revit.ApplicationServices.ControlledApplication(null))); }
                catch (Exception e) { Console.WriteLine("OnStartup: " + e.Message); }
            }
            // Lists each load context with every assembly it holds from the connector folder.
            foreach (var context in AssemblyLoadContext.All)
                foreach (var assembly in context.Assemblies.Where(a => a.Location.StartsWith(args[0])))
                    Console.WriteLine(context.Name + " " + assembly.Location);
        }
    }
}
