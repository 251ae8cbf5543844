// Stands in for the JalbeZo web server's internal API (the server itself can't be had here). It keeps
// everything in memory, keyed by company, and does the real work on what it is given: it checks the
// credentials, stores and filters accesses, keeps heartbeats, PMS statuses and account statements,
// validates and stores imported reservations, hands out pending guest exports and takes their ACKs.
// JSON is read case-insensitively (the program sends Newtonsoft PascalCase) and written in PascalCase.
//
// Companies come from --companies <file> (a JSON array of Company objects, each with a "Password"
// field) and from the admin route. Every integration route needs HTTP Basic auth: user = company id,
// password = that company's password (401 otherwise).
//
// Integration routes (what the program calls):
//   GET  api/integration/companies/{id}                          -> the company JSON without Password
//                                                                   (404 unknown id, 403 if {id} is not the caller)
//   POST api/integration/companies/{id}/integration-service-status  {"Version":"..."}       -> stored with UTC time
//   POST api/integration/companies/{id}/pms-communication-status    {"Status":n,"MessageCode":n} -> stored
//   GET  api/integration/accesses/current[?login=X]              -> the caller's Open accesses (with that login)
//   GET  api/integration/accesses/active?apartment=N             -> the caller's Open accesses of apartment N
//   POST api/integration/accesses                                 Access -> stored, Id assigned, returns it
//   PUT  api/integration/accesses/{id}                            Access -> replaces the stored fields, returns it
//   POST api/integration/accesses/{id}/close                      -> Status = Closed (1), returns it
//        (MikrotikLogin is always set by the server = the stored Login; PasswordChanged, "the guest changed the
//         password on the portal", starts false and an update from the Integrator keeps the stored value)
//   POST api/integration/account-statements                       [AccountStatement] -> replaces the caller's
//   POST api/integration/pms/reservations?pmsType=<name|number>   [PmsReservationPayload] -> {"imported":n,"total":m}
//        (kept when it has PmsReservationId and a guest with PmsGuestId; replaces the same id for that pmsType)
//   GET  api/integration/pms/guests/pending-export?pmsType=N[&exportCycle=C&integratorVersion=V]
//        -> [PmsGuestExportPayload] still pending for the caller and pmsType
//   POST api/integration/pms/guests/export-ack?pmsType=N         PmsExportAckPayload -> 200 stored,
//        400 bad body, 404 no such pending guest. Success, or Outcome "BlockedByCheckIn", takes the guest
//        (ReservationId + GuestRegistrationId) off the pending list; a failure keeps it pending and copies
//        the ACK's counters (DataFailureCount, TemporaryFailureCount, NextExportCycle, ExportRevision as
//        ExportStateRevision, IntegratorVersion) onto it. An ACK for an older ExportRevision changes nothing.
//   GET  api/integration/pms/apphits/rooming-list                 -> the caller's App Hits rooming list
//        ([{"room","name","folioid","entityid","checkout"}]); 404 when none was put in
//
// Admin routes for a tester (no auth):
//   POST /admin/web/companies                                     Company JSON with "Password" -> add or replace
//   GET  /admin/web/companies                                     -> every company (with Password)
//   POST /admin/web/companies/{id}/pending-guest-exports?pmsType=N  one PmsGuestExportPayload or an array;
//        replaces the same ReservationId + GuestRegistrationId (making it pending again)
//   PUT  /admin/web/companies/{id}/apphits/rooming-list           array -> the rooming list served to {id}
//   GET  /admin/web/companies/{id}/accesses                        -> every access (all statuses)
//   GET  /admin/web/companies/{id}/heartbeats                      -> [{"Version","ReceivedUtc"}]
//   GET  /admin/web/companies/{id}/pms-statuses                    -> [{"Status","MessageCode","ReceivedUtc"}]
//   GET  /admin/web/companies/{id}/account-statements              -> the last statements sent
//   GET  /admin/web/companies/{id}/reservations                    -> [{"PmsType","ReceivedUtc","Reservation"}]
//   GET  /admin/web/companies/{id}/pending-guest-exports           -> [{"PmsType","Pending","Guest"}] (all)
//   GET  /admin/web/companies/{id}/pending-export-fetches          -> [{"PmsType","ExportCycle","IntegratorVersion","ReceivedUtc"}]
//   GET  /admin/web/companies/{id}/export-acks                      -> [{"PmsType","ReceivedUtc","Ack"}]
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalbeZo.Stubs
{
    public static class WebServerRoutes
    {
        private const int StatusOpen = 0, StatusClosed = 1;

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = null,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };
        private static readonly JsonNodeOptions NodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        // One store per app, so two hosts in one process (tests) don't share data.
        public sealed class Store
        {
            public readonly object Gate = new object();
            public readonly Dictionary<string, CompanyState> Companies = new Dictionary<string, CompanyState>();
            public int NextAccessId;
        }

        public sealed class CompanyState
        {
            public JsonObject Company;
            public string Password;
            public List<Access> Accesses = new List<Access>();
            public List<object> Heartbeats = new List<object>();
            public List<object> PmsStatuses = new List<object>();
            public List<AccountStatement> AccountStatements = new List<AccountStatement>();
            public List<StoredReservation> Reservations = new List<StoredReservation>();
            public List<PendingExport> PendingExports = new List<PendingExport>();
            public List<object> PendingFetches = new List<object>();
            public List<object> Acks = new List<object>();
            public JsonArray RoomingList;
        }

        public sealed class Access
        {
            public int Id { get; set; }
            public string Login { get; set; }
            public string Password { get; set; }
            public int Apartment { get; set; }
            public string GuestName { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public DateTime EndDate { get; set; }
            public int Status { get; set; }
            public AdditionalInformation AdditionalInformation { get; set; }
            public int ConnectionPlanId { get; set; }
            public string MikrotikLogin { get; set; }
            public bool PasswordChanged { get; set; }
            public string IntegrationAdditionalInformation { get; set; }
        }

        public sealed class AdditionalInformation { public int IdReservation { get; set; } public int IdGuest { get; set; } }

        public sealed class AccountStatement { public int Apartment { get; set; } public string GuestName { get; set; } public List<PointOfSale> PointsOfSale { get; set; } }
        public sealed class PointOfSale { public string Name { get; set; } public List<StatementItem> Items { get; set; } }
        public sealed class StatementItem { public string Product { get; set; } public double Price { get; set; } public DateTime? DateTime { get; set; } public string Type { get; set; } }

        public sealed class HeartbeatBody { public string Version { get; set; } }
        public sealed class PmsStatusBody { public int? Status { get; set; } public int? MessageCode { get; set; } }

        public sealed class StoredReservation { public string PmsType { get; set; } public DateTime ReceivedUtc { get; set; } public JsonObject Reservation { get; set; } }
        public sealed class PendingExport { public int PmsType { get; set; } public bool Pending { get; set; } public JsonObject Guest { get; set; } }

        public static void MapWebServer(this WebApplication app, string companiesFile)
        {
            var store = new Store();
            LoadCompanies(store, companiesFile);

            var api = app.MapGroup("/api/integration");

            api.MapGet("/companies/{id}", (HttpContext http, string id) => WithCompany(store, http, c =>
            {
                if (CompanyId(c) != id)
                    return store.Companies.ContainsKey(id) ? Results.StatusCode(403) : Results.NotFound();
                var copy = (JsonObject)c.Company.DeepClone();
                copy.Remove("Password");
                return Results.Text(copy.ToJsonString(), "application/json");
            }));

            api.MapPost("/companies/{id}/integration-service-status", async (HttpContext http, string id) =>
            {
                var body = await ReadBody<HeartbeatBody>(http);
                return WithCompany(store, http, c =>
                {
                    if (CompanyId(c) != id) return Results.StatusCode(403);
                    if (body == null || string.IsNullOrWhiteSpace(body.Version)) return Results.BadRequest("Version is required");
                    c.Heartbeats.Add(new { body.Version, ReceivedUtc = DateTime.UtcNow });
                    return Results.Ok();
                });
            });

            api.MapPost("/companies/{id}/pms-communication-status", async (HttpContext http, string id) =>
            {
                var body = await ReadBody<PmsStatusBody>(http);
                return WithCompany(store, http, c =>
                {
                    if (CompanyId(c) != id) return Results.StatusCode(403);
                    if (body == null || body.Status == null || body.MessageCode == null)
                        return Results.BadRequest("Status and MessageCode are required");
                    c.PmsStatuses.Add(new { Status = body.Status.Value, MessageCode = body.MessageCode.Value, ReceivedUtc = DateTime.UtcNow });
                    return Results.Ok();
                });
            });

            api.MapGet("/accesses/current", (HttpContext http) => WithCompany(store, http, c =>
            {
                string login = Query(http, "login");
                return JsonResult(c.Accesses.Where(a => a.Status == StatusOpen
                    && (login == null || string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase))).ToList());
            }));

            api.MapGet("/accesses/active", (HttpContext http) => WithCompany(store, http, c =>
            {
                int apartment;
                if (!int.TryParse(Query(http, "apartment"), out apartment)) return Results.BadRequest("apartment (number) is required");
                return JsonResult(c.Accesses.Where(a => a.Status == StatusOpen && a.Apartment == apartment).ToList());
            }));

            api.MapPost("/accesses", async (HttpContext http) =>
            {
                var body = await ReadBody<Access>(http);
                return WithCompany(store, http, c =>
                {
                    if (body == null || string.IsNullOrEmpty(body.Login)) return Results.BadRequest("Login is required");
                    body.Id = ++store.NextAccessId;
                    body.MikrotikLogin = body.Login;
                    body.PasswordChanged = false;
                    c.Accesses.Add(body);
                    return JsonResult(body);
                });
            });

            api.MapPut("/accesses/{id:int}", async (HttpContext http, int id) =>
            {
                var body = await ReadBody<Access>(http);
                return WithCompany(store, http, c =>
                {
                    int index = c.Accesses.FindIndex(a => a.Id == id);
                    if (index < 0) return Results.NotFound();
                    if (body == null || string.IsNullOrEmpty(body.Login)) return Results.BadRequest("Login is required");
                    body.Id = id; // every other field comes from the body; the server sets the last two
                    body.PasswordChanged = c.Accesses[index].PasswordChanged;
                    body.MikrotikLogin = body.Login;
                    c.Accesses[index] = body;
                    return JsonResult(body);
                });
            });

            api.MapPost("/accesses/{id:int}/close", (HttpContext http, int id) => WithCompany(store, http, c =>
            {
                var stored = c.Accesses.FirstOrDefault(a => a.Id == id);
                if (stored == null) return Results.NotFound();
                stored.Status = StatusClosed;
                return JsonResult(stored);
            }));

            api.MapPost("/account-statements", async (HttpContext http) =>
            {
                var body = await ReadBody<List<AccountStatement>>(http);
                return WithCompany(store, http, c =>
                {
                    if (body == null) return Results.BadRequest("a JSON array of account statements is required");
                    c.AccountStatements = body;
                    return JsonResult(new { Count = body.Count });
                });
            });

            api.MapPost("/pms/reservations", async (HttpContext http) =>
            {
                string pmsType = Query(http, "pmsType");
                var body = await ReadNode(http) as JsonArray;
                return WithCompany(store, http, c =>
                {
                    if (string.IsNullOrWhiteSpace(pmsType) || !pmsType.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                        return Results.BadRequest("pmsType (enum name or number) is required");
                    if (body == null) return Results.BadRequest("a JSON array of reservations is required");
                    int imported = 0;
                    foreach (var reservation in body.OfType<JsonObject>())
                    {
                        string reservationId = Text(reservation["PmsReservationId"]);
                        if (string.IsNullOrWhiteSpace(reservationId) || !HasStableGuest(reservation)) continue;
                        c.Reservations.RemoveAll(r => string.Equals(r.PmsType, pmsType, StringComparison.OrdinalIgnoreCase)
                            && Text(r.Reservation["PmsReservationId"]) == reservationId);
                        c.Reservations.Add(new StoredReservation { PmsType = pmsType, ReceivedUtc = DateTime.UtcNow, Reservation = (JsonObject)reservation.DeepClone() });
                        imported++;
                    }
                    return Results.Text(new JsonObject { ["imported"] = imported, ["total"] = body.Count }.ToJsonString(), "application/json");
                });
            });

            api.MapGet("/pms/guests/pending-export", (HttpContext http) =>
                WithCompany(store, http, c =>
                {
                    int pms;
                    if (!int.TryParse(Query(http, "pmsType"), out pms)) return Results.BadRequest("pmsType (number) is required");
                    c.PendingFetches.Add(new { PmsType = pms, ExportCycle = Query(http, "exportCycle"), IntegratorVersion = Query(http, "integratorVersion"), ReceivedUtc = DateTime.UtcNow });
                    var guests = new JsonArray();
                    foreach (var p in c.PendingExports.Where(p => p.Pending && p.PmsType == pms))
                        guests.Add(p.Guest.DeepClone());
                    return Results.Text(guests.ToJsonString(), "application/json");
                }));

            api.MapPost("/pms/guests/export-ack", async (HttpContext http) =>
            {
                var ack = await ReadNode(http) as JsonObject;
                return WithCompany(store, http, c => TakeAck(c, Query(http, "pmsType"), ack));
            });

            api.MapGet("/pms/apphits/rooming-list", (HttpContext http) => WithCompany(store, http, c =>
                c.RoomingList == null
                    ? Results.NotFound("no App Hits rooming list for this company")
                    : Results.Text(c.RoomingList.ToJsonString(), "application/json")));

            MapAdmin(app, store);
        }

        private static IResult TakeAck(CompanyState c, string pmsType, JsonObject ack)
        {
            int pms;
            if (!int.TryParse(pmsType, out pms)) return Results.BadRequest("pmsType (number) is required");
            if (ack == null || Int(ack["ReservationId"]) <= 0) return Results.BadRequest("ACK with ReservationId is required");

            var entry = c.PendingExports.FirstOrDefault(p => p.PmsType == pms && SameGuest(p.Guest, ack));
            if (entry == null) return Results.NotFound("no pending guest export for this ReservationId/GuestRegistrationId");

            c.Acks.Add(new { PmsType = pms, ReceivedUtc = DateTime.UtcNow, Ack = ack.DeepClone() });

            string ackRevision = Text(ack["ExportRevision"]);
            string guestRevision = Text(entry.Guest["ExportRevision"]);
            if (ackRevision != null && guestRevision != null && ackRevision != guestRevision)
                return Results.Ok(); // an ACK for an older revision of this guest: kept, changes nothing

            bool success = ack["Success"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            bool blocked = Text(ack["Outcome"]) == "BlockedByCheckIn";
            if (success || blocked)
            {
                entry.Pending = false;
                if (blocked) entry.Guest["BlockedByCheckIn"] = true;
            }
            if (ackRevision != null)
            {
                entry.Guest["ExportStateRevision"] = ackRevision;
                entry.Guest["IntegratorVersion"] = Text(ack["IntegratorVersion"]);
                entry.Guest["DataFailureCount"] = Int(ack["DataFailureCount"]);
                entry.Guest["TemporaryFailureCount"] = Int(ack["TemporaryFailureCount"]);
                entry.Guest["NextExportCycle"] = Long(ack["NextExportCycle"]);
            }
            return Results.Ok();
        }

        private static void MapAdmin(WebApplication app, Store store)
        {
            var admin = app.MapGroup("/admin/web");

            admin.MapPost("/companies", async (HttpContext http) =>
            {
                var company = await ReadNode(http) as JsonObject;
                lock (store.Gate)
                {
                    string error = AddCompany(store, company);
                    return error == null ? Results.Ok() : Results.BadRequest(error);
                }
            });

            admin.MapGet("/companies", () =>
            {
                lock (store.Gate)
                    return Results.Text(new JsonArray(store.Companies.Values.Select(c => (JsonNode)c.Company.DeepClone()).ToArray()).ToJsonString(), "application/json");
            });

            admin.MapPost("/companies/{id}/pending-guest-exports", async (HttpContext http, string id) =>
            {
                string pmsType = Query(http, "pmsType");
                var node = await ReadNode(http);
                return WithKnownCompany(store, id, c =>
                {
                    int pms;
                    if (!int.TryParse(pmsType, out pms)) return Results.BadRequest("pmsType (number) is required");
                    var guests = node is JsonArray array ? array.OfType<JsonObject>().ToList()
                        : node is JsonObject one ? new List<JsonObject> { one } : null;
                    if (guests == null || guests.Count == 0) return Results.BadRequest("a guest export payload or an array of them is required");
                    if (guests.Any(g => Int(g["ReservationId"]) <= 0)) return Results.BadRequest("every guest needs a ReservationId");
                    foreach (var g in guests)
                    {
                        var guest = (JsonObject)g.DeepClone();
                        guest["PmsType"] = pms; // the pms type it is pending for
                        c.PendingExports.RemoveAll(p => p.PmsType == pms && SameGuest(p.Guest, guest));
                        c.PendingExports.Add(new PendingExport { PmsType = pms, Pending = true, Guest = guest });
                    }
                    return JsonResult(new { Count = guests.Count });
                });
            });

            admin.MapPut("/companies/{id}/apphits/rooming-list", async (HttpContext http, string id) =>
            {
                var list = await ReadNode(http) as JsonArray;
                return WithKnownCompany(store, id, c =>
                {
                    if (list == null) return Results.BadRequest("a JSON array is required");
                    c.RoomingList = list;
                    return JsonResult(new { Count = list.Count });
                });
            });

            MapAdminResult(admin, store, "accesses", c => c.Accesses);
            MapAdminResult(admin, store, "heartbeats", c => c.Heartbeats);
            MapAdminResult(admin, store, "pms-statuses", c => c.PmsStatuses);
            MapAdminResult(admin, store, "account-statements", c => c.AccountStatements);
            MapAdminResult(admin, store, "reservations", c => c.Reservations);
            MapAdminResult(admin, store, "pending-guest-exports", c => c.PendingExports);
            MapAdminResult(admin, store, "pending-export-fetches", c => c.PendingFetches);
            MapAdminResult(admin, store, "export-acks", c => c.Acks);
        }

        private static void MapAdminResult(RouteGroupBuilder admin, Store store, string name, Func<CompanyState, object> select)
        {
            admin.MapGet("/companies/{id}/" + name, (string id) => WithKnownCompany(store, id, c => JsonResult(select(c))));
        }

        private static IResult WithKnownCompany(Store store, string id, Func<CompanyState, IResult> handle)
        {
            lock (store.Gate)
            {
                CompanyState c;
                return store.Companies.TryGetValue(id, out c) ? handle(c) : Results.NotFound("unknown company");
            }
        }

        // ---- companies and auth ----

        private static void LoadCompanies(Store store, string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            var list = JsonNode.Parse(File.ReadAllText(file), NodeOptions) as JsonArray
                ?? throw new InvalidDataException("--companies must be a JSON array of companies: " + file);
            lock (store.Gate)
            {
                foreach (var node in list)
                {
                    string error = AddCompany(store, node as JsonObject);
                    if (error != null) throw new InvalidDataException(file + ": " + error);
                }
            }
            Console.WriteLine("Web server stand-in: {0} company(ies) loaded from {1}", list.Count, file);
        }

        private static string AddCompany(Store store, JsonObject company)
        {
            if (company == null) return "a company JSON object is required";
            string id = Text(company["Id"]);
            string password = Text(company["Password"]);
            if (string.IsNullOrWhiteSpace(id)) return "the company needs an Id";
            if (string.IsNullOrEmpty(password)) return "the company needs a Password";
            CompanyState state;
            if (!store.Companies.TryGetValue(id, out state)) store.Companies[id] = state = new CompanyState();
            state.Company = (JsonObject)company.DeepClone();
            state.Password = password;
            return null;
        }

        private static IResult WithCompany(Store store, HttpContext http, Func<CompanyState, IResult> handle)
        {
            string header = http.Request.Headers.Authorization.ToString();
            string user = null, password = null;
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    int colon = pair.IndexOf(':');
                    if (colon > 0) { user = pair.Substring(0, colon); password = pair.Substring(colon + 1); }
                }
                catch (FormatException) { }
            }
            lock (store.Gate)
            {
                CompanyState c;
                if (user == null || !store.Companies.TryGetValue(user, out c) || c.Password != password)
                {
                    http.Response.Headers.WWWAuthenticate = "Basic realm=\"JalbeZo\"";
                    return Results.Unauthorized();
                }
                return handle(c);
            }
        }

        private static string Query(HttpContext http, string name)
        {
            string value = http.Request.Query[name].ToString();
            return value.Length == 0 ? null : value;
        }

        private static string CompanyId(CompanyState c) { return Text(c.Company["Id"]); }

        // ---- JSON helpers ----

        private static async Task<T> ReadBody<T>(HttpContext http) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, Json); }
            catch (JsonException) { return null; }
        }

        private static async Task<JsonNode> ReadNode(HttpContext http)
        {
            string text;
            using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8))
                text = await reader.ReadToEndAsync();
            try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, NodeOptions); }
            catch (JsonException) { return null; }
        }

        private static IResult JsonResult(object value)
        {
            return Results.Text(JsonSerializer.Serialize(value, Json), "application/json");
        }

        private static bool HasStableGuest(JsonObject reservation)
        {
            if (reservation["Guests"] is JsonArray guests && guests.Count > 0)
                return guests.OfType<JsonObject>().Any(g => !string.IsNullOrWhiteSpace(Text(g["PmsGuestId"])));
            var legacy = reservation["Guest"] as JsonObject;
            return legacy != null && !string.IsNullOrWhiteSpace(Text(reservation["PmsGuestId"]) ?? Text(legacy["PmsGuestId"]));
        }

        // A guest export is known by ReservationId + GuestRegistrationId (none, 0 or less = the same: no registration).
        private static bool SameGuest(JsonObject a, JsonObject b)
        {
            return Int(a["ReservationId"]) == Int(b["ReservationId"])
                && Math.Max(0, Int(a["GuestRegistrationId"])) == Math.Max(0, Int(b["GuestRegistrationId"]));
        }

        private static string Text(JsonNode node) { return node is JsonValue ? node.ToString() : null; }
        private static int Int(JsonNode node) { int v; return int.TryParse(Text(node), out v) ? v : 0; }
        private static long Long(JsonNode node) { long v; return long.TryParse(Text(node), out v) ? v : 0; }
    }
}
