/*
 * Lists the machine's IPv4 addresses on interfaces that are up and on loopback, one display record
 * per address, and works out the IPv4 subnet broadcast address from an address and mask. The
 * broadcast helper is what the transport and discovery code use to reach the whole subnet.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed record NetworkAdapter(
    [property: System.ComponentModel.DisplayName("Név")] string Name,
    [property: System.ComponentModel.DisplayName("Leírás")] string Description,
    [property: System.ComponentModel.DisplayName("IPv4-cím")] string Address,
    [property: System.ComponentModel.DisplayName("Alhálózati maszk")] string SubnetMask,
    [property: System.ComponentModel.DisplayName("Átjáró")] string Gateway,
    [property: System.ComponentModel.DisplayName("Állapot")] string Status)
{
    public override string ToString() => $"{Name} — {Address} / {SubnetMask}";
}

public static class NetworkAdapters
{
    /// <summary>
    /// An interface with several IPv4 addresses gives one record per address, each with the
    /// interface's first IPv4 gateway, or an empty string if it has none.
    /// </summary>
    public static NetworkAdapter[] GetActive() => NetworkInterface.GetAllNetworkInterfaces()
        // Mono reports the loopback interface as Unknown, so it is let through by its type.
        .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => new NetworkAdapter(n.Name, n.Description,
                a.Address.ToString(), a.IPv4Mask.ToString(),
                n.GetIPProperties().GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "",
                n.OperationalStatus.ToString())))
        .ToArray();

    public static IPAddress Broadcast(string ip, string mask)
    {
        byte[] a = IPAddress.Parse(ip).GetAddressBytes();
        byte[] m = IPAddress.Parse(mask).GetAddressBytes();
        if (a.Length != 4 || m.Length != 4) throw new ArgumentException("IPv4 szükséges.");
        return new IPAddress(Enumerable.Range(0, 4).Select(i => (byte)(a[i] | ~m[i])).ToArray());
    }
}
