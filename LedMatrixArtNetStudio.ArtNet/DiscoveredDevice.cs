/*
 * Holds one controller's ArtPollReply details as parsed by ArtNetPacket.ParsePollReply.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.ArtNet;

/// <summary>
/// DisplayName attributes supply captions to components that read System.ComponentModel metadata;
/// Net, SubNet, Oem, Manufacturer and FirmwareVersion have none, and the trailing parameters have
/// defaults.
/// </summary>
public sealed record DiscoveredDevice(
    [property: DisplayName("IP-cím")] string Ip,
    [property: DisplayName("MAC-cím")] string Mac,
    [property: DisplayName("Rövid név")] string ShortName,
    [property: DisplayName("Hosszú név")] string LongName,
    int Net,
    int SubNet,
    [property: DisplayName("Portok száma")] int PortCount,
    [property: DisplayName("Portadatok")] string Ports,
    [property: DisplayName("Kötési index")] int BindIndex = 0,
    int Oem = 0,
    int Manufacturer = 0,
    string FirmwareVersion = "");
