/*
 * The parsed reply to an info command, as AsciiProtocol.ParseInfoResponse builds it, and the
 * device type names for HMIs that describe themselves by name and version.
 */
namespace BriveRen.Services;

public sealed record DeviceInfoResult(
    bool Success,
    byte? ObjectType,
    byte? ConnectedObjectType,
    string Raw,
    string? Details,
    string Description,
    bool IsSelfDescribingHmi = false)
{
    public bool IsBootLoader => AsciiProtocol.IsBootLoaderResponse(Raw);
}

public static class DeviceTypes
{
    /// <summary>
    /// A name that mentions QI-100 (with or without the dash) is a QI-100; any other is a generic
    /// HMI. The version follows when the device gave one.
    /// </summary>
    public static string ResolveHmiDeviceType(string? name, string? version)
    {
        var compact = (name ?? string.Empty).Replace("-", string.Empty);
        var type = compact.Contains("QI100", StringComparison.OrdinalIgnoreCase) ? "QI-100" : "HMI";
        return string.IsNullOrWhiteSpace(version) ? type : $"{type} {version}";
    }
}
