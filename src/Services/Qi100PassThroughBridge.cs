/*
 * Builds the console's ptmode command lines from a TCP COM index and a sensor COM index, sends
 * them through a DeviceConnection, and sets the connection's PassThroughBridgeActive and
 * SkipStandalonePromptLines flags to match. EnableAsync sends the enable line, logs any reply it
 * does not expect, then sets both flags. TryDisableAsync sends nothing unless
 * PassThroughBridgeActive is already set, so EnableAsync has to run first. It clears both flags
 * whether the disable command completes or throws.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BriveRen.Services;

/// <summary>Device default uses 0 and 4.</summary>
public sealed record Qi100PassThroughBridgeOptions(
    int TcpComIndex = Qi100HmiPassThroughBridge.DefaultTcpComIndex,
    int SensorComIndex = Qi100HmiPassThroughBridge.DefaultSensorComIndex);

/// <summary>
/// Console <c>ptmode</c> transparent bridge for the Windows HMI only.
/// The console nets these two COMs; do not promise the same direct bytes on the sensor wire.
/// </summary>
public static class Qi100HmiPassThroughBridge
{
    public const int DefaultTcpComIndex = 0;
    public const int DefaultSensorComIndex = 4;

    /// <summary>
    /// With the defaults this yields "ptmode 0 1 4"; the middle 1 is the enable flag, and the
    /// disable lines use 0 in that position.
    /// </summary>
    public static string FormatEnableCommand(int tcpComIndex = DefaultTcpComIndex, int sensorComIndex = DefaultSensorComIndex) =>
        // Console uses spaces between the arguments: ptmode <tcp> 1 <sensor>
        $"ptmode {tcpComIndex} 1 {sensorComIndex}";

    /// <summary>Disable using the same port as the command socket (firmware CLI: <c>ptmode 0</c>).</summary>
    public static string FormatDisableFromCommandPort(int tcpComIndex = DefaultTcpComIndex) =>
        $"ptmode {tcpComIndex} 0";

    /// <summary>
    /// Try disabling through the bridge when the first attempt left it enabled (PC ↔ RD canister).
    /// Same line as firmware; we name it for symmetry with "through".
    /// </summary>
    public static string FormatDisableThroughBridge(int tcpComIndex = DefaultTcpComIndex) =>
        $"ptmode {tcpComIndex} 0";

    /// <summary>Puts RD410 into raw COM bridge; subsequent bytes are not <c>Qn.</c> CRC lines — use <see cref="DeviceConnection.PassThroughBridgeActive"/> and <c>SkipStandalonePromptLines</c>.</summary>
    public static async Task EnableAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        int tcpComIndex = DefaultTcpComIndex,
        int sensorComIndex = DefaultSensorComIndex)
    {
        var cmdLine = FormatEnableCommand(tcpComIndex, sensorComIndex);
        // Console usually returns an empty line or a prompt; anything else is logged.
        var raw = await connection.SendCommandAsync(cmdLine, cancellationToken, skipAck: false);
        // Only trailing CR and LF are removed, so a reply of "> " keeps its trailing space and
        // does not match the lone ">" case.
        var trimmed = raw.TrimEnd('\r', '\n');
        // The reply counts as expected if it is empty, a lone ">", ends with ">" or starts with
        // "!"; a reply such as "ok" is logged.
        if (trimmed is not ("" or ">") &&
            !trimmed.EndsWith(">", StringComparison.Ordinal) &&
            !trimmed.StartsWith("!", StringComparison.Ordinal))
            AppConsole.LogApplication("ptmode enable response: " + trimmed);
        // Transparent mode lets RD410 lwip tcp echo its own ">" prompts; NRs must ignore them.
        connection.SkipStandalonePromptLines = true;
        // Both flags are set only after SendCommandAsync returns; if it throws, they keep their
        // previous values.
        connection.PassThroughBridgeActive = true;
        AppConsole.LogApplication($"HMI pass-through bridge enabled (COM{tcpComIndex} ↔ COM{sensorComIndex}).");
    }

    /// <summary>Default firmware: Windows HMI COM0, NR over RS-232 COM4.</summary>
    public static Qi100PassThroughBridgeOptions DefaultOptions() => new();

    /// <summary>Disables the bridge so cooked commands work again.</summary>
    public static async Task<bool> TryDisableAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        int tcpComIndex = DefaultTcpComIndex,
        bool throughBridge = true)
    {
        // A second call after a disable returns false and sends nothing.
        if (!connection.PassThroughBridgeActive)
            return false;

        try
        {
            var line = throughBridge ? FormatDisableThroughBridge(tcpComIndex) : FormatDisableFromCommandPort(tcpComIndex);
            // CLI may not respond after auto-disable; response timeout is not fatal for close.
            await connection.SendCommandAsync(line, cancellationToken, skipAck: false, commandTimeoutMs: DeviceConnection.DefaultCommandTimeoutMs);
            // This path is the only one that returns true.
            connection.PassThroughBridgeActive = false;
            connection.SkipStandalonePromptLines = false;
            AppConsole.LogApplication("HMI pass-through bridge disabled.");
            return true;
        }
        catch (Exception ex)
        {
            AppConsole.LogApplication("HMI pass-through disable failed (ignored): " + ex.Message);
            // Any exception, cancellation included, is logged and swallowed, and both flags are
            // still cleared.
            connection.PassThroughBridgeActive = false;
            connection.SkipStandalonePromptLines = false;
            return false;
        }
    }
}
