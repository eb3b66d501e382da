/*
 * Names a device for display: its display name, followed by its flash id when it has one.
 */
namespace BriveRen.Services;

public static class DeviceTreeFactory
{
    public static string FormatDisplayName(string displayName, string? flashId) =>
        string.IsNullOrWhiteSpace(flashId) ? displayName : $"{displayName} ({flashId})";
}
