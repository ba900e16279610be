/*
 * Reads and writes project files for the studio and imports planner exports, either as a JSON file
 * or as a zipped bundle with STEP sources. Saving first raises ProjectFileVersion to the lowest
 * version whose features the project uses. It then writes a temporary file and moves it over the
 * target. Loading chooses a path in this order: .zip bundles go to LoadPlannerArchiveAsync, JSON
 * with a "schema" property goes to PlannerExchange.Import, and anything else is deserialized as a
 * StudioProject. A native project is then checked for required sections, migrated from version 1,
 * and has optional sections filled. Every rejected input surfaces as InvalidDataException.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LedMatrixArtNetStudio.Core;
public static class ProjectStorage
{
    /// <summary>
    /// The per-user application data folder that also holds the projects, the app settings and the
    /// logs.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LedMatrixArtNetStudio");
    public static string ProjectsDirectory => Path.Combine(Root, "Projects");
    /// <summary>
    /// Shared by every project and settings file, so enums are stored by name and output is
    /// indented.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Deep copy made by a JSON round trip with the same options, so only serialized properties
    /// carry over.
    /// </summary>
    public static StudioProject Clone(StudioProject project) => JsonSerializer.Deserialize<StudioProject>(JsonSerializer.Serialize(project, Options), Options)!;
    public static async Task SaveAsync(StudioProject project, string path, CancellationToken token = default)
    {
        // Creates the target folder so a save into a new folder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Versions are only ever raised through Math.Max and never lowered. For example, a version
        // 4 project with a sphere surface becomes 5, and adding a serpentine path then makes it 7.
        if (project.SpatialScene.Surfaces.Any(surface => surface.ImportedGeometry != null))
            project.ProjectFileVersion = Math.Max(project.ProjectFileVersion, 8);
        // The ternary sits inside the Math.Max argument: shared projection, curved shapes or any
        // rotation require 5, and any other spatial use requires 4.
        if (project.SpatialScene.Enabled || project.SpatialScene.Surfaces.Count > 0)
            project.ProjectFileVersion = Math.Max(project.ProjectFileVersion, project.SpatialScene.SharedProjection || project.SpatialScene.Surfaces.Any(s => s.Shape is SurfaceShape.Sphere or SurfaceShape.Tunnel || s.RotationX != 0 || s.RotationY != 0 || s.RotationZ != 0) ? 5 : 4);
        // v6 persists LED layout/scale with an effect plan. Each v7 feature remains
        // explicitly gated so a reviewed v6 project does not become version 7 merely
        // because the newer build opens and saves it.
        if (project.Design.Configured || project.SpatialScene.Surfaces.Any(s => s.ScaleX != 1 || s.ScaleY != 1 || s.ScaleZ != 1 || s.Planning.Configured))
            project.ProjectFileVersion = Math.Max(project.ProjectFileVersion, 6);
        if (project.SpatialScene.Surfaces.Any(s => s.Path == SurfacePath.Serpentine || s.Projection == SurfaceProjection.World || s.MixedDirection || s.MountSide == MountSide.Inside || s.LedStartHeight != 0 || s.LedEndHeight != 0))
            project.ProjectFileVersion = Math.Max(project.ProjectFileVersion, 7);
        // The random suffix keeps the temporary file beside the target, so File.Move only replaces
        // the old file once the new content is fully written.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(project, Options), token);
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This only removes what
            // a failed write or move left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    public static async Task<StudioProject> LoadAsync(string path)
    {
        // The size cap is checked before any content is read, and it applies to bundles as well.
        if (new FileInfo(path).Length > 160_000_000)
            throw new InvalidDataException("A projektfájl legfeljebb 160 MB lehet (webes export: 40 MB).");
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return await LoadPlannerArchiveAsync(path);
        var json = await File.ReadAllTextAsync(path);
        // This using covers only the following if statement, so the version 1 migration below has
        // to parse the text again.
        using (var document = JsonDocument.Parse(json))
        if (document.RootElement.TryGetProperty("schema", out var schema))
        {
            if (schema.ValueKind != JsonValueKind.String || schema.GetString() != PlannerExchange.Schema)
                throw new InvalidDataException("Ismeretlen tervezőprojekt-formátum.");
            // This counts characters of the decoded text, so the planner limit is tighter than the
            // 160 MB file cap.
            if (json.Length > 40_000_000)
                throw new InvalidDataException("A webes projekt legfeljebb 40 MB lehet.");
            return PlannerExchange.Import(document.RootElement);
        }
        var project = JsonSerializer.Deserialize<StudioProject>(json, Options) ?? throw new InvalidDataException("Üres projekt.");
        if (project.ProjectFileVersion is not (>= 1 and <= 8))
            throw new InvalidDataException($"Nem támogatott projektverzió: {project.ProjectFileVersion}");
        // Every listed collection and settings object must be present, and both profile lists must
        // have at least one item, because later code such as the migration reads
        // LedStripProfiles[0].
        if (project.ControllerProfiles == null || project.ControllerProfiles.Count == 0 || project.LedStripProfiles == null || project.LedStripProfiles.Count == 0 || project.Controllers == null || project.Strips == null || project.Layout == null || project.Mappings == null || project.Effects == null || project.Videos == null || project.Cues == null || project.Shows == null || project.NetworkSettings == null || project.OutputSettings == null) throw new InvalidDataException("Hiányos projektfájl.");
        // Version 1 shared one density, the first profile's value. Migrating loses nothing.
        if (project.ProjectFileVersion == 1)
        {
            // The raw JSON tells a missing density apart from one deserialized to its default
            // value. Only strips without the property get the first profile's value.
            using var document = JsonDocument.Parse(json);
            var strips = document.RootElement.GetProperty("Strips");
            for (var i = 0; i < project.Strips.Count; i++)
                if (!strips[i].TryGetProperty("LedDensityPerMeter", out _)) project.Strips[i].LedDensityPerMeter = project.LedStripProfiles[0].LedDensityPerMeter;
            project.ProjectFileVersion = 2;
        }
        // These sections may be absent from older files, so they are created empty and callers can
        // assume they are non-null.
        project.Design ??= new(); project.SpatialScene ??= new();
        foreach (var surface in project.SpatialScene.Surfaces) surface.Planning ??= new();
        project.Schedule ??= [];
        project.Performance ??= new();
        project.RemoteControl ??= new();
        return project;
    }

    /// <summary>
    /// Checks the bundle layout, inlines each referenced STEP file into the manifest as Base64, and
    /// passes the result to the same importer used for planner JSON.
    /// </summary>
    private static async Task<StudioProject> LoadPlannerArchiveAsync(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // 65 entries is one manifest plus the 64 CAD slots the pattern below allows (cad/0 to
        // cad/63).
        if (archive.Entries.Count > 65 || archive.Entries.Sum(e => e.Length) > 160_000_000)
            throw new InvalidDataException("Túl nagy tervezőcsomag.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
            if (!names.Add(entry.FullName) || entry.FullName != "project.json" && !Regex.IsMatch(entry.FullName, @"^cad/(?:[0-9]|[1-5][0-9]|6[0-3])\.(step|stp)$"))
                throw new InvalidDataException("Ismeretlen vagy ismétlődő fájl a tervezőcsomagban.");
        var manifestEntry = archive.GetEntry("project.json") ?? throw new InvalidDataException("Hiányzik a project.json.");
        if (manifestEntry.Length > 40_000_000) throw new InvalidDataException("A webes projekt leírása legfeljebb 40 MB lehet.");
        var manifestBytes = await ReadArchiveEntryAsync(manifestEntry, 40_000_000);
        var root = JsonNode.Parse(manifestBytes) ?? throw new InvalidDataException("Üres projekt.");
        var used = new HashSet<string>(StringComparer.Ordinal) { "project.json" };
        if (root["cadModels"] is JsonArray models) foreach (var model in models)
        {
            // Models without a stepFile value are passed through unchanged.
            if (model?["stepFile"] is not JsonValue value) continue;
            var source = value.GetValue<string>();
            if (!names.Contains(source) || source == "project.json") throw new InvalidDataException("Hiányzó STEP-forrás a csomagban.");
            var sourceEntry = archive.GetEntry(source)!;
            if (sourceEntry.Length > 50_000_000) throw new InvalidDataException("Egy STEP-forrás legfeljebb 50 MB lehet.");
            var bytes = await ReadArchiveEntryAsync(sourceEntry, 50_000_000);
            // Only the first 100 bytes are searched for the STEP header marker.
            if (!Encoding.ASCII.GetString(bytes, 0, Math.Min(100, bytes.Length)).Contains("ISO-10303-21", StringComparison.Ordinal))
                throw new InvalidDataException("Érvénytelen STEP-forrás.");
            model["sourceBase64"] = Convert.ToBase64String(bytes);
            // stepFile is replaced by the inlined data, so the importer only ever sees
            // sourceBase64.
            model.AsObject().Remove("stepFile"); used.Add(source);
        }
        // The used set includes the manifest, so every CAD file must be referenced. For example,
        // an archive holding cad/0.step and cad/1.stp whose manifest names only cad/0.step gives 2
        // against 3 and is rejected.
        if (used.Count != names.Count) throw new InvalidDataException("Nem hivatkozott csatolmány a csomagban.");
        // The edited node is serialized and parsed again because the importer takes a JsonElement.
        using var combined = JsonDocument.Parse(root.ToJsonString());
        return PlannerExchange.Import(combined.RootElement);
    }
    /// <summary>
    /// Reads an entry in 64 KiB chunks and enforces both the caller's limit and the declared entry
    /// length.
    /// </summary>
    private static async Task<byte[]> ReadArchiveEntryAsync(ZipArchiveEntry entry, int limit)
    {
        using var stream = entry.Open();
        using var bytes = new MemoryStream();
        var buffer = new byte[65536]; int read;
        // Enforce the declared ZIP header and the extraction limit independently. The latter
        // protects against forged headers and highly compressed decompression bombs.
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            if (bytes.Length + read > limit || bytes.Length + read > entry.Length) throw new InvalidDataException("Túlméretes ZIP-bejegyzés.");
            await bytes.WriteAsync(buffer.AsMemory(0, read));
        }
        // Output that stops short of the declared length is rejected as well, so the returned
        // array always has exactly entry.Length bytes.
        if (bytes.Length != entry.Length) throw new InvalidDataException("Hiányos ZIP-bejegyzés.");
        return bytes.ToArray();
    }
}
