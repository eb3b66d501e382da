/*
 * Reads a sensor's products, selected product, enabled measurement channels, channel names, units,
 * alarm limits and display options over a text command link, and writes the product selection, new
 * products and the decimal precision. Each query formats a command with the sensor object type
 * from the profile, sends it on the shared DeviceConnection and parses the reply. All sends are
 * awaited one after another. LoadAsync runs the full sequence and packs the results into one
 * SensorDisplayMetadata. Optional settings fall back to defaults when the firmware returns a
 * protocol error, while unparsable numeric replies read as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace BriveRen.Services;

public static partial class SensorMetadataLoader
{
    /// <summary>
    /// Products are loaded before the alarm limits because LoadAlarmLimitsAsync uses the product
    /// list to check the selected index. Names and units come before the panels, which index into
    /// those arrays.
    /// </summary>
    public static async Task<SensorDisplayMetadata> LoadAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        var objectType = SensorCommandHelper.GetSensorObjectType(profile);
        var products = await LoadProductsAsync(connection, objectType, cancellationToken);

        // ReadByteAsync turns an unparsable reply into 0, so a garbled selection reads as product
        // 0.
        var selectedIndex = await ReadByteAsync(connection, objectType, "cinx", cancellationToken);
        var enabledMeasurements = await LoadEnabledMeasurementsAsync(connection, objectType, cancellationToken);
        var measurementNames = await LoadMeasurementNamesAsync(connection, objectType, enabledMeasurements, cancellationToken);
        var measurementUnits = await LoadMeasurementUnitsAsync(connection, objectType, enabledMeasurements, cancellationToken);
        var decimalPrecision = await LoadDecimalPrecisionAsync(connection, profile, cancellationToken);

        // Dry basis is on only when the reply is exactly 1. An unsupported command (null) or any
        // other value gives false.
        var dryBasisEnabled = (await TryReadOptionalByteAsync(connection, objectType, "drybas", cancellationToken)) == 1;
        var gateModeValue = await TryReadOptionalByteAsync(connection, objectType, "gmode", cancellationToken);
        // Only 0 to 2 is accepted. An unsupported command or a reply such as 5 leaves gate mode at
        // 0.
        var gateMode = gateModeValue is >= 0 and <= 2 ? gateModeValue.Value : 0;
        var outputMode = 0;
        // Output mode is queried only when the firmware answered gmode, even if that value was out
        // of range. Otherwise it stays 0.
        if (gateModeValue is not null)
        {
            var omodeValue = await TryReadOptionalByteAsync(connection, objectType, "omode", cancellationToken);
            if (omodeValue is >= 0 and <= 2)
                outputMode = omodeValue.Value;
        }
        var displayStats = await LoadDisplayStatsAsync(connection, profile, cancellationToken);

        // Each set bit gives one panel, in channel order. For example, bitmask 0x05 gives indices
        // 0 and 2, so two panels are built.
        var enabledIndices = GetEnabledMeasurementIndices(enabledMeasurements);
        var valuePanels = new List<SensorMeasurementPanel>(enabledIndices.Count);
        foreach (var measurementIndex in enabledIndices)
        {
            // Limits always come from the selected product. They are null when there are no
            // products or the selected index is past the list.
            var limits = await LoadAlarmLimitsAsync(connection, objectType, selectedIndex, measurementIndex, products, cancellationToken);
            valuePanels.Add(CreatePanel(measurementIndex, measurementNames, measurementUnits, limits, dryBasisEnabled));
        }

        return new SensorDisplayMetadata
        {
            Products = products,
            SelectedProductIndex = selectedIndex,
            EnabledMeasurements = enabledMeasurements,
            DryBasisEnabled = dryBasisEnabled,
            GateMode = gateMode,
            OutputMode = outputMode,
            DisplayStats = displayStats,
            DecimalPrecision = decimalPrecision,
            ValuePanels = valuePanels
        };
    }

    /// <summary>
    /// Non-QiHmi profiles report statistics as shown without sending any command. For QiHmi,
    /// support is probed first and then dstats is read. Only a payload that parses to 1 gives true.
    /// Any exception, including a connection failure, is swallowed and gives false.
    /// </summary>
    public static async Task<bool> LoadDisplayStatsAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        if (!profile.IsQiHmi)
        {
            return true;
        }

        try
        {
            var supported = await SensorSettingsLoader.ProbeDisplayStatsSupportedAsync(connection, profile, cancellationToken);
            if (!supported)
            {
                return false;
            }

            // The reply is checked for a protocol response before parsing, so an unsupported
            // command gives false instead of reaching the parser.
            var response = await connection.SendCommandAsync("dstats", cancellationToken, false);
            if (DeviceCommsErrors.IsProtocolResponse(response))
            {
                return false;
            }

            var payload = AsciiProtocol.ParseSimpleResponse(response);
            return int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A count of 0, or an unparsable count, gives an empty list with no further queries. Each name
    /// is then read by its zero-based index. The index is the value later sent with cinx, while the
    /// fallback label is one-based: a blank name at index 0 becomes "Product 1".
    /// </summary>
    public static async Task<IReadOnlyList<SensorProductItem>> LoadProductsAsync(
        DeviceConnection connection,
        byte? objectType,
        CancellationToken cancellationToken = default)
    {
        // The count is parsed as a byte, so it never exceeds 255.
        var count = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        if (count <= 0)
        {
            return [];
        }

        var products = new List<SensorProductItem>(count);
        for (var index = 0; index < count; index++)
        {
            var name = await ReadIndexedStringAsync(connection, objectType, "cname", index, cancellationToken);
            products.Add(new SensorProductItem
            {
                Index = index,
                Name = string.IsNullOrWhiteSpace(name) ? $"Product {index + 1}" : name
            });
        }

        return products;
    }

    public static Task<int> ReadSelectedProductIndexAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default) =>
        ReadByteAsync(connection, SensorCommandHelper.GetSensorObjectType(profile), "cinx", cancellationToken);

    /// <summary>
    /// Bits 0 to 3 map to channels 0 to 3, and higher bits are ignored. For example, 0x09 gives
    /// [true, false, false, true].
    /// </summary>
    private static async Task<bool[]> LoadEnabledMeasurementsAsync(DeviceConnection connection, byte? objectType, CancellationToken cancellationToken)
    {
        var bitmask = await ReadByteAsync(connection, objectType, "men", cancellationToken);
        return
        [
            (bitmask & 0x01) != 0,
            (bitmask & 0x02) != 0,
            (bitmask & 0x04) != 0,
            (bitmask & 0x08) != 0
        ];
    }

    /// <summary>
    /// Disabled channels get their default name without any device query. Channel 3 uses the
    /// temperature lookup, and channels 0 to 2 read mname with their default as the fallback.
    /// </summary>
    private static async Task<string[]> LoadMeasurementNamesAsync(
        DeviceConnection connection,
        byte? objectType,
        bool[] enabledMeasurements,
        CancellationToken cancellationToken)
    {
        var names = new string[4];
        for (var index = 0; index < names.Length; index++)
        {
            if (!enabledMeasurements[index])
            {
                names[index] = GetDefaultMeasurementName(index);
                continue;
            }

            names[index] = index == 3
                ? await TryReadTemperatureNameAsync(connection, objectType, cancellationToken)
                : await TryReadIndexedStringAsync(connection, objectType, "mname", index, GetDefaultMeasurementName(index), cancellationToken);
        }

        return names;
    }

    /// <summary>
    /// Disabled channels skip the query. Defaults are "C" for channel 3 and "%" for every other
    /// channel.
    /// </summary>
    private static async Task<string[]> LoadMeasurementUnitsAsync(
        DeviceConnection connection,
        byte? objectType,
        bool[] enabledMeasurements,
        CancellationToken cancellationToken)
    {
        var units = new string[4];
        for (var index = 0; index < units.Length; index++)
        {
            units[index] = enabledMeasurements[index]
                ? await TryReadIndexedStringAsync(connection, objectType, "units", index, GetDefaultMeasurementUnits(index), cancellationToken)
                : GetDefaultMeasurementUnits(index);
        }

        return units;
    }

    private static string GetDefaultMeasurementName(int index)
    {
        return index switch
        {
            0 => "Moisture",
            1 => "Measurement 2",
            2 => "Measurement 3",
            _ => "Temperature"
        };
    }

    private static string GetDefaultMeasurementUnits(int index)
    {
        return index == 3 ? "C" : "%";
    }

    /// <summary>
    /// mname 3 is read with an empty fallback, so a blank reply or a protocol error falls through
    /// to tname, and then to "Temperature".
    /// </summary>
    private static async Task<string> TryReadTemperatureNameAsync(DeviceConnection connection, byte? objectType, CancellationToken cancellationToken)
    {
        var indexed = await TryReadIndexedStringAsync(connection, objectType, "mname", 3, string.Empty, cancellationToken);
        if (!string.IsNullOrWhiteSpace(indexed))
        {
            return indexed;
        }

        return await TryReadStringAsync(connection, objectType, "tname", "Temperature", cancellationToken);
    }

    private static async Task<string> TryReadStringAsync(DeviceConnection connection, byte? objectType, string command, string fallback, CancellationToken cancellationToken)
    {
        try
        {
            var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
            var value = AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync(fullCommand, cancellationToken));
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Protocol error", StringComparison.Ordinal))
        {
            return fallback;
        }
    }

    private static async Task<string> TryReadIndexedStringAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        int index,
        string fallback,
        CancellationToken cancellationToken)
    {
        try
        {
            var value = await ReadIndexedStringAsync(connection, objectType, command, index, cancellationToken);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Protocol error", StringComparison.Ordinal))
        {
            return fallback;
        }
    }

    /// <summary>
    /// A negative index yields a hidden, empty panel. Indices from GetEnabledMeasurementIndices are
    /// never negative. Dry basis applies only to channel 0: units "%" become "% dry", and the title
    /// becomes "Moisture (% dry)".
    /// </summary>
    private static SensorMeasurementPanel CreatePanel(
        int measurementIndex,
        IReadOnlyList<string> names,
        IReadOnlyList<string> units,
        SensorAlarmLimits limits,
        bool dryBasisEnabled)
    {
        if (measurementIndex < 0)
        {
            return new SensorMeasurementPanel
            {
                IsVisible = false
            };
        }

        var baseUnits = units[measurementIndex];
        var showDryBasis = dryBasisEnabled && measurementIndex == 0;
        var displayUnits = showDryBasis ? $"{baseUnits} dry" : baseUnits;
        var title = $"{names[measurementIndex]} ({displayUnits})";

        return new SensorMeasurementPanel
        {
            MeasurementIndex = measurementIndex,
            MeasurementName = names[measurementIndex],
            Units = displayUnits,
            Title = title,
            Limits = limits,
            IsVisible = true,
            DryBasisEnabled = showDryBasis
        };
    }

    private static List<int> GetEnabledMeasurementIndices(bool[] enabledMeasurements)
    {
        var indices = new List<int>(enabledMeasurements.Length);
        for (var index = 0; index < enabledMeasurements.Length; index++)
        {
            if (enabledMeasurements[index])
            {
                indices.Add(index);
            }
        }

        return indices;
    }

    /// <summary>
    /// Reads the seven values one after another, each with a command such as "targ 2 0" for product
    /// 2, channel 0. A protocol error on any single read discards the whole set and returns null.
    /// </summary>
    private static async Task<SensorAlarmLimits?> LoadAlarmLimitsAsync(
        DeviceConnection connection,
        byte? objectType,
        int productIndex,
        int measurementIndex,
        IReadOnlyList<SensorProductItem> products,
        CancellationToken cancellationToken)
    {
        if (measurementIndex < 0 || products.Count == 0 || productIndex < 0 || productIndex >= products.Count)
        {
            return null;
        }

        try
        {
            return new SensorAlarmLimits
            {
                Target = await ReadCalFloatAsync(connection, objectType, "targ", productIndex, measurementIndex, cancellationToken),
                AlertLo = await ReadCalFloatAsync(connection, objectType, "alelo", productIndex, measurementIndex, cancellationToken),
                AlertHi = await ReadCalFloatAsync(connection, objectType, "alehi", productIndex, measurementIndex, cancellationToken),
                AlarmLo = await ReadCalFloatAsync(connection, objectType, "alrlo", productIndex, measurementIndex, cancellationToken),
                AlarmHi = await ReadCalFloatAsync(connection, objectType, "alrhi", productIndex, measurementIndex, cancellationToken),
                RangeLo = await ReadCalFloatAsync(connection, objectType, "rnglo", productIndex, measurementIndex, cancellationToken),
                RangeHi = await ReadCalFloatAsync(connection, objectType, "rnghi", productIndex, measurementIndex, cancellationToken)
            };
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Protocol error", StringComparison.Ordinal))
        {
            return null;
        }
    }

    private static async Task<float> ReadCalFloatAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        int productIndex,
        int measurementIndex,
        CancellationToken cancellationToken)
    {
        var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, $"{command} {productIndex} {measurementIndex}");
        var value = AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync(fullCommand, cancellationToken));
        // An unparsable value reads as 0, which cannot be told apart from a real zero limit.
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Parses as a byte, so replies such as "256" or "-1" read as 0.
    /// </summary>
    public static async Task<int> ReadByteAsync(DeviceConnection connection, byte? objectType, string command, CancellationToken cancellationToken)
    {
        var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
        var response = await connection.SendCommandAsync(fullCommand, cancellationToken);
        var value = AsciiProtocol.ParseSimpleResponse(response);
        return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Sends a command on a best-effort basis. Returns null when the firmware
    /// responds with a "protocol error" indicating the command is unsupported;
    /// an unparsable reply reads as 0.
    /// </summary>
    public static async Task<int?> TryReadOptionalByteAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        CancellationToken cancellationToken)
    {
        var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
        var response = await connection.SendCommandAsync(fullCommand, cancellationToken, false);
        if (DeviceCommsErrors.IsProtocolResponse(response))
        {
            return null;
        }

        var value = AsciiProtocol.ParseSimpleResponse(response);
        // An unparsable reply still gives 0, not null.
        return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Returns the raw payload with no fallback. Errors propagate, which is why the Try wrappers
    /// catch protocol errors around this call.
    /// </summary>
    public static async Task<string> ReadIndexedStringAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        int index,
        CancellationToken cancellationToken)
    {
        var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, $"{command} {index}");
        var response = await connection.SendCommandAsync(fullCommand, cancellationToken);
        return AsciiProtocol.ParseSimpleResponse(response);
    }
}
