/*
 * Turns a list of drift-monitor samples into an .xlsx workbook saved next to the given CSV path,
 * with one worksheet laid out from top to bottom. Write runs the steps in a fixed order:
 * WriteTitleBlock fills rows 1 to 4 with a merged title, a bullet-joined settings line and one or
 * two calibration rows; WriteCombinedChart renders a trend image and anchors it at row 5;
 * WriteDataTable writes a header at row 24 and one row per sample below it. Both the chart and the
 * table change shape when a secondary measurement name is given, and the chart's secondary and
 * thermistor series are gap-filled before rendering. The small Write and Style helpers give every
 * table cell the same border, alignment and alternate-row shading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace BriveRen.Services;

/// <summary>
/// Export compensation test data as a polished brand-blue workbook.
/// </summary>
public static class DriftMonitorExcelExporter
{
    /// <summary>
    /// Dark fill shared by the merged title bar and the data header row; BandFillColor shades the
    /// calibration labels and every second data row.
    /// </summary>
    private static readonly XLColor HeaderFillColor = XLColor.FromHtml("#1A4A8A");
    private static readonly XLColor BandFillColor = XLColor.FromHtml("#EEF2F8");
    private static readonly XLColor BorderColor = XLColor.FromHtml("#D4E0EF");
    private static readonly XLColor MutedTextColor = XLColor.FromHtml("#5A6880");
    /// <summary>
    /// Title and settings rows are merged across eight columns, which is also the width of a
    /// calibration row of four label/value pairs.
    /// </summary>
    private const int TitleMergeColumns = 8;
    /// <summary>
    /// The chart image is anchored at row 5 and the table header sits at row 24, so rows 5 to 23
    /// hold the chart area.
    /// </summary>
    private const int ChartAnchorRow = 5;
    private const int DataHeaderRow = 24;

    /// <summary>
    /// One logged sample. The secondary fields and ThermistorCelsius may be null on any row, and
    /// FilterValues may hold any count, but the table writes at most 14 of them.
    /// </summary>
    public sealed record SampleRow(
        DateTime Timestamp,
        string MeasurementName,
        string MeasurementUnits,
        float MeasurementValue,
        string? SecondaryMeasurementName,
        string? SecondaryMeasurementUnits,
        float? SecondaryMeasurementValue,
        float? ThermistorCelsius,
        IReadOnlyList<float> FilterValues);

    /// <summary>
    /// Builds the workbook and returns its path, which is the CSV path with its extension swapped,
    /// e.g. run1.csv gives run1.xlsx. A blank or null csvFilePath or a null samples list throws
    /// before anything is built. An empty sample list still yields the title rows, a placeholder
    /// note instead of a chart, and a header-only table.
    /// </summary>
    public static string Write(
        string csvFilePath,
        string sensorIdentifier,
        string productName,
        string measurementName,
        string measurementUnits,
        int intervalSeconds,
        IReadOnlyList<SampleRow> samples,
        DriftMonitorSampler.MeasurementCalibration? calibration = null,
        string? secondaryMeasurementName = null,
        string? secondaryMeasurementUnits = null,
        DriftMonitorSampler.MeasurementCalibration? secondaryCalibration = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(csvFilePath);
        ArgumentNullException.ThrowIfNull(samples);

        var xlsxPath = Path.ChangeExtension(csvFilePath, ".xlsx");

        // The workbook is disposed when Write returns, after SaveAs has written it.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Compensation");

        WriteTitleBlock(
            sheet,
            sensorIdentifier,
            productName,
            measurementName,
            measurementUnits,
            intervalSeconds,
            samples.Count,
            calibration,
            secondaryMeasurementName,
            secondaryMeasurementUnits,
            secondaryCalibration);
        WriteCombinedChart(sheet, measurementName, measurementUnits, samples, secondaryMeasurementName, secondaryMeasurementUnits);
        // Secondary columns are included whenever a secondary name is given, even if no sample
        // carries a secondary value; those cells are then left empty.
        WriteDataTable(sheet, samples, !string.IsNullOrWhiteSpace(secondaryMeasurementName));

        workbook.SaveAs(xlsxPath);
        return xlsxPath;
    }

    private static void WriteTitleBlock(
        IXLWorksheet sheet,
        string sensorIdentifier,
        string productName,
        string measurementName,
        string measurementUnits,
        int intervalSeconds,
        int sampleCount,
        DriftMonitorSampler.MeasurementCalibration? calibration,
        string? secondaryMeasurementName,
        string? secondaryMeasurementUnits,
        DriftMonitorSampler.MeasurementCalibration? secondaryCalibration)
    {
        var titleCell = sheet.Cell(1, 1);
        titleCell.Value = "Example Instruments — BriveRen Compensation";
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        titleCell.Style.Font.FontColor = XLColor.White;
        titleCell.Style.Fill.BackgroundColor = HeaderFillColor;
        titleCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Range(1, 1, 1, TitleMergeColumns).Merge();
        sheet.Row(1).Height = 22;

        var metadataParts = new List<string>
        {
            $"Sensor: {sensorIdentifier}",
            $"Product: {productName}",
            $"Measurement: {measurementName} ({measurementUnits})",
            $"Interval: {intervalSeconds}s",
            $"Samples: {sampleCount}"
        };
        if (!string.IsNullOrWhiteSpace(secondaryMeasurementName))
        {
            // Inserting at index 3 places the secondary entry after the primary measurement and
            // before Interval, so the line reads Sensor, Product, Measurement, Measurement 2,
            // Interval, Samples.
            metadataParts.Insert(3, $"Measurement 2: {secondaryMeasurementName} ({secondaryMeasurementUnits ?? string.Empty})");
        }

        var subtitleCell = sheet.Cell(2, 1);
        subtitleCell.Value = string.Join("    •    ", metadataParts);
        subtitleCell.Style.Font.Italic = true;
        subtitleCell.Style.Font.FontColor = MutedTextColor;
        sheet.Range(2, 1, 2, TitleMergeColumns).Merge();

        // Row 3 always shows the primary calibration labels, with blank values when calibration is
        // null; row 4 is written only when a secondary name is present, and its labels carry the
        // "2 " prefix, e.g. "2 Span".
        WriteCalibrationRow(sheet, 3, string.Empty, calibration);
        if (!string.IsNullOrWhiteSpace(secondaryMeasurementName))
        {
            WriteCalibrationRow(sheet, 4, "2 ", secondaryCalibration);
        }
    }

    private static void WriteCalibrationRow(
        IXLWorksheet sheet,
        int row,
        string prefix,
        DriftMonitorSampler.MeasurementCalibration? calibration)
    {
        string[] labels =
            [
                prefix + "Slope (k1)",
                prefix + "Offset (k0)",
                prefix + "Span",
                prefix + "Zero"
            ];
        float?[] values = [calibration?.Slope, calibration?.Offset, calibration?.Span, calibration?.Zero];

        for (var i = 0; i < labels.Length; i++)
        {
            // Pairs occupy columns 1–2, 3–4, 5–6 and 7–8; e.g. i = 2 (Span) puts the label in
            // column 5 and the value in column 6.
            var labelCol = i * 2 + 1;
            var valueCol = labelCol + 1;

            var labelCell = sheet.Cell(row, labelCol);
            labelCell.Value = labels[i];
            labelCell.Style.Font.Bold = true;
            labelCell.Style.Font.FontColor = XLColor.FromHtml("#0D1F35");
            labelCell.Style.Fill.BackgroundColor = BandFillColor;
            labelCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            labelCell.Style.Border.OutsideBorderColor = BorderColor;

            var valueCell = sheet.Cell(row, valueCol);
            // A missing calibration or field leaves the value cell empty, but it still gets the
            // colour, border and alignment below, so the row keeps its shape.
            if (values[i].HasValue)
            {
                valueCell.Value = values[i]!.Value;
                valueCell.Style.NumberFormat.Format = "0.000";
            }
            valueCell.Style.Font.FontColor = XLColor.FromHtml("#1A4A8A");
            valueCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            valueCell.Style.Border.OutsideBorderColor = BorderColor;
            valueCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }
    }

    private static void WriteCombinedChart(
        IXLWorksheet sheet,
        string measurementName,
        string measurementUnits,
        IReadOnlyList<SampleRow> samples,
        string? secondaryMeasurementName,
        string? secondaryMeasurementUnits)
    {
        // With zero or one sample there is no line to draw, so a muted note is written at row 5,
        // where the chart would go, and no image is added.
        if (samples.Count < 2)
        {
            var placeholder = sheet.Cell(ChartAnchorRow, 1);
            placeholder.Value = "Not enough samples to graph yet (need at least 2).";
            placeholder.Style.Font.FontColor = MutedTextColor;
            return;
        }

        var timestamps = samples.Select(sample => sample.Timestamp).ToArray();
        var measurementValues = samples.Select(sample => (double)sample.MeasurementValue).ToArray();
        var measurementSeries = new List<SensorLogSeries>
        {
            SensorLogStatistics.BuildSeries(measurementName, measurementUnits, measurementValues)
        };

        // Computed before the check below; it is null unless at least two samples have a secondary
        // value.
        var alignedSecondaryValues = BuildAlignedSecondaryValues(samples);
        if (!string.IsNullOrWhiteSpace(secondaryMeasurementName) &&
            samples.Count >= 2 &&
            samples.Any(sample => sample.SecondaryMeasurementValue.HasValue))
        {
            // When exactly one sample has a secondary value the aligned array is null and missing
            // values fall back to 0 instead; e.g. [null, 3.1, null] is plotted as [0, 3.1, 0].
            var secondaryValues = alignedSecondaryValues ?? samples.Select(sample => (double)sample.SecondaryMeasurementValue.GetValueOrDefault()).ToArray();
            measurementSeries.Add(SensorLogStatistics.BuildSeries(
                secondaryMeasurementName,
                secondaryMeasurementUnits ?? string.Empty,
                secondaryValues));
        }

        // The thermistor series is added only when two or more samples have a reading; otherwise
        // it is left out of both the chart and its title.
        var thermistorValues = BuildAlignedThermistorValues(samples);
        if (thermistorValues is not null)
        {
            measurementSeries.Add(SensorLogStatistics.BuildSeries("Thermistor", "C", thermistorValues));
        }

        var chartTitle = BuildChartTitle(
            measurementName,
            secondaryMeasurementName,
            thermistorValues is not null);
        // Rendered as image bytes with width 1100 and height 420, then shown at 900 by 340 pixels
        // in the sheet.
        var chartBytes = SensorLogChartRenderer.RenderTrendChart(
            timestamps,
            measurementSeries,
            chartTitle,
            1100,
            420);
        // The stream is disposed when the method returns, after AddPicture has been handed it.
        using var chartStream = new MemoryStream(chartBytes);

        sheet.AddPicture(chartStream)
            .MoveTo(sheet.Cell(ChartAnchorRow, 1))
            .WithSize(900, 340);
    }

    /// <summary>
    /// The title follows the secondary name and the thermistor flag: both give "A + B +
    /// Thermistor", name only gives "A + B", thermistor only gives "A + Thermistor", and neither
    /// gives "A trend". It checks only the name, not whether a secondary series was added.
    /// </summary>
    private static string BuildChartTitle(string measurementName, string? secondaryMeasurementName, bool includeThermistor)
    {
        if (!string.IsNullOrWhiteSpace(secondaryMeasurementName) && includeThermistor)
        {
            return measurementName + " + " + secondaryMeasurementName + " + Thermistor";
        }

        if (!string.IsNullOrWhiteSpace(secondaryMeasurementName))
        {
            return measurementName + " + " + secondaryMeasurementName;
        }

        return includeThermistor
            ? measurementName + " + Thermistor"
            : measurementName + " trend";
    }

    /// <summary>
    /// Forward-fills gaps so the series has one value per timestamp: each missing value repeats the
    /// last one seen, and entries before the first reading take that first reading. E.g. [null, 2,
    /// null, 5, null] becomes [2, 2, 2, 5, 5]. Returns null when fewer than two values exist, which
    /// also means First below always finds a match.
    /// </summary>
    private static double[]? BuildAlignedSecondaryValues(IReadOnlyList<SampleRow> samples)
    {
        var secondaryNullable = samples.Select(sample => sample.SecondaryMeasurementValue).ToArray();
        if (secondaryNullable.Count(value => value.HasValue) < 2)
        {
            return null;
        }

        var normalized = new double[secondaryNullable.Length];
        double? fallback = null;
        for (var i = 0; i < secondaryNullable.Length; i++)
        {
            if (secondaryNullable[i].HasValue)
            {
                fallback = secondaryNullable[i].GetValueOrDefault();
            }

            // Leading entries get 0 here only until the loop below overwrites them with the first
            // reading.
            normalized[i] = fallback ?? 0d;
        }

        var first = secondaryNullable.Select((value, index) => (value, index)).First(item => item.value.HasValue);
        for (var i = 0; i < first.index; i++)
        {
            normalized[i] = first.value!.Value;
        }

        return normalized;
    }

    /// <summary>
    /// Same gap filling as BuildAlignedSecondaryValues, applied to thermistor readings; null when
    /// fewer than two readings exist.
    /// </summary>
    private static double[]? BuildAlignedThermistorValues(IReadOnlyList<SampleRow> samples)
    {
        var thermistorNullable = samples.Select(sample => sample.ThermistorCelsius).ToArray();
        if (thermistorNullable.Count(value => value.HasValue) < 2)
        {
            return null;
        }

        var normalized = new double[thermistorNullable.Length];
        double? fallback = null;
        for (var i = 0; i < thermistorNullable.Length; i++)
        {
            if (thermistorNullable[i].HasValue)
            {
                fallback = thermistorNullable[i].GetValueOrDefault();
            }

            normalized[i] = fallback ?? 0d;
        }

        var first = thermistorNullable.Select((value, index) => (value, index)).First(item => item.value.HasValue);
        for (var i = 0; i < first.index; i++)
        {
            normalized[i] = first.value!.Value;
        }

        return normalized;
    }

    /// <summary>
    /// Writes the header at row 24 and one row per sample from row 25 onward.
    /// </summary>
    private static void WriteDataTable(IXLWorksheet sheet, IReadOnlyList<SampleRow> samples, bool includeSecondary)
    {
        var headers = new List<string>
        {
            "Timestamp",
            "Measurement",
            "Units",
            "Value"
        };

        if (includeSecondary)
        {
            headers.Add("Measurement2");
            headers.Add("Units2");
            headers.Add("Value2");
        }

        headers.Add("Thermistor_C");

        // Filter header names come from DriftMonitorSampler, while the row loop below writes a
        // fixed 14 filter cells per sample.
        for (var i = 0; i < DriftMonitorSampler.FilterColumnHeaders.Length; i++)
        {
            headers.Add(DriftMonitorSampler.FilterColumnHeaders[i]);
        }

        for (var i = 0; i < headers.Count; i++)
        {
            StyleHeaderCell(sheet.Cell(DataHeaderRow, i + 1), headers[i]);
        }

        // Freezes all 24 rows above the data, so the title, calibration rows, chart area and
        // header stay in view while scrolling.
        sheet.SheetView.FreezeRows(DataHeaderRow);

        // The thermistor column follows the optional secondary trio, so it is column 5 without it
        // and column 8 with it; filter columns start right after.
        var thermistorColumn = includeSecondary ? 8 : 5;
        var firstFilterColumn = thermistorColumn + 1;

        for (var rowIndex = 0; rowIndex < samples.Count; rowIndex++)
        {
            var sample = samples[rowIndex];
            var excelRow = DataHeaderRow + 1 + rowIndex;
            // Every second sample row is shaded: rowIndex 1 is Excel row 26, rowIndex 3 is row 28,
            // and so on.
            var isBanded = rowIndex % 2 == 1;

            var timestampCell = sheet.Cell(excelRow, 1);
            timestampCell.Value = sample.Timestamp;
            // In this Excel format "mm" after "yyyy" is the month and "mm" after "hh" is minutes.
            timestampCell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
            StyleDataCell(timestampCell, isBanded);

            WriteText(sheet.Cell(excelRow, 2), sample.MeasurementName, isBanded);
            WriteText(sheet.Cell(excelRow, 3), sample.MeasurementUnits, isBanded);
            WriteNumber(sheet.Cell(excelRow, 4), sample.MeasurementValue, "0.000", isBanded);

            if (includeSecondary)
            {
                WriteText(sheet.Cell(excelRow, 5), sample.SecondaryMeasurementName ?? string.Empty, isBanded);
                WriteText(sheet.Cell(excelRow, 6), sample.SecondaryMeasurementUnits ?? string.Empty, isBanded);
                WriteOptionalNumber(sheet.Cell(excelRow, 7), sample.SecondaryMeasurementValue, "0.000", isBanded);
            }

            WriteOptionalNumber(sheet.Cell(excelRow, thermistorColumn), sample.ThermistorCelsius, "0.00", isBanded);

            for (var filterIndex = 0; filterIndex < 14; filterIndex++)
            {
                // Missing filter entries become empty styled cells; entries past index 13 are not
                // written.
                float? filterValue = filterIndex < sample.FilterValues.Count
                    ? sample.FilterValues[filterIndex]
                    : null;
                WriteOptionalNumber(sheet.Cell(excelRow, firstFilterColumn + filterIndex), filterValue, "0.0000", isBanded);
            }
        }

        if (samples.Count > 0)
        {
            // Widths are measured from row 1 through at most row 80; e.g. 10 samples give rows
            // 1–34, while 500 samples stop at row 80.
            sheet.Columns().AdjustToContents(1, Math.Min(samples.Count + DataHeaderRow, 80));
        }
        else
        {
            // With no samples there is nothing to measure, so the header columns get a fixed width
            // of 14.
            sheet.Columns(1, headers.Count).Width = 14;
        }
    }

    /// <summary>
    /// Header cells get a dark fill and bold white text but no border, unlike data cells.
    /// </summary>
    private static void StyleHeaderCell(IXLCell cell, string text)
    {
        cell.Value = text;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = XLColor.White;
        cell.Style.Fill.BackgroundColor = HeaderFillColor;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
    }

    /// <summary>
    /// Shared by every data cell, so text, number and empty cells all get matching borders, left
    /// alignment and band fill.
    /// </summary>
    private static void StyleDataCell(IXLCell cell, bool banded)
    {
        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        cell.Style.Border.OutsideBorderColor = BorderColor;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        if (banded)
        {
            cell.Style.Fill.BackgroundColor = BandFillColor;
        }
    }

    private static void WriteText(IXLCell cell, string value, bool banded)
    {
        cell.Value = value;
        StyleDataCell(cell, banded);
    }

    private static void WriteNumber(IXLCell cell, float value, string format, bool banded)
    {
        cell.Value = value;
        cell.Style.NumberFormat.Format = format;
        StyleDataCell(cell, banded);
    }

    /// <summary>
    /// A null value leaves the cell blank but still styled, so gaps in secondary, thermistor or
    /// filter data do not break the borders or banding.
    /// </summary>
    private static void WriteOptionalNumber(IXLCell cell, float? value, string format, bool banded)
    {
        if (value.HasValue)
        {
            cell.Value = value.Value;
            cell.Style.NumberFormat.Format = format;
        }
        StyleDataCell(cell, banded);
    }
}
