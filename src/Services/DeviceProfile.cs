/*
 * What the program knows of a connected device, built from its info reply: whether it is a QI-100
 * HMI, whether it is in its boot loader, its label and its firmware version, and how the status of
 * reading it ended.
 */
namespace BriveRen.Services;

public sealed class DeviceProfile
{
    private const byte QiHmiObjectType = 5;

    public required DeviceInfoResult Info { get; init; }

    public bool IsQiHmi => Info.ObjectType == QiHmiObjectType;

    public bool IsBootLoader => Info.IsBootLoader;

    public string Description => Info.Description;

    /// <summary>
    /// The last info field that reads as a version ("QI100 HMI v1.0.0"), or the boot loader line.
    /// </summary>
    public string? FirmwareVersion => IsBootLoader
        ? Info.Raw
        : Info.Details?.Split(';').LastOrDefault(part => part.Contains(" v", StringComparison.Ordinal))?.Trim();

    public static DeviceProfile FromInfo(DeviceInfoResult info) => new() { Info = info };
}

public enum DeviceProfileReadStatus
{
    Success,
    BootLoader,
    Failed
}
