/*
 * The studio-side pieces of the web remote: the local options and the installation identity, both
 * kept as JSON beside the other stores in the application data folder; a worker that runs the
 * remote's background steps one at a time; JSON and thumbnail helpers for the snapshot sent to the
 * site; and a gate that holds two semaphores while a cue is deleted. The identity also remembers,
 * per site, the highest command id it has run, so a replayed command is refused.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;

public sealed class WebRemoteOptions
{
    private static string FilePath => Path.Combine(ProjectStorage.Root, "web-remote.json");
    public bool Enabled { get; set; }
    public string SiteUrl { get; set; } = "";
    public bool AllowSettings { get; set; }
    public bool AllowPlayback { get; set; }
    public bool AllowOutput { get; set; }
    /// <summary>
    /// A missing or unreadable file gives the defaults: everything off.
    /// </summary>
    public static WebRemoteOptions Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<WebRemoteOptions>(File.ReadAllText(FilePath), ProjectStorage.Options) ?? new() : new(); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
    public void Save()
    {
        Directory.CreateDirectory(ProjectStorage.Root);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ProjectStorage.Options));
    }
}

/// <summary>
/// Created is true only when Load had to make a new identity, i.e. the installation was never
/// linked with it.
/// </summary>
public sealed class WebRemoteIdentity
{
    private static string FilePath => Path.Combine(ProjectStorage.Root, "web-remote-identity.json");
    private readonly object sync = new();
    public string InstallationId { get; set; } = "";
    public string Secret { get; set; } = "";
    public Dictionary<string, long> LastCommandIds { get; set; } = [];
    [JsonIgnore] public bool Created { get; private set; }

    /// <summary>
    /// A stored identity that is not a "D" GUID with a 64-digit hex secret throws
    /// InvalidDataException rather than being silently replaced.
    /// </summary>
    public static WebRemoteIdentity Load()
    {
        if (File.Exists(FilePath))
        {
            var stored = JsonSerializer.Deserialize<WebRemoteIdentity>(File.ReadAllText(FilePath), ProjectStorage.Options);
            if (stored == null || !Guid.TryParseExact(stored.InstallationId, "D", out _) || stored.Secret.Length != 64 || stored.Secret.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Sérült webes azonosítófájl.");
            stored.LastCommandIds ??= [];
            return stored;
        }
        var identity = new WebRemoteIdentity { InstallationId = Guid.NewGuid().ToString("D"), Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), Created = true };
        identity.Save();
        return identity;
    }

    /// <summary>
    /// Returns true and records the id when it is above every id already run for the site; a
    /// repeated or older id returns false.
    /// </summary>
    public bool Claim(string site, long id)
    {
        lock (sync)
        {
            if (LastCommandIds.TryGetValue(site, out var last) && id <= last) return false;
            LastCommandIds[site] = id;
            Save();
            return true;
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(ProjectStorage.Root);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, ProjectStorage.Options));
        File.Move(temporary, FilePath, true);
    }
}

/// <summary>
/// Runs one job at a time on the thread pool. Gate is separate from that queue, so a caller holding
/// Gate can still run jobs.
/// </summary>
public sealed class WebRemoteWorker : IDisposable
{
    private readonly SemaphoreSlim queue = new(1, 1);
    public SemaphoreSlim Gate { get; } = new(1, 1);
    public async Task<T> RunAsync<T>(Func<T> work, CancellationToken token = default)
    {
        await queue.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(work, token).ConfigureAwait(false); }
        finally { queue.Release(); }
    }
    public void Dispose() { queue.Dispose(); Gate.Dispose(); }
}

public static class WebRemoteContract
{
    /// <summary>
    /// Serializes with the remote client's camelCase options, so anonymous objects and records read
    /// the same on the site.
    /// </summary>
    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, WebRemoteClient.JsonOptions);
}

public static class WebRemoteThumbnail
{
    /// <summary>
    /// A video gives its stored JPEG thumbnail. Effects have no stored picture, so they, like a
    /// missing or broken thumbnail, give an empty array.
    /// </summary>
    public static byte[] Decode(EffectPreset? effect, VideoClip? video)
    {
        if (effect != null || string.IsNullOrEmpty(video?.ThumbnailBase64)) return [];
        try { return Convert.FromBase64String(video!.ThumbnailBase64); }
        catch (FormatException) { return []; }
    }
}

/// <summary>
/// A remote command as queued for the studio: the project it was built on and the show it targets.
/// </summary>
public sealed record RemoteCommand(Guid Id, StudioProject Project, long Sequence, string Kind, bool AllowSettings, bool AllowOutput, int ShowIndex);

public static class CueDeletionGate
{
    /// <summary>
    /// Takes first, then second, and releases them in reverse order. The token given to the action
    /// is cancelled after 30 seconds.
    /// </summary>
    public static async Task RunAsync(SemaphoreSlim first, SemaphoreSlim second, Func<CancellationToken, Task> action)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await first.WaitAsync(timeout.Token);
        try
        {
            await second.WaitAsync(timeout.Token);
            try { await action(timeout.Token); }
            finally { second.Release(); }
        }
        finally { first.Release(); }
    }
}
