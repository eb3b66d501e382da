/*
 * Remembers the production test-data folder in a JSON file under the user's application-data
 * folder. The file is read once, on first use, into a cached static instance. Current returns a
 * copy, so callers cannot change the cache. SetTestDataFolder updates the cache and rewrites the
 * whole file inside the lock. A missing, unreadable or malformed file yields default settings.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BriveRen.Services;

/// <summary>
/// Persistent settings for the Production page.
/// </summary>
public sealed class ProductionSettings
{
    /// <summary>
    /// Folder used for production test-data files.
    /// </summary>
    public string TestDataFolder { get; set; } = string.Empty;
}

/// <summary>
/// Saves and loads <see cref="ProductionSettings"/> under %AppData%\BriveRen\production-settings.json.
/// Thread-safe; caches the loaded settings in memory.
/// </summary>
public static class ProductionSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly string StoreDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BriveRen");

    private static readonly string StorePath = Path.Combine(StoreDirectory, "production-settings.json");
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Cache and load flag, guarded by SyncRoot.
    /// </summary>
    private static ProductionSettings _settings = new();
    private static bool _loaded;

    public static ProductionSettings Current
    {
        get
        {
            EnsureLoaded();
            lock (SyncRoot)
            {
                return new ProductionSettings
                {
                    TestDataFolder = _settings.TestDataFolder,
                };
            }
        }
    }

    public static void SetTestDataFolder(string folder)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            // Stored trimmed; a null folder throws here. If the write below fails, the cache
            // already holds the new value.
            _settings.TestDataFolder = folder.Trim();
            SaveUnlocked();
        }
    }

    private static void EnsureLoaded()
    {
        lock (SyncRoot)
        {
            // Set even when reading failed, so a bad file is not retried and defaults stay in use
            // until the next save overwrites it.
            if (_loaded)
            {
                return;
            }

            if (File.Exists(StorePath))
            {
                try
                {
                    var json = File.ReadAllText(StorePath);
                    _settings = JsonSerializer.Deserialize<ProductionSettings>(json, JsonOptions)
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
                catch (UnauthorizedAccessException)
                {
                    _settings = new ProductionSettings();
                }
            }

            _loaded = true;
        }
    }

    /// <summary>
    /// The caller must hold SyncRoot. The directory is created on demand, and write errors
    /// propagate to the caller.
    /// </summary>
    private static void SaveUnlocked()
    {
        Directory.CreateDirectory(StoreDirectory);
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
