/*
 * Keeps chart display preferences in a JSON file under the roaming application-data folder, loaded
 * lazily and cached in one static instance guarded by a lock. Every public accessor calls
 * EnsureLoaded first. EnsureLoaded reads the file once and falls back to defaults if reading or
 * parsing fails. It then clamps the bar count, pads the limit-line flags to four and replaces
 * reserved colors. Current hands out a deep copy, so callers cannot alter the cache; changes go
 * only through the Set methods, which rewrite the whole file and then raise SettingsChanged
 * outside the lock.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriveRen.Services;

/// <summary>Display preferences for live measurement charts, persisted in %AppData%\BriveRen.</summary>
public sealed class ChartLineSettings
{
    public string ColorHex { get; set; } = "#6B8FD4";
    public ChartLineStyle Style { get; set; }
}

public sealed class ChartDisplaySettings
{
    /// <summary>
    /// The two series differ in color and dash style by default; these default colors are the same
    /// ones SanitizeReservedColors restores.
    /// </summary>
    public ChartLineSettings Primary { get; set; } = new() { ColorHex = "#6B8FD4" };
    public ChartLineSettings Secondary { get; set; } = new()
    {
        ColorHex = "#9B7FD4",
        Style = ChartLineStyle.Dashed
    };

    /// <summary>Color trend line segments by alert state.</summary>
    public bool ColorTrendLineByAlertState { get; set; }

    public const int DefaultBarCount = 100;
    public const int MinBarCount = 10;
    public const int MaxBarCount = 500;

    public int BarCount { get; set; } = DefaultBarCount;
    public bool ShowSecondaryBarAxis { get; set; } = true;

    /// <summary>Alert/warning limit lines per measurement (index 0–3).</summary>
    public bool[] ShowLimitLines { get; set; } = [true, true, true, true];

    /// <summary>
    /// Returns false, rather than throwing, for negative or out-of-range indices and for a null
    /// array.
    /// </summary>
    public bool ShowLimitLinesFor(int measurementIndex) =>
        measurementIndex >= 0
        && ShowLimitLines != null
        && measurementIndex < ShowLimitLines.Length
        && ShowLimitLines[measurementIndex];
}

public static class ChartDisplaySettingsStore
{
    /// <summary>
    /// The enum converter stores line styles by name in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly string StoreDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BriveRen");

    private static readonly string StorePath = Path.Combine(StoreDirectory, "chart-display-settings.json");

    private static readonly object SyncRoot = new();
    private static ChartDisplaySettings _settings = new();
    private static bool _loaded;

    public static event EventHandler? SettingsChanged;

    public static ChartDisplaySettings Current
    {
        get
        {
            EnsureLoaded();
            lock (SyncRoot)
            {
                // Every field is copied, including a clone of the limit-line array, and the bar
                // count is clamped again on the way out.
                return new ChartDisplaySettings
                {
                    Primary = new ChartLineSettings { ColorHex = _settings.Primary.ColorHex, Style = _settings.Primary.Style },
                    Secondary = new ChartLineSettings { ColorHex = _settings.Secondary.ColorHex, Style = _settings.Secondary.Style },
                    ColorTrendLineByAlertState = _settings.ColorTrendLineByAlertState,
                    BarCount = ClampBarCount(_settings.BarCount),
                    ShowSecondaryBarAxis = _settings.ShowSecondaryBarAxis,
                    ShowLimitLines = (bool[])_settings.ShowLimitLines.Clone()
                };
            }
        }
    }

    public static void SetPrimary(string colorHex, ChartLineStyle style)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            // Unlike the other setters, the line setters save and raise SettingsChanged even when
            // the values are unchanged.
            _settings.Primary = new ChartLineSettings { ColorHex = colorHex, Style = style };
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetSecondary(string colorHex, ChartLineStyle style)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            _settings.Secondary = new ChartLineSettings { ColorHex = colorHex, Style = style };
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetColorTrendLineByAlertState(bool enabled)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            // Returning inside the lock when nothing changed skips both the save and the event.
            if (_settings.ColorTrendLineByAlertState == enabled)
                return;
            _settings.ColorTrendLineByAlertState = enabled;
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetBarCount(int barCount)
    {
        EnsureLoaded();
        // Clamping before the comparison means that, e.g., setting 0 when 100 is stored counts as
        // no change.
        int clamped = ClampBarCount(barCount);
        lock (SyncRoot)
        {
            if (_settings.BarCount == clamped)
                return;
            _settings.BarCount = clamped;
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetShowLimitLines(int measurementIndex, bool enabled)
    {
        // Indices outside 0–3 are ignored. After loading, the array always has four entries, so
        // every accepted index is in range.
        if (measurementIndex is < 0 or > 3)
            return;

        EnsureLoaded();
        lock (SyncRoot)
        {
            if (_settings.ShowLimitLines[measurementIndex] == enabled)
                return;
            _settings.ShowLimitLines[measurementIndex] = enabled;
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetShowSecondaryBarAxis(bool enabled)
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            if (_settings.ShowSecondaryBarAxis == enabled)
                return;
            _settings.ShowSecondaryBarAxis = enabled;
            SaveUnlocked();
        }

        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Non-positive counts become the default before clamping, e.g. 0 gives 100, 5 gives 10, 1000
    /// gives 500 and 250 stays 250.
    /// </summary>
    public static int ClampBarCount(int barCount) =>
        Math.Clamp(barCount <= 0 ? ChartDisplaySettings.DefaultBarCount : barCount,
            ChartDisplaySettings.MinBarCount,
            ChartDisplaySettings.MaxBarCount);

    private static void EnsureLoaded()
    {
        lock (SyncRoot)
        {
            if (_loaded)
                return;

            if (File.Exists(StorePath))
            {
                try
                {
                    string json = File.ReadAllText(StorePath);
                    // A file holding JSON null deserializes to null, which also falls back to
                    // defaults.
                    _settings = JsonSerializer.Deserialize<ChartDisplaySettings>(json, JsonOptions)
                        ?? new ChartDisplaySettings();
                }
                catch (IOException)
                {
                    _settings = new ChartDisplaySettings();
                }
                catch (JsonException)
                {
                    _settings = new ChartDisplaySettings();
                }
                catch (UnauthorizedAccessException)
                {
                    _settings = new ChartDisplaySettings();
                }
            }

            // These fix-ups run on both loaded and default settings. The file is rewritten only
            // when a color was replaced, not when clamping or padding changed something.
            _settings.BarCount = ClampBarCount(_settings.BarCount);
            _settings.ShowLimitLines = NormalizeLimitLines(_settings.ShowLimitLines);
            bool colorsMigrated = SanitizeReservedColors();
            if (colorsMigrated)
                SaveUnlocked();

            // Set even after a failed read, so a broken file is not retried; the next save
            // overwrites it with the in-memory settings.
            _loaded = true;
        }
    }

    /// <summary>Chart dot/bar colors must not match limit-line palette (red, amber, orange-red).</summary>
    private static readonly HashSet<string> ReservedColorHexes = new(StringComparer.OrdinalIgnoreCase)
    {
        "#DC2626",
        "#F59E0B",
        "#FF4444"
    };

    private static bool SanitizeReservedColors()
    {
        bool migrated = false;
        // The set ignores case, so a lower-case spelling of a reserved color is replaced too.
        if (ReservedColorHexes.Contains(_settings.Primary.ColorHex))
        {
            _settings.Primary.ColorHex = "#6B8FD4";
            migrated = true;
        }

        if (ReservedColorHexes.Contains(_settings.Secondary.ColorHex))
        {
            _settings.Secondary.ColorHex = "#9B7FD4";
            migrated = true;
        }

        return migrated;
    }

    private static bool[] NormalizeLimitLines(bool[]? values)
    {
        var normalized = new[] { true, true, true, true };
        if (values == null)
            return normalized;

        // Copies at most four entries, e.g. [false] becomes [false, true, true, true] and a longer
        // array is cut to its first four.
        for (int i = 0; i < normalized.Length && i < values.Length; i++)
            normalized[i] = values[i];

        return normalized;
    }

    /// <summary>
    /// Callers must hold SyncRoot; this serializes the whole settings object over the existing
    /// file.
    /// </summary>
    private static void SaveUnlocked()
    {
        Directory.CreateDirectory(StoreDirectory);
        string json = JsonSerializer.Serialize(_settings, JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
