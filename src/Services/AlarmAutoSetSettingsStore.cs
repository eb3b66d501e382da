/*
 * Keeps warning and alarm percentages for automatic alarm setup in a per-user JSON file under
 * application data. The first read or write loads the file once, replacing missing, unreadable or
 * unusable values with defaults. Setters ignore invalid or near-identical values and rewrite the
 * file under the same lock, and readers get a copy.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace BriveRen.Services;

/// <summary>
/// Shape serialized to JSON; properties absent from the file keep these defaults.
/// </summary>
public sealed class AlarmAutoSetSettings
{
    public float WarningPercent { get; set; } = AlarmAutoSetSettingsStore.DefaultWarningPercent;
    public float AlarmPercent { get; set; } = AlarmAutoSetSettingsStore.DefaultAlarmPercent;
}

public static class AlarmAutoSetSettingsStore
{
    public const float DefaultWarningPercent = 10f;
    public const float DefaultAlarmPercent = 20f;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static readonly string StoreDirectory = Path.Combine(
        Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
        "BriveRen" );

    private static readonly string StorePath = Path.Combine( StoreDirectory, "alarm-autoset-settings.json" );
    private static readonly object SyncRoot = new();

    private static AlarmAutoSetSettings _settings = new();
    private static bool _loaded;

    /// <summary>
    /// Returns a fresh copy so callers cannot change the cached values without going through the
    /// setters.
    /// </summary>
    public static AlarmAutoSetSettings Current
    {
        get
        {
            EnsureLoaded();
            lock ( SyncRoot )
                return new AlarmAutoSetSettings
                {
                    WarningPercent = _settings.WarningPercent,
                    AlarmPercent = _settings.AlarmPercent
                };
        }
    }

    public static void SetWarningPercent( float percent )
    {
        // Zero, negative, NaN or infinite input is ignored silently and nothing is saved.
        if ( !IsUsablePercent( percent ) )
            return;

        EnsureLoaded();
        lock ( SyncRoot )
        {
            // Differences under 0.0005, such as 10 versus 10.0003, count as unchanged and skip the
            // file write.
            if ( Math.Abs( _settings.WarningPercent - percent ) < 0.0005f )
                return;

            _settings.WarningPercent = percent;
            SaveUnlocked();
        }
    }

    public static void SetAlarmPercent( float percent )
    {
        if ( !IsUsablePercent( percent ) )
            return;

        EnsureLoaded();
        lock ( SyncRoot )
        {
            if ( Math.Abs( _settings.AlarmPercent - percent ) < 0.0005f )
                return;

            _settings.AlarmPercent = percent;
            SaveUnlocked();
        }
    }

    /// <summary>
    /// Up to two decimals with a dot separator: 10 gives "10", 12.3456 gives "12.35".
    /// </summary>
    public static string FormatPercent( float percent )
    {
        return percent.ToString( "0.##", CultureInfo.InvariantCulture );
    }

    private static bool IsUsablePercent( float percent )
    {
        return !float.IsNaN( percent ) && !float.IsInfinity( percent ) && percent > 0f;
    }

    private static float NormalizePercent( float percent, float fallback )
    {
        return IsUsablePercent( percent ) ? percent : fallback;
    }

    private static void EnsureLoaded()
    {
        // The flag check and the load share the lock so concurrent first callers read the file
        // only once.
        lock ( SyncRoot )
        {
            if ( _loaded )
                return;

            if ( File.Exists( StorePath ) )
            {
                try
                {
                    // A file holding JSON null deserializes to null, so a default instance is used
                    // instead.
                    _settings = JsonSerializer.Deserialize<AlarmAutoSetSettings>(
                                    File.ReadAllText( StorePath ),
                                    JsonOptions ) ??
                                new AlarmAutoSetSettings();
                }
                catch ( IOException )
                {
                    _settings = new AlarmAutoSetSettings();
                }
                catch ( JsonException )
                {
                    _settings = new AlarmAutoSetSettings();
                }
            }

            // Stored values such as 0 or -5 fall back to 10 and 20 here.
            _settings.WarningPercent = NormalizePercent( _settings.WarningPercent, DefaultWarningPercent );
            _settings.AlarmPercent = NormalizePercent( _settings.AlarmPercent, DefaultAlarmPercent );
            _loaded = true;
        }
    }

    /// <summary>
    /// Must be called while SyncRoot is held; write errors propagate to the setter's caller.
    /// </summary>
    private static void SaveUnlocked()
    {
        Directory.CreateDirectory( StoreDirectory );
        var json = JsonSerializer.Serialize( _settings, JsonOptions );
        File.WriteAllText( StorePath, json );
    }
}
