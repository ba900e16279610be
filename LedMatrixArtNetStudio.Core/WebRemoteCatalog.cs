/*
 * Turns a studio project into a flat list of remote-editable fields and writes remote edits back
 * into it, alongside an HTTP client that posts JSON to the remote endpoint. Entries walks a fixed
 * set of root properties by reflection, giving each scalar a dotted path such as "Effects.2.Name"
 * and a setter bound to the live object it came from. Capture hashes the paths and values into a
 * revision string. Apply needs that same revision back, checks every change against its field,
 * sets the values on a staged project and then runs project validation. WebRemoteClient attaches
 * the installation credentials to each POST and turns the JSON reply into an element or an
 * exception.
 */
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LedMatrixArtNetStudio.Core;

/// <summary>Biztonságos webes szerkesztőfelület: csak valódi publikus beállítások.</summary>
public static class WebRemoteCatalog
{
    /// <summary>
    /// Only these top-level properties are visited, in this order, and the order sets the order of
    /// the field list. "Name" is added directly instead of being walked.
    /// </summary>
    private static readonly string[] Roots = ["Name", "Performance", "OutputSettings", "NetworkSettings", "RemoteControl", "Design", "SpatialScene", "ControllerProfiles", "LedStripProfiles", "Controllers", "Strips", "Layout", "Mappings", "Effects", "Videos", "Cues", "Shows", "Schedule"];
    /// <summary>
    /// Matching is a case-insensitive substring test, so any property whose name merely contains
    /// one of these words is also dropped.
    /// </summary>
    private static readonly string[] Excluded = ["Password", "Secret", "Token", "Key", "Thumbnail", "Base64", "ImportedGeometry", "PlannerSource", "Vertices", "Triangles", "Samples", "FramePoints", "SourceWidth", "SourceHeight", "SourceDuration"];
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, "OutputSettings." paths count as hardware except
    /// those under "OutputSettings.Display.". Every other listed prefix counts as hardware in full.
    /// </summary>
    static bool Hardware(string path) => path.StartsWith("NetworkSettings.") || path.StartsWith("RemoteControl.") || path.StartsWith("Controllers.") || path.StartsWith("ControllerProfiles.") || path.StartsWith("LedStripProfiles.") || path.StartsWith("Strips.") || path.StartsWith("Mappings.") || path.StartsWith("OutputSettings.") && !path.StartsWith("OutputSettings.Display.");
    /// <summary>
    /// Any root without a label here, including "Name", keeps its own name as the group.
    /// </summary>
    private static string GroupName(string name) => name switch { "Performance" => "Teljesítmény", "OutputSettings" => "Kimenet és monitor", "NetworkSettings" => "Hálózat", "RemoteControl" => "Art-Net bemenet", "Design" => "Tervező", "SpatialScene" => "Térbeli elrendezés", "ControllerProfiles" => "Vezérlőprofilok", "LedStripProfiles" => "LED-szalag profilok", "Controllers" => "Vezérlők", "Strips" => "LED-szalagok", "Layout" => "Elrendezés", "Mappings" => "Címzés", "Effects" => "Effektek", "Videos" => "Videó és kamera", "Cues" => "Cue-k", "Shows" => "Show-k", "Schedule" => "Ütemezés", _ => name };
    /// <summary>
    /// Type is what an incoming JSON value is deserialized into, and Set writes it straight into
    /// the object that was walked.
    /// </summary>
    private sealed record Entry(WebRemoteField Field, Type Type, Action<object?> Set);

    /// <summary>
    /// With settings false every field comes out read-only. Hardware fields are editable only when
    /// hardware is also true. The result is a partial list whenever truncated comes back true.
    /// </summary>
    private static List<Entry> Entries(StudioProject project, bool settings, bool hardware, out bool truncated)
    {
        var result = new List<Entry>();
        var clipped = false;
        foreach (var root in Roots)
        {
            var property = typeof(StudioProject).GetProperty(root);
            var value = property?.GetValue(project);
            if (value is null) continue;
            // The project name is editable whenever settings is true, because the hardware rule
            // never applies to it.
            if (root == "Name") result.Add(new(new("Name", "Projekt", "Projekt neve", "string", project.Name, settings, null), typeof(string), v => project.Name = (string)v!));
            else Walk(value, root, GroupName(root), 0);
        }
        truncated = clipped;
        return result;

        // Local function that shares result and clipped with the enclosing method. Depth starts at
        // 0 for each root, so at most eight nested levels are read before the walk is cut off.
        void Walk(object target, string path, string group, int depth)
        {
            if (depth > 7) { clipped = true; return; }
            if (target is IList list)
            {
                // Only the first 128 items of any list are visited. Each item's index becomes a
                // path segment, for example "Cues.3".
                for (var i = 0; i < Math.Min(list.Count, 128); i++)
                {
                    var item = list[i];
                    if (item is null) continue;
                    // The whole catalog is capped at 1800 entries. Reaching the cap ends the walk
                    // of this list and marks the result truncated.
                    if (result.Count >= 1800) { clipped = true; return; }
                    // Only string items of a Palette list and int items of a CueIndices list
                    // become fields, with paths like "X.Palette.4". Other value-type items are
                    // skipped, and reference items are walked further.
                    if (path.EndsWith(".Palette") && item is string || path.EndsWith(".CueIndices") && item is int)
                    {
                        // Copying the index into a local ties each setter to its own slot instead
                        // of the loop variable.
                        var index = i;
                        result.Add(new(new($"{path}.{i}", group, $"Listaelem {i + 1}", item is string ? "string" : "number", item, settings && (!Hardware(path) || hardware)), item.GetType(), v => list[index] = v));
                    }
                    else if (!item.GetType().IsValueType && item is not string) Walk(item, $"{path}.{i}", group, depth + 1);
                }
                if (list.Count > 128) clipped = true;
                return;
            }

            foreach (var prop in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (result.Count >= 1800) { clipped = true; return; }
                // A property marked Browsable(false) is hidden unless it has one of these names,
                // so those names stay reachable.
                var hidden = prop.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false && prop.Name is not "PrimaryColor" and not "SecondaryColor" and not "Palette" and not "CueIndices" and not "Parameters" and not "Planning";
                // Indexers, unreadable or read-only-marked properties, "Node", string properties
                // whose name contains "Path" and names matching Excluded are all skipped.
                if (prop.GetIndexParameters().Length != 0 || !prop.CanRead || hidden || prop.Name == "Node" || prop.PropertyType == typeof(string) && prop.Name.Contains("Path", StringComparison.OrdinalIgnoreCase) || (prop.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly ?? false) || Excluded.Any(x => prop.Name.Contains(x, StringComparison.OrdinalIgnoreCase)) || path.Length == 0 && !Roots.Contains(prop.Name)) continue;
                var fullPath = path.Length == 0 ? prop.Name : path + "." + prop.Name;
                // EffectType is never editable, even when settings is true.
                var editable = settings && prop.Name != "EffectType" && (!Hardware(fullPath) || hardware);
                var fieldGroup = path.Length == 0 ? prop.Name : group;
                var value = prop.GetValue(target);
                if (value is null) continue;
                Type valueType = prop.PropertyType;
                // Only bool, enums, string, int, double, float, byte and long become fields.
                // Anything else, nullable numbers included, gets an empty kind.
                var kind = valueType == typeof(bool) ? "boolean" : valueType.IsEnum ? "enum" : valueType == typeof(string) ? "string" : valueType == typeof(int) || valueType == typeof(double) || valueType == typeof(float) || valueType == typeof(byte) || valueType == typeof(long) ? "number" : "";
                if (kind.Length > 0)
                {
                    // A scalar without a public setter is left out entirely rather than listed as
                    // read-only.
                    if (prop.SetMethod?.IsPublic != true) continue;
                    // Strings over 256 characters are left out, which matches the 256-character
                    // limit Apply places on incoming strings.
                    if (value is string text && text.Length > 256) continue;
                    // An enum value is sent as its name, and every name of the enum type is
                    // offered as a choice. The label is the DisplayName if one is set, otherwise
                    // the property name.
                    var field = new WebRemoteField(fullPath, fieldGroup, prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name, kind, valueType.IsEnum ? value.ToString() : value, editable, valueType.IsEnum ? Enum.GetNames(valueType) : null);
                    result.Add(new(field, valueType, v => prop.SetValue(target, v)));
                }
                else if (!valueType.IsValueType && value is not string) Walk(value, fullPath, fieldGroup, depth + 1);
            }
        }
    }

    public static WebRemoteCatalogSnapshot Capture(StudioProject project, bool settings, bool hardware)
    {
        var fields = Entries(project, settings, hardware, out var truncated).Select(e => e.Field).ToArray();
        // Only path and value go into the hash, so the settings and hardware flags never change
        // the revision. Effect ids and cue SourceIds are included, so replacing or reordering
        // those items changes the revision even when no listed value differs.
        var snapshot = JsonSerializer.Serialize(new { project.Name, Values = fields.Select(f => new { f.Path, f.Value }), Effects = project.Effects.Select(e => e.Id), Cues = project.Cues.Select(c => c.SourceId) });
        // The revision is the SHA-256 of the UTF-8 JSON text as 64 lowercase hex characters.
        return new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot))).ToLowerInvariant(), fields, truncated);
    }

    public static StudioProject Apply(StudioProject source, string revision, JsonElement changes, bool hardware, bool detached = false, bool contentOnly = false)
    {
        // A client has to send back the revision it got from Capture. Any edit made since then
        // produces a different hash and rejects the whole request.
        if (Capture(source, true, hardware).Revision != revision) throw new InvalidOperationException("A projekt közben megváltozott; frissítsd a webes állapotot.");
        // An empty object or one with 33 or more keys is rejected before anything is set.
        if (changes.ValueKind != JsonValueKind.Object || changes.EnumerateObject().Count() is < 1 or > 32) throw new ArgumentException("Egyszerre 1–32 beállítás módosítható.");
        // In content-only mode every key must be "Name" or start with "Effects.", "Cues." or
        // "Shows.".
        if (contentOnly && changes.EnumerateObject().Any(c => c.Name != "Name" && !c.Name.StartsWith("Effects.") && !c.Name.StartsWith("Cues.") && !c.Name.StartsWith("Shows."))) throw new ArgumentException("Nem tartalombeállítás.");
        // When detached is true, the changes are written into the source itself. Otherwise they go
        // into a clone, so the source stays untouched if a later step throws.
        var staged = detached ? source : ProjectStorage.Clone(source);
        // The catalog is rebuilt from the staged object so that every setter writes into it and
        // not into the source.
        var entries = Entries(staged, true, hardware, out _).ToDictionary(e => e.Field.Path, StringComparer.Ordinal);
        foreach (var change in changes.EnumerateObject())
        {
            if (!entries.TryGetValue(change.Name, out var entry) || !entry.Field.Editable) throw new ArgumentException("Tiltott beállítás: " + change.Name);
            var value = change.Value;
            // For example, a number field accepts 1000000 but rejects 1000000.5 or NaN. A boolean
            // field rejects the string "true", and an enum field accepts only one of its listed
            // names.
            if (entry.Field.Kind == "boolean" && value.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || entry.Field.Kind == "number" && (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !(Math.Abs(number) <= double.MaxValue) || Math.Abs(number) > 1000000) || entry.Field.Kind == "string" && (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > 256) || entry.Field.Kind == "enum" && (value.ValueKind != JsonValueKind.String || !entry.Field.Choices!.Contains(value.GetString()))) throw new ArgumentException("Érvénytelen érték: " + change.Name);
            // A number that the field's type cannot hold, such as 1.5 for an int, is rejected the same way.
            try { entry.Set(JsonSerializer.Deserialize(value, entry.Type, ProjectStorage.Options)); }
            catch (JsonException) { throw new ArgumentException("Érvénytelen érték: " + change.Name); }
        }
        // Content-only edits are validated on a new project carrying only the effects, videos,
        // cues and shows, so problems in other settings cannot block them.
        var validationTarget = contentOnly ? new StudioProject { Effects = staged.Effects, Videos = staged.Videos, Cues = staged.Cues, Shows = staged.Shows } : staged;
        var errors = ProjectValidator.Validate(validationTarget).Where(i => i.Severity == Severity.Error).ToArray();
        // Only the first three error messages are joined into the exception text.
        if (errors.Length > 0) throw new ArgumentException(string.Join("; ", errors.Take(3).Select(e => e.Message)));
        return staged;
    }
}

public sealed class WebRemoteClient : IDisposable
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http; private readonly Uri endpoint;
    /// <summary>
    /// Adding a trailing slash keeps the site folder in the base. A base of ".../led" becomes
    /// ".../led/", so the endpoint resolves to ".../led/api/remote-device.php" instead of replacing
    /// "led". User info, a query or a fragment is rejected, and plain HTTP is accepted only for
    /// loopback hosts.
    /// </summary>
    public static Uri NormalizeSite(string value) => !Uri.TryCreate(value.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var u) || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || u.Scheme != Uri.UriSchemeHttps && (u.Scheme != Uri.UriSchemeHttp || !u.IsLoopback) ? throw new ArgumentException("HTTPS oldal-alapcím szükséges (a telepítési mappával). HTTP csak helyi tesztnél engedélyezett.") : u;
    public WebRemoteClient(string site, string installationId, string secret, HttpMessageHandler? handler = null)
    {
        // The installation id must be a hyphenated GUID, and the secret must be exactly 64 hex
        // characters.
        if (!Guid.TryParseExact(installationId, "D", out _) || secret.Length != 64 || secret.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Érvénytelen alkalmazáshitelesítés.");
        endpoint = new Uri(NormalizeSite(site), "api/remote-device.php");
        // Redirects are disabled only on the default handler. A supplied handler is used as it is,
        // and disposing the client disposes it too.
        http = handler is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(12); http.MaxResponseContentBufferSize = 700_000;
        // The same "id.secret" credential is sent both as a standard Bearer header and in a custom
        // header.
        http.DefaultRequestHeaders.Authorization = new("Bearer", installationId + "." + secret);
        http.DefaultRequestHeaders.Add("X-LEDStudio-Authorization", "Bearer " + installationId + "." + secret);
    }
    public async Task<JsonElement> SendAsync(object body, CancellationToken token = default)
    {
        // Web defaults give camelCase property names. Serialization runs on the thread pool.
        var bytes = await Task.Run(() => JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions), token).ConfigureAwait(false);
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.PostAsync(endpoint, content, token).ConfigureAwait(false);
        // The body is read and parsed before the status is checked, so error replies must be JSON
        // too.
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (text.Length > 700_000) throw new InvalidDataException("Túl nagy szerverválasz.");
        JsonElement payload;
        // Clone keeps the element usable after the document is disposed.
        try { using var document = JsonDocument.Parse(text); payload = document.RootElement.Clone(); }
        catch (JsonException) { throw new InvalidDataException("A webes végpont nem adott JSON választ."); }
        // A failed status raises the server's "error" text when the reply has one, together with
        // the status code.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException((payload.TryGetProperty("error", out var e) ? e.GetString() : "Webes kapcsolati hiba.") + $" (HTTP {(int)response.StatusCode})");
        return payload;
    }
    public void Dispose() => http.Dispose();
}

/// <summary>
/// Describes one effect parameter. Choices, Min, Max and Step stay null when they do not apply.
/// </summary>
public sealed record WebRemoteEffectField(string Path, string Label, string Group, string Kind, object? Value, string[]? Choices = null, double? Min = null, double? Max = null, double? Step = null);
