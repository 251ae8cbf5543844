// Stands in for the hotel's MikroTik router (a device). A RouterOS API listener on 127.0.0.1:<port>: words with a
// length prefix, a sentence ended by an empty word; the 6.43+ login (/login =name= =password=); hotspot users
// (/ip/hotspot/user), user profiles (/ip/hotspot/user/profile) and active sessions (/ip/hotspot/active) kept in memory;
// print (=.proplist=, ?= ?> ?< ?name ?-name queries, ANDed), add (user, profile; !done =ret=*ID), set (user, profile),
// remove, reset-counters (user), answered with !re/!trap/!done as RouterOS does. A command before a good login gets
// !fatal and the connection is closed.
// Admin routes for a tester (JSON objects of RouterOS attribute names to strings, e.g. {".id":"*1","name":"101"}):
//   GET /admin/mikrotik/users, POST /admin/mikrotik/users {"name":..,"password":..,...}  -> 201 the entry
//   GET /admin/mikrotik/active, POST /admin/mikrotik/active {"user":..,"address":..,"mac-address":..} -> 201 the entry
//   GET /admin/mikrotik/commands (every sentence received, as word arrays), DELETE /admin/mikrotik (forget all)
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace JalbeZo.Stubs
{
    public static class MikrotikRouterRoutes
    {
        public static void MapMikrotikRouter(this WebApplication app, int port, string user, string password)
        {
            var router = new MikrotikRouter(user, password);
            var listener = new TcpListener(IPAddress.Loopback, port);
            var stopping = app.Lifetime.ApplicationStopping;

            app.Lifetime.ApplicationStarted.Register(() =>
            {
                try
                {
                    listener.Start();
                }
                catch (SocketException e)
                {
                    app.Logger.LogCritical(e, "MikroTik stand-in cannot listen on 127.0.0.1:{Port}", port);
                    app.Lifetime.StopApplication();
                    return;
                }
                _ = router.AcceptAsync(listener, stopping);
            });
            stopping.Register(listener.Stop);

            app.MapGet("/admin/mikrotik/users", () => router.List(MikrotikRouter.Users));
            app.MapPost("/admin/mikrotik/users", (Dictionary<string, JsonElement> body) => router.AdminAdd(MikrotikRouter.Users, body));
            app.MapGet("/admin/mikrotik/active", () => router.List(MikrotikRouter.Active));
            app.MapPost("/admin/mikrotik/active", (Dictionary<string, JsonElement> body) => router.AdminAdd(MikrotikRouter.Active, body));
            app.MapGet("/admin/mikrotik/commands", () => router.Commands());
            app.MapDelete("/admin/mikrotik", () => { router.Clear(); return Results.NoContent(); });
        }
    }

    public sealed class MikrotikRouter
    {
        public const string Users = "/ip/hotspot/user";
        public const string Active = "/ip/hotspot/active";
        public const string Profiles = "/ip/hotspot/user/profile";

        private readonly string _user;
        private readonly string _password;
        private readonly object _lock = new();
        private readonly Dictionary<string, List<Dictionary<string, string>>> _menus = new()
        {
            [Users] = new(),
            [Active] = new(),
            [Profiles] = new()
        };
        private readonly List<string[]> _commands = new();
        private int _nextId = 1;

        private static readonly string[] UserParameters =
        {
            "name", "password", "profile", "comment", "server", "limit-uptime", "limit-bytes-in", "limit-bytes-out",
            "limit-bytes-total", "mac-address", "address", "email", "disabled"
        };

        private static readonly string[] ProfileParameters =
        {
            "name", "address-pool", "idle-timeout", "keepalive-timeout", "session-timeout", "shared-users", "rate-limit",
            "status-autorefresh", "transparent-proxy", "add-mac-cookie", "mac-cookie-timeout", "address-list"
        };

        public MikrotikRouter(string user, string password)
        {
            _user = user;
            _password = password;
        }

        public async Task AcceptAsync(TcpListener listener, CancellationToken stopping)
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping); }
                catch (Exception) { return; }
                _ = ServeAsync(client, stopping);
            }
        }

        private async Task ServeAsync(TcpClient client, CancellationToken stopping)
        {
            using (client)
            using (stopping.Register(client.Close))
            {
                var stream = client.GetStream();
                bool loggedIn = false;
                try
                {
                    while (true)
                    {
                        var words = await ReadSentenceAsync(stream, stopping);
                        if (words == null) return;
                        if (words.Count == 0) continue;
                        lock (_lock) _commands.Add(words.ToArray());

                        if (words[0] == "/login")
                        {
                            var args = Attributes(words);
                            loggedIn = args.GetValueOrDefault("name") == _user && args.GetValueOrDefault("password") == _password;
                            await WriteAsync(stream, loggedIn
                                ? new[] { new[] { "!done" } }
                                : new[] { new[] { "!trap", "=message=invalid user name or password (6)" }, new[] { "!done" } });
                            continue;
                        }
                        if (!loggedIn)
                        {
                            await WriteAsync(stream, new[] { new[] { "!fatal", "not logged in" } });
                            return;
                        }
                        // Attribute words such as .tag=x do not start with '=' and are ignored,
                        // and replies carry no tag. RouterOS, by contrast, echoes the tag in every
                        // reply sentence of that command.
                        await WriteAsync(stream, Execute(words));
                    }
                }
                catch (Exception)
                {
                    // the client went away, sent a malformed word, or the app is stopping
                }
            }
        }

        // One API sentence in, its reply sentences out.
        private List<string[]> Execute(List<string> words)
        {
            var replies = new List<string[]>();
            int slash = words[0].LastIndexOf('/');
            string menu = words[0].Substring(0, Math.Max(slash, 0));
            string verb = words[0].Substring(slash + 1);
            var args = Attributes(words);
            var parameters = menu == Profiles ? ProfileParameters : UserParameters;

            lock (_lock)
            {
                if (!_menus.TryGetValue(menu, out var entries) || !IsCommand(menu, verb))
                    return Trap("no such command prefix");

                switch (verb)
                {
                    case "print":
                        var queries = words.Where(w => w.StartsWith('?')).Select(w => w.Substring(1)).ToList();
                        var proplist = args.TryGetValue(".proplist", out var props) ? props.Split(',') : null;
                        foreach (var entry in entries.Where(e => queries.All(q => Matches(e, q))))
                        {
                            var shown = entry.Where(a => proplist == null || proplist.Contains(a.Key));
                            replies.Add(new[] { "!re" }.Concat(shown.Select(a => $"={a.Key}={a.Value}")).ToArray());
                        }
                        break;

                    case "add":
                        if (args.Keys.FirstOrDefault(k => !parameters.Contains(k)) is string unknownAdd)
                            return Trap($"unknown parameter {unknownAdd}");
                        var error = CheckName(entries, args, null);
                        if (error != null) return Trap(error);
                        var added = menu == Profiles ? new Dictionary<string, string>(args) { [".id"] = $"*{_nextId++:X}" } : NewEntry(args);
                        entries.Add(added);
                        replies.Add(new[] { "!done", $"=ret={added[".id"]}" });
                        return replies;

                    case "set":
                    case "remove":
                    case "reset-counters":
                        var target = entries.FirstOrDefault(e => e[".id"] == args.GetValueOrDefault(".id"));
                        if (target == null) return Trap("no such item");
                        if (verb == "remove") entries.Remove(target);
                        if (verb == "reset-counters")
                        {
                            target["uptime"] = "0s";
                            target["bytes-in"] = "0";
                            target["bytes-out"] = "0";
                        }
                        if (verb == "set")
                        {
                            var changes = args.Where(a => a.Key != ".id").ToList();
                            if (changes.FirstOrDefault(a => !parameters.Contains(a.Key)).Key is string unknownSet)
                                return Trap($"unknown parameter {unknownSet}");
                            error = CheckName(entries, args, target);
                            if (error != null) return Trap(error);
                            foreach (var change in changes) target[change.Key] = change.Value;
                        }
                        break;
                }
            }
            replies.Add(new[] { "!done" });
            return replies;
        }

        private static bool IsCommand(string menu, string verb) =>
            verb == "print" || verb == "remove" || (menu == Users && verb is "add" or "set" or "reset-counters") ||
            (menu == Profiles && verb is "add" or "set");

        private static string CheckName(List<Dictionary<string, string>> entries, Dictionary<string, string> args, Dictionary<string, string> target)
        {
            if (!args.TryGetValue("name", out var name))
                return target == null ? "failure: name must be set" : null;
            if (string.IsNullOrEmpty(name)) return "failure: name must be set";
            return entries.Any(e => e != target && e.GetValueOrDefault("name") == name)
                ? "failure: already have user with this name for this server" : null;
        }

        private Dictionary<string, string> NewEntry(Dictionary<string, string> args)
        {
            var entry = new Dictionary<string, string> { [".id"] = $"*{_nextId++:X}", ["server"] = "all" };
            foreach (var a in args.Where(a => a.Key != ".id")) entry[a.Key] = a.Value;
            entry.TryAdd("profile", "default");
            entry.TryAdd("uptime", "0s");
            entry.TryAdd("bytes-in", "0");
            entry.TryAdd("bytes-out", "0");
            entry.TryAdd("disabled", "false");
            return entry;
        }

        // RouterOS query words: ?=name=value (or ?name=value), ?>name=value, ?<name=value, ?name (has), ?-name (has not).
        private static bool Matches(Dictionary<string, string> entry, string query)
        {
            // ?# stack words are not handled: "?#|" is read as a test for a property named "#|",
            // which matches no entry. RouterOS uses ?# to combine earlier query results with OR,
            // NOT and similar operators.
            char op = query.Length > 0 && "=<>-".Contains(query[0]) ? query[0] : ' ';
            string rest = op == ' ' ? query : query.Substring(1);
            int eq = rest.IndexOf('=');
            string name = eq < 0 ? rest : rest.Substring(0, eq);
            string value = eq < 0 ? null : rest.Substring(eq + 1);
            bool has = entry.TryGetValue(name, out var actual);
            if (op == '-') return !has;
            if (value == null) return has;
            if (!has) return false;
            if (op == '<' || op == '>')
            {
                int cmp = Compare(actual, value);
                return op == '<' ? cmp < 0 : cmp > 0;
            }
            return actual == value;
        }

        private static int Compare(string a, string b)
        {
            if (TryDuration(a, out var da) && TryDuration(b, out var db)) return da.CompareTo(db);
            if (decimal.TryParse(a, out var na) && decimal.TryParse(b, out var nb)) return na.CompareTo(nb);
            return string.CompareOrdinal(a, b);
        }

        // "hh:mm:ss" or RouterOS "1w2d3h4m5s".
        private static bool TryDuration(string text, out TimeSpan span)
        {
            span = TimeSpan.Zero;
            if (text.Count(c => c == ':') == 2) return TimeSpan.TryParse(text, out span);
            var parts = System.Text.RegularExpressions.Regex.Matches(text, @"(\d+)([wdhms])");
            if (parts.Count == 0 || string.Concat(parts.Select(p => p.Value)) != text) return false;
            foreach (System.Text.RegularExpressions.Match p in parts)
            {
                int n = int.Parse(p.Groups[1].Value);
                span += p.Groups[2].Value switch
                {
                    "w" => TimeSpan.FromDays(7 * n), "d" => TimeSpan.FromDays(n), "h" => TimeSpan.FromHours(n),
                    "m" => TimeSpan.FromMinutes(n), _ => TimeSpan.FromSeconds(n)
                };
            }
            return true;
        }

        private static List<string[]> Trap(string message) =>
            new() { new[] { "!trap", $"=message={message}" }, new[] { "!done" } };

        // "=name=value" words (the first '=' after the name splits; values may hold '=').
        private static Dictionary<string, string> Attributes(List<string> words)
        {
            var args = new Dictionary<string, string>();
            foreach (var w in words.Skip(1).Where(w => w.StartsWith('=')))
            {
                int eq = w.IndexOf('=', 1);
                if (eq > 0) args[w.Substring(1, eq - 1)] = w.Substring(eq + 1);
            }
            return args;
        }

        // --- admin ---

        public List<Dictionary<string, string>> List(string menu)
        {
            lock (_lock) return _menus[menu].Select(e => new Dictionary<string, string>(e)).ToList();
        }

        public IResult AdminAdd(string menu, Dictionary<string, JsonElement> body)
        {
            var args = body.ToDictionary(b => b.Key, b => b.Value.ValueKind == JsonValueKind.String ? b.Value.GetString() : b.Value.GetRawText());
            lock (_lock)
            {
                var entries = _menus[menu];
                if (menu == Users && CheckName(entries, args, null) is string error)
                    return Results.BadRequest(new { message = error });
                if (menu == Active && string.IsNullOrEmpty(args.GetValueOrDefault("user")))
                    return Results.BadRequest(new { message = "user must be set" });
                var entry = NewEntry(args);
                if (menu == Active)
                {
                    entry.Remove("profile");
                    entry.Remove("disabled");
                    entry["server"] = args.GetValueOrDefault("server") ?? "hotspot1";
                }
                entries.Add(entry);
                return Results.Json(new Dictionary<string, string>(entry), statusCode: StatusCodes.Status201Created);
            }
        }

        public List<string[]> Commands()
        {
            lock (_lock) return _commands.ToList();
        }

        public void Clear()
        {
            lock (_lock)
            {
                foreach (var entries in _menus.Values) entries.Clear();
                _commands.Clear();
            }
        }

        // --- words on the wire ---

        private static async Task<List<string>> ReadSentenceAsync(NetworkStream stream, CancellationToken stopping)
        {
            var words = new List<string>();
            while (true)
            {
                int first = await ReadByteAsync(stream, stopping);
                if (first < 0) return null;
                // Only the one- to four-byte length forms are read. A 0xF0 first byte falls into
                // the throw below, unlike RouterOS, which accepts 0xF0 followed by a four-byte
                // length.
                int length;
                if ((first & 0x80) == 0) length = first;
                else if ((first & 0xC0) == 0x80) length = ((first & 0x3F) << 8) | await NextAsync(stream, stopping);
                else if ((first & 0xE0) == 0xC0) length = ((first & 0x1F) << 16) | (await NextAsync(stream, stopping) << 8) | await NextAsync(stream, stopping);
                else if ((first & 0xF0) == 0xE0) length = ((first & 0x0F) << 24) | (await NextAsync(stream, stopping) << 16) | (await NextAsync(stream, stopping) << 8) | await NextAsync(stream, stopping);
                else throw new IOException($"unsupported length byte 0x{first:X2}");
                if (length == 0) return words;
                var bytes = new byte[length];
                await stream.ReadExactlyAsync(bytes, stopping);
                words.Add(Encoding.UTF8.GetString(bytes));
            }
        }

        private static async Task<int> NextAsync(NetworkStream stream, CancellationToken stopping)
        {
            int b = await ReadByteAsync(stream, stopping);
            return b < 0 ? throw new IOException("connection closed inside a length") : b;
        }

        private static async Task<int> ReadByteAsync(NetworkStream stream, CancellationToken stopping)
        {
            var one = new byte[1];
            return await stream.ReadAsync(one, stopping) == 0 ? -1 : one[0];
        }

        private static async Task WriteAsync(NetworkStream stream, IEnumerable<string[]> sentences)
        {
            using var buffer = new MemoryStream();
            foreach (var sentence in sentences)
            {
                foreach (var word in sentence)
                {
                    var bytes = Encoding.UTF8.GetBytes(word);
                    // Words of 0x10000000 bytes or more still get the four-byte 0xE0 form here,
                    // unlike RouterOS, which sends 0xF0 and then the full four-byte length.
                    int n = bytes.Length;
                    if (n < 0x80) buffer.WriteByte((byte)n);
                    else if (n < 0x4000) buffer.Write(new[] { (byte)(0x80 | (n >> 8)), (byte)n });
                    else if (n < 0x200000) buffer.Write(new[] { (byte)(0xC0 | (n >> 16)), (byte)(n >> 8), (byte)n });
                    else buffer.Write(new[] { (byte)(0xE0 | (n >> 24)), (byte)(n >> 16), (byte)(n >> 8), (byte)n });
                    buffer.Write(bytes);
                }
                buffer.WriteByte(0);
            }
            await stream.WriteAsync(buffer.ToArray());
        }
    }
}
