/*
 * The application's message log. Each message becomes an entry stamped with the current time on
 * the application channel and is appended to the day's audit file by AuditLog.
 */
namespace BriveRen.Services;

public sealed record AppConsoleEntry(DateTime Timestamp, string Channel, string Message);

public static class AppConsole
{
    public const string ApplicationChannel = "Application";

    public static void LogApplication(string message) =>
        AuditLog.Write(new AppConsoleEntry(DateTime.Now, ApplicationChannel, message));
}
