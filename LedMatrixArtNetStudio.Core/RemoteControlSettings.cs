/*
 * Art-Net remote command input options: the listening universe, the start channel and an optional
 * sender IPv4 filter. The stated ranges are display labels only and are not enforced here.
 */
using System.ComponentModel;

namespace LedMatrixArtNetStudio.Core;
public sealed class RemoteControlSettings
{
    [DisplayName("Art-Net parancsfogadás")] public bool Enabled { get; set; }
    [DisplayName("Vezérlő universe (wire, 0–32767)")] public int Universe { get; set; } = 32767;
    [DisplayName("Kezdő DMX csatorna (1–509)")] public int StartChannel { get; set; } = 1;
    [DisplayName("Engedélyezett küldő IPv4 (üres: bármelyik)")] public string SenderIp { get; set; } = "";
}
