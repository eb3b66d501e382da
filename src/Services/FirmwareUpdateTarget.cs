/*
 * Holds one update target's settings and derives its routing: when the pass-through bridge is
 * used, both the command text and the effective route object type leave out the route object.
 */
namespace BriveRen.Services;

public sealed class FirmwareUpdateTarget
{
    public required FirmwareUpdateProductLine ProductLine { get; init; }
    public required string IpAddress { get; init; }
    public byte? RouteObjectType { get; init; }
    public bool UsePassThroughBridge { get; init; }
    public int PassThroughTcpComIndex { get; init; }
    /// <summary>
    /// Defaults to 4 unless set by an initializer, while the TCP index defaults to 0.
    /// </summary>
    public int PassThroughSensorComIndex { get; init; } = Qi100HmiPassThroughBridge.DefaultSensorComIndex;
    public required string DisplayName { get; init; }
    public required string DeviceTypeLabel { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? SerialNumber { get; init; }
    public string? FlashId { get; init; }
    public string? GatewayDeviceName { get; init; }

    /// <summary>
    /// With the bridge, the command is returned unchanged; otherwise it is wrapped with
    /// RouteObjectType, which may be null.
    /// </summary>
    public string FormatCommand(string command)
    {
        return UsePassThroughBridge
            ? command
            : AsciiProtocol.FormatObjectCommand(RouteObjectType, command);
    }

    /// <summary>
    /// Null whenever the bridge is used, matching the branch FormatCommand takes.
    /// </summary>
    public byte? EffectiveRouteObjectType => UsePassThroughBridge ? null : RouteObjectType;
    /// <summary>
    /// Any product line other than the two listed gets the unknown key.
    /// </summary>
    public string ProductLineDisplayKey => ProductLine switch
    {
        FirmwareUpdateProductLine.QiHmi => "FirmwareUpdateProductLineQiHmi",
        FirmwareUpdateProductLine.QnSensor => "FirmwareUpdateProductLineQnSensor",
        _ => "FirmwareUpdateProductLineUnknown"
    };
    /// <summary>
    /// True only for the two product lines that have their own display keys.
    /// </summary>
    public bool IsSupported => ProductLine is FirmwareUpdateProductLine.QiHmi or FirmwareUpdateProductLine.QnSensor;
}
