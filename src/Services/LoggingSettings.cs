/*
 * Holds logging preferences in a process-wide copy that is loaded lazily from a JSON file in the
 * user's application-data folder and written back on every change. Each public member first calls
 * EnsureLoaded, which reads the file once under a lock and repairs invalid values. It also
 * replaces an empty folder, or one equal to LegacyDefaultLogFolderPath, with the Sensor Logs
 * default. Setters change the shared instance and save it while still holding the same lock.
 * Readers get a copy, so changes made to it never reach the store.
 */
using System.IO;
using System.Text.Json;

namespace BriveRen.Services;

public sealed class LoggingSettings
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// These initializers also act as the defaults for any property missing from the JSON file,
    /// because deserialization starts from a new instance.
    /// </summary>
    public string DefaultLogFolder { get; set; } = LoggingSettingsStore.DefaultLogFolderPath;
    public int LogIntervalSeconds { get; set; } = LoggingSettingsStore.DefaultLogIntervalSeconds;
    public string CompanyName { get; set; } = string.Empty;
}

public static class LoggingSettingsStore
{
    public const int DefaultLogIntervalSeconds = 5;
    public const int MinLogIntervalSeconds = 1;
    public static readonly string DefaultLogFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BriveRen", "Sensor Logs");
    private static readonly string LegacyDefaultLogFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BriveRen");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string StoreDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriveRen");
    private static readonly string StorePath = Path.Combine(StoreDirectory, "logging-settings.json");
    /// <summary>
    /// Guards _settings and _loaded; every read or write of either goes through this lock.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static bool _loaded;
    private static LoggingSettings _settings = new();

    public static void Initialize()
    {
        EnsureLoaded();
    }

    public static LoggingSettings Current
    {
        get
        {
            EnsureLoaded();
            // Returns a fresh copy so callers cannot change the shared instance without going
            // through a setter and saving.
            lock (SyncRoot)
            {
                return new LoggingSettings
                {
                    IsEnabled = _settings.IsEnabled,
                    DefaultLogFolder = _settings.DefaultLogFolder,
                    LogIntervalSeconds = _settings.LogIntervalSeconds,
                    CompanyName = _settings.CompanyName
                };
            }
        }
    }

    public static void SetIsEnabled(bool enabled)
    {
        EnsureLoaded();

        lock (SyncRoot)
        {
            _settings.IsEnabled = enabled;
            // The in-memory value is already changed when saving runs, so an IO failure here
            // propagates to the caller but the new value stays in effect for this process.
            SaveUnlocked();
        }
    }

    public static void SetDefaultLogFolder(string folder)
    {
        EnsureLoaded();

        lock (SyncRoot)
        {
            // The folder is stored as given after trimming and is not created here; an empty value
            // is only replaced by the default on the next load.
            _settings.DefaultLogFolder = folder.Trim();
            SaveUnlocked();
        }
    }

    public static void SetLogIntervalSeconds(int seconds)
    {
        EnsureLoaded();

        lock (SyncRoot)
        {
            // Values below 1 are raised to 1, so 0 or -5 store 1; on load, by contrast, an
            // interval below 1 becomes 5.
            _settings.LogIntervalSeconds = Math.Max(MinLogIntervalSeconds, seconds);
            SaveUnlocked();
        }
    }
    public static void SetCompanyName(string companyName)
    {
        EnsureLoaded();

        lock (SyncRoot)
        {
            _settings.CompanyName = companyName.Trim();
            SaveUnlocked();
        }
    }

    private static void EnsureLoaded()
    {
        lock (SyncRoot)
        {
            if (_loaded)
                return;

            // A missing file leaves the defaults, which pass the checks below, so nothing is
            // written until a setter runs.
            if (File.Exists(StorePath))
            {
                try
                {
                    _settings = JsonSerializer.Deserialize<LoggingSettings>(File.ReadAllText(StorePath), JsonOptions) ?? new LoggingSettings();
                }
                catch (IOException)
                {
                    // Unreadable, malformed or inaccessible files silently fall back to defaults,
                    // and the bad file is only overwritten if a check below or a later setter
                    // saves.
                    _settings = new LoggingSettings();
                }
                catch (JsonException)
                {
                    _settings = new LoggingSettings();
                }
                catch (UnauthorizedAccessException)
                {
                    _settings = new LoggingSettings();
                }
            }

            bool shouldSave = false;
            if (_settings.LogIntervalSeconds < MinLogIntervalSeconds)
            {
                _settings.LogIntervalSeconds = DefaultLogIntervalSeconds;
                shouldSave = true;
            }
            
            if (string.IsNullOrWhiteSpace(_settings.DefaultLogFolder) ||
                string.Equals(_settings.DefaultLogFolder, LegacyDefaultLogFolderPath, StringComparison.OrdinalIgnoreCase))
            {
                _settings.DefaultLogFolder = DefaultLogFolderPath;
                shouldSave = true;
            }

            // Folder creation failures are ignored, so loading still finishes and _loaded is set.
            EnsureFolderExists(_settings.DefaultLogFolder);

            if (shouldSave)
                SaveUnlocked();

            // Set last, so an exception from saving leaves the store unloaded and the next call
            // tries again.
            _loaded = true;
        }
    }

    /// <summary>
    /// Callers must already hold SyncRoot; this method takes no lock of its own.
    /// </summary>
    private static void SaveUnlocked()
    {
        Directory.CreateDirectory(StoreDirectory);

        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        File.WriteAllText(StorePath, json);
    }

    private static void EnsureFolderExists(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return;

        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Keep the configured folder even if the path is temporarily unavailable.
        }
    }
}
