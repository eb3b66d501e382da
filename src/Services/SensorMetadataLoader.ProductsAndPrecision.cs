/*
 * Sends ASCII commands over a device connection to select or create sensor products and to read or
 * write the decimal precision setting. Creating a product reads the product count, sends newcal,
 * checks that the count went up by one, writes the trimmed name to the new last index and then
 * selects that index. Precision is read only for QiHmi profiles, and any failed or out-of-range
 * read falls back to 2.
 */
using System.Globalization;
using BriveRen.Models;

namespace BriveRen.Services;

public static partial class SensorMetadataLoader
{
    public static async Task SelectProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        int productIndex,
        CancellationToken cancellationToken = default)
    {
        string command = SensorCommandHelper.FormatSensorCommand(profile, $"cinx {productIndex}");
        string response = await connection.SendCommandAsync(command, cancellationToken, allowReboot: true);
        // The parsed value is not used; the call only processes the device's reply.
        AsciiProtocol.ParseSimpleResponse(response);
    }

    public static async Task<int> AddProductAsync(
        DeviceConnection connection,
        DeviceProfile profile,
        string name,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only names are rejected before any command reaches the device.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Product name cannot be empty.");
        }

        byte? objectType = SensorCommandHelper.GetSensorObjectType(profile);
        // The count is read first, both to enforce the cap of 64 and to check afterward that
        // newcal added exactly one product.
        int countBefore = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        if (countBefore >= 64)
        {
            throw new InvalidOperationException("The sensor already has the maximum number of products.");
        }

        await WriteCommandAsync(connection, objectType, "newcal", cancellationToken);

        int countAfter = await ReadByteAsync(connection, objectType, "ccnt", cancellationToken);
        // For example, if the count was 5 before, it must be 6 now; any other value means no
        // product was created.
        if (countAfter != countBefore + 1)
        {
            throw new InvalidOperationException(
                "The sensor did not create a new product. Check that the connected firmware supports newcal.");
        }

        // The new product is taken to be the last one, so a count of 6 gives index 5.
        int newIndex = countAfter - 1;
        await SensorCalibrationLoader.WriteCalNameAsync(
            connection,
            profile,
            newIndex,
            name.Trim(),
            cancellationToken);

        // Selecting the product makes it the active one before its index is returned.
        await SelectProductAsync(connection, profile, newIndex, cancellationToken);
        return newIndex;
    }

    /// <summary>
    /// Prefixes the command with the object type, sends it and processes the reply.
    /// </summary>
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
        // Non-QiHmi profiles get precision 2 without sending a query.
        if (!profile.IsQiHmi)
        {
            return 2;
        }

        // The bare catch swallows every exception from the query, including cancellation, so a
        // failed read also returns 2.
        try
        {
            string response = AsciiProtocol.ParseSimpleResponse(
                await connection.SendCommandAsync("decprc", cancellationToken, allowReboot: true));

            // Only 1 to 3 is accepted; a reply of "4" or a non-number falls through to the default
            // 2.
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
        // Out-of-range input is clamped, not rejected: 0 becomes 1 and 5 becomes 3.
        int clamped = Math.Clamp(value, 1, 3);
        string response = await connection.SendCommandAsync(
            $"decprc {clamped}",
            cancellationToken,
            allowReboot: true);
        // The reply is processed, but its value is not used.
        AsciiProtocol.ParseSimpleResponse(response);
    }

}
