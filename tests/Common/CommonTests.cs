/*
 * Runs the shared configuration and API clients against a local web app from CloudApp, which is
 * started once for the class by CloudFixture. The fixture first signs in with the authorization
 * code flow with PKCE to get a bearer token. The tests then drive ConfigManager and MC3ApiService
 * against that app: configuration and user fetches, status codes on failure, creating projects,
 * teams and design models, uploads, reading entities by kind, and import files. Most tests create
 * their own design model, because the store is shared and data from earlier tests stays in it.
 */
using System.Net.Http;
using System.Security.Cryptography;
using CloudStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Extensions.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.Common
{
    /// <summary>
    /// One instance is shared by every test in CommonTests through IClassFixture and disposed after
    /// them, which stops the app.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public readonly WebApplication App;
        public readonly string Url, Token;

        /// <summary>
        /// The web app binds to port 0, so the operating system picks a free port; Url is the
        /// address it actually got.
        /// </summary>
        public CloudFixture()
        {
            (App, Url) = CloudApp.Start("http://127.0.0.1:0");
            // A constructor cannot be async, so the sign-in is waited on synchronously, and the
            // single token it returns is reused by all tests.
            Token = SignIn().GetAwaiter().GetResult();
        }

        // The authorization code flow with PKCE, as the sign-in library runs it (the stand-in redirects straight back).
        private async Task<string> SignIn()
        {
            // Redirects are turned off so that the authorize reply's Location header can be read
            // for the code, instead of the client following it to redirect_uri.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Two GUIDs in "N" format make a 64-character hex verifier, within PKCE's allowed
            // length of 43 to 128 characters.
            string verifier = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), redirect = "http://127.0.0.1:9/cb";
            // S256 challenge: SHA-256 of the ASCII verifier gives 32 bytes, which base64url
            // without padding turns into 43 characters.
            string challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
            var authorize = await http.GetAsync(QueryHelpers.AddQueryString(Url + "/auth/connect/authorize", new Dictionary<string, string>
            {
                ["client_id"] = "YOUR_CLIENT_ID", ["response_type"] = "code", ["scope"] = "openid email", ["redirect_uri"] = redirect,
                ["state"] = "s", ["code_challenge"] = challenge, ["code_challenge_method"] = "S256"
            }));
            var code = QueryHelpers.ParseQuery(authorize.Headers.Location.Query)["code"];
            // The token request sends the plain verifier, which the server can hash and compare
            // with the challenge; client_id and redirect_uri must match the authorize call.
            var token = await http.PostAsync(Url + "/auth/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["client_id"] = "YOUR_CLIENT_ID", ["code"] = code, ["redirect_uri"] = redirect, ["code_verifier"] = verifier
            }));
            // The cast gives null if the reply has no access_token, and a test using that token
            // would then fail later.
            return (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"];
        }

        public void Dispose() => CloudApp.StopAsync(App).GetAwaiter().GetResult();
    }

    /// <summary>
    /// ConfigManager.Instance is one shared object that these tests re-initialize, so the
    /// "ConfigManager" collection keeps them from running in parallel with other tests in that
    /// collection.
    /// </summary>
    [Collection("ConfigManager")]
    public class CommonTests(CloudFixture cloud) : IClassFixture<CloudFixture>
    {
        /// <summary>
        /// Without an explicit token, calls use the token the fixture signed in with.
        /// </summary>
        private MC3ApiService Api(ProjectSourceId source, string token = null) => new(cloud.Url + "/api", token ?? cloud.Token, source);

        [Fact]
        public void ConfigManagerFetchesAddressesAndUserApplications()
        {
            var config = ConfigManager.Instance;
            config.Initialize(cloud.Url + "/nothing/", "revit", "2027");
            // Where no configuration is served, FetchConfiguration is expected to return false
            // rather than throw.
            Assert.False(config.FetchConfiguration());

            config.Initialize(cloud.Url + "/", "revit", "2027");
            Assert.True(config.FetchConfiguration());
            Assert.Equal(cloud.Url + "/api", config.MC3ApiUrl);
            Assert.Equal(cloud.Url + "/auth", config.AuthUrl);

            // FetchUserData throws HttpRespException with status 401 for a token the server never
            // issued, unlike FetchConfiguration, which returns false.
            Assert.Equal(401, Assert.Throws<HttpRespException>(() => config.FetchUserData("not-issued")).StatusCode);
            Assert.True(config.FetchUserData(cloud.Token));
            Assert.True(config.IsApplicationAllowed(MCApplicationId.BelviLixEarly) && config.IsApplicationAllowed(MCApplicationId.Vent));
            Assert.False(config.IsApplicationAllowed(MCApplicationId.None));
        }

        [Fact]
        public void UserApplicationsFollowTheLatestUserReply()
        {
            var config = ConfigManager.Instance;
            config.Initialize(cloud.Url, "revit", "2027");
            // This reaches into the server's store for the last application entry of the only
            // user, so the test can switch it off directly.
            var lca = cloud.App.Services.GetRequiredService<CloudStore>().Users.Single()["applications"].Last;
            Assert.True(config.FetchUserData(cloud.Token) && config.IsLcaAllowed);
            lca["Enabled"] = false;
            try { Assert.True(config.FetchUserData(cloud.Token)); Assert.False(config.IsLcaAllowed); }
            finally { lca["Enabled"] = true; }
        }

        [Fact]
        public async Task SuccessWithoutDataIsAFailureWithItsStatus()
        {
            // A separate app is used whose user endpoint returns the JSON literal null with status
            // 200.
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using var empty = builder.Build();
            empty.MapGet("/api/mc3/user", () => Results.Content("null", "application/json"));
            await empty.StartAsync();
            var result = new OperationResult();
            // Urls.First() is read after StartAsync, when port 0 has been replaced by the real
            // port.
            Assert.False(new MC3ApiService(empty.Urls.First() + "/api", "token", ProjectSourceId.Early).GetMC3User(out var user, result));
            Assert.Null(user);
            // A 200 reply without data counts as a failure, and its status is kept as the message
            // code.
            Assert.Equal(200, result.Single().Code);
        }

        [Fact]
        public void UnauthorizedStatusReachesTheMessageCode()
        {
            var result = new OperationResult();
            Assert.False(Api(ProjectSourceId.Early, "not-issued").GetMC3User(out _, result));
            // The 401 reply is expected as a single error message carrying code 401.
            Assert.True(result.Single().IsError && result.Single().Code == 401);
        }

        [Fact]
        public void ProjectOnlineAccountIsTheDefaultSubscription()
        {
            var result = new OperationResult();
            Assert.True(Api(ProjectSourceId.Cloud).GetDefaultSubscription(out var subscription, result));
            Assert.Equal(("4711", "Project Online account"), (subscription.EntityId, subscription.Name));
        }

        /// <summary>
        /// This builds a fresh chain for the caller: user, default subscription, project, team and
        /// design model, each step using ids from the one before. Each step is asserted, so a
        /// failure stops the test at that step.
        /// </summary>
        private string CreateDesignModel(MC3ApiService api, OperationResult result, out string projectId)
        {
            Assert.True(api.GetMC3User(out var user, result));
            Assert.True(api.GetDefaultSubscription(out var subscription, result));
            Assert.True(api.CreateProject(subscription.EntityId, "Office", "", null, user.Id, out var project, result));
            Assert.True(api.CreateTeam(subscription.EntityId, "VENT", "Vent", "", user.Email, out var team, result));
            Assert.True(api.CreateDesignModel(project.EntityId, team.TeamId, "Vent model", "", user.Email, out var model, result));
            projectId = project.EntityId;
            return model.EntityId;
        }

        [Fact]
        public void FailedUploadBatchLeavesTheModelAsItWas()
        {
            var api = Api(ProjectSourceId.Early);
            var result = new OperationResult();
            string dmId = CreateDesignModel(api, result, out _);
            Assert.True(api.UploadMEPElements(dmId, "one", true, [new McVentSegment { EntityId = "D1" }], "u", out _, result));
            // A segment without an id is refused (400): the upload fails and the delete of D1 is not committed.
            Assert.False(api.UploadMEPElements(dmId, "two", true, [new McVentSegment()], "u", out _, result));
            // The store is read directly, and exactly one entity, D1, must remain in the model.
            Assert.Equal("D1", (string)Assert.Single(cloud.App.Services.GetRequiredService<CloudStore>().Entities(dmId, null, null, null))["entityId"]);
        }

        [Fact]
        public void ProjectsTeamsAndDesignModelsRoundTrip()
        {
            var api = Api(ProjectSourceId.Early);
            var result = new OperationResult();
            string dmId = CreateDesignModel(api, result, out var projectId);

            Assert.True(api.GetMC3Projects(out var projects, result));
            Assert.Contains(projects, p => p.EntityId == projectId);
            Assert.True(api.GetTeams(projectId, out var teams, result));
            Assert.Contains(teams, t => t.DisciplineId == "VENT");
            // These calls pass no OperationResult and filter design models by discipline.
            Assert.True(api.GetDesignModels(projectId, out var vent, disciplineId: "VENT"));
            Assert.True(api.GetDesignModels(projectId, out var pipe, disciplineId: "PIPE"));
            Assert.Equal(dmId, vent.Single().DmId);
            // No PIPE model exists, so the call still succeeds but returns an empty list.
            Assert.Empty(pipe);
            Assert.True(api.CreateModelHeader(dmId, "aino.designer@example.com", result));
            Assert.True(api.GetModelHeader(dmId, out var header, result));
            // The first header of a fresh design model is expected to get the id "000001".
            Assert.Equal("000001", header.EntityId);
            // Every call above succeeded, so no messages are expected in the result.
            Assert.Empty(result);
        }

        [Fact]
        public void ServiceObjectsAndCableTraysAreReadByKind()
        {
            var api = Api(ProjectSourceId.Early);
            var result = new OperationResult();
            string dmId = CreateDesignModel(api, result, out _);
            var entities = new List<object>
            {
                new McServiceSwitchboard { EntityId = "swb", UnitProps = [new McProperty { Id = "D_mm", V = 200.0 }] },
                new McServiceArea { EntityId = "area", HostUnitId = "swb" },
                new McServiceAhu { EntityId = "ahu" },
                new McCableTraySeries { EntityId = "series", EntityName = "Tray" },
                new McCableTraySegment { EntityId = "tray", SeriesId = "series" },
            };
            Assert.True(api.UpdateEntities(dmId, entities, "init", true, "aino.designer@example.com", out var count, result));
            // The count is the number of entities sent, 5 here.
            Assert.Equal(5, count);

            Assert.True(api.GetServiceSwitchboards(dmId, null, out var switchboards, result));
            Assert.True(switchboards.Single().IsCylinder());
            Assert.True(api.GetServiceAreas(dmId, null, out var areas, result));
            // With the "ahu" filter, the area hosted by "swb" is not returned.
            Assert.True(api.GetServiceAreas(dmId, "ahu", null, out var ahuAreas, result));
            Assert.Equal("swb", areas.Single().HostUnitId);
            Assert.Empty(ahuAreas);
            Assert.True(api.GetServiceAhus(dmId, 1, out var ahus, result));
            Assert.Equal("ahu", ahus.Single().EntityId);
            Assert.True(api.GetCableTraySeries(dmId, null, out var series, result));
            Assert.True(api.GetCableTraySegments(dmId, null, out var trays, result));
            Assert.Equal(("Tray", "series"), (series.Single().EntityName, trays.Single().SeriesId));
            Assert.Empty(result);
        }

        [Fact]
        public void ImportFileUploadsAndDownloads()
        {
            var api = Api(ProjectSourceId.Early);
            var result = new OperationResult();
            CreateDesignModel(api, result, out var projectId);
            byte[] data = [1, 2, 3, 4];
            Assert.True(api.UploadImportFile(projectId, "ifc", "4", "a.ifc", data, out var import, result));
            Assert.True(api.GetImportInfo(projectId, import.EntityId, out var info, result));
            Assert.Equal("a.ifc", info.OriginalFileName);
            Assert.True(api.DownloadFile(projectId, import.EntityId, out var downloaded, result));
            // The downloaded bytes must equal the four bytes uploaded.
            Assert.Equal(data, downloaded);
        }

        [Fact]
        public void RiserServiceWithASubIdIsListedUnderItWithoutChangingTheRiser()
        {
            var riser = new McRiser { Services = [new Service { ServiceId = "S1", Position = new ServicePosition { SubId = "a" } }] };
            // GetServicesAsList joins ServiceId and SubId, so "S1" plus "a" gives "S1a". It is
            // called twice to show that the first call did not change the riser, whose own service
            // id stays "S1".
            Assert.Equal("S1a", riser.GetServicesAsList().Single().ServiceId);
            Assert.Equal("S1a", riser.GetServicesAsList().Single().ServiceId);
            Assert.Equal("S1", riser.Services.Single().ServiceId);
        }
    }
}
