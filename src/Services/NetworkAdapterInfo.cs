/*
 * A network adapter that discovery can broadcast from, and a device that answered the broadcast.
 */
namespace BriveRen.Services;

public sealed class NetworkAdapterInfo
{
    public string Name { get; init; } = string.Empty;
    public string IpAddress { get; init; } = string.Empty;
    public string BroadcastAddress { get; init; } = string.Empty;
    public bool IsWireless { get; init; }
}

public sealed record DiscoveredDevice(string IpAddress, string MacAddress);
