/*
 * Sorts a failed device-link exception into a timeout or a closed connection by walking its
 * inner-exception chain, and turns a fault into a short status label.
 */
using System.IO;
using System.Net.Sockets;

namespace BriveRen.Services;

public static class DeviceLinkFaults
{
    public static DeviceLinkFault Classify(Exception exception)
    {
        // Checks the outermost exception first, so the first recognised type in the chain decides
        // the result.
        for (var inner = exception; inner is not null; inner = inner.InnerException)
        {
            switch (inner)
            {
                case TimeoutException:
                    return DeviceLinkFault.Timeout;
                case SocketException socket:
                    return ClassifySocket(socket.SocketErrorCode);
                case IOException io when IsClosedMessage(io.Message):
                    return DeviceLinkFault.ConnectionClosed;
            }
        }

        // Reached only if nothing in the chain matched; only the outer exception is tested for
        // cancellation, including subclasses.
        return exception is OperationCanceledException
            ? DeviceLinkFault.Timeout
            : DeviceLinkFault.ConnectionClosed;
    }

    /// <summary>
    /// None, or any other value, reads as "connected".
    /// </summary>
    public static string Label(DeviceLinkFault fault) =>
        fault switch
        {
            DeviceLinkFault.Timeout => "timed out",
            DeviceLinkFault.ConnectionClosed => "connection closed",
            _ => "connected"
        };

    /// <summary>
    /// Only TimedOut counts as a timeout; ConnectionRefused, for example, becomes ConnectionClosed.
    /// </summary>
    private static DeviceLinkFault ClassifySocket(SocketError error) =>
        error == SocketError.TimedOut ? DeviceLinkFault.Timeout : DeviceLinkFault.ConnectionClosed;

    /// <summary>
    /// An IOException whose message matches none of these falls through to the next inner
    /// exception.
    /// </summary>
    private static bool IsClosedMessage(string message) =>
        message.Contains("closed the connection", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("connection was aborted", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("network is down", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("unreachable", StringComparison.OrdinalIgnoreCase);
}

public enum DeviceLinkFault
{
    None,
    Timeout,
    ConnectionClosed
}
