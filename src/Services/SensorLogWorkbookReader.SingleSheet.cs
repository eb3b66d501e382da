/*
 * Reads a sensor log exported as a single-sheet Excel workbook into a SensorLogReportData, and can
 * also build a synthetic example report or find the newest log in a folder. Read walks the first
 * worksheet top to bottom: it takes metadata from the row-2 subtitle and any "Log closed:" row,
 * skips known banner rows, starts a new data block at each "Timestamp" header row, and collects
 * only rows whose timestamp and every value cell parse. Each value column then becomes a series
 * through BuildSeries, with name and units split from its header text. Start and end times fall
 * back to the first and last sample when the sheet does not state them.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace BriveRen.Services;

public static class SensorLogWorkbookReader
{
    /// <summary>
    /// Splits a header such as "Moisture (%)" into name "Moisture" and units "%"; the lazy name
    /// group keeps spaces before the parenthesis out of the name, and a header with no trailing
    /// parenthesised part does not match.
    /// </summary>
    private static readonly Regex HeaderRegex = new(@"^(?<name>.+?)\s*\((?<units>[^)]*)\)\s*$", RegexOptions.Compiled);

    public static SensorLogReportData Read(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Sensor log file was not found.", filePath);
        }

        using var workbook = new XLWorkbook(filePath);
        var sheet = workbook.Worksheets.FirstOrDefault()
                    ?? throw new InvalidOperationException("The log workbook has no worksheets.");

        // The file name is only a default; a "Sensor:" part in the subtitle replaces it.
        var sensorName = Path.GetFileNameWithoutExtension(filePath);
        var companyName = string.Empty;
        DateTime? startedAt = null;
        DateTime? endedAt = null;

        // Row 2, column A is read as a subtitle whose parts are separated by bullets; see
        // ParseSubtitle.
        var metaLine = sheet.Cell(2, 1).GetString();
        if (!string.IsNullOrWhiteSpace(metaLine))
        {
            ParseSubtitle(metaLine, ref sensorName, ref companyName, ref startedAt);
        }

        // RangeUsed gives null for a sheet with no used cells, so an empty sheet fails here rather
        // than in the loop.
        var used = sheet.RangeUsed() ?? throw new InvalidOperationException("The log workbook is empty.");
        var lastRow = used.LastRow().RowNumber();
        IReadOnlyList<string>? headers = null;
        var timestamps = new List<DateTime>();
        var rawColumns = new List<List<double>>();

        for (var row = 1; row <= lastRow; row++)
        {
            var firstCell = sheet.Cell(row, 1).GetString().Trim();
            if (string.IsNullOrWhiteSpace(firstCell))
                continue;

            // A closing row supplies the end time; if its date text does not parse, endedAt stays
            // null and later falls back to the last sample.
            if (firstCell.StartsWith("Log closed:", StringComparison.OrdinalIgnoreCase))
            {
                var closedRaw = firstCell["Log closed:".Length..].Trim();
                if (DateTime.TryParse(closedRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var closedAt))
                    endedAt = closedAt;
                continue;
            }

            // Banner and metadata rows are skipped so their first cell is never taken for a
            // timestamp.
            if (firstCell.StartsWith("Company:", StringComparison.OrdinalIgnoreCase)
                || firstCell.StartsWith("— Measurement set changed", StringComparison.Ordinal)
                || firstCell.Contains("Sample Instruments Ltd", StringComparison.OrdinalIgnoreCase)
                || firstCell.StartsWith("Sensor:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Each header row restarts collection: columns are rebuilt from this header and
            // earlier timestamps are cleared, so only the block under the last header is returned.
            if (string.Equals(firstCell, "Timestamp", StringComparison.OrdinalIgnoreCase))
            {
                headers = ReadHeaders(sheet, row);
                // One list per header after "Timestamp"; a header row with only "Timestamp" leaves
                // zero columns, and the check below then skips every data row.
                rawColumns = headers.Skip(1).Select(_ => new List<double>()).ToList();
                timestamps.Clear();
                continue;
            }

            if (headers == null || rawColumns.Count == 0)
                continue;

            if (!TryReadTimestamp(sheet.Cell(row, 1), out var timestamp))
                continue;

            // Values are staged first so that a row with any unreadable cell adds nothing, keeping
            // timestamps and every column the same length and aligned by index.
            var rowValues = new double[rawColumns.Count];
            var rowComplete = true;
            for (var col = 0; col < rawColumns.Count; col++)
            {
                var cell = sheet.Cell(row, col + 2);
                if (!TryReadDouble(cell, out var value))
                {
                    rowComplete = false;
                    break;
                }

                rowValues[col] = value;
            }

            if (!rowComplete)
                continue;

            timestamps.Add(timestamp);
            for (var col = 0; col < rawColumns.Count; col++)
                rawColumns[col].Add(rowValues[col]);
        }

        // Fails when no header row was found or no complete row followed the last one.
        if (headers == null || timestamps.Count == 0)
            throw new InvalidOperationException("No measurement samples were found in the log file.");

        var series = new List<SensorLogSeries>();
        for (var col = 0; col < rawColumns.Count; col++)
        {
            // Offset by one because headers[0] is the "Timestamp" column.
            var header = headers[col + 1];
            var match = HeaderRegex.Match(header);
            var name = match.Success ? match.Groups["name"].Value.Trim() : header;
            var units = match.Success ? match.Groups["units"].Value.Trim() : string.Empty;
            var values = rawColumns[col];
            series.Add(BuildSeries(name, units, values));
        }

        return new SensorLogReportData
        {
            SourceFilePath = filePath,
            SensorName = sensorName,
            CompanyName = companyName,
            StartedAt = startedAt ?? timestamps[0],
            EndedAt = endedAt ?? timestamps[^1],
            Timestamps = timestamps,
            Series = series
        };
    }

    public static SensorLogReportData CreateExample()
    {
        // Two back-to-back 120-minute segments from 08:00 today, with the product switch at 10:00.
        var start = DateTime.Today.AddHours(8);
        var switchAt = start.AddHours(2);
        // A fixed seed gives the same noise on every call, so the example report is repeatable.
        var random = new Random(42);

        var segmentOne = BuildExampleSegment(
            productName: "Base Coat A",
            start: start,
            minutes: 120,
            moistureBase: 12.4,
            coatBase: 18.5,
            random: random);

        var segmentTwo = BuildExampleSegment(
            productName: "Top Coat B",
            start: switchAt,
            minutes: 120,
            moistureBase: 11.1,
            coatBase: 22.0,
            random: random);

        // The report's timeline covers both segments, while its top-level Series holds only the
        // second segment's series.
        var timestamps = segmentOne.Timestamps.Concat(segmentTwo.Timestamps).ToArray();

        return new SensorLogReportData
        {
            SourceFilePath = "Example (synthetic data)",
            SensorName = "QN-100 Demo",
            CompanyName = "Sample Instruments Ltd",
            StartedAt = timestamps[0],
            EndedAt = timestamps[^1],
            Timestamps = timestamps,
            Series = segmentTwo.Series,
            Segments = [segmentOne, segmentTwo],
            RelatedLogFilePaths =
            [
                "QN_100_Demo_20260803_080000.xlsx",
                "QN_100_Demo_20260803_100000.xlsx"
            ],
            SessionEvents =
            [
                new SensorLogSessionEvent
                {
                    Kind = SensorLogSessionEventKind.ProductChanged,
                    Timestamp = switchAt,
                    PreviousProductName = "Base Coat A",
                    NewProductName = "Top Coat B"
                }
            ],
            IsExample = true
        };
    }

    private static SensorLogReportSegment BuildExampleSegment(
        string productName,
        DateTime start,
        int minutes,
        double moistureBase,
        double coatBase,
        Random random)
    {
        // One sample per minute, so minutes is both the sample count and the list capacity.
        var timestamps = new List<DateTime>(minutes);
        var moisture = new List<double>(minutes);
        var coatweight = new List<double>(minutes);

        for (var i = 0; i < minutes; i++)
        {
            timestamps.Add(start.AddMinutes(i));
            // Slow and faster sine waves plus uniform noise around the base: moisture noise lies
            // within ±0.125 and coatweight noise within ±0.175, so at i = 0 moisture is
            // moistureBase plus at most 0.125 either way. Values are rounded to three decimals.
            var trend = 0.35 * Math.Sin(i / 28.0);
            var noise = (random.NextDouble() - 0.5) * 0.25;
            var moistureValue = moistureBase + trend + 0.15 * Math.Sin(i / 7.0) + noise;
            var coatValue = coatBase + 0.55 * Math.Sin((i - 20) / 36.0) + 0.2 * Math.Sin(i / 9.0)
                            + (random.NextDouble() - 0.5) * 0.35;
            moisture.Add(Math.Round(moistureValue, 3));
            coatweight.Add(Math.Round(coatValue, 3));
        }

        return new SensorLogReportSegment
        {
            ProductName = productName,
            Timestamps = timestamps,
            Series =
            [
                BuildSeries("Moisture", "%", moisture),
                BuildSeries("Coatweight", "g/m²", coatweight)
            ]
        };
    }

    /// <summary>
    /// Returns null for a blank or missing folder or one with no .xlsx files; otherwise it returns
    /// the path of the file with the latest last-write time, compared in UTC.
    /// </summary>
    public static string? FindLatestLogFile(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;

        return Directory.EnumerateFiles(folder, "*.xlsx")
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Select(info => info.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads across from column A and stops at the first blank cell, so any header after a gap is
    /// ignored.
    /// </summary>
    private static IReadOnlyList<string> ReadHeaders(IXLWorksheet sheet, int row)
    {
        var headers = new List<string>();
        var col = 1;
        while (true)
        {
            var text = sheet.Cell(row, col).GetString().Trim();
            if (string.IsNullOrWhiteSpace(text))
                break;
            headers.Add(text);
            col++;
        }

        return headers;
    }

    /// <summary>
    /// Parts not starting with a known prefix are ignored, a later part with the same prefix
    /// overwrites an earlier one, and an unparseable start time leaves startedAt unchanged.
    /// </summary>
    private static void ParseSubtitle(string subtitle, ref string sensorName, ref string companyName, ref DateTime? startedAt)
    {
        var segments = subtitle.Split('•', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var segment in segments)
        {
            if (segment.StartsWith("Sensor:", StringComparison.OrdinalIgnoreCase))
                sensorName = segment["Sensor:".Length..].Trim();
            else if (segment.StartsWith("Company:", StringComparison.OrdinalIgnoreCase))
                companyName = segment["Company:".Length..].Trim();
            else if (segment.StartsWith("Started", StringComparison.OrdinalIgnoreCase))
            {
                var raw = segment["Started".Length..].Trim();
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var started))
                    startedAt = started;
            }
        }
    }

    /// <summary>
    /// A cell that already holds a date is used directly. Text is tried in the invariant culture
    /// first and then the current culture, which catches locale-specific day and month order.
    /// </summary>
    private static bool TryReadTimestamp(IXLCell cell, out DateTime timestamp)
    {
        if (cell.TryGetValue(out timestamp))
            return true;

        var text = cell.GetString().Trim();
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp)
               || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out timestamp);
    }

    /// <summary>
    /// Same order as TryReadTimestamp: numeric cell, then invariant text, then current-culture
    /// text. For example, "12,5" fails the invariant parse because thousands separators are not
    /// allowed, and then reads as 12.5 under a comma-decimal culture.
    /// </summary>
    private static bool TryReadDouble(IXLCell cell, out double value)
    {
        if (cell.TryGetValue(out value))
            return true;

        var text = cell.GetString().Trim();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    private static SensorLogSeries BuildSeries(string name, string units, IReadOnlyList<double> values)
        => SensorLogStatistics.BuildSeries(name, units, values);
}
