/*
 * Stand-in for an LED node's management HTTP API, so that NodeManagementClient and NodeRegistry can
 * run against something on 127.0.0.1 without node hardware. It serves only the JSON endpoints
 * under /api/v1/ that the client calls: info, config (get, and put guarded by the revision),
 * status, identify, test, reboot, factory-reset, and the login, logout and time paths it
 * advertises in info. Writes need the CSRF token from login once a password is set or a session
 * is open. State lives in memory only.
 * Start: mono NodeApiStub.exe [--ip 127.0.0.1] [--port 8080] [--password TEXT]
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LedMatrixArtNetStudio.Stubs;

public sealed class NodeApiStub : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly int port;
    private readonly string? password;
    private DateTime started = DateTime.UtcNow;
    private string? csrf;
    private uint revision;
    private JsonNode config = new JsonObject();
    public Guid NodeId { get; } = Guid.NewGuid();

    public NodeApiStub(string ip, int port, string? password = null)
    {
        this.port = port; this.password = password; Reset();
        listener.Prefixes.Add($"http://{ip}:{port}/");
        listener.Start();
        Task.Run(async () => { while (listener.IsListening) { try { Handle(await listener.GetContextAsync()); } catch (Exception) when (!listener.IsListening) { } } });
    }

    public static void Main(string[] args)
    {
        string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        using var stub = new NodeApiStub(Arg("--ip", "127.0.0.1"), int.Parse(Arg("--port", "8080")), Arg("--password", "") is { Length: > 0 } p ? p : null);
        Console.WriteLine($"Node API stand-in: http://{Arg("--ip", "127.0.0.1")}:{Arg("--port", "8080")}/api/v1/info  (nodeId {stub.NodeId}); Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Four outputs of one universe and 170 pixels each, revision 1.</summary>
    private void Reset()
    {
        revision = 1;
        var outputs = new JsonArray();
        for (var i = 0; i < 4; i++) outputs.Add(new JsonObject { ["index"] = i, ["enabled"] = true, ["startPortAddress"] = i, ["universeCount"] = 1, ["logicalPixelCount"] = 170, ["physicalPixelCount"] = 170, ["colorOrder"] = "GRB" });
        config = new JsonObject { ["revision"] = revision, ["outputs"] = outputs };
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var body = request.HasEntityBody ? JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) : null;
        int status = 200; JsonNode reply;
        lock (gate)
        {
            var path = request.Url!.AbsolutePath; var method = request.HttpMethod;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method} {path} {body?.ToJsonString()}");
            JsonObject Ok() => new() { ["ok"] = true, ["revision"] = revision, ["restartRequired"] = false };
            JsonObject Error(int code, string text, string message) { status = code; return new() { ["error"] = new JsonObject { ["code"] = text, ["message"] = message } }; }
            if (method != "GET" && path != "/api/v1/login" && (password != null || csrf != null) && (csrf == null || request.Headers["X-CSRF-Token"] != csrf))
                reply = Error(403, "CSRF_REQUIRED", "Bejelentkezés és érvényes X-CSRF-Token szükséges.");
            else reply = (method, path) switch
            {
                ("GET", "/api/v1/info") => new JsonObject
                {
                    ["apiVersion"] = 1, ["nodeId"] = NodeId.ToString(), ["name"] = "Stub node", ["model"] = "NODE4",
                    ["hardwareRevision"] = "A", ["firmwareVersion"] = "0.0-stub", ["mac"] = "02:00:00:00:00:01", ["outputCount"] = 4, ["managementPort"] = port,
                    ["capabilities"] = new JsonObject { ["supportsFirmwareUpdate"] = false, ["supportsTimeSync"] = true },
                    ["extensions"] = new JsonObject { ["loginPath"] = "/api/v1/login", ["logoutPath"] = "/api/v1/logout", ["timePath"] = "/api/v1/time" }
                },
                ("GET", "/api/v1/config") => config.DeepClone(),
                ("PUT", "/api/v1/config") when body?["expectedRevision"]?.GetValue<uint>() != revision
                    => Error(409, "REVISION_CONFLICT", $"A node revision {revision}."),
                ("PUT", "/api/v1/config") when body?["config"] is JsonObject next => Apply(next),
                ("PUT", "/api/v1/config") => Error(400, "BAD_REQUEST", "Hiányzó config."),
                ("GET", "/api/v1/status") => new JsonObject
                {
                    ["apiVersion"] = 1, ["nodeId"] = NodeId.ToString(), ["uptimeMs"] = (ulong)(DateTime.UtcNow - started).TotalMilliseconds,
                    ["configRevision"] = revision, ["state"] = "READY",
                    ["configHash"] = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(config.ToJsonString())).Select(b => b.ToString("x2"))),
                    ["artnet"] = new JsonObject { ["lastPacketAgeMs"] = -1, ["packetsPerSecond"] = 0, ["totalPackets"] = 0 }
                },
                ("POST", "/api/v1/identify" or "/api/v1/test" or "/api/v1/time") => Ok(),
                ("POST", "/api/v1/reboot") => Reboot(),
                ("POST", "/api/v1/factory-reset") => FactoryReset(),
                ("POST", "/api/v1/login") when password != null && body?["password"]?.GetValue<string>() != password => Error(401, "UNAUTHORIZED", "Hibás jelszó."),
                ("POST", "/api/v1/login") => new JsonObject { ["ok"] = true, ["csrfToken"] = csrf = Guid.NewGuid().ToString("N") },
                ("POST", "/api/v1/logout") => Logout(),
                _ => Error(404, "NOT_FOUND", $"{method} {path} ismeretlen.")
            };
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status; context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private JsonObject Apply(JsonObject next) { next["revision"] = ++revision; config = next; return new() { ["ok"] = true, ["revision"] = revision, ["restartRequired"] = false }; }
    private JsonObject Reboot() { started = DateTime.UtcNow; csrf = null; return new() { ["ok"] = true, ["revision"] = revision, ["restartRequired"] = false }; }
    private JsonObject FactoryReset() { Reset(); csrf = null; return new() { ["ok"] = true, ["revision"] = revision, ["restartRequired"] = true }; }
    private JsonObject Logout() { csrf = null; return new() { ["ok"] = true }; }

    public void Dispose() => listener.Close();
}
