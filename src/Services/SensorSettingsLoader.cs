/*
 * Reads and writes the HMI's identifier (its name) with the ident command, and probes whether the
 * firmware knows the display statistics setting. The name write sends the rest of the line as the
 * new name.
 */
namespace BriveRen.Services;

public static class SensorSettingsLoader
{
    public static async Task<string> ReadIdentifierAsync(DeviceConnection connection, DeviceProfile profile, CancellationToken cancellationToken = default) =>
        AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync("ident", cancellationToken));

    public static async Task WriteIdentifierAsync(DeviceConnection connection, DeviceProfile profile, string name, CancellationToken cancellationToken = default) =>
        AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync($"ident {name.Trim()}", cancellationToken, allowReboot: true));

    /// <summary>
    /// Firmware without display statistics answers dstats with a protocol error.
    /// </summary>
    public static async Task<bool> ProbeDisplayStatsSupportedAsync(DeviceConnection connection, DeviceProfile profile, CancellationToken cancellationToken = default) =>
        profile.IsQiHmi && !DeviceCommsErrors.IsProtocolResponse(await connection.SendCommandAsync("dstats", cancellationToken));
}

public static class SensorCalibrationLoader
{
    public static async Task WriteCalNameAsync(DeviceConnection connection, DeviceProfile profile, int productIndex, string name, CancellationToken cancellationToken = default) =>
        AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync(SensorCommandHelper.FormatSensorCommand(profile, $"cname {productIndex} {name}"), cancellationToken, allowReboot: true));
}
