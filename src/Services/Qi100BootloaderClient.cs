/*
 * Gets a unit into a boot-loader session over an ASCII command channel on TCP port 10001, then
 * erases, programs and releases it. ConnectAndVerifyAsync retries connection and boot detection
 * and returns an open DeviceConnection. The caller then owns that connection and passes it to
 * EraseApplicationFlashAsync, ProgramS19FileAsync and ExitBootLoaderAsync. Every command goes
 * through FormatCommand with the optional route object type, so the same routing value belongs in
 * each call of a session. Replies are trimmed to one line before being matched against known boot,
 * erase and programming texts.
 */
namespace BriveRen.Services;

using System.IO;
using BriveRen.Transport.AsciiRrv;

/// <summary>QI100/QN100 probe boot (<c>X1</c>), erase app flash (<c>X2</c>), and program <c>.s19</c> over the ASCII channel.</summary>
public static class Qi100BootloaderClient
{
    /// <summary><c>X2</c> must stay on the wire until <c>Erase Complete</c>.</summary>
    public const int EraseCommandTimeoutMs = 120_000;

    /// <summary>Per S-record reply timeout; allow slow flash behind TCP.</summary>
    public const int ProgramRecordTimeoutMs = 30_000;

    /// <summary>
    /// Makes one attempt per ReconnectDelaysMs entry and waits that delay first, so even the first
    /// connect happens only after 400 ms. Boot is confirmed by an X1 reply or, failing that, by an
    /// info reply marked as boot. Missing version text falls back to DefaultBootVersionString of
    /// the image version.
    /// </summary>
    public static async Task<(DeviceConnection Connection, string BootVersion)> ConnectAndVerifyAsync(
        string ipAddress,
        CancellationToken cancellationToken,
        string? imageVersionForFallback = null,
        byte? routeObjectType = null,
        Qi100PassThroughBridgeOptions? passThroughBridge = null)
    {
        Exception? lastError = null;

        foreach (var delayMs in ReconnectDelaysMs)
        {
            await Task.Delay(delayMs, cancellationToken);

            DeviceConnection? connection = null;
            try
            {
                AppConsole.LogApplication($"Boot verify: TCP connect to {ipAddress}:{AsciiProtocol.DefaultPort} (after {delayMs} ms wait).");

                connection = new DeviceConnection();
                await connection.ConnectAsync(ipAddress, AsciiProtocol.DefaultPort, cancellationToken);

                // The bridge is set up on the fresh connection before any probe, so the X1 and
                // info commands below travel through it.
                if (passThroughBridge is { } bridgeOptions)
                    await Qi100HmiPassThroughBridge.EnableAsync(
                        connection,
                        cancellationToken,
                        bridgeOptions.TcpComIndex,
                        bridgeOptions.SensorComIndex);

                AppConsole.LogApplication($"Boot verify: probing boot loader with X1 at {ipAddress}.");
                var probe = await ProbeBootLoaderAsync(connection, cancellationToken, routeObjectType);
                if (probe.InBootLoader)
                {
                    var bootVersion = probe.BootVersion
                                      ?? Qi100FirmwareVersion.DefaultBootVersionString(imageVersionForFallback);
                    AppConsole.LogApplication($"Boot verify: OK via X1 ({bootVersion}).");

                    return (connection, bootVersion);
                }

                AppConsole.LogApplication($"Boot verify: X1 not in boot; checking info at {ipAddress}.");
                // X1 gave no recognisable boot reply, so the info response decides; because
                // ProbeBootLoaderAsync swallows its own errors, this query is the first step whose
                // failure reaches the catch.
                var info = await QueryInfoAsync(connection, routeObjectType, cancellationToken);
                if (!info.IsBootLoader)
                {
                    // With a bridge, X1 gets one more try on the same connection before this
                    // attempt counts as failed.
                    if (passThroughBridge is not null)
                    {
                        probe = await ProbeBootLoaderAsync(connection, cancellationToken, routeObjectType);
                        if (probe.InBootLoader)
                        {
                            var bootVersion = probe.BootVersion
                                              ?? Qi100FirmwareVersion.DefaultBootVersionString(imageVersionForFallback);
                            AppConsole.LogApplication($"Boot verify: OK via pass-through X1 ({bootVersion}).");

                            return (connection, bootVersion);
                        }
                    }

                    // This exception is caught below like any other failure, so a unit still
                    // running application firmware is retried after the next delay rather than
                    // failing at once.
                    throw new InvalidOperationException("Application firmware still running (info is not boot).");
                }

                // Info says boot, so X1 is asked again only for the version text; null here means
                // the default string for the image's product line.
                var bootVersionFromInfo = await TryReadBootVersionAsync(connection, cancellationToken, routeObjectType)
                                          ?? Qi100FirmwareVersion.DefaultBootVersionString(imageVersionForFallback);
                AppConsole.LogApplication($"Boot verify: OK via info+X1 ({bootVersionFromInfo}).");

                return (connection, bootVersionFromInfo);
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Disposing here means each attempt starts on a new TCP connection and none is
                // left open when all attempts fail or the caller cancels, which ends the retries.
                if (connection is not null)
                    await connection.DisposeAsync();

                connection = null;
                if (ex is OperationCanceledException)
                    throw;
            }
        }

        // Reached only after every delay entry has been tried; the last attempt's failure becomes
        // the inner exception.
        throw new InvalidOperationException($"Boot loader not reachable at {ipAddress} after reset.", lastError);
    }

    /// <summary>
    /// Returns true with the reply line as version when it contains a boot version marker. It
    /// returns true with a null version when AsciiProtocol recognises a boot reply without one, and
    /// false otherwise. Any exception from the send also gives false, so a silent channel looks the
    /// same as application firmware.
    /// </summary>
    public static async Task<BootLoaderProbeResult> ProbeBootLoaderAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        byte? routeObjectType = null)
    {
        try
        {
            var response = await connection.SendCommandAsync(FormatCommand(routeObjectType, "X1"), cancellationToken);
            var line = NormalizeLine(response);

            var bootVersion = TryParseBootVersionLine(line);
            if (bootVersion is not null)
                return new BootLoaderProbeResult(true, bootVersion);

            if (AsciiProtocol.IsBootLoaderResponse(line))
                return new BootLoaderProbeResult(true, null);

            return new BootLoaderProbeResult(false, null);
        }
        catch (Exception)
        {
            return new BootLoaderProbeResult(false, null);
        }
    }

    /// <summary>Returns the boot version if the device is in boot; null when <c>X1</c> does not answer in boot.</summary>
    public static async Task<string?> TryReadBootVersionAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        byte? routeObjectType = null)
    {
        var probe = await ProbeBootLoaderAsync(connection, cancellationToken, routeObjectType);
        return probe.InBootLoader ? probe.BootVersion : null;
    }

    public static async Task ExitBootLoaderAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        byte? routeObjectType = null)
    {
        try
        {
            // The unit leaves boot after X3, so a closed connection or a missing reply is
            // expected; only those two exception types are logged and swallowed, others propagate.
            await connection.SendCommandAsync(FormatCommand(routeObjectType, "X3"), cancellationToken);
        }
        catch (IOException)
        {
            AppConsole.LogApplication("X3 sent; connection closed (device exiting boot).");
        }
        catch (TimeoutException)
        {
            AppConsole.LogApplication("X3 sent; no response (device may have exited boot).");
        }
    }

    public static async Task EraseApplicationFlashAsync(
        DeviceConnection connection,
        CancellationToken cancellationToken,
        Action<string>? onProgressLine = null,
        byte? routeObjectType = null)
    {
        // Collects reply lines until IsEraseFinalLine accepts one, allowing up to 120 s; only that
        // final line is handed to onProgressLine.
        var finalResponse = await connection.SendCommandCollectLinesUntilAsync(
            FormatCommand(routeObjectType, "X2"),
            IsEraseFinalLine,
            cancellationToken,
            useVtLineFraming: false,
            commandTimeoutMs: EraseCommandTimeoutMs,
            onFinalLineReceived: onProgressLine);
        var line = NormalizeLine(finalResponse);

        // For "e3" the message reports code line[1] - '0' = 3; only the first digit is read, so
        // "e12" reports 1.
        if (line.Length >= 2 && (line[0] == 'e' || line[0] == 'E') && char.IsDigit(line[1]))
            throw new InvalidOperationException($"Flash erase failed ({line}, firmware error code {line[1] - '0'}).");

        if (!line.Contains("Erase Complete", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Unexpected X2 final response: {line}");
    }

    /// <summary>True for the final erase line: <c>Erase Complete</c> or a short <c>eN</c> error code.</summary>
    public static bool IsEraseFinalLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        var trimmed = line.Trim();
        if (trimmed.Contains("Erase Complete", StringComparison.OrdinalIgnoreCase))
            return true;

        // Short codes end the erase: "e3" and "E12" qualify, but "e12345" does not, so longer text
        // starting with e and a digit keeps collection running.
        if (trimmed.Length >= 2 && (trimmed[0] == 'e' || trimmed[0] == 'E') && char.IsDigit(trimmed[1]))
            return trimmed.Length <= 4;

        return false;
    }

    public static async Task ProgramS19FileAsync(
        DeviceConnection connection,
        string s19Path,
        IProgress<Qi100ProgramProgress>? progress,
        CancellationToken cancellationToken,
        byte? routeObjectType = null)
    {
        if (string.IsNullOrWhiteSpace(s19Path) || !File.Exists(s19Path))
            throw new FileNotFoundException("Firmware file not found.", s19Path);

        // The whole file is read and filtered before anything is sent, so a file with no usable
        // records fails before the device is touched.
        var records = new List<string>();
        foreach (var rawLine in File.ReadLines(s19Path))
        {
            var line = rawLine.Trim();
            if (IsBootProgramRecord(line))
                records.Add(line);
        }

        if (records.Count == 0)
            throw new InvalidOperationException("No S0/S1/S2/S9 records in this .s19 file.");

        var total = records.Count;
        var sent = 0;
        foreach (var line in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var recordType = line.Length >= 2 ? line[1] : '?';
            // Reported before each send, so RecordsSent counts acknowledged records: the first
            // report is 0 of total.
            progress?.Report(new Qi100ProgramProgress(sent, total, recordType, line));

            try
            {
                var response = await connection.SendCommandAsync(
                    FormatCommand(routeObjectType, line),
                    cancellationToken,
                    useVtLineFraming: false,
                    commandTimeoutMs: ProgramRecordTimeoutMs);
                // A rejected reply throws here before sent advances, stopping programming with the
                // remaining records unsent.
                EnsureProgramResponse(NormalizeLine(response), line);
            }
            catch (IOException)
            {
                // The unit resets after S9, so a dropped connection or timeout on S9 counts as
                // success and ends the loop; on any other record it is rethrown.
                if (recordType == '9')
                {
                    AppConsole.LogApplication("S9 sent; device reset (connection closed).");
                    break;
                }

                throw;
            }
            catch (TimeoutException)
            {
                if (recordType == '9')
                {
                    AppConsole.LogApplication("S9 sent; no response (device may have exited boot).");
                    break;
                }

                throw;
            }

            sent++;
        }

        // The last report always shows total of total, even when the loop left early at S9 without
        // counting it.
        progress?.Report(new Qi100ProgramProgress(total, total, '9', null));
    }

    /// <summary>Only S0/S1/S2/S9 records are sent to the boot loader.</summary>
    public static bool IsBootProgramRecord(string line)
    {
        // IsNullOrWhiteSpace guarantees a first character before line[0] is read; that character
        // must be an uppercase S.
        if (string.IsNullOrWhiteSpace(line) || line[0] != 'S' || line.Length < 2)
            return false;

        return char.ToUpperInvariant(line[1]) switch
        {
            '0' or '1' or '2' or '9' => true,
            _ => false,
        };
    }

    /// <summary>Accepts <c>Programming Complete</c>, <c>OK</c> or <c>Ingored</c>; throws on error replies.</summary>
    private static void EnsureProgramResponse(string response, string sentLine)
    {
        // Success texts are checked before error texts, so a reply holding both is accepted. A
        // non-empty reply matching none of the listed patterns also returns without throwing.
        if (string.IsNullOrWhiteSpace(response))
            throw new InvalidOperationException($"No reply after S-record: {ShortRecord(sentLine)}");

        if (response.Contains("Programming Complete", StringComparison.OrdinalIgnoreCase))
            return;

        if (response.StartsWith("OK", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("Ingored", StringComparison.OrdinalIgnoreCase))
            return;

        if (response.Contains("Checksum", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("Address Error", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("Programming Error", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("BL !3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{ShortRecord(sentLine)}: {response}");

        if (response.Length >= 2 && (response[0] == 'e' || response[0] == 'E') && char.IsDigit(response[1]))
            throw new InvalidOperationException($"{ShortRecord(sentLine)}: firmware error {response}");
    }

    /// <summary>
    /// A record longer than 48 characters is cut to its first 48 plus an ellipsis in error
    /// messages.
    /// </summary>
    private static string ShortRecord(string line) =>
        line.Length > 48 ? line[..48] + "…" : line;

    private static string? TryParseBootVersionLine(string line)
    {
        // A lone ">" prompt is not a version; a line containing a marker is returned whole, e.g.
        // "QN100 BL v1.0".
        if (string.IsNullOrWhiteSpace(line) || line == ">")
            return null;

        if (line.Contains("QI100 BL", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("QN100 BL", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("QI-BOOT", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("bl v", StringComparison.OrdinalIgnoreCase))
        {
            return line;
        }

        return null;
    }

    /// <summary>
    /// Removes line endings and surrounding whitespace so first-character checks such as the eN
    /// test see the visible reply.
    /// </summary>
    private static string NormalizeLine(string response) => response.TrimEnd('\r', '\n').Trim();

    private static string FormatCommand(byte? routeObjectType, string command) =>
        AsciiProtocol.FormatObjectCommand(routeObjectType, command);

    private static async Task<DeviceInfoResult> QueryInfoAsync(
        DeviceConnection connection,
        byte? routeObjectType,
        CancellationToken cancellationToken)
    {
        // Unlike the X1 probe, errors from the info query propagate to the caller.
        var response = await connection.SendCommandAsync(FormatCommand(routeObjectType, "info"), cancellationToken);
        return AsciiProtocol.ParseInfoResponse(response);
    }

    /// <summary>
    /// Seven attempts, each waiting from 400 ms up to 4 s before connecting, for 12,600 ms of
    /// waiting in total.
    /// </summary>
    private static readonly int[] ReconnectDelaysMs =
    [
        400,
        700,
        1000,
        1500,
        2000,
        3000,
        4000,
    ];
}

/// <summary>
/// InBootLoader true with a null BootVersion means a boot reply was recognised without version
/// text.
/// </summary>
public readonly record struct BootLoaderProbeResult(bool InBootLoader, string? BootVersion);

/// <summary>Progress while programming a boot <c>.s19</c> (S0/S1/S2/S9 records).</summary>
public readonly record struct Qi100ProgramProgress(
    int RecordsSent,
    int RecordsTotal,
    char RecordType,
    string? LastLine);
