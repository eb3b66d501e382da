namespace BriveRen.Services;

/// <summary>
/// Represents the outcome of reading a device profile.
/// </summary>
/// <param name="Profile">The profile that was read, if any.</param>
/// <param name="Status">The structured status of the read operation.</param>
public sealed record DeviceProfileReadResult(DeviceProfile? Profile, DeviceProfileReadStatus Status);
