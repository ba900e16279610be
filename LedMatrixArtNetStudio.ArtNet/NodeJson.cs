/*
 * JSON settings shared by the node management API and the node models: camelCase names, as the
 * node's JSON uses ("revision", "logicalPixelCount"). Clone makes a deep copy by a JSON round trip.
 */
using System.Text.Json;

namespace LedMatrixArtNetStudio.ArtNet;

public static class NodeJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
}
