/*
 * Lists the machine's active, non-loopback network adapters that have an IPv4 address, ordered by
 * name, and works out a broadcast address for each. CreateAdapterInfo takes the first IPv4 unicast
 * address of an interface. TryGetBroadcastAddress derives the broadcast from the subnet mask,
 * falling back to the prefix length and finally to a /24 guess. Wireless adapters are flagged by
 * interface type or by common words in the adapter name.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BriveRen.Services;

public static class NetworkAdapterHelper
{
    public static IReadOnlyList<NetworkAdapterInfo> GetAdapters()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(CreateAdapterInfo)
            .Where(adapter => !string.IsNullOrWhiteSpace(adapter.IpAddress))
            .OrderBy(adapter => adapter.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static NetworkAdapterInfo CreateAdapterInfo(NetworkInterface adapter)
    {
        var ipv4Address = adapter.GetIPProperties().UnicastAddresses
            .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork);

        var ipAddress = ipv4Address?.Address.ToString() ?? string.Empty;
        var broadcastAddress = TryGetBroadcastAddress(ipv4Address, ipAddress);

        return new NetworkAdapterInfo
        {
            Name = adapter.Name,
            IpAddress = ipAddress,
            BroadcastAddress = broadcastAddress,
            IsWireless = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                         adapter.Name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                         adapter.Name.Contains("WiFi", StringComparison.OrdinalIgnoreCase) ||
                         adapter.Name.Contains("WLAN", StringComparison.OrdinalIgnoreCase)
        };
    }

    private static string TryGetBroadcastAddress(UnicastIPAddressInformation? ipv4Address, string ipAddress)
    {
        if (ipv4Address?.IPv4Mask is IPAddress mask)
            return GetBroadcastAddress(ipv4Address.Address, mask).ToString();

        if (ipv4Address is not null && ipv4Address.PrefixLength > 0)
        {
            var fallbackMask = PrefixLengthToMask(ipv4Address.PrefixLength);
            return GetBroadcastAddress(ipv4Address.Address, fallbackMask).ToString();
        }

        if (IPAddress.TryParse(ipAddress, out var parsedAddress))
        {
            var bytes = parsedAddress.GetAddressBytes();
            // Last resort: assumes a /24 network and sets the final octet to 255.
            bytes[3] = 255;
            return new IPAddress(bytes).ToString();
        }

        return string.Empty;
    }

    private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
    {
        var ipAddressBytes = address.GetAddressBytes();
        var subnetMaskBytes = subnetMask.GetAddressBytes();
        var broadcastAddress = new byte[ipAddressBytes.Length];

        for (int i = 0; i < broadcastAddress.Length; i++)
        {
            // Keeps the network bits from the address and sets every host bit to 1; the mask must
            // have as many bytes as the address.
            broadcastAddress[i] = (byte)(ipAddressBytes[i] | ~subnetMaskBytes[i]);
        }

        return new IPAddress(broadcastAddress);
    }

    private static IPAddress PrefixLengthToMask(int prefixLength)
    {
        if (prefixLength < 0 || prefixLength > 32)
            throw new ArgumentOutOfRangeException(nameof(prefixLength));

        // A shift count of 32 is taken modulo 32 in C#, so prefix 0 would give an all-ones mask
        // without this special case; for prefix 20, -1 << 12 is 0xFFFFF000, which is
        // 255.255.240.0.
        byte[] maskBytes = BitConverter.GetBytes(prefixLength == 0 ? 0 : -1 << (32 - prefixLength));

        // IPAddress reads the bytes in network order, so the little-endian integer bytes must be
        // reversed.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(maskBytes);

        return new IPAddress(maskBytes);
    }
}
