using System.Globalization;
using BriveRen.Models;

namespace BriveRen.Services;

/// <summary>
/// Reads the display metadata for a connected sensor over its text command protocol and adds,
/// selects or configures products.
/// </summary>
public static class SensorMetadataLoader
{
    /// <summary>
    /// Commands run one after another on the same connection, so the total time grows with the
    /// number of enabled measurements.
    /// </summary>
    public static async Task<SensorDisplayMetadata> LoadAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        byte? objectType = SensorCommandHelper.GetSensorObjectType(profile);

        IReadOnlyList<SensorProductItem> products = await LoadProductsAsync(connection, objectType, cancellationToken);
        // The selected index is not checked against the product list here, so it can point past
        // the end; alarm limits are then skipped.
        int selectedIndex = await ReadByteAsync(connection, objectType, "cinx", cancellationToken);
        // The enable mask decides which names and units are actually queried, so it must be read
        // before them.
        bool[] enabledMeasurements = await LoadEnabledMeasurementsAsync(connection, objectType, cancellationToken);
        string[] measurementNames = await LoadMeasurementNamesAsync(connection, objectType, enabledMeasurements, cancellationToken);
        string[] measurementUnits = await LoadMeasurementUnitsAsync(connection, objectType, enabledMeasurements, cancellationToken);
        int decimalPrecision = await LoadDecimalPrecisionAsync(connection, profile, cancellationToken);

        List<int> enabledMeasurementIndices = GetEnabledMeasurementIndices(enabledMeasurements);
        List<SensorMeasurementPanel> valuePanels = new(enabledMeasurementIndices.Count);

        // Only enabled measurements get a panel, so the panel count ranges from zero to four and
        // panels need not line up with measurement indices.
        foreach (int measurementIndex in enabledMeasurementIndices)
        {
            SensorAlarmLimits? limits = await LoadAlarmLimitsAsync(
                connection,
                objectType,
                selectedIndex,
                measurementIndex,
                products,
                cancellationToken);

            valuePanels.Add(CreatePanel(measurementIndex, measurementNames, measurementUnits, limits));
        }

        return new SensorDisplayMetadata
        {
            Products = products,
            SelectedProductIndex = selectedIndex,
            EnabledMeasurements = enabledMeasurements,
            DecimalPrecision = decimalPrecision,
            ValuePanels = valuePanels
        };
    }

    public static async Task<IReadOnlyList<SensorProductItem>> LoadProductsAsync(
        DeviceConnection connection,
        byte? objectType,
        CancellationToken cancellationToken = default)
    {
        // ReadByteAsync returns 0 when the reply is not a byte, so an unreadable count looks the
        // same as a sensor with no products.
        int count = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);

        if (count <= 0)
        {
            return Array.Empty<SensorProductItem>();
        }

        List<SensorProductItem> products = new(count);

        for (int index = 0; index < count; index++)
        {
            string name = await ReadIndexedStringAsync(connection, objectType, "cname", index, cancellationToken);

            products.Add(new SensorProductItem
            {
                Index = index,
                Name = string.IsNullOrWhiteSpace(name) ? $"Product {index + 1}" : name
            });
        }

        return products;
    }

    public static async Task<int> ReadSelectedProductIndexAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        byte? objectType = SensorCommandHelper.GetSensorObjectType(profile);
        return await ReadByteAsync(connection, objectType, "cinx", cancellationToken);
    }

    public static async Task SelectProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        int productIndex,
        CancellationToken cancellationToken = default)
    {
        string command = SensorCommandHelper.FormatSensorCommand(profile, $"cinx {productIndex}");
        // Uses the profile-formatted command rather than the object-type prefix used by the read
        // methods.
        string response = await connection.SendCommandAsync(command, cancellationToken, allowReboot: true);
        AsciiProtocol.ParseSimpleResponse(response);
    }

    public static async Task<int> AddProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        string name,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Product name cannot be empty.");
        }

        byte? objectType = SensorCommandHelper.GetSensorObjectType(profile);
        // Counting before and after newcal is the only way shown to confirm that the sensor
        // created a product.
        int countBefore = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        // At 64 products no further product is created.
        if (countBefore >= 64)
        {
            throw new InvalidOperationException("The sensor already has the maximum number of products.");
        }

        await WriteCommandAsync(connection, objectType, "newcal", cancellationToken);

        int countAfter = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        // Any count other than exactly one more fails, including a count that stays the same when
        // the firmware ignores newcal.
        if (countAfter != countBefore + 1)
        {
            throw new InvalidOperationException(
                "The sensor did not create a new product. Check that the connected firmware supports newcal.");
        }

        // The new product is assumed to be appended, so it takes the last index: 5 before gives 6
        // after and index 5.
        int newIndex = countAfter - 1;
        await SensorCalibrationLoader.WriteCalNameAsync(
            connection,
            profile,
            newIndex,
            name.Trim(),
            cancellationToken);

        // The new product is selected only after it has been named.
        await SelectProductAsync(connection, profile, newIndex, cancellationToken);
        return newIndex;
    }

    private static async Task WriteCommandAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        CancellationToken cancellationToken)
    {
        string fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
        AsciiProtocol.ParseSimpleResponse(
            await connection.SendCommandAsync(fullCommand, cancellationToken, allowReboot: true));
    }

    public static async Task<int> LoadDecimalPrecisionAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Only Qi HMI profiles are queried; all others use two decimal places.
        if (!profile.IsQiHmi)
        {
            return 2;
        }

        // Any failure or an out-of-range reply falls back to 2, so opening a device never fails
        // because of precision.
        try
        {
            string response = AsciiProtocol.ParseSimpleResponse(
                await connection.SendCommandAsync("decprc", cancellationToken, allowReboot: true));

            if (int.TryParse(response, NumberStyles.Integer, CultureInfo.InvariantCulture, out int precision)
                && precision is >= 1 and <= 3)
            {
                return precision;
            }
        }
        catch
        {
        }

        return 2;
    }

    public static async Task WriteDecimalPrecisionAsync(
        DeviceConnection connection,
        int value,
        CancellationToken cancellationToken = default)
    {
        // Clamped to the 1 to 3 range that LoadDecimalPrecisionAsync accepts, so 0 is written as 1
        // and 5 as 3.
        int clamped = Math.Clamp(value, 1, 3);
        string response = await connection.SendCommandAsync(
            $"decprc {clamped}",
            cancellationToken,
            allowReboot: true);
        AsciiProtocol.ParseSimpleResponse(response);
    }

    private static async Task<bool[]> LoadEnabledMeasurementsAsync(
        DeviceConnection connection,
        byte? objectType,
        CancellationToken cancellationToken)
    {
        // Only the low four bits count, one for each measurement slot 0 to 3; for example 0x09
        // enables slots 0 and 3.
        int men = await ReadByteAsync(connection, objectType, "men", cancellationToken);

        return new[]
        {
            (men & 0x01) != 0,
            (men & 0x02) != 0,
            (men & 0x04) != 0,
            (men & 0x08) != 0
        };
    }

    private static async Task<string[]> LoadMeasurementNamesAsync(
        DeviceConnection connection,
        byte? objectType,
        bool[] enabledMeasurements,
        CancellationToken cancellationToken)
    {
        string[] names = new string[4];

        for (int index = 0; index < names.Length; index++)
        {
            // Disabled slots get defaults without a round trip, so the arrays always hold four
            // entries.
            if (!enabledMeasurements[index])
            {
                names[index] = GetDefaultMeasurementName(index);
                continue;
            }

            // Slot 3 is temperature and has its own lookup with a second command.
            names[index] = index == 3
                ? await TryReadTemperatureNameAsync(connection, objectType, cancellationToken)
                : await TryReadIndexedStringAsync(
                    connection,
                    objectType,
                    "mname",
                    index,
                    GetDefaultMeasurementName(index),
                    cancellationToken);
        }

        return names;
    }

    private static async Task<string[]> LoadMeasurementUnitsAsync(
        DeviceConnection connection,
        byte? objectType,
        bool[] enabledMeasurements,
        CancellationToken cancellationToken)
    {
        string[] units = new string[4];

        for (int index = 0; index < units.Length; index++)
        {
            if (!enabledMeasurements[index])
            {
                units[index] = GetDefaultMeasurementUnits(index);
                continue;
            }

            units[index] = await TryReadIndexedStringAsync(
                connection,
                objectType,
                "units",
                index,
                GetDefaultMeasurementUnits(index),
                cancellationToken);
        }

        return units;
    }

    /// <summary>
    /// Slot 3 and any index above it fall to "Temperature".
    /// </summary>
    private static string GetDefaultMeasurementName(int index) => index switch
    {
        0 => "Moisture",
        1 => "Measurement 2",
        2 => "Measurement 3",
        _ => "Temperature"
    };

    private static string GetDefaultMeasurementUnits(int index) =>
        index == 3 ? "C" : "%";

    /// <summary>
    /// Tries mname 3 first and falls back to tname only when that is blank or rejected as a
    /// protocol error.
    /// </summary>
    private static async Task<string> TryReadTemperatureNameAsync(
        DeviceConnection connection,
        byte? objectType,
        CancellationToken cancellationToken)
    {
        string indexedName = await TryReadIndexedStringAsync(
            connection,
            objectType,
            "mname",
            3,
            string.Empty,
            cancellationToken);

        if (!string.IsNullOrWhiteSpace(indexedName))
        {
            return indexedName;
        }

        return await TryReadStringAsync(
            connection,
            objectType,
            "tname",
            "Temperature",
            cancellationToken);
    }

    private static async Task<string> TryReadStringAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        string fallback,
        CancellationToken cancellationToken)
    {
        try
        {
            string fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
            string response = await connection.SendCommandAsync(fullCommand, cancellationToken, allowReboot: true);
            string? value = AsciiProtocol.ParseSimpleResponse(response);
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
            string value = await ReadIndexedStringAsync(connection, objectType, command, index, cancellationToken);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Protocol error", StringComparison.Ordinal))
        {
            return fallback;
        }
    }

    private static SensorMeasurementPanel CreatePanel(
        int measurementIndex,
        IReadOnlyList<string> names,
        IReadOnlyList<string> units,
        SensorAlarmLimits? limits)
    {
        // A negative index gives a hidden panel; the loop above never passes one.
        if (measurementIndex < 0)
        {
            return new SensorMeasurementPanel { IsVisible = false };
        }

        string name = names[measurementIndex];
        string unit = units[measurementIndex];

        return new SensorMeasurementPanel
        {
            MeasurementIndex = measurementIndex,
            MeasurementName = name,
            Units = unit,
            Title = $"{name} ({unit})",
            Limits = limits,
            IsVisible = true
        };
    }

    private static List<int> GetEnabledMeasurementIndices(bool[] enabledMeasurements)
    {
        List<int> indices = new(enabledMeasurements.Length);
        for (int index = 0; index < enabledMeasurements.Length; index++)
        {
            if (enabledMeasurements[index])
            {
                indices.Add(index);
            }
        }

        return indices;
    }

    private static async Task<SensorAlarmLimits?> LoadAlarmLimitsAsync(
        DeviceConnection connection,
        byte? objectType,
        int productIndex,
        int measurementIndex,
        IReadOnlyList<SensorProductItem> products,
        CancellationToken cancellationToken)
    {
        // Limits are read only for a selected index inside the product list, so an empty list or a
        // stale selection gives null.
        if (measurementIndex < 0 || products.Count == 0 || productIndex < 0 || productIndex >= products.Count)
        {
            return null;
        }

        // One protocol error on any of the six reads drops all the limits, not just that value.
        try
        {
            SensorAlarmLimits limits = new()
            {
                AlertLo = await ReadCalFloatAsync(connection, objectType, "alelo", productIndex, measurementIndex, cancellationToken),
                AlertHi = await ReadCalFloatAsync(connection, objectType, "alehi", productIndex, measurementIndex, cancellationToken),
                AlarmLo = await ReadCalFloatAsync(connection, objectType, "alrlo", productIndex, measurementIndex, cancellationToken),
                AlarmHi = await ReadCalFloatAsync(connection, objectType, "alrhi", productIndex, measurementIndex, cancellationToken),
                RangeLo = await ReadCalFloatAsync(connection, objectType, "rnglo", productIndex, measurementIndex, cancellationToken),
                RangeHi = await ReadCalFloatAsync(connection, objectType, "rnghi", productIndex, measurementIndex, cancellationToken)
            };

            return limits;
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
        string calCommand = AsciiProtocol.FormatObjectCommand(
            objectType,
            $"{command} {productIndex} {measurementIndex}");

        string response = await connection.SendCommandAsync(calCommand, cancellationToken, allowReboot: true);
        string? text = AsciiProtocol.ParseSimpleResponse(response);

        // A reply that does not parse becomes 0, which cannot be told apart from a real zero
        // limit.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? value
            : 0f;
    }

    public static async Task<int> ReadByteAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        CancellationToken cancellationToken)
    {
        string fullCommand = AsciiProtocol.FormatObjectCommand(objectType, command);
        string response = await connection.SendCommandAsync(fullCommand, cancellationToken, allowReboot: true);
        string? text = AsciiProtocol.ParseSimpleResponse(response);

        // Replies outside 0 to 255, negative values or non-numeric text all become 0.
        if (!byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte value))
        {
            return 0;
        }

        return value;
    }

    public static async Task<string> ReadIndexedStringAsync(
        DeviceConnection connection,
        byte? objectType,
        string command,
        int index,
        CancellationToken cancellationToken)
    {
        string indexedCommand = AsciiProtocol.FormatObjectCommand(objectType, $"{command} {index}");
        string response = await connection.SendCommandAsync(indexedCommand, cancellationToken, allowReboot: true);
        return AsciiProtocol.ParseSimpleResponse(response);
    }
}
