/*
 * Chooses an IPv4 address for the virtual adapter and the name of the outbound interface, and
 * builds the routes that send all traffic through the tunnel. Select reads all adapters once. It
 * passes every IPv4 unicast range to ChooseAddress, and separately picks the fastest adapter that
 * is up, not loopback, not a tunnel, and has a real gateway. RoutesWithoutControlPeer needs none
 * of that state, only the control peer's address.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Syratix;

// Адрес виртуального адаптера не захардкожен, а выбирается по текущему состоянию
// Windows в свободной подсети. Вместе с ним запоминается имя активного внешнего
// интерфейса.
internal sealed record TunnelNetwork(IPAddress Address, string OutboundInterface)
{
    /// <summary>
    /// Маршруты, покрывающие всё адресное пространство, кроме адреса управляющего узла:
    /// его обычный маршрут остаётся в основной таблице.
    /// </summary>
    internal static string[] RoutesWithoutControlPeer(IPAddress? peer) =>
        peer?.AddressFamily != AddressFamily.InterNetwork
            ? ["0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1"]
            : RoutesWithout(peer);

    private static string[] RoutesWithout(IPAddress peer)
    {
        uint value = BinaryPrimitives.ReadUInt32BigEndian(peer.GetAddressBytes());
        List<string> routes = new(63) { "::/1", "8000::/1" };
        Span<byte> bytes = stackalloc byte[4];
        for (int length = 1; length <= 32; length++)
        {
            int shift = 32 - length;
            uint host = value & (0xffffffffu << shift);
            uint sibling = host ^ (1u << shift);
            BinaryPrimitives.WriteUInt32BigEndian(bytes, sibling);
            routes.Add($"{new IPAddress(bytes)}/{length}");
        }
        return routes.ToArray();
    }

    internal static TunnelNetwork Select()
    {
        // Occupied ranges come from every adapter whatever its status, so the subnet of a
        // disconnected adapter is still avoided.
        NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
        (IPAddress Address, int PrefixLength)[] occupied = [.. adapters
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(entry => entry.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(entry => (entry.Address, entry.PrefixLength))];
        NetworkInterface? outbound = adapters
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Where(adapter => !IsTunnel(adapter)
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && adapter.GetIPProperties().GatewayAddresses.Any(gateway => !gateway.Address.Equals(IPAddress.Any)
                    && !gateway.Address.Equals(IPAddress.IPv6Any)))
            .OrderByDescending(adapter => adapter.Speed)
            .FirstOrDefault();
        return new TunnelNetwork(ChooseAddress(occupied), outbound?.Name ?? "auto");
    }

    internal static IPAddress ChooseAddress(IEnumerable<(IPAddress Address, int PrefixLength)> occupied)
    {
        (uint Low, uint High)[] ranges = [.. occupied
            .Where(entry => entry.PrefixLength is > 0 and <= 32)
            .Select(entry => {
                uint value = BinaryPrimitives.ReadUInt32BigEndian(entry.Address.GetAddressBytes());
                uint mask = 0xffffffffu << (32 - entry.PrefixLength);
                return (value & mask, value | ~mask);
            })];
        foreach (string prefixText in new[] { "172.30.248.0", "10.254.248.0", "198.19.248.0" })
        {
            uint prefix = BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(prefixText).GetAddressBytes());
            for (uint offset = 0; offset < 256; offset += 4)
            {
                uint network = prefix + offset;
                if (ranges.Any(range => network <= range.High && network + 3 >= range.Low))
                    continue;
                byte[] bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, network + 1);
                return new IPAddress(bytes);
            }
        }
        throw new TunnelSetupException("Не удалось подобрать свободную подсеть для SYRATIX.");
    }

    private static bool IsTunnel(NetworkInterface adapter)
    {
        var type = adapter.NetworkInterfaceType;
        // Both the raw type code 53 and Tunnel count as tunnels, so such adapters are never picked
        // as outbound.
        return (int)type == 53 || type == NetworkInterfaceType.Tunnel;
    }
}

internal sealed class TunnelSetupException(string message) : Exception(message);
