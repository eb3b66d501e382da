using System.IO;
using System.Text.Json;

namespace BriveRen.Services;

public sealed class ProductionSettings
{
    public string TestDataFolder { get; set; } = string.Empty;
}

public static class ProductionSettingsStore
{
    /// <summary>
    /// Indented so the settings file stays readable if edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string StoreDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BriveRen");
    private static readonly string StorePath = Path.Combine(StoreDirectory, "production-settings.json");
    private static readonly object SyncRoot = new();
    private static ProductionSettings _settings = new();
    private static bool _loaded;

    /// <summary>
    /// Returns a copy, so callers cannot change the cached settings without going through
    /// SetTestDataFolder.
    /// </summary>
    public static ProductionSettings Current
    {
        get
        {
            EnsureLoaded();
            lock (SyncRoot)
                return new ProductionSettings { TestDataFolder = _settings.TestDataFolder };
        }
    }

    /// <summary>
    /// Saved to disk immediately; a write failure throws to the caller after the in-memory value
    /// has already changed.
    /// </summary>
    public static void SetTestDataFolder(string folder)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            _settings.TestDataFolder = folder.Trim();
            SaveUnlocked();
        }
    }

    /// <summary>
    /// Loads once per process; an unreadable or invalid file falls back to defaults with an empty
    /// folder.
    /// </summary>
    private static void EnsureLoaded()
    {
        lock (SyncRoot)
        {
            if (_loaded) return;

            if (File.Exists(StorePath))
            {
                try
                {
                    _settings = JsonSerializer.Deserialize<ProductionSettings>(File.ReadAllText(StorePath), JsonOptions)
                                ?? new ProductionSettings();
                }
                catch (IOException)
                {
                    _settings = new ProductionSettings();
                }
                catch (JsonException)
                {
                    _settings = new ProductionSettings();
                }
            }

            _loaded = true;
        }
    }

    /// <summary>
    /// Caller must hold SyncRoot.
    /// </summary>
    private static void SaveUnlocked()
    {
        Directory.CreateDirectory(StoreDirectory);
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
