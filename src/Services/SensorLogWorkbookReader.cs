/*
 * Turns a sensor log workbook into one SensorLogReportData. Read opens the file and hands each
 * worksheet to TryReadWorksheet. That method scans rows from top to bottom and switches into a
 * free-run or gated layout when it meets a header row. For each fully parseable data row it
 * collects a timestamp plus one value per numeric column, and in gated layout it also gathers
 * per-board statistics through FindBoardMeasurements and TryReadBoardRow. When two or more
 * worksheets yield data, MergeWorksheets joins them on shared timestamps or shared board numbers.
 * CreateExample and FindLatestLogFile stand apart from the reading path.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace BriveRen.Services;

/// <summary>
/// Holds no mutable state; the only static field is the read-only header pattern, so calls do not
/// depend on each other.
/// </summary>
public static class SensorLogWorkbookReader
{
    /// <summary>
    /// Splits a header such as "Moisture (%)" into name "Moisture" and units "%". Because the name
    /// group is lazy and the pattern is anchored at the end, only the last parenthesised group
    /// counts as units: "Moisture (dry) (%)" gives name "Moisture (dry)". A header with no
    /// parentheses, such as "Average", does not match.
    /// </summary>
    private static readonly Regex HeaderRegex = new(
        @"^(?<name>.+?)\s*\((?<units>[^)]*)\)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Throws FileNotFoundException for a missing path and InvalidOperationException when no
    /// worksheet yields a sample. A single usable sheet is returned unchanged. Worksheets with no
    /// used range, no header row or no parseable data row are skipped without error.
    /// </summary>
    public static SensorLogReportData Read(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Sensor log file was not found.", filePath);
        }

        // The workbook is disposed when the method ends, after every worksheet has been copied
        // into plain lists by TryReadWorksheet.
        using var workbook = new XLWorkbook(filePath);
        var worksheetData = new List<SensorLogReportData>();

        foreach (var sheet in workbook.Worksheets)
        {
            if (TryReadWorksheet(sheet, filePath, out var data))
            {
                worksheetData.Add(data);
            }
        }

        if (worksheetData.Count == 0)
        {
            throw new InvalidOperationException("No measurement samples were found in the log file.");
        }

        return worksheetData.Count == 1
            ? worksheetData[0]
            : MergeWorksheets(worksheetData);
    }

    private static bool TryReadWorksheet(IXLWorksheet sheet, string filePath, out SensorLogReportData data)
    {
        // The out value is meaningful only when the method returns true.
        data = null!;

        // Defaults are the file name without extension, an empty company and unknown start and end
        // times; the subtitle in cell A2 and a later "Log closed:" row may overwrite them.
        var sensorName = Path.GetFileNameWithoutExtension(filePath);
        var companyName = string.Empty;
        DateTime? startedAt = null;
        DateTime? endedAt = null;

        var subtitle = sheet.Cell(2, 1).GetString();
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            ParseSubtitle(subtitle, ref sensorName, ref companyName, ref startedAt);
        }

        // The page-level label is read before the scan because gated headers may carry only a bare
        // "Average" and need it for their name.
        var measurementLabel = MeasurementLabelFromSheet(sheet);

        var usedRange = sheet.RangeUsed();
        if (usedRange is null)
        {
            return false;
        }

        var lastRow = usedRange.LastRow().RowNumber();
        // Until a header row is met, headers and sampleColumnIndices stay null.
        // sampleColumnIndices holds 1-based column numbers and is parallel to valueColumns.
        IReadOnlyList<string>? headers = null;
        var timestamps = new List<DateTime>();
        var valueColumns = new List<List<double>>();
        List<int>? sampleColumnIndices = null;
        var timestampColumn = 1;
        var isGatedBoardMode = false;
        var boardGroups = new List<BoardMeasurementColumns>();
        var boardRows = new List<SensorLogBoardRow>();

        // Each row is classified by column A in this order: blank, log-closed footer, metadata
        // lines, gated header, free-run header, then data. A later header row in the same sheet
        // replaces the column layout and restarts the timestamp list.
        for (var row = 1; row <= lastRow; row++)
        {
            var firstCell = sheet.Cell(row, 1).GetString().Trim();
            if (string.IsNullOrWhiteSpace(firstCell))
            {
                continue;
            }

            if (firstCell.StartsWith("Log closed:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix is parsed with invariant culture; an unparseable value
                // leaves endedAt as it was.
                if (DateTime.TryParse(firstCell["Log closed:".Length..].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var closedAt))
                {
                    endedAt = closedAt;
                }

                continue;
            }

            // Metadata and banner rows, including the measurement-set-change marker, are skipped
            // before header detection so they are never read as data.
            if (firstCell.StartsWith("Company:", StringComparison.OrdinalIgnoreCase)
                || firstCell.StartsWith("— Measurement set changed", StringComparison.Ordinal)
                || firstCell.Contains("Absorption Systems", StringComparison.OrdinalIgnoreCase)
                || firstCell.StartsWith("Sensor:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A gated header has "Product" in column A and "Timestamp" in column B. When
            // six-column board blocks are found, only their Average columns become series.
            // Otherwise every non-status column after Timestamp does.
            if (string.Equals(firstCell, "Product", StringComparison.OrdinalIgnoreCase)
                && string.Equals(sheet.Cell(row, 2).GetString().Trim(), "Timestamp", StringComparison.OrdinalIgnoreCase))
            {
                timestampColumn = 2;
                isGatedBoardMode = true;
                headers = ReadHeaders(sheet, row);
                boardGroups = FindBoardMeasurements(headers, measurementLabel.Name, measurementLabel.Units);
                sampleColumnIndices = boardGroups.Count > 0
                    ? boardGroups.Select(group => group.AverageColumn).ToList()
                    : NumericSheetColumns(headers, timestampColumn);
                valueColumns = sampleColumnIndices.Select(_ => new List<double>()).ToList();
                timestamps.Clear();
                boardRows.Clear();
                continue;
            }

            // A free-run header has its timestamp in column A, and every following non-status
            // column becomes a series.
            if (string.Equals(firstCell, "Timestamp", StringComparison.OrdinalIgnoreCase))
            {
                timestampColumn = 1;
                headers = ReadHeaders(sheet, row);
                sampleColumnIndices = NumericSheetColumns(headers, timestampColumn);
                valueColumns = sampleColumnIndices.Select(_ => new List<double>()).ToList();
                timestamps.Clear();
                continue;
            }

            // Data rows above the first header row are ignored.
            if (headers is null || sampleColumnIndices is null || valueColumns.Count == 0)
            {
                continue;
            }

            if (!TryReadTimestamp(sheet.Cell(row, timestampColumn), out var timestamp))
            {
                continue;
            }

            // A row is kept only if every sample column parses. One bad cell drops the whole row,
            // so the timestamp list and every value list stay the same length.
            var rowValues = new double[valueColumns.Count];
            var valid = true;
            for (var i = 0; i < sampleColumnIndices.Count; i++)
            {
                if (!TryReadDouble(sheet.Cell(row, sampleColumnIndices[i]), out rowValues[i]))
                {
                    valid = false;
                    break;
                }
            }

            if (!valid)
            {
                continue;
            }

            // In board mode a row whose board statistics fail to parse is dropped as well, so
            // boardRows stays parallel to timestamps and the series values. The fallback board
            // number is the 1-based position the row takes in boardRows.
            SensorLogBoardRow? boardRow = null;
            if (isGatedBoardMode && boardGroups.Count > 0
                && !TryReadBoardRow(sheet, row, boardGroups, boardRows.Count + 1, out boardRow))
            {
                continue;
            }

            timestamps.Add(timestamp);
            for (var i = 0; i < valueColumns.Count; i++)
            {
                valueColumns[i].Add(rowValues[i]);
            }

            if (boardRow is not null)
            {
                boardRows.Add(boardRow);
            }
        }

        if (headers is null || timestamps.Count == 0)
        {
            return false;
        }

        var series = new List<SensorLogSeries>();
        for (var i = 0; i < valueColumns.Count; i++)
        {
            // headers is 0-based while sampleColumnIndices holds 1-based column numbers, hence the
            // minus one.
            var header = headers[sampleColumnIndices![i] - 1];
            var match = HeaderRegex.Match(header);
            var name = match.Success ? match.Groups["name"].Value.Trim() : header;
            var units = match.Success ? match.Groups["units"].Value.Trim() : string.Empty;

            // In gated mode "Moisture Average" becomes "Moisture". A bare "Average" or
            // "Measurement" takes the page-level label and, if it has none of its own, the label's
            // units; with no label it stays "Measurement".
            if (isGatedBoardMode)
            {
                if (name.EndsWith(" Average", StringComparison.OrdinalIgnoreCase))
                {
                    name = name[..^" Average".Length].Trim();
                }
                else if (name.Equals("Average", StringComparison.OrdinalIgnoreCase)
                         || name.Equals("Measurement", StringComparison.OrdinalIgnoreCase))
                {
                    name = string.IsNullOrWhiteSpace(measurementLabel.Name) ? "Measurement" : measurementLabel.Name;
                    if (string.IsNullOrWhiteSpace(units) && !string.IsNullOrWhiteSpace(measurementLabel.Units))
                    {
                        units = measurementLabel.Units;
                    }
                }
            }

            var values = valueColumns[i];
            series.Add(BuildSeries(name, units, values));
        }

        // Without subtitle or footer times, the session spans the first to the last accepted
        // timestamp.
        data = new SensorLogReportData
        {
            SourceFilePath = filePath,
            SensorName = sensorName,
            CompanyName = companyName,
            StartedAt = startedAt ?? timestamps[0],
            EndedAt = endedAt ?? timestamps[^1],
            Timestamps = timestamps,
            Series = series,
            IsGatedBoardMode = isGatedBoardMode,
            BoardRows = boardRows,
        };

        return true;
    }

    /// <summary>
    /// Picks the merge by layout: every part gated, every part free-run, or a mix.
    /// </summary>
    private static SensorLogReportData MergeWorksheets(IReadOnlyList<SensorLogReportData> parts)
    {
        if (parts.All(part => part.IsGatedBoardMode))
        {
            return MergeGated(parts);
        }

        if (parts.All(part => !part.IsGatedBoardMode))
        {
            return MergeFreeRun(parts);
        }

        // Mixed free-run and gated files — keep the first sheet rather than invent timestamps.
        return parts[0];
    }

    /// <summary>
    /// Gated mode: one row per board. Merge board columns side by side for boards present in every worksheet.
    /// </summary>
    private static SensorLogReportData MergeGated(IReadOnlyList<SensorLogReportData> parts)
    {
        // Only board numbers present in every worksheet survive the intersection. With none in
        // common, the first worksheet is returned alone.
        var boardNumbers = new HashSet<int>(parts[0].BoardRows.Select(row => row.BoardNumber));
        foreach (var part in parts.Skip(1))
        {
            boardNumbers.IntersectWith(part.BoardRows.Select(row => row.BoardNumber));
        }

        var orderedBoards = boardNumbers.OrderBy(number => number).ToList();
        if (orderedBoards.Count == 0)
        {
            return parts[0];
        }

        var mergedTimestamps = new List<DateTime>(orderedBoards.Count);
        var mergedBoardRows = new List<SensorLogBoardRow>(orderedBoards.Count);
        // For each common board, ascending, the measurements of all worksheets are appended in
        // worksheet order. The timestamp kept is the one from the last worksheet.
        foreach (var boardNumber in orderedBoards)
        {
            DateTime boardTime = DateTime.MinValue;
            var mergedMeasurements = new List<SensorLogBoardMeasurementStats>();

            foreach (var part in parts)
            {
                // First cannot fail here because the board number came from the intersection, so
                // every part has a row for it.
                var row = part.BoardRows.First(item => item.BoardNumber == boardNumber);
                boardTime = row.Timestamp;
                mergedMeasurements.AddRange(row.Measurements);
            }

            mergedTimestamps.Add(boardTime);
            mergedBoardRows.Add(new SensorLogBoardRow
            {
                BoardNumber = boardNumber,
                Timestamp = boardTime,
                Measurements = mergedMeasurements,
            });
        }

        var mergedSeries = new List<SensorLogSeries>();
        // Series values are paired with board rows by row index. A series is kept only if it
        // covers every common board; series missing a board are dropped, not padded.
        foreach (var part in parts)
        {
            for (var seriesIndex = 0; seriesIndex < part.Series.Count; seriesIndex++)
            {
                var series = part.Series[seriesIndex];
                var valuesByBoard = new Dictionary<int, double>();
                for (var rowIndex = 0; rowIndex < part.BoardRows.Count && rowIndex < series.Values.Count; rowIndex++)
                {
                    valuesByBoard[part.BoardRows[rowIndex].BoardNumber] = series.Values[rowIndex];
                }

                if (orderedBoards.Any(number => !valuesByBoard.ContainsKey(number)))
                {
                    continue;
                }

                mergedSeries.Add(BuildSeries(
                    series.Name,
                    series.Units,
                    orderedBoards.Select(number => valuesByBoard[number]).ToList()));
            }
        }

        // The merged span runs from the earliest start to the latest end of any worksheet. It
        // falls back to the first and last merged timestamps when no worksheet has a value.
        var startedAt = parts.Where(part => part.StartedAt.HasValue).Select(part => part.StartedAt!.Value).DefaultIfEmpty(mergedTimestamps[0]).Min();
        var endedAt = parts.Where(part => part.EndedAt.HasValue).Select(part => part.EndedAt!.Value).DefaultIfEmpty(mergedTimestamps[^1]).Max();

        // Path and sensor name come from the first worksheet; the company is the first non-blank
        // one in worksheet order.
        return new SensorLogReportData
        {
            SourceFilePath = parts[0].SourceFilePath,
            SensorName = parts[0].SensorName,
            CompanyName = parts.Select(part => part.CompanyName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty,
            StartedAt = startedAt,
            EndedAt = endedAt,
            Timestamps = mergedTimestamps,
            Series = mergedSeries,
            IsGatedBoardMode = true,
            BoardRows = mergedBoardRows,
        };
    }

    /// <summary>
    /// Free-run mode: each worksheet is a measurement-set segment sampled on the same clock.
    /// Merge on the timestamps present in every worksheet.
    /// </summary>
    private static SensorLogReportData MergeFreeRun(IReadOnlyList<SensorLogReportData> parts)
    {
        // Time-sync without careful timestamp management: join on identical wall-clock samples only.
        var mergedTimestamps = parts[0].Timestamps
            .Where(timestamp => parts.All(part => part.Timestamps.Contains(timestamp)))
            .Distinct()
            .OrderBy(timestamp => timestamp)
            .ToList();

        // With no instant shared by every worksheet there is nothing to join, so the first
        // worksheet is returned alone. For example, sheets sampled at 08:00, 08:01, 08:02 and at
        // 08:01, 08:02, 08:03 merge on 08:01 and 08:02.
        if (mergedTimestamps.Count == 0)
        {
            return parts[0];
        }

        var mergedSeries = new List<SensorLogSeries>();
        foreach (var part in parts)
        {
            for (var seriesIndex = 0; seriesIndex < part.Series.Count; seriesIndex++)
            {
                var series = part.Series[seriesIndex];
                // If a timestamp repeats within one worksheet, the dictionary keeps the last value
                // seen for it.
                var valuesByTime = new Dictionary<DateTime, double>();
                for (var rowIndex = 0; rowIndex < part.Timestamps.Count && rowIndex < series.Values.Count; rowIndex++)
                {
                    valuesByTime[part.Timestamps[rowIndex]] = series.Values[rowIndex];
                }

                // A series lacking any merged timestamp is dropped rather than filled, so every
                // kept series has exactly mergedTimestamps.Count values.
                if (mergedTimestamps.Any(timestamp => !valuesByTime.ContainsKey(timestamp)))
                {
                    continue;
                }

                mergedSeries.Add(BuildSeries(
                    series.Name,
                    series.Units,
                    mergedTimestamps.Select(timestamp => valuesByTime[timestamp]).ToList()));
            }
        }

        var startedAt = parts.Where(part => part.StartedAt.HasValue).Select(part => part.StartedAt!.Value).DefaultIfEmpty(mergedTimestamps[0]).Min();
        var endedAt = parts.Where(part => part.EndedAt.HasValue).Select(part => part.EndedAt!.Value).DefaultIfEmpty(mergedTimestamps[^1]).Max();

        return new SensorLogReportData
        {
            SourceFilePath = parts[0].SourceFilePath,
            SensorName = parts[0].SensorName,
            CompanyName = parts.Select(part => part.CompanyName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty,
            StartedAt = startedAt,
            EndedAt = endedAt,
            Timestamps = mergedTimestamps,
            Series = mergedSeries,
            IsGatedBoardMode = false,
            BoardRows = Array.Empty<SensorLogBoardRow>(),
        };
    }

    /// <summary>
    /// Holds the page-level measurement name and units. The default value holds null for both,
    /// which callers test with IsNullOrWhiteSpace.
    /// </summary>
    private readonly record struct MeasurementLabel(string Name, string? Units);

    /// <summary>
    /// Measurement name is page-level metadata, not repeated on every data row.
    /// </summary>
    private static MeasurementLabel MeasurementLabelFromSheet(IXLWorksheet sheet)
    {
        var subtitle = sheet.Cell(2, 1).GetString();
        // For a subtitle like "Sensor: X • Measurement: Moisture (%) • Started …" this yields name
        // "Moisture" and units "%". The name stops at the next " •" or at the end of the text.
        // Without parentheses the units group is an empty string.
        var match = Regex.Match(
            subtitle,
            @"Measurement:\s*(?<name>.+?)(?:\s*\((?<units>[^)]*)\))?(?:\s+•|$)",
            RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return new MeasurementLabel(match.Groups["name"].Value.Trim(), match.Groups["units"].Value.Trim());
        }

        // Without a subtitle label, the sheet name is used. A sheet named "Sensor Log" gives no
        // label, and a name like "Coatweight (g/m²)" is split into name and units.
        var sheetName = sheet.Name.Trim();
        if (sheetName.Equals("Sensor Log", StringComparison.OrdinalIgnoreCase))
        {
            return default;
        }

        var headerMatch = HeaderRegex.Match(sheetName);
        return headerMatch.Success
            ? new MeasurementLabel(
                headerMatch.Groups["name"].Value.Trim(),
                headerMatch.Groups["units"].Value.Trim())
            : new MeasurementLabel(sheetName, null);
    }

    /// <summary>
    /// Builds two back-to-back two-hour segments with a product change between them, flagged
    /// IsExample, without touching the file system.
    /// </summary>
    public static SensorLogReportData CreateExample()
    {
        // The fixed seed makes the noise identical on every call; only the date follows the
        // current day.
        var started = DateTime.Today.AddHours(8);
        var segmentSwitch = started.AddHours(2);
        var random = new Random(42);

        // Both segments draw from the same Random, so segment B continues the sequence after the
        // 240 draws made for A (two per minute over 120 minutes).
        var segmentA = BuildExampleSegment("Base Coat A", started, 120, moistureBase: 12.4, coatBase: 18.5, random);
        var segmentB = BuildExampleSegment("Top Coat B", segmentSwitch, 120, moistureBase: 11.1, coatBase: 22.0, random);

        // The result holds 240 one-minute timestamps from 08:00 to 11:59 today. The top-level
        // Series carries only segment B's series, while Segments holds both.
        var timestamps = segmentA.Timestamps.Concat(segmentB.Timestamps).ToArray();

        return new SensorLogReportData
        {
            SourceFilePath = "Example (synthetic data)",
            SensorName = "QN-100 Demo",
            CompanyName = "Demo Coatings Ltd",
            StartedAt = timestamps[0],
            EndedAt = timestamps[^1],
            Timestamps = timestamps,
            Series = segmentB.Series,
            Segments = [segmentA, segmentB],
            RelatedLogFilePaths =
            [
                "QN_100_Demo_20260803_080000.xlsx",
                "QN_100_Demo_20260803_100000.xlsx",
            ],
            SessionEvents =
            [
                new SensorLogSessionEvent
                {
                    Kind = SensorLogSessionEventKind.ProductChanged,
                    Timestamp = segmentSwitch,
                    PreviousProductName = "Base Coat A",
                    NewProductName = "Top Coat B",
                },
            ],
            IsExample = true,
        };
    }

    /// <summary>
    /// Produces one sample per minute from start. Moisture and coat weight each combine a slow
    /// wave, a faster wave and uniform noise around their base.
    /// </summary>
    private static SensorLogReportSegment BuildExampleSegment(
        string productName,
        DateTime start,
        int minutes,
        double moistureBase,
        double coatBase,
        Random random)
    {
        var timestamps = new List<DateTime>(minutes);
        var moisture = new List<double>(minutes);
        var coatWeight = new List<double>(minutes);

        for (var i = 0; i < minutes; i++)
        {
            timestamps.Add(start.AddMinutes(i));
            // At i = 0 the moisture waves are both zero, so the value is moistureBase plus noise
            // within ±0.125. The shifted coat wave gives about 0.55 × sin(−0.556) ≈ −0.29, so the
            // first coat sample lies near coatBase − 0.29, within ±0.175.
            var m = moistureBase + (0.35 * Math.Sin(i / 28.0)) + (0.15 * Math.Sin(i / 7.0)) + ((random.NextDouble() - 0.5) * 0.25);
            var c = coatBase + (0.55 * Math.Sin((i - 20) / 36.0)) + (0.2 * Math.Sin(i / 9.0)) + ((random.NextDouble() - 0.5) * 0.35);
            // Values are rounded to three decimals before they are stored.
            moisture.Add(Math.Round(m, 3));
            coatWeight.Add(Math.Round(c, 3));
        }

        return new SensorLogReportSegment
        {
            ProductName = productName,
            Timestamps = timestamps,
            Series =
            [
                BuildSeries("Moisture", "%", moisture),
                BuildSeries("Coatweight", "g/m²", coatWeight),
            ],
        };
    }

    /// <summary>
    /// Returns null for a blank or missing folder, or when it holds no .xlsx file. Only the top
    /// level is searched, and the file with the latest last-write time in UTC wins.
    /// </summary>
    public static string? FindLatestLogFile(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        return Directory.EnumerateFiles(folder, "*.xlsx")
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Select(info => info.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns 1-based column numbers for every header after the timestamp column, skipping status
    /// columns. For headers [Timestamp, Moisture (%), Status] with timestampColumn 1, the loop
    /// starts at index 1 and yields [2]. In gated layout, starting at index 2 also skips Product.
    /// </summary>
    private static List<int> NumericSheetColumns(IReadOnlyList<string> headers, int timestampColumn)
    {
        var indices = new List<int>();
        for (var i = timestampColumn; i < headers.Count; i++)
        {
            if (IsStatusHeader(headers[i]))
            {
                continue;
            }

            indices.Add(i + 1);
        }

        return indices;
    }

    /// <summary>
    /// Holds the 1-based column numbers of one six-column block (average, count, maximum, minimum,
    /// standard deviation, status) plus the display name and units for that block.
    /// </summary>
    private sealed class BoardMeasurementColumns
    {
        public required string Name { get; init; }

        public string Units { get; init; } = string.Empty;

        public required int AverageColumn { get; init; }

        public required int CountColumn { get; init; }

        public required int MaxColumn { get; init; }

        public required int MinColumn { get; init; }

        public required int StdDevColumn { get; init; }

        public required int StatusColumn { get; init; }
    }

    /// <summary>
    /// Finds each Average header that is followed by its five companion headers and records the
    /// block.
    /// </summary>
    private static List<BoardMeasurementColumns> FindBoardMeasurements(
        IReadOnlyList<string> headers,
        string fallbackName,
        string? fallbackUnits)
    {
        var groups = new List<BoardMeasurementColumns>();
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i].Trim();
            var isBareAverage = header.Equals("Average", StringComparison.OrdinalIgnoreCase);
            var isPrefixedAverage = header.EndsWith(" Average", StringComparison.OrdinalIgnoreCase);
            if (!isBareAverage && !isPrefixedAverage)
            {
                continue;
            }

            // A block needs five more headers after the Average. For example, "Moisture Average"
            // at index 2 needs indices 3 to 7, so seven headers alone are too few.
            if (i + 5 >= headers.Count
                || !HeaderEndsWith(headers[i + 1], "Measurements")
                || !HeaderEndsWith(headers[i + 2], "Maximum")
                || !HeaderEndsWith(headers[i + 3], "Minimum")
                || !HeaderEndsWith(headers[i + 4], "Std Dev")
                || !HeaderEndsWith(headers[i + 5], "Status"))
            {
                continue;
            }

            // A prefixed header keeps its prefix as the name, and its units stay empty. A bare
            // "Average" uses the page label, or "Measurement" if there is none.
            var name = isBareAverage
                ? (string.IsNullOrWhiteSpace(fallbackName) ? "Measurement" : fallbackName)
                : header[..^" Average".Length].Trim();

            groups.Add(new BoardMeasurementColumns
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Measurement" : name,
                Units = isBareAverage ? (fallbackUnits ?? string.Empty) : string.Empty,
                AverageColumn = i + 1,
                CountColumn = i + 2,
                MaxColumn = i + 3,
                MinColumn = i + 4,
                StdDevColumn = i + 5,
                StatusColumn = i + 6,
            });

            // Together with the loop increment this moves past the whole six-column block, so its
            // companion headers are never examined as new starts.
            i += 5;
        }

        return groups;
    }

    /// <summary>
    /// Matches the suffix alone or after a space: "Std Dev" and "Moisture Std Dev" match,
    /// "MoistureStd Dev" does not.
    /// </summary>
    private static bool HeaderEndsWith(string header, string suffix)
        => header.Trim().Equals(suffix, StringComparison.OrdinalIgnoreCase)
           || header.Trim().EndsWith(" " + suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the board timestamp from column B and the five numeric statistics of every block. Any
    /// failed read rejects the whole row.
    /// </summary>
    private static bool TryReadBoardRow(
        IXLWorksheet sheet,
        int row,
        IReadOnlyList<BoardMeasurementColumns> groups,
        int fallbackBoardNumber,
        out SensorLogBoardRow boardRow)
    {
        boardRow = null!;

        if (!TryReadTimestamp(sheet.Cell(row, 2), out var timestamp))
        {
            return false;
        }

        var measurements = new List<SensorLogBoardMeasurementStats>(groups.Count);
        foreach (var group in groups)
        {
            // A missing status colour does not reject the row; only the five numeric cells must
            // parse.
            if (!TryReadDouble(sheet.Cell(row, group.AverageColumn), out var average)
                || !TryReadDouble(sheet.Cell(row, group.CountColumn), out var count)
                || !TryReadDouble(sheet.Cell(row, group.MaxColumn), out var max)
                || !TryReadDouble(sheet.Cell(row, group.MinColumn), out var min)
                || !TryReadDouble(sheet.Cell(row, group.StdDevColumn), out var stdDev))
            {
                return false;
            }

            // The count cell is read as a double and rounded to the nearest integer, so 12.0
            // becomes 12.
            measurements.Add(new SensorLogBoardMeasurementStats
            {
                Name = group.Name,
                Units = group.Units,
                Average = average,
                Count = (int)Math.Round(count),
                Maximum = max,
                Minimum = min,
                StdDev = stdDev,
                Status = ReadStatus(sheet.Cell(row, group.StatusColumn)),
            });
        }

        var boardNumber = fallbackBoardNumber;
        // A numeric value of at least 1 in column A overrides the fallback position; a text
        // product name or a blank cell leaves the fallback in place.
        if (TryReadDouble(sheet.Cell(row, 1), out var boardValue) && boardValue >= 1)
        {
            boardNumber = (int)Math.Round(boardValue);
        }

        boardRow = new SensorLogBoardRow
        {
            BoardNumber = boardNumber,
            Timestamp = timestamp,
            Measurements = measurements,
        };

        return true;
    }

    /// <summary>
    /// A status is read only from a cell containing a bullet whose font has an explicit RGB colour.
    /// Themed, indexed or other colour types give null.
    /// </summary>
    private static SensorValueColourState? ReadStatus(IXLCell cell)
    {
        var text = cell.GetString();
        if (!text.Contains('●'))
        {
            return null;
        }

        var colour = cell.Style.Font.FontColor;
        if (colour.ColorType != XLColorType.Color)
        {
            return null;
        }

        var rgb = colour.Color;
        // Bands are tested in order alarm, warning, ok. For example, (220, 60, 60) is Alarm, (230,
        // 160, 40) is Warning, (40, 160, 40) is Ok, and any colour outside all bands gives null.
        if (rgb.R >= 200 && rgb.G <= 120 && rgb.B <= 120)
        {
            return SensorValueColourState.Alarm;
        }

        if (rgb.R >= 180 && rgb.G >= 140 && rgb.B <= 80)
        {
            return SensorValueColourState.Warning;
        }

        if (rgb.G >= 100 && rgb.R <= 80)
        {
            return SensorValueColourState.Ok;
        }

        return null;
    }

    /// <summary>
    /// Headers come from ReadHeaders already trimmed, so plain equality and suffix tests are
    /// enough.
    /// </summary>
    private static bool IsStatusHeader(string header)
        => header.Equals("Status", StringComparison.OrdinalIgnoreCase)
           || header.EndsWith(" Status", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads header cells from column A rightwards until the first blank cell. Any column after a
    /// gap in the header row is ignored, and list index i corresponds to column i + 1.
    /// </summary>
    private static IReadOnlyList<string> ReadHeaders(IXLWorksheet sheet, int row)
    {
        var headers = new List<string>();
        var column = 1;
        while (true)
        {
            var cell = sheet.Cell(row, column);
            var value = cell.GetString().Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                break;
            }

            headers.Add(value);
            column++;
        }

        return headers;
    }

    /// <summary>
    /// Splits the subtitle on bullets and updates only the fields whose prefix is present. An
    /// unparseable "Started" value leaves startedAt unchanged.
    /// </summary>
    private static void ParseSubtitle(
        string subtitle,
        ref string sensorName,
        ref string companyName,
        ref DateTime? startedAt)
    {
        foreach (var part in subtitle.Split('•', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.StartsWith("Sensor:", StringComparison.OrdinalIgnoreCase))
            {
                sensorName = part["Sensor:".Length..].Trim();
            }
            else if (part.StartsWith("Company:", StringComparison.OrdinalIgnoreCase))
            {
                companyName = part["Company:".Length..].Trim();
            }
            else if (part.StartsWith("Started", StringComparison.OrdinalIgnoreCase))
            {
                var value = part["Started".Length..].Trim();
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    startedAt = parsed;
                }
            }
        }
    }

    /// <summary>
    /// A cell holding a typed date is used directly. Otherwise its text is tried with invariant
    /// culture first, then with the current culture.
    /// </summary>
    private static bool TryReadTimestamp(IXLCell cell, out DateTime timestamp)
    {
        if (cell.TryGetValue(out DateTime value))
        {
            timestamp = value;
            return true;
        }

        var text = cell.GetString().Trim();
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp)
               || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out timestamp);
    }

    /// <summary>
    /// Uses a typed numeric value first, otherwise parses the text with invariant culture and then
    /// with the current culture. This lets text with a comma decimal separator still parse under
    /// such a culture.
    /// </summary>
    private static bool TryReadDouble(IXLCell cell, out double value)
    {
        if (cell.TryGetValue(out double cellValue))
        {
            value = cellValue;
            return true;
        }

        var text = cell.GetString().Trim();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Every series, read, merged or synthetic, is built through SensorLogStatistics so they all
    /// carry the same derived statistics.
    /// </summary>
    private static SensorLogSeries BuildSeries(string name, string units, IReadOnlyList<double> values)
        => SensorLogStatistics.BuildSeries(name, units, values);
}
