/*
 * Drives the commands and services that reach the cloud through a fresh Connector per test,
 * checking both their results and what the cloud app's CloudStore holds afterwards. Most tests
 * call IMC3ApiService or a command's Execute directly. ProjectOptionsCommand's window is bypassed:
 * its private fields are set and its private steps invoked by reflection, with its view model
 * built without a constructor. ExportDuct builds and exports a one-duct document that the delete
 * and download tests start from.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using BrivoLin.ViewModels;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.UI.ViewModels;
using CloudStub;
using Microsoft.Extensions.DependencyInjection;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Commands;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Jobs
{
    // Jobs that talk to the cloud: sign in/out, IFC upload/download, create project, delete MEP elements, download from MC3.
    [Collection("ConfigManager")]
    public class CloudJobTests : IDisposable
    {
        private readonly Connector connector = new();
        public void Dispose() => connector.Dispose();

        /// <summary>
        /// Resolved from a new scope each time, so it uses whatever provider Connector currently
        /// holds.
        /// </summary>
        private IMC3ApiService Api => connector.Service<IMC3ApiService>();

        /// <summary>
        /// The cloud app's store, read directly to see what a call left behind without going
        /// through the API.
        /// </summary>
        private CloudStore Store => connector.App.Services.GetRequiredService<CloudStore>();

        // What LogInOutCommand does after the sign-in (the harness signs in and calls InitApplicationInfo) and after the sign-out.
        [Fact]
        public void SignInSetsUserAndDefaultSubscription_SignOutClearsTheSelection()
        {
            // Connector's constructor already signed in and called InitApplicationInfo, so the
            // user and the default subscription come from the cloud app's account.
            Assert.Equal("aino.designer@example.com", connector.Program.UserInformation.Email);
            Assert.Equal("sub-design-office", connector.Program.Subscription.EntityId);
            var document = new Document();
            var info = connector.Link(document);
            // After the project info is cleared, LoggedIn has to read it back from the document,
            // where Link stored it.
            connector.Program.ResetProjectInfo();
            connector.Program.LoggedIn(document);
            Assert.Equal(info.ProjectId, connector.Program.SelectedProjectEntityId);

            // The session is cleared before LoggedOut, as sign-out does, which leaves no project
            // selected.
            connector.Program.SetAuthSession(null);
            connector.Program.LoggedOut(document);
            Assert.Null(connector.Program.SelectedProjectEntityId);
            Assert.False(connector.Program.ProjectIsSelected);
        }

        [Fact]
        public void InitApplicationInfoRefusedByTheCloudGivesFalseAndResetsTheProjectInfo()
        {
            connector.Link(new Document());
            // Without a session the cloud answers 401; InitApplicationInfo then returns false and
            // clears the application id, the user and the project selection.
            connector.Program.SetAuthSession(null);
            Assert.False(connector.Program.InitApplicationInfo(MCApplicationId.EcoDesign, out var result));
            Assert.Contains(result, m => m.Code == 401);
            Assert.Equal(MCApplicationId.None, connector.Program.CurrentApplicationId);
            Assert.Null(connector.Program.UserInformation);
            Assert.False(connector.Program.ProjectIsSelected);
        }

        // What UploadIfcFileCommand does after its file dialog: upload the bytes, then poll the import until it is ready.
        private ImportInfo UploadIfc(string projectId, byte[] bytes)
        {
            Assert.True(Api.UploadImportFile(projectId, "ifc", bytes.Length.ToString(), "house.ifc", bytes, out var import, new OperationResult()));
            // At most 120 status reads. An import that is ready right after upload needs none, and
            // one that never becomes ready fails the next assertion.
            for (var polls = 0; import.Status != "ready" && polls < 120; polls++)
                Assert.True(Api.GetImportInfo(projectId, import.EntityId, out import, new OperationResult()));
            Assert.Equal("ready", import.Status);
            return import;
        }

        /// <summary>
        /// A minimal STEP file with empty header and data sections, enough for the upload.
        /// </summary>
        private static readonly byte[] Ifc = "ISO-10303-21;\nHEADER;ENDSEC;\nDATA;ENDSEC;\nEND-ISO-10303-21;"u8.ToArray();

        [Fact]
        public void UploadIfcFileLeavesTheFileInTheProjectReady()
        {
            var info = connector.Link(new Document());
            var import = UploadIfc(info.ProjectId, Ifc);
            Assert.Equal("house.ifc", import.OriginalFileName);
            // The store keeps the file under the import's entity id, byte for byte.
            Assert.Equal(Ifc, Store.Files[import.EntityId]);
        }

        [Fact]
        public void UploadIfcFileToAProjectTheCloudDoesNotKnowFailsWithItsMessage()
        {
            var result = new OperationResult();
            Assert.False(Api.UploadImportFile("no-such-project", "ifc", "3", "a.ifc", new byte[3], out var import, result));
            Assert.Null(import);
            Assert.Contains(result, m => m.Code == 404);
            // A 404 from the cloud must leave no import record behind.
            Assert.Empty(Store.Imports);
        }

        [Fact]
        public void DownloadIfcFileGivesTheUploadedBytes()
        {
            var info = connector.Link(new Document());
            var import = UploadIfc(info.ProjectId, Ifc);
            Assert.True(Api.DownloadFile(info.ProjectId, import.EntityId, out var bytes, new OperationResult()));
            Assert.Equal(Ifc, bytes);
        }

        [Fact]
        public void DownloadIfcFileOfAnUnknownImportFailsWithItsMessage()
        {
            var info = connector.Link(new Document());
            var result = new OperationResult();
            // An unknown import id gives false, null bytes and the cloud's 404.
            Assert.False(Api.DownloadFile(info.ProjectId, "no-such-import", out var bytes, result));
            Assert.Null(bytes);
            Assert.Contains(result, m => m.Code == 404);
        }

        [Fact]
        public void CreateProjectNamesTheProjectAfterTheDocument()
        {
            // The expected project name is the file name without folder or extension.
            var document = new Document { PathName = "/tmp/models/Harbour House.rvt" };
            Assert.Equal(Result.Succeeded, connector.Run(new CreateProjectCommand(), document));
            Assert.True(Api.GetMC3Projects(out var projects, new OperationResult()));
            var project = Assert.Single(projects, p => p.Name == "Harbour House");
            Assert.True(connector.Report.Has($"Project created: Harbour House ({project.EntityId})"));
            // The success message reaches exactly one shown report.
            Assert.Equal(1, connector.Report.Shown);
        }

        // A sign-in on a document linked to no project sets no user nor subscription (LogInOutCommand.InitApplicationInfo).
        [Fact]
        public void CreateProjectRightAfterAPlainSignInFetchesTheSubscription_WithoutSignInItSaysSo()
        {
            // Clearing user, subscription and application id reproduces the state after such a
            // sign-in; without a session the command cannot fetch them and fails.
            connector.Program.SetUserAndSubscription(null, null);
            connector.Program.CurrentApplicationId = MCApplicationId.None;
            var document = new Document { PathName = "/tmp/models/Harbour House.rvt" };
            connector.Program.SetAuthSession(null);
            Assert.Equal(Result.Failed, connector.Run(new CreateProjectCommand(), document));
            Assert.True(connector.Report.Has(Localizations.Error_UserInfoMissing));
            Assert.Empty(Store.Projects);

            // With the session restored, the command fetches the subscription itself and creates
            // the project under it.
            connector.Program.SetAuthSession(connector.Session);
            Assert.Equal(Result.Succeeded, connector.Run(new CreateProjectCommand(), document));
            var project = Assert.Single(Store.Projects);
            Assert.Equal("Harbour House", (string)project["name"]);
            Assert.Equal(connector.Program.Subscription.EntityId, (string)project["subscriptionId"]);
        }

        // ProjectOptionsCommand opens its window (WPF) in ExecuteCommand: its callbacks and the step after OK run as the window calls them.
        private ProjectOptionsCommand OptionsCommand(Document document, object selection = null)
        {
            // Fills the private fields that ExecuteCommand would fill; selection plays the main
            // view model and stays null when the step does not read it.
            var command = new ProjectOptionsCommand();
            foreach (var (name, value) in new (string, object)[] { ("MC3Service", Api), ("revitProjectService", connector.Service<IRevitProject>()),
                         ("reportService", connector.Report), ("mainVM", selection) })
                typeof(ProjectOptionsCommand).GetField(name, Private).SetValue(command, value);
            // ActiveDocument is declared on BaseCommand, so it is looked up there with any
            // visibility.
            typeof(BaseCommand).GetProperty("ActiveDocument", Private | BindingFlags.Public).SetValue(command, document);
            return command;
        }

        /// <summary>
        /// Invokes a non-public instance method by name; the name must not be overloaded, or
        /// GetMethod throws AmbiguousMatchException.
        /// </summary>
        private static object Step(object command, string name, params object[] args) => command.GetType().GetMethod(name, Private).Invoke(command, args);

        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // The window's choices; its constructor builds WPF collection views, so only the values the command reads are set.
        private static ProjectOptionsWindowVM Choices(Dictionary<string, object> values)
        {
            // GetUninitializedObject runs no constructor, so every field except values keeps its
            // default.
            var vm = (ProjectOptionsWindowVM)RuntimeHelpers.GetUninitializedObject(typeof(ProjectOptionsWindowVM));
            typeof(VMBase).GetField("values", Private).SetValue(vm, values);
            return vm;
        }

        [Fact]
        public void ProjectOptionsListsTheElectricalDesignModelAndStoresTheChosenOne()
        {
            var document = new Document();
            var info = connector.Link(document, "vent", "elec");
            // Of the vent and elec design models, only the ELEC discipline's model is listed, and
            // it is marked selected.
            var models = (List<SimpleItemVM>)Step(OptionsCommand(document), "GetDesignModels", info.ProjectId, "ELEC");
            var electrical = Assert.Single(models);
            Assert.Equal(info.ElectricalDesignModelId, electrical.Text2);
            Assert.True(electrical.IsSelected);

            // Removing the stored info first means the electrical model id read back can only come
            // from ConnectToMC3Project.
            connector.Service<IRevitProject>().RemoveProjectInfo(document);
            // The chosen project carries the application id as its Role, and the origin choice
            // uses index 0.
            Step(OptionsCommand(document, Choices(new()
            {
                ["SelectedProject"] = new SimpleItemVM(info.ProjectName, info.ProjectId) { Role = (int)MCApplicationId.BelviLixEarly },
                ["SelectedElectricalDesignModel"] = electrical, ["SelectedOrigin"] = new SimpleItemVM("shared", 0)
            })), "ConnectToMC3Project");
            Assert.Equal(info.ElectricalDesignModelId, connector.Service<IRevitProject>().GetProjectInfo(document).ElectricalDesignModelId);
        }

        // In a shared model whose stored project info another user holds, the new choice is the one read back.
        [Fact]
        public void ProjectInfoChosenWhileAnotherUserHoldsItsStorageIsReadBack()
        {
            var document = new Document { PathName = $"/tmp/Shared{Guid.NewGuid():N}.rvt" };
            var service = connector.Service<IRevitProject>();
            service.SetProjectInfo(new RevitProjectInfo { ProjectId = "old" }, document);
            // Marking the model workshared and its project storage checked out by another user
            // after the first write sets up the case the second write must handle.
            document.IsWorkshared = true;
            document.DataStorageByName(RevitProjectInfoStorage.ProjectDataStorageName).CheckedOutBy = "colleague";

            service.SetProjectInfo(new RevitProjectInfo { ProjectId = "new" }, document);
            Assert.Equal("new", service.GetProjectInfo(document).ProjectId);
            service.RemoveProjectInfo(document);
        }

        // Picking a cloud project points the dialog's own calls at the cloud API, as the program's (CurrentProjectSource).
        [Fact]
        public void ProjectOptionsPickingACloudProjectSendsTheDialogsCallsToTheCloud()
        {
            var command = OptionsCommand(new Document());
            // After the switch, the service held in MC3Service must return the same default
            // subscription the program holds.
            Assert.True((bool)Step(command, "UpdateApplicationInfo", MCApplicationId.BelviLixCloud));
            var service = (IMC3ApiService)typeof(ProjectOptionsCommand).GetField("MC3Service", Private).GetValue(command);
            Assert.True(service.GetDefaultSubscription(out var subscription, new OperationResult()));
            Assert.Equal("4711", subscription.EntityId);
            Assert.Equal(connector.Program.Subscription.EntityId, subscription.EntityId);
        }

        [Fact]
        public void CreateProjectInASubscriptionTheCloudDoesNotKnowReportsItsMessage()
        {
            // Keeps the signed-in user but points at a subscription the cloud has no record of;
            // the cloud's message, which names it, has to reach the report.
            connector.Program.SetUserAndSubscription(connector.Program.UserInformation, new Subscription { EntityId = "sub-gone" });
            var document = new Document { PathName = "/tmp/models/Harbour House.rvt" };
            Assert.Equal(Result.Failed, connector.Run(new CreateProjectCommand(), document));
            Assert.True(connector.Report.Has("sub-gone"));
            Assert.Empty(Store.Projects);
        }

        // A linked document with one supply duct, exported to its ventilation design model as the export MEP job does.
        private (Document, RevitProjectInfo, Duct) ExportDuct()
        {
            // Revit units are feet: the duct runs 10 ft (3048 mm) along X at a height of 3 ft,
            // with a diameter of 0.5 ft.
            var document = new Document { PathName = "/tmp/models/Plant.rvt" };
            using (var transaction = new Transaction(document, "duct"))
            {
                transaction.Start();
                var level = new Level(document, 0);
                var systemType = new MechanicalSystemType(document, MEPSystemClassification.SupplyAir);
                var ductType = new DuctType(document, ConnectorProfileType.Round);
                var duct = Duct.Create(document, systemType.Id, ductType.Id, level.Id, new XYZ(0, 0, 3), new XYZ(10, 0, 3));
                duct.Diameter = 0.5;
                transaction.Commit();
            }
            var info = connector.Link(document, "vent");
            var options = new ExportToMC3Options { DisciplineId = DisciplineId.Ventilation, DesignModelId = info.VentDesignModelId, RevisionDescription = "r1" };
            // Export data is extracted first and then sent; a null return from ExportToTORLENIX
            // fails the test.
            var data = connector.Service<IExtractMEPDataForMC3Service>().ExtractExportData(document, options, true);
            Assert.NotNull(connector.Service<IExportMEPToMC3Service>().ExportToTORLENIX(document, data));
            // The duct is looked up again from the document instead of being carried out of the
            // transaction block.
            return (document, info, new FilteredElementCollector(document).OfClass(typeof(Duct)).Cast<Duct>().Single());
        }

        [Fact]
        public void DeleteMepElementsRemovesTheExportedDuctAtANewRevision()
        {
            var (document, info, duct) = ExportDuct();
            Assert.Equal(Result.Succeeded, connector.Run(new DeleteMEPElementsCommand(), document));
            Assert.True(connector.Report.Has("Deleted elements: 2"));
            // The current revision (null) no longer holds the duct, while revision 1 still does,
            // so the deletion is stored as a new revision.
            Assert.True(Api.GetEntitiesFromDesignModel(info.VentDesignModelId, null, null, out var now, new OperationResult()));
            Assert.Empty(now);
            Assert.True(Api.GetEntitiesFromDesignModel(info.VentDesignModelId, null, 1, out var before, new OperationResult()));
            Assert.Contains(before, e => e.EntityId == duct.GetElementExportId());
        }

        [Fact]
        public void DeleteMepElementsWithoutLinkedProjectSaysSo()
        {
            // A document with no stored project info fails, and the message is shown in one
            // report.
            Assert.Equal(Result.Failed, connector.Run(new DeleteMEPElementsCommand(), new Document()));
            Assert.True(connector.Report.Has(Localizations.Error_DesignModelNotSelected));
            Assert.Equal(1, connector.Report.Shown);
        }

        // DownloadFromMC3Command names its save dialog, so it is tested from the read it makes before the dialog.
        [Fact]
        public void DownloadFromMc3GivesTheExportedEntities()
        {
            var (document, info, duct) = ExportDuct();
            Assert.True(Api.GetEntitiesFromDesignModel(info.VentDesignModelId, null, null, out var entities, new OperationResult()));
            var segment = Assert.IsType<McVentSegment>(Assert.Single(entities, e => e.EntityId == duct.GetElementExportId()));
            // The segment's network is the duct's mechanical system, matched by export id.
            Assert.Equal(duct.MEPSystem.GetElementExportId(), segment.NetworkId);
            // The 10 ft duct comes back as 3048 mm, compared to three decimal places.
            Assert.Equal(3048, segment.Dimensions.Length.Value, 3);
        }
    }
}
