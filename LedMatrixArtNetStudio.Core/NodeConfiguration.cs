/*
 * The project's view of a LEDStudio node: the binding that ties a controller to one node, the
 * output configuration pushed to it, and what the node says it supports. Each output drives
 * PhysicalPixelCount LEDs, LedsPerLogicalPixel at a time, so its logical pixel and universe counts
 * are derived (170 RGB pixels per universe) and not stored. NodeConfiguration resolves mirror
 * outputs to their source, checks a binding before use, and hashes a configuration for comparison
 * with the node's own.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace LedMatrixArtNetStudio.Core;

public sealed class NodeBinding
{
    /// <summary>
    /// Null until the node's identity has been read and assigned.
    /// </summary>
    public Guid? NodeId { get; set; }
    public string ExpectedModel { get; set; } = "";
    public int ManagementPort { get; set; } = 8080;
    public bool UseHttps { get; set; }
    public bool AllowMirroredUniversesAcrossNodes { get; set; }
    public NodeConfig Config { get; set; } = new();
    public NodeCapabilities Capabilities { get; set; } = new();
    public NodeApiExtensions Extensions { get; set; } = new();
}

public sealed class NodeConfig
{
    public uint Revision { get; set; }
    public List<NodeOutputConfig> Outputs { get; set; } = [];
}

/// <summary>
/// Index is 0-based; the project's mapping for this output uses port Index + 1.
/// </summary>
public sealed class NodeOutputConfig
{
    [DisplayName("Kimenet (0-tól)")] public int Index { get; set; }
    [DisplayName("Engedélyezve")] public bool Enabled { get; set; } = true;
    [DisplayName("Kiosztás módja")] public NodeMappingMode MappingMode { get; set; }
    [DisplayName("Tükör forrás kimenete")] public int MirrorSourceOutput { get; set; }
    [DisplayName("Kezdő port-address (wire)")] public int StartPortAddress { get; set; }
    [DisplayName("Szalaghossz (m)")] public decimal StripLengthMeters { get; set; } = 5m;
    [DisplayName("LED / méter")] public int PixelsPerMeter { get; set; } = 60;
    [DisplayName("Fizikai pixelszám")] public int PhysicalPixelCount { get; set; } = 300;
    [DisplayName("LED / logikai pixel")] public int LedsPerLogicalPixel { get; set; } = 1;
    [DisplayName("Logikai pixelszám")] public int LogicalPixelCount => LedsPerLogicalPixel < 1 ? 0 : (PhysicalPixelCount + LedsPerLogicalPixel - 1) / LedsPerLogicalPixel;
    [DisplayName("Universe-ek száma")] public int UniverseCount => (LogicalPixelCount + 169) / 170;
    [DisplayName("Fordított")] public bool Reverse { get; set; }
    [DisplayName("Fényerő-korlát (0–255)")] public int BrightnessLimit { get; set; } = 255;
    [DisplayName("Fizikai színsorrend")] public string ColorOrder { get; set; } = "GRB";
    [DisplayName("LED protokoll")] public string LedProtocol { get; set; } = "WS2812";
    [DisplayName("GPIO")] public int Gpio { get; set; }
    public override string ToString() => $"OUT{Index + 1}";
}

public sealed class NodeCapabilities
{
    public bool SupportsFirmwareUpdate { get; set; }
    public bool SupportsTimeSync { get; set; }
}

/// <summary>
/// Optional endpoint paths a node advertises; empty or null when it has none.
/// </summary>
public sealed class NodeApiExtensions
{
    public string? FirmwarePath { get; set; }
    public string LoginPath { get; set; } = "";
    public string LogoutPath { get; set; } = "";
    public string TimePath { get; set; } = "";
}

public static class NodeConfiguration
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A mirror output sends what its source output sends, so it resolves to that output; every
    /// other output, and a mirror whose source is missing or itself a mirror, resolves to itself.
    /// </summary>
    public static NodeOutputConfig Source(NodeConfig config, NodeOutputConfig output)
        => output.MappingMode != NodeMappingMode.Mirror ? output
            : config.Outputs.FirstOrDefault(o => o.Index == output.MirrorSourceOutput && o.MappingMode != NodeMappingMode.Mirror) ?? output;

    /// <summary>
    /// Errors block a push to the node; the refresh-rate finding is a warning. forPush also
    /// requires the node's identity.
    /// </summary>
    public static IEnumerable<ValidationIssue> Validate(NodeBinding binding, int fps, bool forPush)
    {
        var issues = new List<ValidationIssue>();
        void Add(string message) => issues.Add(new(Severity.Error, message));
        if (forPush && binding.NodeId is null) Add("Hiányzó NodeId; előbb olvassa be a node adatait.");
        if (binding.ManagementPort is < 1 or > 65535) Add("A node kezelőportja 1–65535 legyen.");
        var outputs = binding.Config.Outputs;
        if (outputs.Any(o => o.Index < 0) || outputs.Select(o => o.Index).Distinct().Count() != outputs.Count) Add("A node kimenetek indexe egyedi, nemnegatív szám legyen.");
        foreach (var o in outputs.Where(o => o.Enabled))
        {
            var name = $"OUT{o.Index + 1}";
            if (!Enum.IsDefined(o.MappingMode)) Add($"{name}: ismeretlen kiosztási mód.");
            if (o.PhysicalPixelCount < 1 || o.LedsPerLogicalPixel < 1) Add($"{name}: a fizikai pixelszám és a LED / logikai pixel legalább 1 legyen.");
            if (o.StartPortAddress < 0 || o.StartPortAddress + o.UniverseCount > 32768) Add($"{name}: a port-address 0–32767 között legyen.");
            if (o.BrightnessLimit is < 0 or > 255) Add($"{name}: a fényerő-korlát 0–255 legyen.");
            if (o.ColorOrder.Length != 3 || !"RGB".All(c => o.ColorOrder.ToUpperInvariant().Contains(c))) Add($"{name}: a színsorrend az R, G, B betűk egy sorrendje legyen.");
            if (o.MappingMode == NodeMappingMode.Mirror && !outputs.Any(s => s.Index == o.MirrorSourceOutput && s.Enabled && s.MappingMode != NodeMappingMode.Mirror))
                Add($"{name}: a tükör forrása nem engedélyezett, nem tükör kimenet.");
            // One LED takes 30 µs on the wire at 800 kHz, so 1111 LEDs already fill a 30 FPS frame.
            if (o.PhysicalPixelCount * 30e-6 * fps > 1) issues.Add(new(Severity.Warning, $"{name}: {o.PhysicalPixelCount} LED nem frissíthető {fps} FPS mellett."));
        }
        return issues;
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the configuration's camelCase JSON.
    /// </summary>
    public static string Hash(NodeConfig config) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(config, Json))).ToLowerInvariant();
}
