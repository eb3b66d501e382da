/*
 * Addresses sensor commands: through a QI-100 HMI they carry the attached sensor's object address,
 * while a sensor reached directly takes them without a prefix.
 */
namespace BriveRen.Services;

public static class SensorCommandHelper
{
    public static byte? GetSensorObjectType(DeviceProfile profile) =>
        profile.IsQiHmi ? profile.Info.ConnectedObjectType : null;

    public static string FormatSensorCommand(DeviceProfile profile, string command) =>
        AsciiProtocol.FormatObjectCommand(GetSensorObjectType(profile), command);
}
