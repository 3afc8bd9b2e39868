// Stand-in for the MW API service itself: a store of JSON files, one file <Entity>.json (an array of rows) per
// resource, in the folder that the client's host/URL names. GET runs the OQuery filter, order, skip and take;
// POST/PATCH/PUT/DELETE create, change and remove rows; the action paths the program calls change rows as named.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MWApiStandIn
{
    /// <summary>
    /// MwStore.Send holds one shared lock for the whole request, builds a StoreRequest that splits
    /// the path into unescaped segments and the query into key/value pairs, and dispatches on the
    /// method. A FormatException becomes a 400 with code 10021; JSON, I/O, access and cast errors
    /// become a 500 with code 10000. Handlers read an entity's whole JSON file as an array of rows
    /// and, on a change, write the whole array back. Most lookups skip rows with a non-null
    /// auditDeleteDate. A GET list keeps those rows only with includeDeleted=true. A response
    /// carries a deep copy of its data, which ToData converts to the caller's type.
    /// </summary>
    internal sealed class StoreError
    {
        public int Code;
        public string Member;
        public string Message;
    }

    internal sealed class StoreResponse
    {
        public HttpStatusCode Status = HttpStatusCode.OK;
        public JToken Data;
        public readonly List<StoreError> Errors = new List<StoreError>();
        public bool Ok => (int)Status >= 200 && (int)Status < 300;
        public string Message => Ok ? "" : string.Join("; ", Errors.Select(e => e.Code + " - " + e.Member + " - " + e.Message));
    }

    internal static class MwStore
    {
        // The MW error codes the callers test (the program's ValidationErrorCodeEnum: 10011, 10012; 10029 key in use).
        internal const int Unknown = 10000, ItemAlreadyExists = 10011, ItemNotExists = 10012, InvalidRequest = 10021, KeyAlreadyUsed = 10029;

        private static readonly object Gate = new object();
        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}");

        internal static readonly JsonSerializer BodySerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateParseHandling = DateParseHandling.None
        });

        /// <summary>The store that an http(s) URL (and an unset environment) stands for: setting MWAPI_STORE, else ./mwapi-store.</summary>
        internal static string StoreRoot
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("MWAPI_STORE");
                return string.IsNullOrEmpty(root) ? Path.Combine(Environment.CurrentDirectory, "mwapi-store") : root;
            }
        }

        /// <summary>The store folder for a host: a folder path or file: URI is the folder; an http(s) URL is StoreRoot.</summary>
        internal static string ResolveFolder(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return StoreRoot;
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile) return uri.LocalPath;
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return StoreRoot;
            }
            return Path.GetFullPath(address);
        }

        internal static StoreResponse Send(string folder, string method, string pathAndQuery, object body)
        {
            lock (Gate)
            {
                try
                {
                    return new StoreRequest(folder, method, pathAndQuery, body).Run();
                }
                catch (FormatException e)
                {
                    return Fail(HttpStatusCode.BadRequest, InvalidRequest, null, e.Message);
                }
                catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException || e is InvalidCastException)
                {
                    return Fail(HttpStatusCode.InternalServerError, Unknown, null, e.Message);
                }
            }
        }

        internal static StoreResponse Fail(HttpStatusCode status, int code, string member, string message)
        {
            var r = new StoreResponse { Status = status };
            r.Errors.Add(new StoreError { Code = code, Member = member, Message = message });
            return r;
        }

        /// <summary>Response data as the type the caller asks for; untyped rows come back as Dictionary&lt;string, object&gt;.</summary>
        internal static T ToData<T>(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return default(T);
            var type = typeof(T);
            if (type == typeof(object)) return (T)ToPlain(t);
            bool wantsList = typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string);
            if (!wantsList && t is JArray a)
            {
                t = a.FirstOrDefault();
                if (t == null) return default(T);
            }
            if (wantsList && t is JObject) t = new JArray(t);
            if (type == typeof(List<object>)) return (T)(object)t.Select(ToPlain).ToList();
            return JsonConvert.DeserializeObject<T>(t.ToString(Formatting.None));
        }

        internal static object ToPlain(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in ((JObject)t).Properties()) d[p.Name] = ToPlain(p.Value);
                    return d;
                case JTokenType.Array:
                    return t.Select(ToPlain).ToList();
                case JTokenType.Integer:
                    var l = Convert.ToInt64(((JValue)t).Value, CultureInfo.InvariantCulture);
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture);
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                case JTokenType.Date:
                case JTokenType.String:
                    if (Filter.TryDate(((JValue)t).Value, out var dto) && (t.Type == JTokenType.Date || IsoDate.IsMatch((string)t))) return dto;
                    return (string)t;
                default: return t.ToString();
            }
        }
    }

    internal sealed class StoreRequest
    {
        private readonly string _folder;
        private readonly string _method;
        private readonly string[] _segs;
        private readonly List<KeyValuePair<string, string>> _query = new List<KeyValuePair<string, string>>();
        private readonly JToken _body;

        /// <summary>The ext id that the MW gives a row of the row it refers to: resource, id field, resource referred to
        /// (the answer's field is the id field's name with ExtId for Id; its value the referred row's own ext id).</summary>
        private static readonly string[][] References =
        {
            new[] { "Tags", "tagGroupId", "TagGroups" },
            new[] { "CostCenters", "groupId", "CostCenterGroups" },
            new[] { "Departments", "parentDepartmentId", "Departments" },
            new[] { "OrderNotes", "orderId", "Orders" }
        };

        /// <summary>What the MW gives a new row where the client sends no value.</summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ProductRegistration", "{\"isSynchronized\":false}" },
            { "Orders", "{\"workStatus\":0}" } // WorkStatusEnum.New
        };

        /// <summary>Resources that hold the same rows by ext id: the v1 Products (order lines) are the v2 ProductRegistration.</summary>
        private static readonly Dictionary<string, string> SameRows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Products", "ProductRegistration" }
        };

        public StoreRequest(string folder, string method, string pathAndQuery, object body)
        {
            _folder = folder;
            _method = method.ToUpperInvariant();
            pathAndQuery = pathAndQuery ?? "";
            int q = pathAndQuery.IndexOf('?');
            string path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
            _segs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (q >= 0)
            {
                foreach (var part in pathAndQuery.Substring(q + 1).Split('&'))
                {
                    if (part.Length == 0) continue;
                    int eq = part.IndexOf('=');
                    string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                    _query.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(k), Uri.UnescapeDataString(v)));
                }
            }
            _body = body == null ? null : Normalize(body is JToken jt ? jt : JToken.FromObject(body, MwStore.BodySerializer));
        }

        public StoreResponse Run()
        {
            if (_segs.Length == 0) return NotFound(null, "No resource given");
            switch (_method)
            {
                case "GET": return Get();
                case "POST": return Post();
                case "PATCH":
                case "PUT": return Update();
                case "DELETE": return Delete();
                default: return MwStore.Fail(HttpStatusCode.MethodNotAllowed, MwStore.InvalidRequest, null, "Method " + _method);
            }
        }

        // ---------- GET ----------

        private StoreResponse Get()
        {
            string last = _segs[_segs.Length - 1];
            if (Is(last, "Statistics") && _segs.Length >= 2) return Ok(Query(Statistics(_segs[_segs.Length - 2])));
            if (Is(last, "companies") && _segs.Length >= 2 && _segs[_segs.Length - 2].StartsWith("user", StringComparison.OrdinalIgnoreCase))
                return Ok(Query(Load("UserCompanies")));
            if (_segs.Length >= 2 && long.TryParse(last, out var id))
            {
                string entity = _segs[_segs.Length - 2];
                var row = Find(WithReferences(entity, Load(entity)), entity, id);
                return row == null ? NotFound(IdName(entity), entity + " " + id + " does not exist") : Ok(row);
            }
            var stored = LoadToken(last);
            if (stored is JObject single) return Ok(single);
            return Ok(Query(WithReferences(last, (JArray)stored ?? new JArray())));
        }

        /// <summary>Gives the rows the ext ids of the rows they refer to (References), as the MW answers them.</summary>
        private JArray WithReferences(string entity, JArray rows)
        {
            foreach (var r in References.Where(x => Is(x[0], entity)))
            {
                var targets = Load(r[2]);
                foreach (var row in rows.OfType<JObject>())
                {
                    var id = Get(row, r[1]);
                    var target = id?.Type == JTokenType.Integer ? targets.OfType<JObject>().FirstOrDefault(t => IdOf(t, r[2]) == (long)id) : null;
                    if (target != null) Set(row, r[1].Substring(0, r[1].Length - 2) + "ExtId", Get(target, Singular(r[2]) + "ExtId")?.DeepClone());
                }
            }
            return rows;
        }

        private JArray Query(JArray rows)
        {
            var lets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _query.Where(p => p.Key.StartsWith("let.", StringComparison.OrdinalIgnoreCase)))
                lets[p.Key.Substring(4)] = p.Value;
            bool includeDeleted = _query.Any(p => Is(p.Key, "includeDeleted") && Is(p.Value, "true"));
            IEnumerable<JObject> list = rows.OfType<JObject>().Where(r => includeDeleted || Live(r));
            foreach (var w in _query.Where(p => Is(p.Key, "where")).Select(p => p.Value).ToList())
            {
                var node = Filter.Parse(w, lets);
                list = list.Where(r => FilterNode.Truth(node.Eval(r))).ToList();
            }
            foreach (var p in _query.Where(p => Is(p.Key, "orderbydesc")).Reverse())
                list = list.OrderByDescending(r => Value(r, p.Value), ValueComparer.Instance).ToList();
            foreach (var p in _query.Where(p => Is(p.Key, "skip")))
                list = list.Skip(int.Parse(p.Value, CultureInfo.InvariantCulture)).ToList();
            foreach (var p in _query.Where(p => Is(p.Key, "take")))
                list = list.Take(int.Parse(p.Value, CultureInfo.InvariantCulture)).ToList();
            var select = _query.Where(p => Is(p.Key, "select")).Select(p => p.Value).FirstOrDefault();
            if (!string.IsNullOrEmpty(select))
            {
                var fields = select.Split(',').Select(f => f.Trim()).ToList();
                list = list.Select(r => new JObject(r.Properties().Where(pr => fields.Any(f => Is(f, pr.Name))).Select(pr => new JProperty(pr)))).ToList();
            }
            return new JArray(list.Select(r => r.DeepClone()));
        }

        private static object Value(JObject row, string field)
        {
            var t = Get(row, field);
            return t == null ? null : Filter.Clr(t);
        }

        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                return Filter.Compare(a, b, "lt") ? -1 : Filter.Compare(a, b, "gt") ? 1 : 0;
            }
        }

        /// <summary>{Entity}/Statistics: each type with the number of task events that use it.</summary>
        private JArray Statistics(string entity)
        {
            string s = Singular(entity);
            var events = Load("Tasks").OfType<JObject>().Where(Live)
                .SelectMany(t => (Get(t, "taskEvents") as JArray ?? new JArray()).OfType<JObject>()).ToList();
            var result = new JArray();
            foreach (var row in Load(entity).OfType<JObject>().Where(Live))
            {
                long id = IdOf(row, entity) ?? 0;
                string ext = (string)Get(row, s + "ExtId");
                int uses = events.Count(e => !string.IsNullOrEmpty(ext) && Is((string)Get(e, "taskEventTypeExtId"), ext)
                                          || string.IsNullOrEmpty(ext) && (long?)Get(e, "taskEventTypeId") == id);
                result.Add(new JObject(
                    new JProperty("hourTypeId", id),
                    new JProperty("hourTypeExtId", ext),
                    new JProperty("hourType", Get(row, "name")?.DeepClone()),
                    new JProperty("numberOfUses", uses)));
            }
            return result;
        }

        // ---------- POST ----------

        private StoreResponse Post()
        {
            string a = _segs[0], b = _segs.Length > 1 ? _segs[1] : null;
            long id = 0;
            bool idLast = long.TryParse(_segs[_segs.Length - 1], out id);
            if (Is(a, "tasks") && Is(b, "SetAsExported") && idLast) return SetTaskExported(id);
            if (Is(a, "tasks") && Is(b, "SetAsExportedByTaskEventId") && idLast) return SetTaskEventExported(id);
            if (Is(a, "ProductRegistration") && Is(b, "MarkAsSynchronized")) return MarkAsSynchronized();
            if (Is(a, "ProductRegistration") && Is(b, "SetExternalId")) return SetExternalId();
            if (Is(a, "UserGroups") && Is(b, "User")) return AssignUserToGroup();
            if (Is(a, "CloseOrders") && idLast) return Change("Orders", id, r => Set(r, "workStatus", 2)); // WorkStatusEnum.Closed
            if (a.StartsWith("ChangeTo", StringComparison.OrdinalIgnoreCase) && _segs.Length == 1) return ChangeType(a.Substring(8));
            if (_segs.Length == 1) return Create(a);
            return NotFound(null, "No such resource: " + string.Join("/", _segs));
        }

        private StoreResponse Create(string entity)
        {
            if (!(_body is JObject row)) return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.InvalidRequest, null, "A row is needed");
            var rows = Load(entity);
            row = (JObject)row.DeepClone();
            var fail = Check(entity, rows, row, null);
            if (fail != null) return fail;
            long next = rows.OfType<JObject>().Select(r => IdOf(r, entity) ?? 0).DefaultIfEmpty(0).Max() + 1;
            Set(row, IdName(entity), next);
            if (Defaults.TryGetValue(entity, out var defaults))
                foreach (var p in JObject.Parse(defaults).Properties())
                    if (Get(row, p.Name) == null || Get(row, p.Name).Type == JTokenType.Null) Set(row, p.Name, p.Value.DeepClone());
            Touch(row);
            rows.Add(row);
            Save(entity, rows);
            return Ok(row);
        }

        private StoreResponse SetTaskExported(long taskId)
        {
            string ext = (string)Get(_body as JObject, "taskExtId");
            return Change("Tasks", taskId, t =>
            {
                Set(t, "isExported", true);
                if (!string.IsNullOrEmpty(ext)) Set(t, "taskExtId", ext);
                foreach (var e in (Get(t, "taskEvents") as JArray ?? new JArray()).OfType<JObject>()) Set(e, "isExported", true);
            });
        }

        private StoreResponse SetTaskEventExported(long taskEventId)
        {
            var rows = Load("Tasks");
            foreach (var t in rows.OfType<JObject>().Where(Live))
            {
                var events = (Get(t, "taskEvents") as JArray ?? new JArray()).OfType<JObject>().ToList();
                var ev = events.FirstOrDefault(e => (long?)Get(e, "taskEventId") == taskEventId);
                if (ev == null) continue;
                Set(ev, "isExported", true);
                if (events.All(e => (bool?)Get(e, "isExported") == true)) Set(t, "isExported", true);
                Touch(t);
                Save("Tasks", rows);
                return Ok(t);
            }
            return NotFound("taskEventId", "Task event " + taskEventId + " does not exist");
        }

        private StoreResponse MarkAsSynchronized()
        {
            var idProp = (_body as JObject)?.Properties().FirstOrDefault(p => p.Name.EndsWith("id", StringComparison.OrdinalIgnoreCase));
            long id = idProp?.Value.Type == JTokenType.Integer ? (long)idProp.Value : 0;
            return Change("ProductRegistration", id, r => Set(r, "isSynchronized", true));
        }

        private StoreResponse SetExternalId()
        {
            var body = _body as JObject;
            long id = (long?)Get(body, "id") ?? 0;
            var rows = Load("ProductRegistration");
            var row = Find(rows, "ProductRegistration", id);
            if (row == null) return NotFound("id", "ProductRegistration " + id + " does not exist");
            var candidate = (JObject)row.DeepClone();
            Set(candidate, "productRegistrationExtId", Get(body, "extId")?.DeepClone());
            if (Get(body, "isExported") != null) Set(candidate, "isExported", Get(body, "isExported").DeepClone());
            return Replace("ProductRegistration", rows, row, candidate);
        }

        private StoreResponse AssignUserToGroup()
        {
            var body = _body as JObject;
            var groups = Load("UserGroups");
            var group = FindBy(groups, "UserGroups", body);
            if (group == null) return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.ItemAlreadyExists, "userGroupId", "User group does not exist");
            var users = Load("Users");
            var user = FindBy(users, "Users", body);
            if (user == null) return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.ItemAlreadyExists, "userId", "User does not exist");
            Set(user, "userGroupId", IdOf(group, "UserGroups"));
            Touch(user);
            Save("Users", users);
            return Ok(user);
        }

        /// <summary>ChangeToHourTypes / ChangeToExpenseTypes / ChangeToAdditionalHourTypes: moves a type to the named group; Data is its new id.</summary>
        private StoreResponse ChangeType(string target)
        {
            var body = _body as JObject;
            string ts = Singular(target);
            long id = (long?)Get(body, ts + "Id") ?? 0;
            string ext = (string)Get(body, ts + "ExtId");
            foreach (var source in new[] { "HourTypes", "ExpenseTypes", "AdditionalHourTypes" })
            {
                var rows = Load(source);
                string ss = Singular(source);
                var row = rows.OfType<JObject>().Where(Live).FirstOrDefault(r => id > 0 ? IdOf(r, source) == id : !string.IsNullOrEmpty(ext) && Is((string)Get(r, ss + "ExtId"), ext));
                if (row == null) continue;
                if (Is(source, target)) return Ok(new JValue(id > 0 ? id : IdOf(row, source) ?? 0));
                var moved = new JObject();
                foreach (var p in row.Properties())
                {
                    if (Is(p.Name, ss + "Id") || Is(p.Name, "auditDeleteDate")) continue;
                    string name = p.Name.StartsWith(ss, StringComparison.OrdinalIgnoreCase) ? Camel(ts + p.Name.Substring(ss.Length)) : p.Name;
                    moved[name] = p.Value.DeepClone();
                }
                var targetRows = Load(target);
                long next = targetRows.OfType<JObject>().Select(r => IdOf(r, target) ?? 0).DefaultIfEmpty(0).Max() + 1;
                Set(moved, IdName(target), next);
                Touch(moved);
                targetRows.Add(moved);
                Set(row, "auditDeleteDate", Now());
                Touch(row);
                Save(source, rows);
                Save(target, targetRows);
                return Ok(new JValue(next));
            }
            return NotFound(Camel(ts + (id > 0 ? "Id" : "ExtId")), "Type " + (id > 0 ? id.ToString(CultureInfo.InvariantCulture) : ext) + " does not exist");
        }

        // ---------- PATCH / PUT (a change sets the properties to which the body gives a value; with syncKey true,
        // internalId is the row's ext id) ----------

        private StoreResponse Update()
        {
            string a = _segs[0];
            long id;
            if (Is(a, "Users") && _segs.Length == 3 && Is(_segs[1], "Deactivate") && long.TryParse(_segs[2], out id))
                return Change("Users", id, r => Set(r, "status", 3)); // UserStatusEnum.Deactivated
            if (_segs.Length == 1 && a.EndsWith("Deactivate", StringComparison.OrdinalIgnoreCase))
                return ChangeBy(a.Substring(0, a.Length - 10), r => Set(r, "isActive", false));
            if (_segs.Length == 1 && a.EndsWith("Activate", StringComparison.OrdinalIgnoreCase))
                return ChangeBy(a.Substring(0, a.Length - 8), r => Set(r, "isActive", true));
            if (_segs.Length == 2 && long.TryParse(_segs[1], out id))
            {
                var rows = Load(a);
                var row = Find(rows, a, id);
                if (row == null) return NotFound(IdName(a), a + " " + id + " does not exist");
                var candidate = (JObject)row.DeepClone();
                bool syncKey = (bool?)Get(_body as JObject, "syncKey") == true;
                foreach (var p in (_body as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    if (!Is(p.Name, IdName(a)) && p.Value.Type != JTokenType.Null && !(syncKey && Is(p.Name, "syncKey")))
                        Set(candidate, syncKey && Is(p.Name, "internalId") ? Singular(a) + "ExtId" : p.Name, p.Value.DeepClone());
                return Replace(a, rows, row, candidate);
            }
            return NotFound(null, "No such resource: " + string.Join("/", _segs));
        }

        // ---------- DELETE (by id, or by the ext id in the body, which also deletes that row of SameRows) ----------

        private StoreResponse Delete()
        {
            string a = _segs[0];
            if (_segs.Length == 2 && long.TryParse(_segs[1], out var id)) return Change(a, id, MarkDeleted);
            var result = ChangeBy(a, MarkDeleted);
            string ext = (string)Get(_body as JObject, Singular(a) + "ExtId");
            if (SameRows.TryGetValue(a, out var same) && !string.IsNullOrEmpty(ext))
            {
                var other = ChangeBy(same, MarkDeleted, new JObject(new JProperty(Singular(same) + "ExtId", ext)));
                if (!result.Ok && other.Ok) result = other;
            }
            return result;
        }

        private static void MarkDeleted(JObject row)
        {
            string now = Now();
            Set(row, "auditDeleteDate", now);
            Set(row, "deleteDate", now);
        }

        // ---------- rows ----------

        private StoreResponse Change(string entity, long id, Action<JObject> change)
        {
            var rows = Load(entity);
            var row = Find(rows, entity, id);
            if (row == null) return NotFound(IdName(entity), entity + " " + id + " does not exist");
            change(row);
            Touch(row);
            Save(entity, rows);
            return Ok(row);
        }

        /// <summary>Changes the row that the body (or <paramref name="by"/>) names by its id (or, without one, by its ext id).</summary>
        private StoreResponse ChangeBy(string entity, Action<JObject> change, JObject by = null)
        {
            var rows = Load(entity);
            var row = FindBy(rows, entity, by ?? _body as JObject);
            if (row == null) return NotFound(IdName(entity), entity + " row given does not exist");
            change(row);
            Touch(row);
            Save(entity, rows);
            return Ok(row);
        }

        private StoreResponse Replace(string entity, JArray rows, JObject row, JObject candidate)
        {
            var fail = Check(entity, rows, candidate, IdOf(row, entity));
            if (fail != null) return fail;
            row.RemoveAll();
            foreach (var p in candidate.Properties().ToList()) row.Add(new JProperty(p));
            Touch(row);
            Save(entity, rows);
            return Ok(row);
        }

        /// <summary>The rules the service applies to a new or changed row: its own ext id and key are unique (10029),
        /// a user name is unique (10011), and an id it refers to must exist where the store holds that resource (10011).</summary>
        private StoreResponse Check(string entity, JArray rows, JObject row, long? selfId)
        {
            string s = Singular(entity);
            var others = rows.OfType<JObject>().Where(r => Live(r) && IdOf(r, entity) != selfId).ToList();
            var uniques = new List<string> { s + "ExtId", s + "Key" };
            if (Is(entity, "ProductTypes")) uniques.Add("productTypeNumber");
            foreach (var u in uniques)
            {
                string v = Get(row, u)?.Type == JTokenType.String ? (string)Get(row, u) : null;
                if (!string.IsNullOrEmpty(v) && others.Any(r => Is((string)Get(r, u), v)))
                    return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.KeyAlreadyUsed, Camel(u), "Key '" + v + "' is already used");
            }
            if (Is(entity, "Users"))
            {
                string name = (string)Get(row, "userName");
                if (!string.IsNullOrEmpty(name) && others.Any(r => Is((string)Get(r, "userName"), name)))
                    return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.ItemAlreadyExists, "userName", "User name '" + name + "' is already used");
            }
            foreach (var p in row.Properties())
            {
                if (p.Value.Type != JTokenType.Integer || (long)p.Value == 0 || Is(p.Name, IdName(entity)) || !p.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase)) continue;
                string refBase = p.Name.Substring(0, p.Name.Length - 2);
                var target = Files().FirstOrDefault(f => Is(Singular(f), refBase));
                if (target == null || Is(target, entity)) continue;
                if (Find(Load(target), target, (long)p.Value) == null)
                    return MwStore.Fail(HttpStatusCode.BadRequest, MwStore.ItemAlreadyExists, Camel(p.Name), target + " " + p.Value + " does not exist");
            }
            return null;
        }

        private static JObject Find(JArray rows, string entity, long id) =>
            rows.OfType<JObject>().FirstOrDefault(r => Live(r) && IdOf(r, entity) == id);

        private static JObject FindBy(JArray rows, string entity, JObject body)
        {
            long id = (long?)Get(body, IdName(entity)) ?? 0;
            if (id != 0) return Find(rows, entity, id);
            string ext = (string)Get(body, Singular(entity) + "ExtId");
            return string.IsNullOrEmpty(ext) ? null : rows.OfType<JObject>().FirstOrDefault(r => Live(r) && Is((string)Get(r, Singular(entity) + "ExtId"), ext));
        }

        private static bool Live(JObject row) => Get(row, "auditDeleteDate") == null || Get(row, "auditDeleteDate").Type == JTokenType.Null;

        private static long? IdOf(JObject row, string entity)
        {
            var t = Get(row, IdName(entity));
            return t != null && t.Type == JTokenType.Integer ? (long)t : (long?)null;
        }

        private static string Singular(string entity)
        {
            if (entity.EndsWith("ies", StringComparison.OrdinalIgnoreCase)) return entity.Substring(0, entity.Length - 3) + "y";
            if (entity.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !entity.EndsWith("ss", StringComparison.OrdinalIgnoreCase)) return entity.Substring(0, entity.Length - 1);
            return entity;
        }

        private static string IdName(string entity) => Camel(Singular(entity) + "Id");

        private static string Camel(string name) => string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static JToken Get(JObject o, string name) => o?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static void Set(JObject o, string name, object value)
        {
            var token = value as JToken ?? (value == null ? JValue.CreateNull() : new JValue(value));
            var p = o.Properties().FirstOrDefault(x => Is(x.Name, name));
            if (p != null) p.Value = token;
            else o[Camel(name)] = token;
        }

        private static string Now()
        {
            var now = DateTimeOffset.Now;
            return new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, now.Offset).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }

        /// <summary>Every change sets the row's modify date (and the other modify stamps the row carries).</summary>
        private static void Touch(JObject row)
        {
            string now = Now();
            Set(row, "modifyDate", now);
            foreach (var stamp in new[] { "auditModifyDate", "modifyTimestamp" })
                if (Get(row, stamp) != null) Set(row, stamp, now);
        }

        private static JToken Normalize(JToken t)
        {
            using (var reader = new JsonTextReader(new StringReader(t.ToString(Formatting.None))) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        // ---------- files ----------

        private List<string> Files() =>
            Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.json").Select(Path.GetFileNameWithoutExtension).ToList() : new List<string>();

        private string FileOf(string entity)
        {
            var existing = Files().FirstOrDefault(f => Is(f, entity));
            return Path.Combine(_folder, (existing ?? entity) + ".json");
        }

        private JToken LoadToken(string entity)
        {
            var file = FileOf(entity);
            if (!File.Exists(file)) return null;
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        private JArray Load(string entity) => LoadToken(entity) as JArray ?? new JArray();

        private void Save(string entity, JArray rows)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FileOf(entity), rows.ToString(Formatting.Indented));
        }

        private static StoreResponse Ok(JToken data) => new StoreResponse { Data = data.DeepClone() };

        private static StoreResponse NotFound(string member, string message) =>
            MwStore.Fail(HttpStatusCode.NotFound, MwStore.ItemNotExists, member, message);
    }
}
