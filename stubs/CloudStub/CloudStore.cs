// Stands in for the TORLENIX cloud (configuration service, sign-in, MC3 API): the in-memory store behind the MC3 API
// replacement. No real accounts: users, subscriptions, accounts and sign-in clients come from CloudStub.seed.json;
// everything else is what clients posted, kept in memory and served back as stored (entities versioned by revision).
using Newtonsoft.Json.Linq;

namespace CloudStub
{
    /// <summary>
    /// Backs the stub's MC3 API with in-memory lists and, per design model, a revision log plus a
    /// history for each entity key of (revision, state) pairs, where a null state means deleted.
    /// Commit numbers a revision as the count plus one and appends each changed key's state. View
    /// rebuilds any revision by taking, for each key, the last state at or below it, so revision 0
    /// is empty. SingleUpsert commits straight away, while a transaction collects its writes until
    /// EndTransaction commits them as one revision. Lookups that fail throw CloudError with an HTTP
    /// status.
    /// </summary>
    public sealed class CloudError : Exception
    {
        public int Status { get; }
        public CloudError(int status, string message) : base(message) { Status = status; }
    }

    public sealed class CloudStore
    {
        sealed class Model
        {
            public JObject Info;
            public List<JObject> Revisions = new();
            public Dictionary<string, List<(int Rev, JObject Obj)>> History = new();
        }

        sealed class Tx
        {
            public string Id, DmId, Status = "open";
            public JObject Request;
            public Dictionary<string, JObject> Changes = new();
        }

        readonly Dictionary<string, Model> models = new();
        readonly Dictionary<string, Tx> txs = new();

        public JObject Seed { get; }
        public List<JObject> Projects { get; } = new();
        public List<JObject> Teams { get; } = new();
        public List<JObject> Folders { get; } = new();
        public List<JObject> Containers { get; } = new();
        public List<JObject> Imports { get; } = new();
        public List<JObject> Statistics { get; } = new();
        public Dictionary<string, byte[]> Files { get; } = new();

        public CloudStore(JObject seed) { Seed = seed; }

        public static CloudStore FromFile(string path) => new(JObject.Parse(File.ReadAllText(path)));

        static CloudError Err(int status, string message) => new(status, message);
        static string NewId() => Guid.NewGuid().ToString();
        static string S(JObject o, string name) => (string)o?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        static JToken T(JObject o, string name) => o?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        static List<JObject> Arr(JObject o, string name) => (T(o, name) as JArray)?.Children<JObject>().ToList() ?? new();

        public static JObject Pick(JObject o, params string[] names)
        {
            var r = new JObject();
            foreach (var n in names)
                if (o[n] != null && o[n].Type != JTokenType.Null) r[n] = o[n].DeepClone();
            return r;
        }

        // Seed: users, subscriptions and accounts; a subscription or account lists its members' emails.
        public IEnumerable<JObject> Users => Seed["users"].Children<JObject>();
        public JObject UserById(string id) => Users.FirstOrDefault(u => (string)u["id"] == id);
        public IEnumerable<JObject> Clients => Seed["clients"].Children<JObject>();

        static bool Member(JObject owner, string email) =>
            owner["users"] is JArray a && a.Any(x => string.Equals((string)x, email, StringComparison.OrdinalIgnoreCase));
        IEnumerable<JObject> Owners => Seed["subscriptions"].Children<JObject>().Concat(Seed["accounts"].Children<JObject>());
        static string OwnerId(JObject o) => (string)(o["entityId"] ?? o["id"]);
        JObject Owner(string id) => Owners.FirstOrDefault(o => OwnerId(o) == id);

        public List<JObject> Subscriptions(string email) => Seed["subscriptions"].Children<JObject>().Where(s => Member(s, email))
            .Select(s => { var r = Pick(s, "entityId", "name", "isDefault"); r["entityType"] = "subscription"; return r; }).ToList();

        public List<JObject> Accounts(string email) =>
            Seed["accounts"].Children<JObject>().Where(a => Member(a, email)).Select(a => Pick(a, "id", "name")).ToList();

        // Projects, teams and design models.
        static readonly string[] ProjectFields = { "entityId", "name", "description", "subscriptionId" };
        static readonly string[] TeamFields = { "teamId", "disciplineId", "name", "description" };

        JObject Project(string id) => Projects.FirstOrDefault(p => (string)p["entityId"] == id) ?? throw Err(404, $"project {id} not found");

        public List<JObject> ProjectsOf(string email) => Projects
            .Where(p => Owner((string)p["subscriptionId"]) is JObject o && Member(o, email)).Select(p => Pick(p, ProjectFields)).ToList();

        public JObject CreateProject(string subscriptionId, JObject body)
        {
            if (Owner(subscriptionId) == null) throw Err(404, $"subscription {subscriptionId} not found");
            var id = string.IsNullOrEmpty(S(body, "id")) ? NewId() : S(body, "id");
            if (Projects.Any(p => (string)p["entityId"] == id)) throw Err(409, $"project {id} exists");
            var p = new JObject { ["entityId"] = id, ["name"] = S(body, "name"), ["description"] = S(body, "description"),
                ["subscriptionId"] = subscriptionId, ["userId"] = S(body, "userId") };
            Projects.Add(p);
            return Pick(p, ProjectFields);
        }

        // A team belongs to the subscription (or project) it was posted under; a project's teams are those of the project and its subscription.
        public JObject CreateTeam(string ownerId, JObject body)
        {
            if (Owner(ownerId) == null && !Projects.Any(p => (string)p["entityId"] == ownerId)) throw Err(404, $"subscription {ownerId} not found");
            var t = new JObject { ["teamId"] = NewId(), ["disciplineId"] = S(body, "disciplineId"), ["name"] = S(body, "name"),
                ["description"] = S(body, "description"), ["ownerId"] = ownerId, ["user"] = S(body, "user") };
            Teams.Add(t);
            return Pick(t, TeamFields);
        }

        public List<JObject> TeamsOf(string projectId)
        {
            var p = Project(projectId);
            return Teams.Where(t => (string)t["ownerId"] == projectId || (string)t["ownerId"] == (string)p["subscriptionId"])
                .Select(t => Pick(t, TeamFields)).ToList();
        }

        public JObject CreateDesignModel(string projectId, JObject body)
        {
            Project(projectId);
            var team = Teams.FirstOrDefault(t => (string)t["teamId"] == S(body, "teamId")) ?? throw Err(400, $"team {S(body, "teamId")} not found");
            var dm = new JObject { ["entityId"] = NewId(), ["name"] = S(body, "name"), ["description"] = S(body, "description"),
                ["teamId"] = team["teamId"], ["dcId"] = team["disciplineId"], ["projectId"] = projectId, ["user"] = S(body, "user") };
            models[(string)dm["entityId"]] = new Model { Info = dm };
            return Pick(dm, "entityId", "name", "description");
        }

        public List<JObject> DesignModels(string projectId, string teamId, string dcId)
        {
            Project(projectId);
            return models.Values.Select(m => m.Info).Where(i => (string)i["projectId"] == projectId
                    && (teamId == null || (string)i["teamId"] == teamId) && (dcId == null || (string)i["dcId"] == dcId))
                .Select(i => new JObject { ["dmId"] = i["entityId"], ["name"] = i["name"], ["teamId"] = i["teamId"], ["dcId"] = i["dcId"] })
                .ToList();
        }

        Model Dm(string dmId) => models.TryGetValue(dmId, out var m) ? m : throw Err(404, $"design model {dmId} not found");

        public List<JObject> Revisions(string dmId, bool userNames) => Dm(dmId).Revisions.Select(r =>
        {
            var c = (JObject)r.DeepClone();
            var u = userNames ? Users.FirstOrDefault(x => string.Equals((string)x["email"], (string)r["user"], StringComparison.OrdinalIgnoreCase)) : null;
            if (u != null) c["user"] = u["name"];
            return c;
        }).ToList();

        // Entities: keyed by entityType + entityId; each revision appends the new state (null = deleted).
        static string Key(JObject e)
        {
            string type = (string)e["entityType"], id = (string)e["entityId"];
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(id)) throw Err(400, "entity without entityType or entityId");
            return type + "\n" + id;
        }

        static Dictionary<string, JObject> View(Model m, int? revision)
        {
            int rev = revision ?? m.Revisions.Count;
            if (rev < 0 || rev > m.Revisions.Count) throw Err(404, $"revision {rev} not found");
            var view = new Dictionary<string, JObject>();
            foreach (var (key, history) in m.History)
            {
                var last = history.LastOrDefault(h => h.Rev <= rev);
                if (last.Obj != null) view[key] = last.Obj;
            }
            return view;
        }

        static bool Matches(JObject e, JObject filter) => filter == null || filter.Properties().All(p =>
            p.Value is JObject op && op["$in"] is JArray any
                ? e[p.Name] != null && any.Any(v => JToken.DeepEquals(v, e[p.Name]))
                : JToken.DeepEquals(p.Value, e[p.Name] ?? JValue.CreateNull()));

        public List<JObject> Entities(string dmId, List<string> types, JObject filter, int? revision, string hostId = null, string hostField = null) =>
            View(Dm(dmId), revision).Values.Where(e => (types == null || types.Contains((string)e["entityType"])) && Matches(e, filter)
                && (hostField == null || (e[hostField] as JValue)?.ToString() == hostId)).ToList();

        public List<string> EntityClasses(string dmId, int? revision) =>
            View(Dm(dmId), revision).Values.Select(e => (string)e["entityType"]).Distinct().ToList();

        // An attachment travels inside its entity: "attachments": { "<name>": "<base64>" }.
        public byte[] Attachment(string dmId, string type, string id, string name, int? revision)
        {
            var e = View(Dm(dmId), revision).GetValueOrDefault(type + "\n" + id) ?? throw Err(404, $"entity {type}/{id} not found");
            return e["attachments"]?[name] is JValue v ? Convert.FromBase64String((string)v) : throw Err(404, $"attachment {name} not found");
        }

        static int Commit(Model m, Dictionary<string, JObject> changes, JObject request)
        {
            int rev = m.Revisions.Count + 1;
            foreach (var (key, obj) in changes)
            {
                if (!m.History.TryGetValue(key, out var h)) m.History[key] = h = new();
                h.Add((rev, obj));
            }
            m.Revisions.Add(new JObject { ["revisionNumber"] = rev, ["description"] = S(request, "revisionDescription"),
                ["isPublic"] = (bool?)T(request, "isPublic") ?? false, ["user"] = S(request, "user"), ["timestamp"] = DateTime.UtcNow.ToString("o") });
            return rev;
        }

        public JObject SingleUpsert(string dmId, JObject body)
        {
            var m = Dm(dmId);
            var current = View(m, null);
            var changes = new Dictionary<string, JObject>();
            List<JObject> inserted = Arr(body, "insertedElements"), upserted = Arr(body, "upsertedElements"), deleted = Arr(body, "deletedElements");
            foreach (var e in inserted.Concat(upserted)) changes[Key(e)] = e;
            int deletedCount = 0;
            foreach (var e in deleted)
                if (current.ContainsKey(Key(e)) || changes.ContainsKey(Key(e))) { changes[Key(e)] = null; deletedCount++; }
            Commit(m, changes, body);
            return new JObject { ["inserted"] = inserted.Count, ["updated"] = upserted.Count, ["deleted"] = deletedCount };
        }

        // Transactions: writes are kept on the transaction and become one new revision when it ends.
        public string BeginTransaction(string dmId, JObject body)
        {
            Dm(dmId);
            var t = new Tx { Id = NewId(), DmId = dmId, Request = body };
            txs[t.Id] = t;
            return t.Id;
        }

        Tx Transaction(string dmId, string tid) =>
            txs.TryGetValue(tid, out var t) && t.DmId == dmId ? t : throw Err(404, $"transaction {tid} not found");

        Tx Open(string dmId, string tid)
        {
            var t = Transaction(dmId, tid);
            return t.Status == "open" ? t : throw Err(409, $"transaction {tid} is {t.Status}");
        }

        public bool EndTransaction(string dmId, string tid)
        {
            var t = Open(dmId, tid);
            Commit(Dm(dmId), t.Changes, t.Request);
            t.Status = "ended";
            return true;
        }

        public JObject AbortTransaction(string dmId, string tid)
        {
            var t = Transaction(dmId, tid);
            bool aborted = t.Status == "open";
            if (aborted) t.Status = "aborted";
            return new JObject { ["transactionId"] = tid, ["aborted"] = aborted };
        }

        public JObject TransactionStatus(string dmId, string tid) =>
            new() { ["transactionId"] = tid, ["status"] = Transaction(dmId, tid).Status };

        public int Delete(string dmId, string tid, JObject body)
        {
            var t = Open(dmId, tid);
            var types = (T(body, "entityTypes") as JArray)?.Select(x => (string)x).ToHashSet() ?? new();
            var current = View(Dm(dmId), null);
            foreach (var (key, obj) in t.Changes) current[key] = obj;
            var gone = current.Where(kv => kv.Value != null && types.Contains((string)kv.Value["entityType"])).Select(kv => kv.Key).ToList();
            foreach (var key in gone) t.Changes[key] = null;
            return gone.Count;
        }

        public int Update(string dmId, string tid, JObject body)
        {
            var t = Open(dmId, tid);
            var entities = Arr(body, "entities");
            foreach (var e in entities) t.Changes[Key(e)] = e;
            return entities.Count;
        }

        public JObject UpsertProducts(string dmId, string tid, JObject body)
        {
            Update(dmId, tid, body);
            var data = Arr(body, "entities").Where(e => e["productData"] is JObject).Select(e => new JObject
            {
                ["entityId"] = e["entityId"], ["entityType"] = e["entityType"], ["familyCode"] = e["productData"]["familyCode"],
                ["permalink"] = e["productData"]["permaLink"] ?? e["productData"]["permalink"]
            });
            return new JObject { ["updatedProductData"] = new JArray(data) };
        }

        // Containers: a header (folder) per project and name; containers under it keep the uploaded zip.
        public JObject CreateFolder(string projectId, JObject body)
        {
            Project(projectId);
            var name = S(body, "name");
            var f = Folders.FirstOrDefault(x => (string)x["projectId"] == projectId && (string)x["name"] == name);
            if (f == null)
                Folders.Add(f = new JObject { ["entityId"] = NewId(), ["name"] = name, ["projectId"] = projectId });
            return Pick(f, "entityId", "name");
        }

        public JObject AddContainer(string folderId, string type, string fieldName, string dataType, string format, string fileName, byte[] data)
        {
            if (!Folders.Any(f => (string)f["entityId"] == folderId)) throw Err(404, $"folder {folderId} not found");
            var c = new JObject { ["entityId"] = NewId(), ["containerType"] = type, ["folderId"] = folderId, ["fieldName"] = fieldName,
                ["dataType"] = dataType, ["format"] = format, ["fileName"] = fileName, ["size"] = data.Length };
            Containers.Add(c);
            Files[(string)c["entityId"]] = data;
            return (JObject)c.DeepClone();
        }

        public JObject UpdateContainer(string folderId, string type, string id, JObject body)
        {
            var c = Containers.FirstOrDefault(x => (string)x["entityId"] == id && (string)x["folderId"] == folderId && (string)x["containerType"] == type)
                ?? throw Err(404, $"container {id} not found");
            c["storeys"] = T(body, "storeys")?.DeepClone() ?? new JArray();
            return (JObject)c.DeepClone();
        }

        public bool ContainerDone(string projectId, string id, JObject body)
        {
            var f = Folders.FirstOrDefault(x => (string)x["entityId"] == id && (string)x["projectId"] == projectId)
                ?? throw Err(404, $"container {id} not found");
            f["done"] = body;
            return true;
        }

        public bool Track(JObject body)
        {
            Statistics.Add(body);
            return true;
        }

        // IFC imports: the upload is "processing"; the first status read reports that and turns it "ready".
        static readonly string[] ImportFields = { "entityId", "originalFileName", "fileType", "fileSize", "status" };

        public JObject AddImport(string projectId, string fileType, string fileSize, string fileName, byte[] data)
        {
            Project(projectId);
            var i = new JObject { ["entityId"] = NewId(), ["projectId"] = projectId, ["originalFileName"] = fileName, ["fileType"] = fileType,
                ["fileSize"] = fileSize, ["status"] = "processing" };
            Imports.Add(i);
            Files[(string)i["entityId"]] = data;
            return Pick(i, ImportFields);
        }

        JObject Import(string projectId, string id) => Imports.FirstOrDefault(i => (string)i["entityId"] == id && (string)i["projectId"] == projectId)
            ?? throw Err(404, $"import {id} not found");

        public JObject ImportInfo(string projectId, string id)
        {
            var i = Import(projectId, id);
            var answer = Pick(i, ImportFields);
            i["status"] = "ready";
            return answer;
        }

        public byte[] ImportFile(string projectId, string id) => Files[(string)Import(projectId, id)["entityId"]];
    }
}
