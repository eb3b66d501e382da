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

public static class SensorMetadataLoader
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
    /// Uses SensorCommandHelper.FormatSensorCommand rather than FormatObjectCommand to build "cinx
    /// n". The parsed payload is discarded.
    /// </summary>
    public static async Task SelectProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        int productIndex,
        CancellationToken cancellationToken = default)
    {
        var commandObjectType = SensorCommandHelper.FormatSensorCommand(profile, $"cinx {productIndex}");
        AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync(commandObjectType, cancellationToken));
    }

    /// <summary>
    /// Steps run in this order: validate the name, check the count is below 64, send newcal,
    /// re-read the count, then name and select the new product. For example, a count of 3 before
    /// and 4 after gives new index 3. If the count does not rise by exactly one, it throws before
    /// anything is named or selected. If a later step fails, the created product stays unnamed and
    /// unselected.
    /// </summary>
    public static async Task<int> AddProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        string name,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Product name cannot be empty.");

        var objectType = SensorCommandHelper.GetSensorObjectType(profile);
        var countBefore = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        // An unparsable count reads as 0 and therefore passes this check.
        if (countBefore >= 64)
            throw new InvalidOperationException("The sensor already has the maximum number of products.");

        await WriteCommandAsync(connection, objectType, "newcal", cancellationToken);

        var countAfter = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        if (countAfter != countBefore + 1)
            throw new InvalidOperationException("The sensor did not create a new product. Check that the connected firmware supports newcal.");

        var newIndex = countAfter - 1;

        await SensorCalibrationLoader.WriteCalNameAsync(connection, profile, newIndex, name.Trim(), cancellationToken);
        await SelectProductAsync(connection, profile, newIndex, cancellationToken);

        return newIndex;
    }

    /// <summary>
    /// Sends a command that returns no value. The reply is parsed and its payload is ignored.
    /// </summary>
    private static async Task WriteCommandAsync(DeviceConnection connection, byte? objectType, string command, CancellationToken cancellationToken)
    {
        var fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
        AsciiProtocol.ParseSimpleResponse(await connection.SendCommandAsync(fullCommand, cancellationToken));
    }

    /// <summary>
    /// Non-QiHmi profiles always get 2. For QiHmi, only a reply of 1 to 3 is used. A reply of "4",
    /// a non-number or any exception all fall back to 2.
    /// </summary>
    public static async Task<int> LoadDecimalPrecisionAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        if (!profile.IsQiHmi)
        {
            return 2;
        }

        try
        {
            var response = await connection.SendCommandAsync("decprc", cancellationToken);
            var payload = AsciiProtocol.ParseSimpleResponse(response);
            if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var precision) &&
                precision is >= 1 and <= 3)
            {
                return precision;
            }
        }
        catch
        {
        }

        return 2;
    }

    /// <summary>
    /// Clamps before sending, so 0 is written as 1 and 5 as 3. The command has no object type
    /// prefix and no profile check.
    /// </summary>
    public static async Task WriteDecimalPrecisionAsync(
        DeviceConnection connection,
        int value,
        CancellationToken cancellationToken = default)
    {
        var clamped = Math.Clamp(value, 1, 3);
        var response = await connection.SendCommandAsync($"decprc {clamped}", cancellationToken);
        AsciiProtocol.ParseSimpleResponse(response);
    }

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
        // The cast makes the conditional expression int?. An unparsable reply still gives 0, not
        // null.
        return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? (int?)parsed : 0;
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
