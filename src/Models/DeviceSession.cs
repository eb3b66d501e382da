/*
 * One open device: its connection, the profile read from its info reply and, for a device with a
 * sensor, the poller that keeps the sensor's display metadata. ConnectAsync opens the link and
 * reads the profile; BuildFirmwareTarget describes the device for the firmware update window.
 */
using BriveRen.Services;

namespace BriveRen.Models;

public sealed class DeviceSession
{
    public required string Address { get; init; }
    public required DeviceConnection Connection { get; init; }
    public required DeviceProfile Profile { get; init; }
    public SensorPoller? SensorPoller { get; init; }

    /// <summary>
    /// A device that does not answer info, or answers it with an error, is closed again and the
    /// failure is thrown to the caller.
    /// </summary>
    public static async Task<DeviceSession> ConnectAsync(string address, CancellationToken cancellationToken = default)
    {
        var connection = new DeviceConnection();
        try
        {
            await connection.ConnectAsync(address, AsciiProtocol.DefaultPort, cancellationToken);
            var info = AsciiProtocol.ParseInfoResponse(await connection.SendCommandAsync("info", cancellationToken));
            if (!info.Success && !info.IsBootLoader)
                throw new InvalidOperationException(info.Description);

            var profile = DeviceProfile.FromInfo(info);
            var hasSensor = !profile.IsBootLoader && SensorCommandHelper.GetSensorObjectType(profile) is not null;
            return new DeviceSession
            {
                Address = address,
                Connection = connection,
                Profile = profile,
                SensorPoller = hasSensor ? new SensorPoller(connection, profile) : null
            };
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    public FirmwareUpdateTarget BuildFirmwareTarget() => new()
    {
        ProductLine = Profile.IsQiHmi || (Profile.IsBootLoader && !Qi100FirmwareVersion.IsQnProductLine(Profile.Info.Raw))
            ? FirmwareUpdateProductLine.QiHmi
            : FirmwareUpdateProductLine.QnSensor,
        IpAddress = Address,
        DisplayName = Profile.Description,
        DeviceTypeLabel = Profile.IsQiHmi ? "QI-100" : "QN-100",
        FirmwareVersion = Profile.FirmwareVersion
    };
}

/// <summary>
/// Keeps the sensor's display metadata; refreshing does nothing while settings polling is paused.
/// </summary>
public sealed class SensorPoller(DeviceConnection connection, DeviceProfile profile)
{
    public SensorDisplayMetadata? Metadata { get; private set; }

    public async Task RefreshMetadataAsync(CancellationToken cancellationToken = default)
    {
        if (SettingsPollingState.IsPaused)
            return;

        Metadata = await SensorMetadataLoader.LoadAsync(connection, profile, cancellationToken);
    }
}

/// <summary>
/// Set while a firmware update owns the device link, so that no settings traffic reaches it.
/// </summary>
public static class SettingsPollingState
{
    private static volatile bool _paused;

    public static bool IsPaused => _paused;

    public static void SetPaused(bool paused) => _paused = paused;
}

/// <summary>
/// A settings page that shows device values: it gets the session and learns when its tab is shown.
/// </summary>
public interface ISensorSettingsAware
{
    void BindSession(DeviceSession? session);
    void SetPageActive(bool isActive);
    void RefreshFromDevice();
}
