// Stands in for the TORLENIX cloud on this machine: the configuration service (/configuration, /user), the sign-in
// provider (/auth, see CloudAuth) and the MC3 API (/api/mc3 and /api/pol, one in-memory CloudStore). No real accounts;
// everything lives in memory and what is served back is what was stored. Kestrel on the address given at start.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CloudStub
{
    public static class CloudApp
    {
        static readonly JsonSerializerSettings Js = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore
        };

        sealed class Req
        {
            public HttpContext C;
            public JObject User;
            public byte[] Raw = Array.Empty<byte>();
            public Dictionary<string, (string FileName, byte[] Data)> Files = new();
            public string R(string name) => (string)C.Request.RouteValues[name];
            public string Q(string name) => C.Request.Query[name].FirstOrDefault() is { Length: > 0 } s ? s : null;
            public string Email => (string)User["email"];
            public JObject Body() => Raw.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(Raw));
            public int? Rev() => Q("revision") is string s ? int.TryParse(s, out var r) ? r : throw new CloudError(400, "bad revision") : null;
            public JObject Filter() => Q("filter") is string s ? JObject.Parse(s) : null;
            public List<string> Types()
            {
                var t = C.Request.Query["types"].SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();
                return t.Count == 0 ? null : t;
            }
        }

        /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 picks a free port); baseUrl is the bound address.</summary>
        public static (WebApplication app, string baseUrl) Start(string url)
        {
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseKestrelCore().UseUrls(url);
            builder.Services.AddRoutingCore();
            var store = CloudStore.FromFile(Path.Combine(AppContext.BaseDirectory, "CloudStub.seed.json"));
            var auth = new CloudAuth(store);
            builder.Services.AddSingleton(store).AddSingleton(auth);
            var app = builder.Build();
            auth.Map(app);
            MapConfiguration(app, auth);
            MapApi(app, store, auth);
            app.Start();
            return (app, app.Urls.First().TrimEnd('/'));
        }

        public static async Task StopAsync(WebApplication app)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

        static Task Send(HttpContext c, int status, string contentType, byte[] body)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = contentType;
            return c.Response.Body.WriteAsync(body).AsTask();
        }

        static Task SendJson(HttpContext c, object value) => Send(c, 200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Js)));
        static Task SendText(HttpContext c, int status, string text) => Send(c, status, "text/plain", Encoding.UTF8.GetBytes(text));

        // The path segment is Base64 of {"platform":..,"platformversion":..}; both must be there.
        static JObject Platform(HttpContext c)
        {
            try
            {
                var p = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)c.Request.RouteValues["b64"])));
                return string.IsNullOrEmpty((string)p["platform"]) || string.IsNullOrEmpty((string)p["platformversion"]) ? null : p;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is ArgumentNullException) { return null; }
        }

        static void MapConfiguration(WebApplication app, CloudAuth auth)
        {
            app.MapGet("/configuration/{*b64}", c => Platform(c) == null ? SendText(c, 400, "invalid platform info")
                : SendJson(c, new JObject { ["AuthorityUrl"] = Base(c) + "/auth", ["MC3ApiUrl"] = Base(c) + "/api" }));

            app.MapGet("/user/{*b64}", c =>
            {
                if (Platform(c) == null) return SendText(c, 400, "invalid platform info");
                var user = auth.UserOf(c);
                if (user == null) return SendText(c, 401, "missing or unknown bearer token");
                var apps = (JArray)user["applications"].DeepClone();
                foreach (var a in apps.Children<JObject>())
                    if (((string)a["Url"])?.StartsWith("/") == true) a["Url"] = Base(c) + a["Url"];
                return SendJson(c, new JObject { ["Applications"] = apps });
            });
        }

        static void MapApi(WebApplication app, CloudStore store, CloudAuth auth)
        {
            void Api(string verb, string pattern, Func<Req, object> handler, bool polOnly = false)
            {
                foreach (var prefix in polOnly ? new[] { "pol" } : new[] { "mc3", "pol" })
                    app.MapMethods($"/api/{prefix}/{pattern}", new[] { verb }, async c =>
                    {
                        var r = new Req { C = c, User = auth.UserOf(c) };
                        if (r.User == null) { await SendText(c, 401, "missing or unknown bearer token"); return; }
                        object result;
                        try
                        {
                            if (c.Request.HasFormContentType)
                                foreach (var f in (await c.Request.ReadFormAsync()).Files)
                                {
                                    using var ms = new MemoryStream();
                                    await f.CopyToAsync(ms);
                                    r.Files[f.Name] = (f.FileName, ms.ToArray());
                                }
                            else
                            {
                                using var ms = new MemoryStream();
                                await c.Request.Body.CopyToAsync(ms);
                                r.Raw = ms.ToArray();
                            }
                            lock (store)
                            {
                                result = handler(r);
                                if (result is not byte[]) result = JsonConvert.SerializeObject(result, Js);
                            }
                        }
                        catch (CloudError e) { await SendText(c, e.Status, e.Message); return; }
                        catch (JsonException e) { await SendText(c, 400, e.Message); return; }
                        await (result is byte[] bytes ? Send(c, 200, "application/octet-stream", bytes)
                            : Send(c, 200, "application/json", Encoding.UTF8.GetBytes((string)result)));
                    });
            }

            Api("GET", "user", r => CloudStore.Pick(r.User, "email", "name", "id"));
            Api("GET", "subscriptions", r => store.Subscriptions(r.Email));
            Api("GET", "accounts", r => store.Accounts(r.Email), polOnly: true);
            Api("GET", "projects", r => store.ProjectsOf(r.Q("email") ?? r.Email));
            Api("POST", "subscriptions/{sid}/projects", r => store.CreateProject(r.R("sid"), r.Body()));
            Api("GET", "projects/{pid}/teams", r => store.TeamsOf(r.R("pid")));
            Api("POST", "subscriptions/{sid}/teams", r => store.CreateTeam(r.R("sid"), r.Body()));
            Api("POST", "projects/{pid}/designmodels", r => store.CreateDesignModel(r.R("pid"), r.Body()));
            Api("GET", "projects/{pid}/designmodels", r => store.DesignModels(r.R("pid"), r.Q("teamId"), r.Q("dcId")));
            Api("GET", "designmodels/{dm}/revisions", r => store.Revisions(r.R("dm"), string.Equals(r.Q("userNames"), "true", StringComparison.OrdinalIgnoreCase)));
            Api("GET", "designmodels/{dm}/entityclasses", r => store.EntityClasses(r.R("dm"), r.Rev()));
            Api("GET", "designmodels/{dm}/entities", r => store.Entities(r.R("dm"), r.Types(), r.Filter(), r.Rev()));
            Api("GET", "designmodels/{dm}/entities/{host}/sub", r => store.Entities(r.R("dm"), r.Types(), r.Filter(), r.Rev(),
                r.R("host"), r.Q("hostField") ?? throw new CloudError(400, "hostField missing")));
            Api("POST", "designmodels/{dm}/upsert", r => store.SingleUpsert(r.R("dm"), r.Body()));
            Api("GET", "designmodels/{dm}/attachments/{type}/{id}/{name}", r => store.Attachment(r.R("dm"), r.R("type"), r.R("id"), r.R("name"), r.Rev()));
            Api("POST", "designmodels/{dm}/transactions", r => store.BeginTransaction(r.R("dm"), r.Body()));
            Api("POST", "designmodels/{dm}/transactions/{tid}/end", r => store.EndTransaction(r.R("dm"), r.R("tid")));
            Api("POST", "designmodels/{dm}/transactions/{tid}/abort", r => store.AbortTransaction(r.R("dm"), r.R("tid")));
            Api("GET", "designmodels/{dm}/transactions/{tid}", r => store.TransactionStatus(r.R("dm"), r.R("tid")));
            Api("POST", "designmodels/{dm}/transactions/{tid}/delete", r => store.Delete(r.R("dm"), r.R("tid"), r.Body()));
            Api("POST", "designmodels/{dm}/transactions/{tid}/update", r => store.Update(r.R("dm"), r.R("tid"), r.Body()));
            Api("POST", "designmodels/{dm}/transactions/{tid}/products", r => store.UpsertProducts(r.R("dm"), r.R("tid"), r.Body()));
            Api("POST", "projects/{pid}/containers", r => store.CreateFolder(r.R("pid"), r.Body()));
            Api("POST", "folders/{fid}/containers/{type}", r =>
            {
                var field = r.Q("fieldName") ?? "data";
                var file = r.Files.TryGetValue(field, out var f) ? f : throw new CloudError(400, $"no file under form field {field}");
                return store.AddContainer(r.R("fid"), r.R("type"), field, r.Q("dataType"), r.Q("format"), file.FileName, file.Data);
            });
            Api("PUT", "folders/{fid}/containers/{type}/{cid}", r => store.UpdateContainer(r.R("fid"), r.R("type"), r.R("cid"), r.Body()));
            Api("PUT", "projects/{pid}/containers/{cid}/done", r => store.ContainerDone(r.R("pid"), r.R("cid"), r.Body()));
            Api("POST", "statistics/track", r => store.Track(r.Body()));
            Api("POST", "projects/{pid}/imports", r => store.AddImport(r.R("pid"), r.Q("fileType"), r.Q("fileSize"), r.Q("fileName"), r.Raw));
            Api("GET", "projects/{pid}/imports/{iid}", r => store.ImportInfo(r.R("pid"), r.R("iid")));
            Api("GET", "projects/{pid}/imports/{iid}/download", r => store.ImportFile(r.R("pid"), r.R("iid")));
        }
    }
}
