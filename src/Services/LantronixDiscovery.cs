/*
 * Finds devices on the local IPv4 subnet by broadcasting a fixed four-byte UDP query from a chosen
 * adapter and collecting replies for a fixed listening window. DiscoverAsync validates the adapter
 * and then runs the blocking Discover on a thread-pool thread. Discover binds a socket, sends the
 * query once and polls until the deadline. It keeps only replies whose first three bytes are zero
 * and whose fourth byte is one of two accepted opcodes. Replies are merged by sender address, and
 * the list comes back in numeric address order.
 */
using System.Net;
using System.Net.Sockets;

namespace BriveRen.Services;

public static class LantronixDiscovery
{
    private static readonly byte[] ConfigurationQuery = [0x00, 0x00, 0x00, 0xF8];
    /// <summary>
    /// The socket binds to this port and sends to it, so replies addressed back to the same port
    /// reach this socket.
    /// </summary>
    public const int DiscoveryPort = 30718;
    /// <summary>
    /// Total listening time after the query is sent; replies arriving later are not read.
    /// </summary>
    private const int ListenDurationMs = 2500;

    public static async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(
        NetworkAdapterInfo adapter,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        if (string.IsNullOrWhiteSpace(adapter.IpAddress))
            throw new InvalidOperationException("The selected network adapter does not have an IPv4 address.");

        if (string.IsNullOrWhiteSpace(adapter.BroadcastAddress))
            throw new InvalidOperationException("Could not determine the broadcast address for the selected network adapter.");

        // The token only stops the work if it is cancelled before Task.Run starts the delegate;
        // the listening loop never observes it and always runs to its deadline.
        return await Task.Run(() => Discover(adapter), cancellationToken);
    }

    private static IReadOnlyList<DiscoveredDevice> Discover(NetworkAdapterInfo adapter)
    {
        var devices = new Dictionary<string, DiscoveredDevice>(StringComparer.OrdinalIgnoreCase);

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding to the adapter's own IPv4 address ties the socket to that adapter; a
        // SocketException here, such as the port already being in use, propagates to the caller.
        socket.Bind(new IPEndPoint(IPAddress.Parse(adapter.IpAddress), DiscoveryPort));
        // Sending to a broadcast address fails unless this option is set, so it must come before
        // SendTo.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

        var broadcastEndpoint = new IPEndPoint(IPAddress.Parse(adapter.BroadcastAddress), DiscoveryPort);
        socket.SendTo(ConfigurationQuery, broadcastEndpoint);

        var deadline = Environment.TickCount64 + ListenDurationMs;
        var buffer = new byte[256];

        while (Environment.TickCount64 < deadline)
        {
            // 100000 microseconds is 100 ms, so the deadline is rechecked at least ten times a
            // second even when nothing arrives.
            if (!socket.Poll(100000, SelectMode.SelectRead))
                continue;

            EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);

            int received;
            try
            {
                received = socket.ReceiveFrom(buffer, ref remoteEndpoint);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                break;
            }

            // Datagrams shorter than four bytes cannot hold the three-byte header and opcode
            // checked below.
            if (received < 4)
                continue;

            if (remoteEndpoint is not IPEndPoint remoteIpEndpoint)
                continue;

            var payload = buffer.AsSpan(0, received);

            if (payload[0] != 0x00 || payload[1] != 0x00 || payload[2] != 0x00)
                continue;

            byte opcode = payload[3];

            const byte CONFIG_REPLY = 0xF9;
            const byte CONFIG_ALIAS = 0xF7;
            if (opcode != CONFIG_REPLY && opcode != CONFIG_ALIAS)
                continue;

            string ipAddress = remoteIpEndpoint.Address.ToString();
            string macAddress = TryReadMacAddress(payload);

            // The first accepted reply from an address creates its entry; duplicate replies are
            // merged rather than listed twice.
            if (!devices.ContainsKey(ipAddress))
            {
                devices[ipAddress] = new DiscoveredDevice(ipAddress, macAddress);
                continue;
            }

            // A later reply only replaces an entry that has no MAC, so a reply without a MAC never
            // erases one already found.
            if (devices[ipAddress].MacAddress is null && macAddress is not null)
                devices[ipAddress] = new DiscoveredDevice(ipAddress, macAddress);
        }

        return devices.Values
            .OrderBy(device => ParseIpAddress(device.IpAddress))
            .ThenBy(device => device.IpAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? TryReadMacAddress(ReadOnlySpan<byte> payload)
    {
        // Only opcode 0xF7 replies of at least 31 bytes yield a MAC, taken from bytes 24 to 29;
        // every other reply gets null.
        if (payload.Length > 30 && payload[3] == 0XF7)
            return FormatMacAddress(payload.Slice(24, 6));

        return null;
    }

    private static string FormatMacAddress(ReadOnlySpan<byte> bytes)
    {
        // Each byte becomes two uppercase hex digits, so 0A 1B 2C 3D 4E 5F gives
        // "0A:1B:2C:3D:4E:5F".
        return string.Join(":", bytes.ToArray().Select(b => b.ToString("X2")));
    }

    private static uint ParseIpAddress(string ipAddress)
    {
        if (IPAddress.TryParse(ipAddress, out var parsed))
        {
            var bytes = parsed.GetAddressBytes();
            if (bytes.Length == 4)
                return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        // Unparsable or non-IPv4 text sorts after every IPv4 address.
        return uint.MaxValue;
    }
}
