/*
 * Appends application console entries to plain-text logs under the roaming application-data
 * folder, one file per day named by date, with each line carrying the entry's millisecond
 * timestamp and its channel.
 */
using System.IO;

namespace BriveRen.Services;

/// <summary>
/// Persistent audit trail stored in %AppData%\BriveRen\Audit, one file per day.
/// Each line is timestamped and tagged with its channel.
/// </summary>
public static class AuditLog
{
    private static readonly object Sync = new();

    private static string AuditDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BriveRen",
            "Audit");

    public static void Write(AppConsoleEntry entry)
    {
        // The lock keeps writers in this process from interleaving appends. The file is chosen
        // from the entry's own timestamp, so a late write still lands in that entry's day.
        lock (Sync)
        {
            Directory.CreateDirectory(AuditDirectory);

            string dateSuffix = entry.Timestamp.ToString("yyyy-MM-dd");
            string path = Path.Combine(AuditDirectory, $"Audit-{dateSuffix}.txt");

            string line = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{entry.Channel}] {entry.Message}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
    }

    /// <summary>
    /// Uses the current local date and does not create the folder, so the returned file may not
    /// exist yet.
    /// </summary>
    public static string GetCurrentAuditFilePath()
    {
        string dateSuffix = DateTime.Now.ToString("yyyy-MM-dd");
        return Path.Combine(AuditDirectory, $"Audit-{dateSuffix}.txt");
    }
}
