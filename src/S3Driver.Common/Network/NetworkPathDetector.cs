/*
 * Classifies a drive's endpoint as loopback, private network or internet for a dialog label. It
 * builds the same endpoint URI the storage client uses and takes its host as an IP literal or else
 * the first DNS result. It then folds IPv4-mapped IPv6 to IPv4 and checks loopback before the
 * private ranges.
 */
using System.Net;
using System.Net.Sockets;
using S3Driver.Common.Models;
using S3Driver.Common.S3;

namespace S3Driver.Common.Network;

/// <summary>
/// Tells whether a drive's traffic stays on this PC, stays in a private network, or crosses the
/// internet, from the endpoint host's resolved address.
/// </summary>
public static class NetworkPathDetector
{
    public static async Task<NetworkPath> DetectAsync(S3ConnectionSettings settings)
    {
        var host = S3StorageClient.EndpointUri(settings).Host;
        var address = IPAddress.TryParse(host, out var literal)
            ? literal
            : (await Dns.GetHostAddressesAsync(host)).First();
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return new NetworkPath("このPC内 (ループバック)");
        }
        return IsPrivate(address)
            ? new NetworkPath("プライベートネットワーク (社内LAN・VPN)")
            : new NetworkPath("インターネット経由");
    }

    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6UniqueLocal || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;
        }

        // 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16 and link-local 169.254.0.0/16.
        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }
}
