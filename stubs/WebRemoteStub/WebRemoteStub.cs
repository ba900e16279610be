/*
 * Stand-in for the maker's web service that links the studio to a phone ("Webes kapcsolat"): the
 * JSON endpoint <site>/api/remote-device.php that WebRemoteClient POSTs to. It answers register,
 * pair, poll, receive, authorize, ack, thumbnails and unlink with the fields the studio reads,
 * keeps what the studio registers and uploads (registration, last snapshot, playback, status,
 * thumbnails) in memory, and hands the studio the commands a person queues, one per line, on
 * stdin or appended to a file:
 *   KIND [JSON payload]          e.g.  playback.play
 *   @ID KIND [JSON payload]      reuse a command id (a replay)
 *   state                        print what the service holds
 * ${path} in a payload is replaced, when the command is handed out, by that value of the last
 * snapshot, e.g. {"boardRevision":"${boardRevision}","show":0,"id":"${sources.0.id}"}.
 * Pairing is taken as confirmed by the phone as soon as the studio sends its code. Every ack the
 * studio sends back is printed.
 * Start: mono WebRemoteStub.exe [--port 8090] [--owner NAME] [--commands FILE]
 * and point the studio at it with "SiteUrl": "http://127.0.0.1:8090/" in web-remote.json.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LedMatrixArtNetStudio.Stubs;

public sealed class WebRemoteStub : IDisposable
{
    public sealed record Queued(long Id, Task<(bool Success, string Message)> Ack);
    private sealed record Command(long Id, string Kind, string Payload, TaskCompletionSource<(bool, string)> Ack);

    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly Queue<Command> queue = new();
    private readonly Dictionary<long, Command> delivered = [];
    private readonly string owner;
    private long nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private string? credential, lastStatus;
    public string Site { get; }
    public JsonNode? Registration { get; private set; }
    public JsonNode? Snapshot { get; private set; }
    public JsonNode? Playback { get; private set; }
    public string? PairCode { get; private set; }
    public bool Paired { get; private set; }
    public Dictionary<string, byte[]> Thumbnails { get; } = [];

    public WebRemoteStub(int port, string owner = "Teszt Elek")
    {
        this.owner = owner;
        Site = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Site);
        listener.Start();
        Task.Run(async () => { while (listener.IsListening) { try { Handle(await listener.GetContextAsync()); } catch (Exception) when (!listener.IsListening) { } } });
    }

    public static void Main(string[] args)
    {
        string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        using var stub = new WebRemoteStub(int.Parse(Arg("--port", "8090")), Arg("--owner", "Teszt Elek"));
        Console.WriteLine($"Web remote stand-in: {stub.Site}api/remote-device.php  (SiteUrl \"{stub.Site}\"); type commands, Ctrl+C stops.");
        if (Arg("--commands", "") is { Length: > 0 } file)
            Task.Run(async () =>
            {
                long position = 0;
                while (true)
                {
                    if (File.Exists(file))
                    {
                        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        stream.Position = Math.Min(position, stream.Length);
                        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                        var end = text.LastIndexOf('\n') + 1;
                        foreach (var line in text.Substring(0, end).Split('\n')) stub.Input(line);
                        position += Encoding.UTF8.GetByteCount(text.Substring(0, end));
                    }
                    await Task.Delay(500);
                }
            });
        while (Console.ReadLine() is { } line) stub.Input(line);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>One typed or file line: a command to queue, or "state".</summary>
    public void Input(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        if (line == "state") { lock (gate) Console.WriteLine($"registered {Registration?.ToJsonString()}; paired {Paired} (code {PairCode}); snapshot {Snapshot?["projectName"]} board {Snapshot?["boardRevision"]}; thumbnails {Thumbnails.Count}; queued {queue.Count}; playback {Playback?.ToJsonString()}"); return; }
        var match = Regex.Match(line, @"^(?:@(\d+)\s+)?(\S+)\s*(.*)$");
        var queued = Enqueue(match.Groups[2].Value, match.Groups[3].Value is { Length: > 0 } p ? p : "{}", match.Groups[1].Success ? long.Parse(match.Groups[1].Value) : null);
        Console.WriteLine($"queued #{queued.Id} {match.Groups[2].Value}{(Paired ? "" : " (handed out once the studio is paired)")}");
    }

    public Queued Enqueue(string kind, string payload = "{}", long? id = null)
    {
        lock (gate)
        {
            var command = new Command(id ?? ++nextId, kind, payload, new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously));
            queue.Enqueue(command);
            return new(command.Id, command.Ack.Task);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var status = 200; JsonNode reply;
        try
        {
            var body = JsonNode.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd())!.AsObject();
            var action = (string?)body["action"] ?? "";
            var bearer = context.Request.Headers["Authorization"] ?? "";
            lock (gate)
            {
                if (!context.Request.Url!.AbsolutePath.EndsWith("/api/remote-device.php")) { status = 404; reply = new JsonObject { ["error"] = "Nincs ilyen végpont." }; }
                else if (!Regex.IsMatch(bearer, @"^Bearer [0-9a-f-]{36}\.[0-9a-fA-F]{64}$") || credential != null && credential != bearer && action != "register") { status = 401; reply = new JsonObject { ["error"] = "Ismeretlen telepítés." }; }
                else { credential ??= bearer; reply = Answer(action, body, bearer); }
            }
        }
        catch (Exception exception) { status = 400; reply = new JsonObject { ["error"] = exception.Message }; }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status; context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private JsonNode Answer(string action, JsonObject body, string bearer)
    {
        var installation = bearer.Substring(7, 36);
        switch (action)
        {
            case "register":
                credential = bearer; Registration = body;
                Print($"register {installation}: {body["name"]} {body["version"]} {body["platform"]}");
                return new JsonObject { ["enabled"] = true };
            case "pair":
                PairCode = (string?)body["code"]; Paired = true;
                Print($"pair code {PairCode}; phone link {Site}profile-apps.php?installation={installation}#pair={PairCode}; taken as confirmed by {owner}");
                return new JsonObject { ["enabled"] = true };
            case "poll" or "receive":
                if (action == "poll")
                {
                    if (body["snapshot"] is JsonObject snapshot) { Snapshot = snapshot.DeepClone(); Print($"snapshot {body["snapshotKey"]}: project {snapshot["projectName"]}, {snapshot["sources"]?.AsArray().Count} sources, {snapshot["shows"]?.AsArray().Count} shows, {snapshot["fields"]?.AsArray().Count} settings"); }
                    Playback = body["playback"]?.DeepClone();
                    if ((string?)body["status"] is { } text && text != lastStatus) Print("status " + (lastStatus = text));
                }
                var missing = new JsonArray();
                foreach (var hash in Snapshot?["sources"]?.AsArray().Select(s => (string?)s?["thumbnailHash"]).Where(h => !string.IsNullOrEmpty(h) && !Thumbnails.ContainsKey(h!)).Distinct() ?? []) missing.Add(hash);
                return new JsonObject { ["enabled"] = true, ["pollIntervalMs"] = Paired ? 250 : 2000, ["paired"] = Paired, ["owner"] = Paired ? new JsonObject { ["name"] = owner } : null, ["command"] = NextCommand(), ["missingThumbnails"] = missing };
            case "authorize":
                return new JsonObject { ["enabled"] = true, ["authorized"] = Paired && delivered.ContainsKey(long.Parse((string)body["id"]!)) };
            case "ack":
                var id = long.Parse((string)body["id"]!);
                var success = (bool)body["success"]!; var message = (string?)body["message"] ?? "";
                Print($"ack #{id} {(success ? "OK" : "REFUSED")}: {message}");
                if (delivered.TryGetValue(id, out var done)) { delivered.Remove(id); done.Ack.TrySetResult((success, message)); }
                return new JsonObject { ["ok"] = true };
            case "thumbnails":
                foreach (var image in body["images"]!.AsArray()) Thumbnails[(string)image!["hash"]!] = Convert.FromBase64String((string)image["data"]!);
                Print($"thumbnails {body["images"]!.AsArray().Count} received, {Thumbnails.Count} kept");
                return new JsonObject { ["ok"] = true };
            case "unlink":
                Paired = false; PairCode = null;
                Print("unlink: the installation left the profile");
                return new JsonObject { ["ok"] = true };
            default: throw new ArgumentException("Ismeretlen művelet: " + action);
        }
    }

    /// <summary>Hands out the next queued command (paired only), its ${path} values taken from the last snapshot.</summary>
    private JsonNode? NextCommand()
    {
        while (Paired && queue.Count > 0)
        {
            var command = queue.Dequeue();
            var text = Regex.Replace(command.Payload, @"\$\{([^}]+)\}", m => m.Groups[1].Value.Split('.').Aggregate(Snapshot, (node, key) => node is JsonArray array && int.TryParse(key, out var i) ? (i < array.Count ? array[i] : null) : node is JsonObject o ? o[key] : null) is { } value ? value is JsonValue v && v.TryGetValue<string>(out var s) ? s : value.ToJsonString() : m.Value);
            try
            {
                var payload = JsonNode.Parse(text);
                delivered[command.Id] = command;
                Print($"command #{command.Id} {command.Kind} {text} handed out");
                return new JsonObject { ["id"] = command.Id.ToString(), ["kind"] = command.Kind, ["payload"] = payload };
            }
            catch (Exception exception) { Print($"command #{command.Id} dropped, payload is not JSON: {exception.Message}"); command.Ack.TrySetResult((false, exception.Message)); }
        }
        return null;
    }

    private static void Print(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");

    public void Dispose() => listener.Close();
}
