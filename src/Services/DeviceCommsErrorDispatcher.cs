/*
 * Turns "!" protocol-error replies from devices into a logged console message and an ErrorReported
 * event, and decides whether a dialog for a given message may be shown. Report drops anything that
 * is not a "!" reply. ShouldShowDialog remembers the last shown message and its time, so handlers
 * can hold back repeats of the same text.
 */
namespace BriveRen.Services;

/// <summary>Event args for HMI <c>!</c> protocol errors.</summary>
public sealed class DeviceCommsErrorEventArgs : EventArgs
{
    public DeviceCommsErrorEventArgs(string command, string response, string? deviceAddress, bool showDialog = true)
    {
        Command = command;
        Response = response;
        DeviceAddress = deviceAddress;
        ShowDialog = showDialog;
        // The address appears only when one is given; the blank line separates the summary from
        // the device reply.
        Message = string.IsNullOrWhiteSpace(deviceAddress)
            ? $"Command '{command}' failed.\n\n{response}"
            : $"Command '{command}' failed on {deviceAddress}.\n\n{response}";
    }

    public string Command { get; }
    public string Response { get; }
    public string? DeviceAddress { get; }
    public string Message { get; }
    public bool ShowDialog { get; }
}

/// <summary>Central dispatcher for device communication errors (ASCII HMI <c>!</c> responses).</summary>
public static class DeviceCommsErrors
{
    public static event EventHandler<DeviceCommsErrorEventArgs>? ErrorReported;

    private static readonly TimeSpan DialogCooldown = TimeSpan.FromSeconds(15);
    private static string? _lastDialogMessage;
    private static DateTime _lastDialogUtc;

    public static bool IsProtocolResponse(string? response) =>
        !string.IsNullOrWhiteSpace(response) && response.TrimStart().StartsWith("!", StringComparison.Ordinal);

    /// <summary>
    /// Recognises the exception thrown by AsciiProtocol.ParseSimpleResponse by its message text.
    /// </summary>
    public static bool IsProtocolError(Exception exception) =>
        exception is InvalidOperationException invalidOperation
        && invalidOperation.Message.Contains("Protocol error", StringComparison.Ordinal);

    public static void Report(string command, string? response, string? deviceAddress = null, bool showDialog = true)
    {
        if (!IsProtocolResponse(response))
            return;

        var args = new DeviceCommsErrorEventArgs(command, response!.Trim(), deviceAddress, showDialog);
        // Newlines are replaced so the log entry stays on one line.
        AppConsole.LogApplication($"Device command failed: {args.Message.Replace("\n", " ")}");
        ErrorReported?.Invoke(null, args);
    }

    public static bool ShouldShowDialog(string message)
    {
        DateTime now = DateTime.UtcNow;
        // Only a shown dialog updates the stored time. With the 15 s cooldown, the same message at
        // 0 s, 10 s and 20 s is shown, held back, then shown again; a different message in between
        // lets the next repeat through.
        if (string.Equals(_lastDialogMessage, message, StringComparison.Ordinal)
            && now - _lastDialogUtc < DialogCooldown)
        {
            return false;
        }

        _lastDialogMessage = message;
        _lastDialogUtc = now;
        return true;
    }
}
