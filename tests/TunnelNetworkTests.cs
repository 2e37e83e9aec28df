/*
 * Checks how TunnelNetwork picks a tunnel address and builds the routes that send traffic into the
 * tunnel. ChooseAddress gets the taken networks as address and prefix-length pairs, and Select
 * runs against this machine. The route tests turn each IPv4 prefix back into a numeric range to
 * prove that the routes tile the whole address space except the peer.
 */
using System.Buffers.Binary;
using System.Net;

namespace Syratix.Tests;

public sealed class TunnelNetworkTests
{
    static (IPAddress, int) Taken(string address, int prefixLength) => (IPAddress.Parse(address), prefixLength);

    [Fact]
    public void ChooseAddressTakesTheFirstFreeSubnet()
    {
        Assert.Equal(IPAddress.Parse("172.30.248.1"), TunnelNetwork.ChooseAddress([]));
        Assert.Equal(IPAddress.Parse("172.30.248.5"), TunnelNetwork.ChooseAddress([Taken("172.30.248.2", 30)]));
        Assert.Equal(IPAddress.Parse("172.30.248.17"), TunnelNetwork.ChooseAddress([Taken("172.30.248.9", 28)]));
        // A /16 over all of 172.30 pushes the choice into the next block, 10.254.248.
        Assert.Equal(IPAddress.Parse("10.254.248.1"), TunnelNetwork.ChooseAddress([Taken("172.30.0.1", 16)]));
        // A zero-length prefix, as on a default route, is not counted as taken.
        Assert.Equal(IPAddress.Parse("172.30.248.1"), TunnelNetwork.ChooseAddress([Taken("0.0.0.0", 0)]));
    }

    [Fact]
    public void ChooseAddressFailsWhenEveryBlockIsTaken()
    {
        Assert.Throws<TunnelSetupException>(() => TunnelNetwork.ChooseAddress(
            [Taken("172.30.248.1", 24), Taken("10.254.248.1", 24), Taken("198.19.248.1", 24)]));
    }

    [Fact]
    public void SelectGivesAnAddressInABlockAndAnInterface()
    {
        var network = TunnelNetwork.Select();
        byte[] bytes = network.Address.GetAddressBytes();
        Assert.Contains($"{bytes[0]}.{bytes[1]}.{bytes[2]}", new[] { "172.30.248", "10.254.248", "198.19.248" });
        Assert.False(string.IsNullOrEmpty(network.OutboundInterface));
    }

    [Fact]
    public void RoutesCoverEveryIPv4AddressButThePeerOnce()
    {
        var address = IPAddress.Parse("203.0.113.7");
        uint peer = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        string[] routes = TunnelNetwork.RoutesWithoutControlPeer(address);
        Assert.Equal(["::/1", "8000::/1"], routes[..2]);
        (uint Low, ulong Size)[] ranges = [.. routes[2..].Select(route =>
        {
            string[] parts = route.Split('/');
            // A /n prefix holds 2^(32-n) addresses: /32 gives 1 and /1 gives 2^31. ulong keeps the
            // total, 2^32 - 1, from overflowing.
            return (BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(parts[0]).GetAddressBytes()),
                1UL << (32 - int.Parse(parts[1])));
        })];
        // Cutting one address out of 2^32 needs exactly one prefix of each length from /1 to /32.
        Assert.Equal(32, ranges.Length);
        // Disjoint ranges that leave the peer out and add up to all addresses but one hold each
        // other address exactly once.
        Assert.Equal((1UL << 32) - 1, ranges.Aggregate(0UL, (sum, range) => sum + range.Size));
        // peer - Low is unsigned, so a peer below Low wraps to a huge value; one comparison
        // therefore tests Low <= peer < Low + Size.
        Assert.DoesNotContain(ranges, range => peer - range.Low < range.Size);
        Assert.All(ranges, (range, index) => Assert.All(ranges[(index + 1)..], other =>
            Assert.True(range.Low + range.Size <= other.Low || other.Low + other.Size <= range.Low)));
    }

    [Fact]
    public void RoutesCoverEverythingWithoutAnIPv4Peer()
    {
        string[] halves = ["0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1"];
        // Without an IPv4 peer nothing is cut out, so both families get their two halves.
        Assert.Equal(halves, TunnelNetwork.RoutesWithoutControlPeer(null));
        Assert.Equal(halves, TunnelNetwork.RoutesWithoutControlPeer(IPAddress.Parse("2001:db8::1")));
    }
}
