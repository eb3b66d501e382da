/*
 * Builds and reads the device text command protocol. Outgoing commands get a single trailing
 * carriage return and an optional @-prefixed object address. Each reply line is sorted into one of
 * four kinds: boot-loader output, a protocol error (a leading "!"), a bare acknowledgement (">"),
 * or a semicolon-separated INFO payload. For INFO payloads, the first field selects the branch in
 * ParseInfoResponse, which passes the remaining fields to the Describe helpers to build a display
 * label. Boot-loader detection runs before the "!" check in both parsers, so a reply such as
 * "BL!..." is reported as boot mode, not as a protocol error.
 */
using System.Globalization;

namespace BriveRen.Services;

public static class AsciiProtocol
{
    public const int DefaultPort = 10001;

    /// <summary>
    /// Strips any trailing CR/LF the caller supplied and appends exactly one CR, e.g. "INFO\r\n"
    /// becomes "INFO\r".
    /// </summary>
    public static string FormatCommand(string command) => $"{command.TrimEnd('\r', '\n')}\r";

    public static string FormatObjectCommand(byte? objectType, string command)
    {
        if (objectType is not { } type)
            return command;

        char prefix = type < 10
            ? (char)('0' + type)
            : (char)('A' + (type - 10));
        return $"@{prefix}{command}";
    }

    public static string ParseSimpleResponse(string response)
    {
        string trimmed = response.TrimEnd('\r', '\n');
        if (IsBootLoaderResponse(trimmed))
            throw new InvalidOperationException($"Boot loader ({trimmed})");
        // DeviceCommsErrors.IsProtocolError matches on the "Protocol error" wording, so changing
        // this text breaks that check.
        if (trimmed.StartsWith("!", StringComparison.Ordinal))
            throw new InvalidOperationException($"Protocol error ({trimmed})");
        // A bare ">" acknowledgement carries no payload, so it maps to an empty string; any other
        // text is returned as the reply value.
        return trimmed == ">" ? string.Empty : trimmed;
    }

    public static DeviceInfoResult ParseInfoResponse(string response)
    {
        string trimmed = response.TrimEnd('\r', '\n');
        if (IsBootLoaderResponse(trimmed))
            return new DeviceInfoResult(false, null, null, trimmed, null, "Boot Mode");
        if (trimmed.StartsWith("!", StringComparison.Ordinal))
            return new DeviceInfoResult(false, null, null, trimmed, null, $"Protocol error ({trimmed})");
        if (trimmed == ">")
            return new DeviceInfoResult(true, null, null, trimmed, null, "ACK");

        string[] parts = trimmed.Split(';');
        // A first field that is not a byte still counts as a successful reply, labelled only
        // "Unknown device".
        if (parts.Length == 0 || !byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte objectType))
            return new DeviceInfoResult(true, null, null, trimmed, null, "Unknown device");

        const byte connectHmiObjectType = 5;
        const byte connectQnObjectType = 10;

        if (objectType == connectHmiObjectType)
        {
            // A numeric second field means the HMI is reporting an attached object, e.g.
            // "5;10;3;ABC" gives connected type 10 with details "3;ABC", which
            // DescribeQiConnection turns into "QI-100 + ABC".
            if (parts.Length > 1 && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte connectedObjectType))
            {
                string? connectedDetails = parts.Length > 2
                    ? string.Join(';', parts.Skip(2))
                    : null;
                return new DeviceInfoResult(
                    true,
                    connectHmiObjectType,
                    connectedObjectType,
                    trimmed,
                    connectedDetails,
                    DescribeQiConnection(connectedObjectType, connectedDetails));
            }

            // Otherwise the HMI describes itself as name;version, e.g. "5;Name;1.2" gives name
            // "Name", version "1.2" and details "Name;1.2".
            string? name = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            string? version = parts.Length > 2 ? parts[2].Trim() : string.Empty;
            string? details = parts.Length > 1 ? string.Join(';', parts.Skip(1)) : null;
            return new DeviceInfoResult(
                true,
                connectHmiObjectType,
                null,
                trimmed,
                details,
                DescribeSelfDescribingHmi(name, version),
                IsSelfDescribingHmi: true);
        }

        if (objectType == connectQnObjectType)
        {
            string? details = parts.Length > 1 ? string.Join(';', parts.Skip(1)) : null;
            return new DeviceInfoResult(
                true,
                null,
                connectQnObjectType,
                trimmed,
                details,
                DescribeQnDetails(details));
        }

        // Any other numeric object type is passed through with a generic label and its remaining
        // fields as details.
        return new DeviceInfoResult(
            true,
            objectType,
            null,
            trimmed,
            parts.Length > 1 ? string.Join(';', parts.Skip(1)) : null,
            $"Device (obj {objectType})");
    }

    /// <summary>
    /// Returns the model field from INFO detail (after optional object-type byte).
    /// </summary>
    public static string ExtractModelNameFromInfoDetails(string? details)
    {
        if (string.IsNullOrWhiteSpace(details))
            return string.Empty;

        string[] parts = details.Split(';');
        int index = 0;
        // The leading field is skipped only when it parses as a byte and more fields follow. So
        // "ABC" and a lone "3" are each returned as the model, while "3;" yields an empty string.
        if (parts.Length > 1 && byte.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            index = 1;

        if (index >= parts.Length)
            return string.Empty;

        return parts[index].Trim();
    }

    public static string DescribeSelfDescribingHmi(string? name, string? version)
    {
        string description = DeviceTypes.ResolveHmiDeviceType(name, version);
        // The raw name is appended in parentheses only when the resolved description does not
        // already contain it, ignoring case.
        if (!string.IsNullOrWhiteSpace(name) && !description.Contains(name, StringComparison.OrdinalIgnoreCase))
            return $"{description} ({name})";
        return description;
    }

    public static string DescribeQiConnection(byte? connectedObjectType, string? details)
    {
        if (connectedObjectType == 10)
        {
            string qnModel = ExtractModelNameFromInfoDetails(details);
            // An empty model and one equal to "QN-100" both fall back to the plain "QI-100 +
            // QN-100" label.
            if (!string.IsNullOrWhiteSpace(qnModel)
                && !string.Equals(qnModel, "QN-100", StringComparison.OrdinalIgnoreCase))
            {
                return $"QI-100 + {qnModel}";
            }

            return "QI-100 + QN-100";
        }

        if (connectedObjectType is not null)
            return $"QI-100 (connected obj {connectedObjectType})";

        return "QI-100";
    }

    public static string DescribeQnDetails(string? details)
    {
        string modelName = ExtractModelNameFromInfoDetails(details);
        if (!string.IsNullOrWhiteSpace(modelName))
            return modelName;

        return "QN-100";
    }

    public static string NormalizeResponseLine(ReadOnlySpan<char> builder) => builder.ToString().TrimEnd('\r', '\n');

    public static bool IsBootLoaderResponse(string? response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return false;

        string line = response.TrimEnd('\r', '\n');
        // Matches case-insensitively on a "BL " or "BL!" prefix, or on any of the listed
        // substrings anywhere in the line; null or whitespace input is never treated as
        // boot-loader output.
        return line.StartsWith("BL ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("BL!", StringComparison.OrdinalIgnoreCase)
            || line.Contains(" BL v", StringComparison.OrdinalIgnoreCase)
            || line.Contains("QI100 BL", StringComparison.OrdinalIgnoreCase)
            || line.Contains("QN100 BL", StringComparison.OrdinalIgnoreCase);
    }
}
