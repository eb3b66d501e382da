/*
 * Reads firmware version text from an S-record image and compares version strings by product line.
 * S1/S2/S3 data bytes landing in 0xC000–0xEFFF are copied into a 12,288-byte buffer with a
 * parallel written mask. The reader looks for the text at 0xEFD0, then at 0xC1F7, then by scanning
 * for product prefixes. The identity helpers cut a version before its first " v" and sort it into
 * the QI100 or QN100 line, which the match, default boot version and target checks build on.
 */
using System.IO;

namespace BriveRen.Services;

/// <summary>Reads the version string from the application bank of an S-record image (<c>0xEFD0</c>).</summary>
public static class Qi100FirmwareVersion
{
    /// <summary>Flash address of the 20-byte fixed-size version block.</summary>
    public const uint VerStringFlashAddress = 0xEFD0;

    /// <summary>Legacy address of the version string in older firmware.</summary>
    public const uint LegacyVerStringFlashAddress = 0xC1F7;

    public const uint AppBankStart = 0xC000;
    public const uint AppBankEnd = 0xF000;

    /// <summary>Max version string length.</summary>
    public const int VerStringLength = 20;

    public const int BootLoaderAutoExitSeconds = 30;

    /// <summary>Strips build/version suffix for same-product comparisons (e.g. <c>QI100 v2.10.22</c> → <c>QI100</c>).</summary>
    public static string ExtractProductIdentity(string? fullVersionString)
    {
        if (string.IsNullOrWhiteSpace(fullVersionString))
            return string.Empty;

        var trimmed = fullVersionString.Trim();
        // "QI100 v2.10.22" gives "QI100" and "QI100 HMI v1.0" gives "QI100 HMI"; text with no "
        // v", or starting with it, returns trimmed but uncut.
        var versIndex = trimmed.IndexOf(" v", StringComparison.Ordinal);
        if (versIndex <= 0)
            return trimmed;

        return trimmed[..versIndex].Trim();
    }

    /// <summary>
    /// True when device and image are the same product line (e.g. <c>QI100</c> vs <c>QI100 v1.2.3</c>).
    /// Different product lines (<c>QI100</c> vs <c>QN100</c>) do not match.
    /// </summary>
    public static bool ProductIdentitiesMatch(string? deviceVers, string? imageVers)
    {
        var deviceId = ExtractProductIdentity(deviceVers);
        var imageId = ExtractProductIdentity(imageVers);
        // Identities need not be equal: "QI100 HMI" and "QI100" both start with QI100 and match
        // through SameProductLine.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(imageId))
            return false;

        if (string.Equals(deviceId, imageId, StringComparison.OrdinalIgnoreCase))
            return true;

        return SameProductLine(deviceId, imageId);
    }

    /// <summary>Default boot version string for the product line of an image or device version.</summary>
    public static string DefaultBootVersionString(string? imageOrDeviceVersion)
    {
        // Anything not recognised as QN, including null or empty input, gets the QI100 default.
        if (!IsQnProductLine(ExtractProductIdentity(imageOrDeviceVersion)))
            return "QI100 BL v1.0";

        return "QN100 BL v1.0";
    }

    public static bool IsQiProductLine(string? identity) =>
        !string.IsNullOrWhiteSpace(identity) &&
        identity.StartsWith("QI100", StringComparison.OrdinalIgnoreCase);

    public static bool IsQnProductLine(string? identity) =>
        !string.IsNullOrWhiteSpace(identity) &&
        (identity.StartsWith("QN100", StringComparison.OrdinalIgnoreCase) ||
         identity.StartsWith("QN-100", StringComparison.OrdinalIgnoreCase));

    private static bool SameProductLine(string deviceIdentity, string imageIdentity)
    {
        return (IsQiProductLine(deviceIdentity) && IsQiProductLine(imageIdentity)) ||
               (IsQnProductLine(deviceIdentity) && IsQnProductLine(imageIdentity));
    }

    /// <summary>
    /// True when the firmware image is for the selected update tab: QI100 HMI images must not be programmed
    /// into QN100 (TCP) targets, and vice versa.
    /// </summary>
    public static bool ImageMatchesTargetProductLine(FirmwareUpdateProductLine target, string? imageVersion)
    {
        if (string.IsNullOrWhiteSpace(imageVersion))
            return false;

        // Both the raw text and its identity are tested, so "  QN100 v1.0" fails the raw
        // StartsWith because of the leading spaces yet matches once trimmed.
        var isQn = IsQnProductLine(imageVersion)
                   || IsQnProductLine(ExtractProductIdentity(imageVersion));
        var isQi = IsQiProductLine(imageVersion)
                   || IsQiProductLine(ExtractProductIdentity(imageVersion));

        return target switch
        {
            FirmwareUpdateProductLine.QiHmi => isQi,
            FirmwareUpdateProductLine.QnSensor => isQn,
            _ => false,
        };
    }

    public static bool TryReadVerStringFromS19(
        string? filePath,
        out string verString,
        out string? error)
    {
        verString = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            error = "Firmware file not found.";
            return false;
        }

        // 0xF000 − 0xC000 = 0x3000, so bank holds 12,288 bytes indexed by address minus 0xC000.
        const int bankSize = (int)(AppBankEnd - AppBankStart);

        var bank = new byte[bankSize];
        // Needed because an unset byte and a real zero both read as 0 in bank.
        var written = new bool[bankSize];

        try
        {
            foreach (var rawLine in File.ReadLines(filePath))
            {
                var line = rawLine.Trim();
                if (line.Length < 4 || !line.StartsWith("S", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only S1, S2 and S3 records yield data; S0, S9 and malformed lines are skipped
                // rather than failing the read.
                if (!TryParseDataRecord(line, out var address, out var data))
                    continue;

                for (var i = 0; i < data.Length; i++)
                {
                    var flashAddress = address + (uint)i;
                    // Bytes are filtered one by one, so a record straddling 0xC000 or 0xF000 keeps
                    // only its inside part; a later record for the same address overwrites an
                    // earlier one.
                    if (flashAddress < AppBankStart || flashAddress >= AppBankEnd)
                        continue;

                    var offset = (int)(flashAddress - AppBankStart);
                    bank[offset] = data[i];
                    written[offset] = true;
                }
            }
        }
        catch (IOException ex)
        {
            // Only I/O errors become error text here; other exceptions propagate.
            error = ex.Message;
            return false;
        }

        if (!written.Any(x => x))
        {
            error = $"No application flash data (0xC000–0xEFFF) in this S-record file.";
            return false;
        }

        // Lookup order is the fixed block, then 0xC1F7, then a scan for the QI100 HMI, QN100 and
        // QN-100 prefixes; the first success wins.
        if (TryReadVerAtOffset(bank, written, VerStringFlashAddress, out verString))
            return true;

        if (TryReadVerAtOffset(bank, written, LegacyVerStringFlashAddress, out verString))
            return true;

        // Fall back to scanning the bank for a product version prefix.
        if (TryScanBankForVersMarker(bank, QiHmiVersMarker, out verString)
            || TryScanBankForVersMarker(bank, QnVersMarker, out verString)
            || TryScanBankForVersMarker(bank, QnVersMarkerLegacy, out verString))
        {
            return true;
        }

        error =
            $"No version at 0x{VerStringFlashAddress:X4} (rebuild with AppVersion). " +
            "Could not find QI100/QN100 vers text in the image.";
        return false;
    }

    private static bool TryReadVerAtOffset(
        byte[] bank,
        bool[] written,
        uint flashAddress,
        out string verString)
    {
        verString = string.Empty;
        // 0xEFD0 + 20 = 0xEFE4, within the bank; a block that would run past 0xF000 is refused.
        if (flashAddress < AppBankStart || flashAddress + VerStringLength > AppBankEnd)
            return false;

        var offset = (int)(flashAddress - AppBankStart);
        for (var i = 0; i < VerStringLength; i++)
        {
            // All 20 bytes must come from the file, or a gap would read as zeros.
            if (!written[offset + i])
                return false;
        }

        var length = VerStringLength;
        for (var i = 0; i < VerStringLength; i++)
        {
            // Text ends at the first zero or fills all 20 bytes; a block starting with zero counts
            // as absent.
            if (bank[offset + i] == 0)
            {
                length = i;
                break;
            }
        }

        if (length == 0)
            return false;

        verString = System.Text.Encoding.ASCII.GetString(bank, offset, length);
        return IsReasonableVersionText(verString);
    }

    private static bool TryScanBankForVersMarker(byte[] bank, byte[] marker, out string verString)
    {
        verString = string.Empty;

        if (bank.Length < marker.Length)
            return false;

        for (var i = 0; i <= bank.Length - marker.Length; i++)
        {
            var match = true;
            for (var j = 0; j < marker.Length; j++)
            {
                if (bank[i + j] != marker[j])
                {
                    match = false;
                    break;
                }
            }

            if (!match)
                continue;

            var end = i;
            // Takes up to 20 printable ASCII bytes from the match, stopping at zero, which also
            // stops it at unwritten bytes.
            while (end < bank.Length
                   && bank[end] != 0
                   && bank[end] >= 32
                   && bank[end] <= 126
                   && end - i < VerStringLength)
            {
                end++;
            }

            if (end <= i)
                continue;

            var candidate = System.Text.Encoding.ASCII.GetString(bank, i, end - i);
            if (!IsReasonableVersionText(candidate))
                continue;

            verString = candidate;
            return true;
        }

        return false;
    }

    private static bool IsReasonableVersionText(string text)
    {
        foreach (var c in text)
        {
            if (c < 32 || c > 126)
                return false;
        }

        // "QN100 v1.2" passes, while "QN100" fails for lacking " v".
        return text.Length >= 3 && text.Contains(" v", StringComparison.Ordinal);
    }

    private static bool TryParseDataRecord(string line, out uint address, out byte[] data)
    {
        address = 0;
        data = Array.Empty<byte>();

        if (line.Length < 8)
            return false;

        // For "S113C000" plus 16 data bytes and a checksum, count 0x13 = 19 and address length 2
        // give dataLen 16. The line then needs 8 + 32 + 2 = 42 characters. The checksum pair is
        // only counted in the length check.
        var addrLen = char.ToUpperInvariant(line[1]) switch
        {
            '1' => 2,
            '2' => 3,
            '3' => 4,
            _ => 0,
        };

        if (addrLen == 0)
            return false;

        if (!TryParseHexByte(line, 2, out var byteCount))
            return false;

        // The count must cover at least the address bytes and the checksum byte.
        if (byteCount < addrLen + 1)
            return false;

        var idx = 4;
        address = 0;
        for (var i = 0; i < addrLen; i++)
        {
            if (!TryParseHexByte(line, idx, out var b))
                return false;

            // Address bytes are big-endian: C0 then 00 gives 0xC000.
            address = (address << 8) | b;
            idx += 2;
        }

        var dataLen = byteCount - addrLen - 1;
        if (dataLen < 0)
            return false;

        var expectedLen = idx + (dataLen * 2) + 2;
        if (line.Length < expectedLen)
            return false;

        var bytes = new byte[dataLen];
        for (var i = 0; i < dataLen; i++)
        {
            if (!TryParseHexByte(line, idx, out var b))
                return false;

            bytes[i] = b;
            idx += 2;
        }

        data = bytes;
        return true;
    }

    private static bool TryParseHexByte(string line, int index, out byte value)
    {
        value = 0;
        if (index + 2 > line.Length)
            return false;

        try
        {
            // Non-hex text makes Convert.ToByte throw FormatException, which becomes false.
            value = Convert.ToByte(line.Substring(index, 2), 16);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Markers are compared byte for byte against the bank, so the match is case-sensitive.
    /// </summary>
    private static readonly byte[] QiHmiVersMarker = System.Text.Encoding.ASCII.GetBytes("QI100 HMI v");
    private static readonly byte[] QnVersMarker = System.Text.Encoding.ASCII.GetBytes("QN100 v");
    private static readonly byte[] QnVersMarkerLegacy = System.Text.Encoding.ASCII.GetBytes("QN-100 v");
}
