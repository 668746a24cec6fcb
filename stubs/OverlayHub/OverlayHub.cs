// Stand-in for the overlay hub server, for tries and tests on this machine: only the endpoints
// SelreTo calls, plus POST /api/games/unlocks?user=U to queue an unlock. It listens on 127.0.0.1,
// keeps its state in memory and prints a line for each request with what it stored.
// Run: mono OverlayHub.exe PORT
using System.Net;
using System.Text;
using System.Text.Json;

namespace OverlayHub;

public sealed class HubServer
{
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, List<JsonElement>> _unlocks = new();
    private readonly Dictionary<string, int> _sent = new();

    /// <summary>user -> the tracker token issued to that user.</summary>
    public readonly Dictionary<string, string> Tokens = new();

    /// <summary>user -> the auto-setup results last reported for that user.</summary>
    public readonly Dictionary<string, JsonElement> ProvisionResults = new();

    /// <summary>"user/game_id" -> counter -> value.</summary>
    public readonly Dictionary<string, Dictionary<string, long>> Counters = new();

    public string Address { get; }

    public HubServer(int port)
    {
        Address = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Address + "/");
    }

    public static void Main(string[] args)
    {
        var hub = new HubServer(int.Parse(args[0]));
        hub.Start();
        Console.WriteLine($"overlay hub stand-in on {hub.Address}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                Serve(ctx);
            }
        });
    }

    public void Stop() => _listener.Close();

    private void Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string body;
        using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
        int status = 200;
        object reply;
        string log;
        try
        {
            lock (_lock) (reply, log) = Handle(req.HttpMethod, req.Url.AbsolutePath, req.QueryString["user"] ?? "", req.QueryString["client_id"] ?? "", body);
        }
        catch (Exception e)
        {
            (status, reply, log) = (400, new { ok = false, error = e.Message }, "refused: " + e.Message);
        }
        Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {status} {log}");
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private (object reply, string log) Handle(string method, string path, string user, string clientId, string body)
    {
        switch (method + " " + path)
        {
            case "GET /api/sta/provision-manifest":
                if (user == "") return (new { ok = false }, "no user");
                if (!Tokens.TryGetValue(user, out var token)) Tokens[user] = token = Guid.NewGuid().ToString("N");
                string cfg = $"\"CS2 Tracker\"\r\n{{\r\n  \"uri\" \"{Address}/\"\r\n  \"timeout\" \"5.0\"\r\n  \"auth\"\r\n  {{\r\n    \"token\" \"{token}\"\r\n  }}\r\n" +
                             "  \"data\"\r\n  {\r\n    \"provider\" \"1\"\r\n    \"map\" \"1\"\r\n    \"round\" \"1\"\r\n    \"player_state\" \"1\"\r\n    \"player_match_stats\" \"1\"\r\n  }\r\n}\r\n";
                var games = new Dictionary<string, object> { ["730"] = new { cfg_filename = "gamestate_integration_cs2tracker.cfg", cfg_content = cfg } };
                return (new { ok = true, tracker_token = token, games }, $"token for {user}");

            case "POST /api/sta/provision-status":
            {
                var doc = JsonDocument.Parse(body).RootElement;
                string owner = UserOf(doc);
                ProvisionResults[owner] = doc.GetProperty("results").Clone();
                return (new { ok = true }, $"results for {owner}: {ProvisionResults[owner]}");
            }

            case "POST /api/tracker/event":
            {
                var doc = JsonDocument.Parse(body).RootElement;
                string key = UserOf(doc) + "/" + doc.GetProperty("game_id").GetString();
                string op = doc.GetProperty("op").GetString() ?? "";
                if (op != "add" && op != "max") throw new InvalidOperationException("unknown op " + op);
                if (!Counters.TryGetValue(key, out var totals)) Counters[key] = totals = new Dictionary<string, long>();
                foreach (var c in doc.GetProperty("counters").EnumerateObject())
                {
                    totals.TryGetValue(c.Name, out long old);
                    totals[c.Name] = op == "add" ? old + c.Value.GetInt64() : Math.Max(old, c.Value.GetInt64());
                }
                return (new { ok = true }, $"{key} {op}: {string.Join(", ", totals.Select(t => $"{t.Key}={t.Value}"))}");
            }

            case "GET /api/games/recent-unlocks":
            {
                var queued = _unlocks.TryGetValue(user, out var list) ? list : new List<JsonElement>();
                _sent.TryGetValue(user + "/" + clientId, out int sent);
                _sent[user + "/" + clientId] = queued.Count;
                return (new { unlocks = queued.Skip(sent).ToList() }, $"{queued.Count - sent} sent to {user}/{clientId}");
            }

            case "POST /api/games/unlocks":
            {
                if (user == "") throw new InvalidOperationException("no user");
                var unlock = JsonDocument.Parse(body).RootElement.Clone();
                if (unlock.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("an unlock is an object");
                if (!_unlocks.TryGetValue(user, out var list)) _unlocks[user] = list = new List<JsonElement>();
                list.Add(unlock);
                return (new { ok = true, queued = list.Count }, $"queued for {user}: {unlock}");
            }

            default:
                throw new InvalidOperationException("no such endpoint");
        }
    }

    private string UserOf(JsonElement doc)
    {
        string token = doc.GetProperty("token").GetString() ?? "";
        foreach (var t in Tokens) if (t.Value == token) return t.Key;
        throw new InvalidOperationException("unknown token");
    }
}
