// Stands in for the hotels' PMS REST APIs that the Integrator's PMS repositories call (the real servers can't
// be had here): Erbon, Silbeck, Desbravador FrontOffice, Desbravador Light Web, Concept Prime, CM Web and
// Lotus API. One route group each, answering in the shapes the repositories send and read, from guest lists
// a tester put in through the admin routes. Nothing is canned: no credentials, no guests until a tester
// puts them in. Tokens are random, expire after tokenSeconds (default 3600) and can be expired at once.
// Lists are kept per key: the hotel/company id the request carries, the Silbeck client_id, or, for the PMSs
// whose request carries nothing (Concept Prime, CM Web, Lotus API), an optional last path segment
// ("default" when the URL has none). A key with no list put in answers 404.
//
// PMS-facing routes (what the repositories call; point the company's URL at http://127.0.0.1:PORT/<prefix>):
//   Erbon (/erbon)
//     POST /erbon/auth/login  {"username":u,"password":p}   -> 200 {"BearerToken":t} | 401
//     GET  /erbon/hotel/{hotelId}/guest/inhouse  Authorization: Bearer t
//          -> 200 [ErbonEntity: {"IdBooking","IdGuest","RoomDescription","GuestName","CheckOutDate",...}] | 401 | 404
//   Silbeck (/silbeck)
//     POST /silbeck/v1/liberar?client_id=c&client_secret=s   (no body)
//          -> 200 {"access_token":t,"token_type":"bearer","expires_in":tokenSeconds} | 401
//          (values as the query string decodes them: a "+" in the secret reads as a space)
//     GET  /silbeck/v1/ListaEstadia?Fechado=False  Authorization: Bearer t   (list key = the token's client_id)
//          -> 200 {"ListaEstadia":[{"Id","Apartamento","ListaHospede":[{"Id","Nome","Email","Telefone"}]}]} | 401 | 404
//          (a stay that has a boolean "Fechado" is left out when it differs from the Fechado asked for)
//   Desbravador FrontOffice (/desbravador-fo)
//     POST /desbravador-fo/TAPIIntegracaoController/Token  {"KeyChave":{"Usuario":u,"Senha":p}}
//          -> 200 {"Token":{"Token":t}} | 401
//     GET  /desbravador-fo/TIntegracaoTerceirosController/UHInternet?idempresa=H  Authorization: Bearer t
//          -> 200 {"Result":[{"UHList":[{"IdHospedagem","Nome","NroApto","Documento","CheckIn","CheckOut"}]}]} | 400 | 401 | 404
//   Desbravador Light Web (/desbravador-lw)
//     POST /desbravador-lw/Auth  {"Usuario":u,"Senha":p}   -> 200 {"Token":t} | 401
//     GET  /desbravador-lw/Executar?action=GetBooksStatusLW&companyid=H&status=inhouse  Authorization: Bearer t
//          -> 200 [{"nroApto","dataIn","idhospedagemhospede","nomeHospede","idReserva"}] | 400 | 401 | 404
//   Concept Prime (/conceptprime)
//     GET  /conceptprime[/{list}]  -> 200 [{"uh","hospede","id_reserva","id_conta","status_hospede"}] | 404
//   CM Web (/cmweb)
//     GET  /cmweb[/{list}]  -> 200 [{"CODUH","PRIMEIRONOME","SOBRENOME","NOMECOMPLETO","IDRESERVASFRONT","IDHOSPEDE"}]
//          or, with format=string, that array inside a JSON string | 404
//   Lotus API (/lotusapi): four URLs
//     GET  /lotusapi[/{list}]/guests/update      -> 200 {"updated":n}: publishes the list put in (what "get" serves)
//     GET  /lotusapi[/{list}]/guests             -> 200 the published [{"numres","numapt","sequencia","datapar","nome"}]
//          (format=array, or format=commas: each object followed by ",") | 404 when never published
//     GET  /lotusapi[/{list}]/statements/update  -> 200 {"updated":n}
//     GET  /lotusapi[/{list}]/statements         -> 200 the published
//          [{"numres","apto","nomepdv","tipolanc","docum","valor","datalan","horalan","hospede"}] | 404
//
// Admin routes for a tester ({pms} = erbon, silbeck, desbravador-fo, desbravador-lw, conceptprime, cmweb,
// lotusapi; no auth):
//   PUT    /admin/pms/{pms}/credentials  {"user":u,"password":p[,"tokenSeconds":n]} -> adds or replaces an account
//          (Silbeck: user = client_id, password = client_secret; tokenSeconds applies to the whole PMS)
//   DELETE /admin/pms/{pms}/credentials/{user}      -> removes the account (its tokens stay until they expire)
//   POST   /admin/pms/{pms}/expire-tokens            -> every token issued so far is refused from now on (401)
//   PUT    /admin/pms/{pms}/{set}/{key}[?format=array|string|commas]  body: JSON array of the PMS's items
//          (Silbeck/FrontOffice also take their whole envelope) -> replaces that list.
//          {set} is "guests" (Lotus API also "statements"); {key} = hotelId (Erbon), client_id (Silbeck),
//          idempresa (FrontOffice), companyid (Light Web), or the list segment / "default" (the others).
//          format=string only for cmweb, format=commas only for lotusapi (an empty list is then an empty body).
//   GET    /admin/pms/{pms}/{set}/{key}              -> {"key","format","items"[,"published"]}
//   DELETE /admin/pms/{pms}/{set}/{key}              -> removes the list (the PMS route answers 404 again)
//   POST   /admin/pms/{pms}/fail  {"what":w,"status":s,"times":n} -> the next n PMS-facing calls named w
//          answer HTTP s (what defaults to "guests")
//   GET    /admin/pms/{pms}/calls                    -> {"counts":{what:n},"calls":[{"seq","at","what","key",
//          "method","path","status","note"}]} (last 500 calls). Call names: login/token/auth, guests,
//          statements, guests-update, statements-update.
//   DELETE /admin/pms/{pms}                           -> forgets everything of that PMS
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalbeZo.Stubs
{
    public static class PmsApisRoutes
    {
        private static readonly JsonSerializerOptions Out = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private sealed class Pms
        {
            public readonly string Name;
            public readonly string[] Sets;
            public readonly string[] Formats;
            public readonly Func<JsonNode, JsonArray> Unwrap;
            public readonly object Gate = new object();
            public readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
            public readonly Dictionary<string, (string User, DateTime Until)> Tokens = new Dictionary<string, (string, DateTime)>();
            public int TokenSeconds = 3600;
            public readonly Dictionary<string, StoredList> Lists = new Dictionary<string, StoredList>();
            public readonly Dictionary<string, StoredList> Published = new Dictionary<string, StoredList>();
            public readonly Dictionary<string, (int Status, int Times)> Failures = new Dictionary<string, (int, int)>();
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
            public readonly List<object> Calls = new List<object>();
            public int Seq;

            public Pms(string name, string[] sets, string[] formats, Func<JsonNode, JsonArray> unwrap = null)
            {
                Name = name; Sets = sets; Formats = formats; Unwrap = unwrap;
            }

            public void Reset()
            {
                Accounts.Clear(); Tokens.Clear(); Lists.Clear(); Published.Clear(); Failures.Clear();
                Counts.Clear(); Calls.Clear(); TokenSeconds = 3600; Seq = 0;
            }

            public string Issue(string user)
            {
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
                Tokens[token] = (user, DateTime.UtcNow.AddSeconds(TokenSeconds));
                return token;
            }

            public bool CheckLogin(string user, string password) =>
                user != null && password != null && Accounts.TryGetValue(user, out var p) && p == password;

            // The user the "Authorization: Bearer t" header belongs to, or null.
            public string Bearer(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
                var token = header.Substring(7).Trim();
                return Tokens.TryGetValue(token, out var t) && t.Until > DateTime.UtcNow ? t.User : null;
            }
        }

        private sealed class StoredList
        {
            public JsonArray Items;
            public string Format;
        }

        private sealed record Reply(int Status, string Body, string Note = null);

        public static void MapPmsApis(this WebApplication app)
        {
            var guests = new[] { "guests" };
            var array = new[] { "array" };
            var erbon = new Pms("erbon", guests, array);
            var silbeck = new Pms("silbeck", guests, array, n => n is JsonObject o ? o["ListaEstadia"] as JsonArray : n as JsonArray);
            var fo = new Pms("desbravador-fo", guests, array,
                n => n is JsonObject o ? (o["Result"] as JsonArray)?.FirstOrDefault()?["UHList"] as JsonArray : n as JsonArray);
            var lw = new Pms("desbravador-lw", guests, array);
            var concept = new Pms("conceptprime", guests, array);
            var cmweb = new Pms("cmweb", guests, new[] { "array", "string" });
            var lotus = new Pms("lotusapi", new[] { "guests", "statements" }, new[] { "array", "commas" });

            MapErbon(app, erbon);
            MapSilbeck(app, silbeck);
            MapDesbravadorFrontOffice(app, fo);
            MapDesbravadorLightWeb(app, lw);
            foreach (var pms in new[] { concept, cmweb })
                foreach (var p in new[] { "/" + pms.Name, "/" + pms.Name + "/{list}" })
                    app.MapGet(p, (HttpContext ctx) =>
                    {
                        var list = ListSegment(ctx);
                        return Serve(pms, ctx, "guests", list, () => Listed(pms, "guests", list));
                    });
            MapLotusApi(app, lotus);

            foreach (var pms in new[] { erbon, silbeck, fo, lw, concept, cmweb, lotus })
                MapAdmin(app, pms);
        }

        // ---- Erbon: ErbonRepository ----
        private static void MapErbon(WebApplication app, Pms s)
        {
            app.MapPost("/erbon/auth/login", async (HttpContext ctx) =>
            {
                var body = await ReadJson(ctx.Request);
                var user = Str(body, "username");
                return Serve(s, ctx, "login", user, () => s.CheckLogin(user, Str(body, "password"))
                    ? new Reply(200, Obj(new JsonObject { ["BearerToken"] = s.Issue(user) }), user)
                    : new Reply(401, Error("usuário ou senha inválidos"), body == null ? "body is not JSON" : "refused"));
            });
            app.MapGet("/erbon/hotel/{hotelId}/guest/inhouse", (HttpContext ctx, string hotelId) =>
                Serve(s, ctx, "guests", hotelId, () => s.Bearer(ctx.Request) == null
                    ? new Reply(401, Error("token inválido ou expirado"))
                    : Listed(s, "guests", hotelId)));
        }

        // ---- Silbeck: SilbeckRepository ----
        private static void MapSilbeck(WebApplication app, Pms s)
        {
            app.MapPost("/silbeck/v1/liberar", (HttpContext ctx) =>
            {
                string id = ctx.Request.Query["client_id"], secret = ctx.Request.Query["client_secret"];
                return Serve(s, ctx, "token", id, () =>
                {
                    if (!s.CheckLogin(id, secret)) return new Reply(401, Error("client_id ou client_secret inválido"), "refused");
                    var token = s.Issue(id);
                    return new Reply(200, Obj(new JsonObject
                    {
                        ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = s.TokenSeconds
                    }));
                });
            });
            app.MapGet("/silbeck/v1/ListaEstadia", (HttpContext ctx) =>
            {
                lock (s.Gate)
                {
                    var client = s.Bearer(ctx.Request);
                    return Serve(s, ctx, "guests", client, () =>
                    {
                        if (client == null) return new Reply(401, Error("token inválido ou expirado"));
                        if (!s.Lists.TryGetValue(ListKey("guests", client), out var stored))
                            return new Reply(404, Error($"nenhuma estadia para o cliente {client}"));
                        var stays = stored.Items.DeepClone().AsArray();
                        if (bool.TryParse(ctx.Request.Query["Fechado"], out var closed))
                            foreach (var stay in stays.ToList())
                                if (stay is JsonObject o && o["Fechado"] is JsonValue v && v.TryGetValue<bool>(out var c) && c != closed)
                                    stays.Remove(stay);
                        return new Reply(200, Obj(new JsonObject { ["ListaEstadia"] = stays }), $"{stays.Count} stays");
                    });
                }
            });
        }

        // ---- Desbravador FrontOffice: DesbravadorFrontOfficeRepository ----
        private static void MapDesbravadorFrontOffice(WebApplication app, Pms s)
        {
            app.MapPost("/desbravador-fo/TAPIIntegracaoController/Token", async (HttpContext ctx) =>
            {
                var body = await ReadJson(ctx.Request);
                var key = body?["KeyChave"];
                var user = Str(key, "Usuario");
                return Serve(s, ctx, "token", user, () => s.CheckLogin(user, Str(key, "Senha"))
                    ? new Reply(200, Obj(new JsonObject { ["Token"] = new JsonObject { ["Token"] = s.Issue(user) } }), user)
                    : new Reply(401, Error("usuário ou senha inválidos"), key == null ? "no KeyChave" : "refused"));
            });
            app.MapGet("/desbravador-fo/TIntegracaoTerceirosController/UHInternet", (HttpContext ctx) =>
            {
                string hotel = ctx.Request.Query["idempresa"];
                return Serve(s, ctx, "guests", hotel, () =>
                {
                    if (s.Bearer(ctx.Request) == null) return new Reply(401, Error("token inválido ou expirado"));
                    if (string.IsNullOrEmpty(hotel)) return new Reply(400, Error("idempresa obrigatório"));
                    if (!s.Lists.TryGetValue(ListKey("guests", hotel), out var stored))
                        return new Reply(404, Error($"empresa {hotel} sem hóspedes"));
                    var result = new JsonArray(new JsonObject { ["UHList"] = stored.Items.DeepClone() });
                    return new Reply(200, Obj(new JsonObject { ["Result"] = result }), $"{stored.Items.Count} items");
                });
            });
        }

        // ---- Desbravador Light Web: DesbravadorLightWebRepository ----
        private static void MapDesbravadorLightWeb(WebApplication app, Pms s)
        {
            app.MapPost("/desbravador-lw/Auth", async (HttpContext ctx) =>
            {
                var body = await ReadJson(ctx.Request);
                var user = Str(body, "Usuario");
                return Serve(s, ctx, "auth", user, () => s.CheckLogin(user, Str(body, "Senha"))
                    ? new Reply(200, Obj(new JsonObject { ["Token"] = s.Issue(user) }), user)
                    : new Reply(401, Error("usuário ou senha inválidos"), body == null ? "body is not JSON" : "refused"));
            });
            app.MapGet("/desbravador-lw/Executar", (HttpContext ctx) =>
            {
                var q = ctx.Request.Query;
                string hotel = q["companyid"];
                return Serve(s, ctx, "guests", hotel, () =>
                {
                    if (s.Bearer(ctx.Request) == null) return new Reply(401, Error("token inválido ou expirado"));
                    if (q["action"] != "GetBooksStatusLW" || q["status"] != "inhouse" || string.IsNullOrEmpty(hotel))
                        return new Reply(400, Error("esperado action=GetBooksStatusLW, status=inhouse e companyid"));
                    return Listed(s, "guests", hotel);
                });
            });
        }

        // ---- Lotus API: LotusApiRepository / LotusApiAccountStatementSource ----
        private static void MapLotusApi(WebApplication app, Pms s)
        {
            foreach (var set in s.Sets)
                foreach (var p in new[] { "/lotusapi", "/lotusapi/{list}" })
                {
                    app.MapGet($"{p}/{set}/update", (HttpContext ctx) =>
                    {
                        var list = ListSegment(ctx);
                        return Serve(s, ctx, set + "-update", list, () =>
                        {
                            var key = ListKey(set, list);
                            if (!s.Lists.TryGetValue(key, out var stored))
                                return new Reply(404, Error($"nada para atualizar em {list}"));
                            s.Published[key] = new StoredList { Items = stored.Items.DeepClone().AsArray(), Format = stored.Format };
                            return new Reply(200, Obj(new JsonObject { ["updated"] = stored.Items.Count }), $"{stored.Items.Count} items");
                        });
                    });
                    app.MapGet($"{p}/{set}", (HttpContext ctx) =>
                    {
                        var list = ListSegment(ctx);
                        return Serve(s, ctx, set, list, () =>
                            s.Published.TryGetValue(ListKey(set, list), out var pub)
                                ? new Reply(200, Render(pub.Items, pub.Format), $"{pub.Items.Count} items")
                                : new Reply(404, Error($"{set} de {list} nunca atualizados")));
                    });
                }
        }

        // ---- admin ----
        private static void MapAdmin(WebApplication app, Pms s)
        {
            var root = "/admin/pms/" + s.Name;
            app.MapPut(root + "/credentials", async (HttpRequest req) =>
            {
                var body = await ReadJson(req);
                var user = Str(body, "user");
                var password = Str(body, "password");
                if (string.IsNullOrEmpty(user) || password == null)
                    return Results.BadRequest(new { error = "expected {\"user\":..,\"password\":..[,\"tokenSeconds\":n]}" });
                lock (s.Gate)
                {
                    s.Accounts[user] = password;
                    if (body["tokenSeconds"] is JsonValue v && v.TryGetValue<int>(out var secs) && secs > 0) s.TokenSeconds = secs;
                    return Results.Ok(new { accounts = s.Accounts.Keys.ToList(), tokenSeconds = s.TokenSeconds });
                }
            });
            app.MapDelete(root + "/credentials/{user}", (string user) =>
            {
                lock (s.Gate) return s.Accounts.Remove(user) ? Results.Ok(new { removed = user }) : Results.NotFound();
            });
            app.MapPost(root + "/expire-tokens", () =>
            {
                lock (s.Gate)
                {
                    var n = s.Tokens.Count;
                    foreach (var t in s.Tokens.Keys.ToList()) s.Tokens[t] = (s.Tokens[t].User, DateTime.MinValue);
                    return Results.Ok(new { expired = n });
                }
            });
            app.MapPost(root + "/fail", async (HttpRequest req) =>
            {
                var body = await ReadJson(req);
                var what = Str(body, "what") ?? "guests";
                int status = 0, times = 1;
                if (!(body?["status"] is JsonValue sv && sv.TryGetValue(out status)) || status < 100 || status > 599)
                    return Results.BadRequest(new { error = "expected {\"what\":..,\"status\":n,\"times\":n}" });
                if (body["times"] is JsonValue tv) tv.TryGetValue(out times);
                lock (s.Gate) s.Failures[what] = (status, times);
                return Results.Ok(new { what, status, times });
            });
            app.MapGet(root + "/calls", () =>
            {
                lock (s.Gate) return Results.Ok(new { counts = new Dictionary<string, int>(s.Counts), calls = s.Calls.ToList() });
            });
            app.MapDelete(root, () =>
            {
                lock (s.Gate) s.Reset();
                return Results.Ok(new { reset = s.Name });
            });

            app.MapPut(root + "/{set}/{key}", async (HttpRequest req, string set, string key) =>
            {
                if (!s.Sets.Contains(set)) return Results.NotFound(new { error = $"{s.Name} has no set {set}" });
                string format = req.Query["format"];
                format = string.IsNullOrEmpty(format) ? "array" : format;
                if (!s.Formats.Contains(format))
                    return Results.BadRequest(new { error = $"format must be one of {string.Join(", ", s.Formats)}" });
                var body = await ReadJson(req);
                var items = s.Unwrap != null && body != null ? s.Unwrap(body) : body as JsonArray;
                if (items == null || items.Any(i => i is not JsonObject))
                    return Results.BadRequest(new { error = "expected a JSON array of objects (or the PMS envelope)" });
                lock (s.Gate) s.Lists[ListKey(set, key)] = new StoredList { Items = items.DeepClone().AsArray(), Format = format };
                return Results.Ok(new { key, count = items.Count, format });
            });
            app.MapGet(root + "/{set}/{key}", (string set, string key) =>
            {
                lock (s.Gate)
                {
                    var k = ListKey(set, key);
                    if (!s.Lists.TryGetValue(k, out var stored) && !s.Published.ContainsKey(k)) return Results.NotFound();
                    var o = new JsonObject
                    {
                        ["key"] = key, ["format"] = stored?.Format, ["items"] = stored?.Items.DeepClone()
                    };
                    if (s.Published.TryGetValue(k, out var pub)) o["published"] = pub.Items.DeepClone();
                    return Results.Text(Obj(o), "application/json; charset=utf-8", Encoding.UTF8);
                }
            });
            app.MapDelete(root + "/{set}/{key}", (string set, string key) =>
            {
                lock (s.Gate)
                {
                    var k = ListKey(set, key);
                    var had = s.Lists.Remove(k) | s.Published.Remove(k);
                    return had ? Results.Ok(new { removed = key }) : Results.NotFound();
                }
            });
        }

        // ---- shared ----

        // Runs one PMS-facing call: a failure a tester asked for comes first; every call is counted and logged.
        private static IResult Serve(Pms s, HttpContext ctx, string what, string key, Func<Reply> handle)
        {
            Reply r;
            lock (s.Gate)
            {
                if (s.Failures.TryGetValue(what, out var f) && f.Times > 0)
                {
                    s.Failures[what] = (f.Status, f.Times - 1);
                    r = new Reply(f.Status, Error("falha pedida pelo teste"), "failure put in by the tester");
                }
                else r = handle();
                s.Counts[what] = s.Counts.GetValueOrDefault(what) + 1;
                s.Calls.Add(new
                {
                    seq = ++s.Seq, at = DateTime.UtcNow.ToString("o"), what, key, method = ctx.Request.Method,
                    path = ctx.Request.Path.Value + ctx.Request.QueryString.Value, status = r.Status, note = r.Note
                });
                if (s.Calls.Count > 500) s.Calls.RemoveAt(0);
            }
            return Results.Text(r.Body, "application/json; charset=utf-8", Encoding.UTF8, r.Status);
        }

        // The list put in for set/key, in the format it was put in with, or 404.
        private static Reply Listed(Pms s, string set, string key)
        {
            if (!s.Lists.TryGetValue(ListKey(set, key), out var stored))
                return new Reply(404, Error($"nenhuma lista para {key}"));
            return new Reply(200, Render(stored.Items, stored.Format), $"{stored.Items.Count} items");
        }

        private static string Render(JsonArray items, string format) => format switch
        {
            "string" => JsonSerializer.Serialize(items.ToJsonString(Out), Out),
            "commas" => string.Concat(items.Select(i => i.ToJsonString(Out) + ",")),
            _ => items.ToJsonString(Out)
        };

        private static string ListKey(string set, string key) => set + "\n" + key;

        // The optional {list} path segment of Concept Prime, CM Web and Lotus API URLs.
        private static string ListSegment(HttpContext ctx) => ctx.Request.RouteValues["list"] as string ?? "default";

        private static string Obj(JsonNode node) => node.ToJsonString(Out);

        private static string Error(string message) => Obj(new JsonObject { ["message"] = message });

        private static string Str(JsonNode node, string name) =>
            node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { return null; }
        }
    }
}
