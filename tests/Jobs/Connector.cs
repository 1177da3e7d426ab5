/*
 * Builds the running program for the job tests: a cloud app on a free local port, a session signed
 * in through the configuration and sign-in flow, and a RevitConnector whose service container
 * comes from its own RegisterServices. In that container the report and revision dialogs are
 * replaced by doubles. The constructor's order matters: configuration is reset before sign-in,
 * services are registered before Replace reads them, and the session is set before
 * InitApplicationInfo. Tests then use Service, Link and Run to reach services, link documents and
 * execute commands, and Dispose stops the cloud app.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CloudStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TORLENIX.QuariLia.Common.Authentication;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Tests.SignIn;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    // The report window's service, played by a double that keeps the messages the services add.
    public sealed class ReportDouble : IReportService
    {
        /// <summary>
        /// Collects every message the program reports; StartReporting clears it, so Has sees only
        /// the messages added since the last start.
        /// </summary>
        public OperationResult Result { get; } = new();
        /// <summary>
        /// Counts ShowReport calls instead of opening a window.
        /// </summary>
        public int Shown { get; private set; }
        public void StartReporting() => Result.Clear();
        public void Append(OperationResult result) => Result.Append(result);
        public void AddMessage(ResultMessage message) => Result.Add(message);
        public void AddMessage(ResultType type, string message, int code = 0) => Result.AddResultMessage(message, code, type);
        public void AddMessage(ResultType type, string message, Element element, int code = 0) => Result.AddResultMessage(message, code, type, element);
        public bool HasErrorsOrWarnings() => !Result.IsOverallSuccess;
        public bool ContainsReference(Element element) => Result.ContainsReferences(new List<Element> { element });
        public bool ShowReport(Document document, bool showAlways = false) { Shown++; return true; }
        /// <summary>
        /// Matches by substring and skips messages whose text is null.
        /// </summary>
        public bool Has(string message) => Result.Any(m => m.Message != null && m.Message.Contains(message));
    }

    // The revision pick dialog, played by a double that picks the newest revision of each design model given.
    public sealed class RevisionPick : IDesignModelOptionService
    {
        public bool Cancel { get; set; }
        /// <summary>
        /// Returns the newest revision number, or null when cancelled, when the id is null or
        /// empty, or when the revisions call fails or returns none.
        /// </summary>
        private int? Pick(string designModelId)
        {
            if (Cancel || string.IsNullOrEmpty(designModelId)) return null;
            // Resolved at call time from the current provider, so it sees the container as Replace
            // left it.
            var api = RevitConnector.ServiceProvider.CreateScope().ServiceProvider.GetRequiredService<IMC3ApiService>();
            return api.GetRevisions(designModelId, out var revisions, true, new OperationResult()) && revisions.Count > 0
                ? revisions.Max(r => r.RevisionNumber) : null;
        }
        public int? ShowRevisionSelection(string designModelId, bool onlyPublicRevisions) => Pick(designModelId);
        public (int? ventRevision, int? pipeRevision) ShowRevisionSelection(string ventDesignModelId, string pipeDesignModelId, bool onlyPublicRevisions) =>
            (Pick(ventDesignModelId), Pick(pipeDesignModelId));
        public (int? ventRevision, int? pipeRevision, int? energyRevision) ShowRevisionSelection(string ventDesignModelId, string pipeDesignModelId, string energyDesignModelId, bool onlyPublicRevisions) =>
            (Pick(ventDesignModelId), Pick(pipeDesignModelId), Pick(energyDesignModelId));
        public (int? ventRevision, int? pipeRevision, int? energyRevision) ShowOptionalRevisionSelection(string ventDesignModelId, string pipeDesignModelId, string energyDesignModelId, bool onlyPublicRevisions) =>
            ShowRevisionSelection(ventDesignModelId, pipeDesignModelId, energyDesignModelId, onlyPublicRevisions);
        public (int? SelectedRevisionIndex1, int? SelectedRevisionIndex2, int? SelectedRevisionIndex3, int? SelectedRevisionIndex4) ShowOptionalRevisionSelection(string ventDesignModelId, string pipeDesignModelId, string electricalDesignModelId, string energyDesignModelId, bool onlyPublicRevisions) =>
            (Pick(ventDesignModelId), Pick(pipeDesignModelId), Pick(electricalDesignModelId), Pick(energyDesignModelId));
    }

    // The program as Revit starts it, signed in through the sign-in stand-in against the cloud stand-in.
    // Services come from the container RevitConnector.RegisterServices builds; only the two dialog services are replaced.
    public sealed class Connector : IDisposable
    {
        /// <summary>
        /// Resolved from the test binary's folder four levels up and put first on PATH, so any
        /// program looked up by name through PATH is found there first.
        /// </summary>
        private static readonly string Browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/browser"));
        public WebApplication App { get; }
        public string Url { get; }
        public RevitConnector Program { get; }
        public ConnectorAuthSession Session { get; }
        public ReportDouble Report { get; } = new();
        public RevisionPick Revisions { get; } = new();

        public Connector(MCApplicationId applicationId = MCApplicationId.EcoDesign)
        {
            // The StartsWith check keeps later Connector instances from prepending the same folder
            // again; the separator used is the Unix one.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Browser))
                Environment.SetEnvironmentVariable("PATH", Browser + ":" + Environment.GetEnvironmentVariable("PATH"));
            (App, Url) = CloudApp.Start("http://127.0.0.1:0");
            // Clearing the singleton's private field makes ConfigManager.Instance build a fresh
            // one for this Url, since each Connector has a new cloud app.
            typeof(ConfigManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            ConnectorAuthManager.ResetSessionService();
            var config = ConfigManager.Instance;
            config.Initialize(Url, RevitConnector.RevitVersion, RevitConnector.RevitPlatformVersion);
            var scopes = new[] { "openid", "profile", "email", "belvilix.projectonline", "belvilix.torlenix.revitconnector" };
            ConnectorAuthSession session = null;
            // Configuration, sign-in and user data are fetched in turn and stop at the first
            // failure; session is only read after sign-in has succeeded.
            Assert.True(Pump.On(pump => config.FetchConfiguration(pump, out _)
                && new ConnectorAuthManager(config.AuthUrl, new ConnectorAuthClient("YOUR_CLIENT_ID", scopes)).Login(pump, out session, out _)
                && config.FetchUserData(session.GetAccessToken(), pump, out _)));
            Session = session;

            Program = new RevitConnector();
            // The static Instance points at this program, and RegisterServices fills the static
            // ServiceProvider that Replace and Service read.
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.Instance)).SetValue(null, Program);
            typeof(RevitConnector).GetMethod("RegisterServices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Program, null);
            Replace(ServiceDescriptor.Singleton<IReportService>(Report));
            Replace(ServiceDescriptor.Singleton<IDesignModelOptionService>(Revisions));
            Program.SetAuthSession(Session);
            Assert.True(Program.InitApplicationInfo(applicationId, out _));
        }

        // Swaps one registration of the container RegisterServices built for a double.
        public void Replace(ServiceDescriptor replacement)
        {
            var provider = RevitConnector.ServiceProvider;
            // Reads the descriptor list held by the built provider through non-public members of
            // Microsoft.Extensions.DependencyInjection.
            var factory = typeof(ServiceProvider).GetProperty("CallSiteFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider);
            var descriptors = (ServiceDescriptor[])factory.GetType().GetField("_descriptors", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(factory);
            var services = new ServiceCollection();
            // Every registration of the replaced service type is dropped and the replacement is
            // added once, so resolving that type gives the double.
            foreach (var d in descriptors.Where(d => d.ServiceType != replacement.ServiceType))
                ((ICollection<ServiceDescriptor>)services).Add(d);
            ((ICollection<ServiceDescriptor>)services).Add(replacement);
            // Objects the old provider had already created are not carried over, except those
            // registered as instances.
            typeof(RevitConnector).GetProperty(nameof(RevitConnector.ServiceProvider)).SetValue(null, services.BuildServiceProvider());
        }

        /// <summary>
        /// Creates a new scope per call that is never disposed; scoped services differ between
        /// calls, while singletons do not.
        /// </summary>
        public T Service<T>() => RevitConnector.ServiceProvider.CreateScope().ServiceProvider.GetRequiredService<T>();

        // Links the document to a new cloud project with design models, as the project options job stores it.
        public RevitProjectInfo Link(Document document, params string[] disciplines)
        {
            var api = Service<IMC3ApiService>();
            var result = new OperationResult();
            // A random six-character suffix keeps project names apart; the same result collects
            // the messages of every call here.
            Assert.True(api.CreateProject(Program.Subscription.EntityId, "P" + Guid.NewGuid().ToString("N")[..6], "", null, Program.UserInformation.Id, out var project, result));
            var info = new RevitProjectInfo { ApplicationId = (int)Program.CurrentApplicationId, ProjectId = project.EntityId, ProjectName = project.Name };
            var client = new TORLENIX.QuariLia.ApiClient.Client.MC3ApiClient(ConfigManager.Instance.MC3ApiUrl, Session.GetAccessToken(), true);
            foreach (var discipline in disciplines)
            {
                // The cloud creates a design model under a team (as ProjectOptions does); one team per discipline, owned by the project.
                var team = client.PostTeamAsync(project.EntityId, discipline.ToUpperInvariant(), discipline, "", Program.UserInformation.Email).GetAwaiter().GetResult().Data;
                Assert.True(api.CreateDesignModel(project.EntityId, team.TeamId, discipline, discipline, Program.UserInformation.Email, out var model, result));
                // Only vent, pipe and elec are recorded in the info; any other name still gets a
                // design model.
                if (discipline == "vent") info.VentDesignModelId = model.EntityId;
                if (discipline == "pipe") info.PipeDesignModelId = model.EntityId;
                if (discipline == "elec") info.ElectricalDesignModelId = model.EntityId;
            }
            // Stored both in the document and in the program's current selection.
            Service<IRevitProject>().SetProjectInfo(info, document);
            Program.SetProjectInfo(document, info);
            return info;
        }

        // Runs a command the way Revit does, on the document's UI document.
        public Result Run(IExternalCommand command, Document document)
        {
            string message = null;
            // The message out-parameter and the element set are not read afterwards.
            var ui = new UIApplication(document.Application) { ActiveUIDocument = new UIDocument(document) };
            return command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        }

        /// <summary>
        /// Blocks until the cloud app has stopped.
        /// </summary>
        public void Dispose() => CloudApp.StopAsync(App).GetAwaiter().GetResult();
    }
}
