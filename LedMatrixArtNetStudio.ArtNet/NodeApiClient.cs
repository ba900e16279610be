/*
 * Holds what a node reports about itself, its running state and packet counters, and the outcome
 * of applying a configuration, plus an IOException subtype that carries an HTTP status and a
 * string error code. The classes have parameterless constructors and settable properties, so a
 * JSON serializer can fill them. Their defaults mean a field missing from the data leaves a usable
 * value instead of null.
 */
using LedMatrixArtNetStudio.Core;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed class NodeInfo
{
    public int ApiVersion { get; set; }
    public Guid NodeId { get; set; }
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string HardwareRevision { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";
    public string Mac { get; set; } = "";
    public int OutputCount { get; set; }
    /// <summary>
    /// Defaults to 8080 when the data gives no port.
    /// </summary>
    public int ManagementPort { get; set; } = 8080;
    public NodeCapabilities? Capabilities { get; set; }
    public NodeApiExtensions? Extensions { get; set; }
}

public sealed class NodeStatus
{
    public int ApiVersion { get; set; }
    public Guid NodeId { get; set; }
    public ulong UptimeMs { get; set; }
    public uint ConfigRevision { get; set; }
    public string ConfigHash { get; set; } = "";
    /// <summary>
    /// Holds "READY" until the data sets another state.
    /// </summary>
    public string State { get; set; } = "READY";
    /// <summary>
    /// The nested status objects and the outputs list start non-null, so they can be read even when
    /// the data omits them.
    /// </summary>
    public NodeArtNetStatus Artnet { get; set; } = new();
    public JsonObject Link { get; set; } = new();
    public JsonObject Network { get; set; } = new();
    public JsonObject Output { get; set; } = new();
    public JsonObject System { get; set; } = new();
    public List<JsonObject> Outputs { get; set; } = [];
}

public sealed class NodeArtNetStatus
{
    public long LastPacketAgeMs { get; set; }
    public long PacketsPerSecond { get; set; }
    public ulong TotalPackets { get; set; }
    public ulong SequenceErrors { get; set; }
    public ulong MissingUniverses { get; set; }
    public ulong InvalidPackets { get; set; }
    public ulong UnknownUniversePackets { get; set; }
    public ulong FramesCommitted { get; set; }
    public int LastSequence { get; set; }
    public bool ArtSyncSeen { get; set; }
    public int SyncPacketsPerSecond { get; set; }
}

public sealed class NodeApplyResult
{
    public bool Ok { get; set; }
    public uint Revision { get; set; }
    public bool RestartRequired { get; set; }
}

/// <summary>
/// Deriving from IOException lets callers catch it together with other I/O failures and still read
/// the HTTP status and Code.
/// </summary>
public sealed class NodeApiException(HttpStatusCode status, string code, string message) : IOException(message)
{
    public HttpStatusCode StatusCode { get; } = status;
    public string Code { get; } = code;
}
