/*
 * Builds a one-sheet .xlsx workbook from a list of drift samples, saves it beside the given CSV
 * path and returns the new path. Write runs three steps in a fixed order on the same worksheet: a
 * title and calibration block in rows 1–3, a trend chart picture anchored at row 5, and a data
 * table whose header sits at row 24 with samples below it. The row constants keep these areas
 * apart, so moving one means checking the others. Small helpers apply the shared header, border
 * and banded-fill styles, so data cells look alike whether or not they hold a value.
 */
namespace BriveRen.Services;

using ClosedXML.Excel;

/// <summary>
/// Writes the Drift Monitor session to a styled .xlsx next to the CSV — title block,
/// embedded combined trend chart (measurement + optional thermistor over time),
/// and a banded data table.
/// </summary>
public static class DriftMonitorExcelExporter
{
    /// <summary>
    /// Shared palette: the header fill serves both the title row and the table header, and the band
    /// fill colors both the calibration labels and alternate data rows.
    /// </summary>
    private static readonly XLColor HeaderFillColor = XLColor.FromHtml("#1A4A8A");
    private static readonly XLColor BandFillColor = XLColor.FromHtml("#EEF2F8");
    private static readonly XLColor BorderColor = XLColor.FromHtml("#D4E0EF");
    private static readonly XLColor MutedTextColor = XLColor.FromHtml("#5A6880");

    /// <summary>
    /// One captured sample; ThermistorCelsius is null when no reading exists, and FilterValues may
    /// be shorter or longer than the 14 filter columns the table writes.
    /// </summary>
    public sealed record SampleRow(
        DateTime Timestamp,
        string MeasurementName,
        string MeasurementUnits,
        float MeasurementValue,
        float? ThermistorCelsius,
        IReadOnlyList<float> FilterValues);

    /// <summary>
    /// Title and detail rows merge across columns 1–8, matching the four label/value calibration
    /// pairs; the chart occupies rows 5 to 23, and row 24 is both the table header and the
    /// frozen-pane boundary.
    /// </summary>
    private const int TitleMergeColumns = 8;
    private const int ChartAnchorRow = 5;
    private const int DataHeaderRow = 24;

    public static string Write(
        string csvFilePath,
        string sensorIdentifier,
        string productName,
        string measurementName,
        string measurementUnits,
        int intervalSeconds,
        IReadOnlyList<SampleRow> samples,
        DriftMonitorSampler.MeasurementCalibration? calibration = null)
    {
        // Only the path and the sample list are checked; the other strings are written into the
        // sheet as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(csvFilePath);
        ArgumentNullException.ThrowIfNull(samples);

        // For example, "run.csv" becomes "run.xlsx" in the same folder.
        string xlsxPath = System.IO.Path.ChangeExtension(csvFilePath, ".xlsx");

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Drift Data");

        WriteTitleBlock(sheet, sensorIdentifier, productName, measurementName, measurementUnits, intervalSeconds, samples.Count, calibration);
        WriteCombinedChart(sheet, measurementName, measurementUnits, samples);
        WriteDataTable(sheet, samples);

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
        DriftMonitorSampler.MeasurementCalibration? calibration)
    {
        var title = sheet.Cell(1, 1);
        title.Value = "Northwind Instruments — BriveRen Drift Monitor";
        title.Style.Font.Bold = true;
        title.Style.Font.FontSize = 14;
        title.Style.Font.FontColor = XLColor.White;
        title.Style.Fill.BackgroundColor = HeaderFillColor;
        title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Range(1, 1, 1, TitleMergeColumns).Merge();
        sheet.Row(1).Height = 22;

        var details = new List<string>
        {
            $"Sensor: {sensorIdentifier}",
            $"Product: {productName}",
            $"Measurement: {measurementName} ({measurementUnits})",
            $"Interval: {intervalSeconds}s",
            $"Samples: {sampleCount}",
        };

        var meta = sheet.Cell(2, 1);
        meta.Value = string.Join("    •    ", details);
        meta.Style.Font.Italic = true;
        meta.Style.Font.FontColor = MutedTextColor;
        sheet.Range(2, 1, 2, TitleMergeColumns).Merge();

        WriteCalibrationRow(sheet, calibration);
    }

    private static void WriteCalibrationRow(IXLWorksheet sheet, DriftMonitorSampler.MeasurementCalibration? calibration)
    {
        // Four label/value pairs across row 3, each label in an odd column and its value in the
        // next one: pair index 2 (Span) lands in columns 5 and 6.
        string[] labels = ["Slope (k1)", "Offset (k0)", "Span", "Zero"];

        float?[] values =
        [
            calibration?.Slope,
            calibration?.Offset,
            calibration?.Span,
            calibration?.Zero,
        ];

        for (int pair = 0; pair < labels.Length; pair++)
        {
            int labelColumn = pair * 2 + 1;
            int valueColumn = labelColumn + 1;

            var labelCell = sheet.Cell(3, labelColumn);
            labelCell.Value = labels[pair];
            labelCell.Style.Font.Bold = true;
            labelCell.Style.Font.FontColor = XLColor.FromHtml("#0D1F35");
            labelCell.Style.Fill.BackgroundColor = BandFillColor;
            labelCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            labelCell.Style.Border.OutsideBorderColor = BorderColor;

            var valueCell = sheet.Cell(3, valueColumn);
            // With no calibration every value is null, so the value cell stays blank but still
            // gets its border, color and alignment.
            if (values[pair] is float value)
            {
                valueCell.Value = value;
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
        IReadOnlyList<SampleRow> samples)
    {
        // A trend line needs two points; with fewer, the chart area holds a short note instead of
        // a picture.
        if (samples.Count < 2)
        {
            var note = sheet.Cell(ChartAnchorRow, 1);
            note.Value = "Not enough samples to graph yet (need at least 2).";
            note.Style.Font.FontColor = MutedTextColor;
            return;
        }

        DateTime[] timestamps = [.. samples.Select(sample => sample.Timestamp)];
        double[] measurementValues = [.. samples.Select(sample => (double)sample.MeasurementValue)];

        var seriesList = new List<SensorLogSeries>
        {
            SensorLogStatistics.BuildSeries(measurementName, measurementUnits, measurementValues),
        };

        // The thermistor series is added only when at least two readings exist, and its array has
        // one entry per timestamp.
        double[]? thermistorValues = BuildAlignedThermistorValues(samples);
        if (thermistorValues is not null)
        {
            seriesList.Add(SensorLogStatistics.BuildSeries("Thermistor", "C", thermistorValues));
        }

        string title = thermistorValues is null
            ? $"{measurementName} trend"
            : $"{measurementName} + Thermistor";

        // The chart is rendered at 1100×420 and then placed at 900×340, with its top-left corner
        // at row 5, column 1.
        byte[] chartBytes = SensorLogChartRenderer.RenderTrendChart(timestamps, seriesList, title, 1100, 420);
        using var stream = new MemoryStream(chartBytes);
        sheet.AddPicture(stream)
            .MoveTo(sheet.Cell(ChartAnchorRow, 1))
            .WithSize(900, 340);
    }

    /// <summary>
    /// Turns sparse thermistor readings into a gap-free series the same length as the samples, or
    /// null when fewer than two readings exist. Gaps take the last known reading, and entries
    /// before the first reading take that first reading: [null, 21.5, null, 22.0] becomes [21.5,
    /// 21.5, 21.5, 22.0].
    /// </summary>
    private static double[]? BuildAlignedThermistorValues(IReadOnlyList<SampleRow> samples)
    {
        float?[] rawThermistor = [.. samples.Select(sample => sample.ThermistorCelsius)];
        if (rawThermistor.Count(value => value.HasValue) < 2)
        {
            return null;
        }

        var aligned = new double[rawThermistor.Length];
        double? lastKnown = null;

        for (int index = 0; index < rawThermistor.Length; index++)
        {
            if (rawThermistor[index] is float value)
            {
                lastKnown = value;
            }

            // The 0 is only a placeholder for entries before the first reading; the loop below
            // overwrites every one of them.
            aligned[index] = lastKnown ?? 0d;
        }

        (float? Value, int Index) firstKnown = rawThermistor
            .Select((value, index) => (Value: value, Index: index))
            .First(pair => pair.Value.HasValue);

        // First always finds a reading here, because the count check above guarantees at least
        // two.
        for (int index = 0; index < firstKnown.Index; index++)
        {
            aligned[index] = firstKnown.Value!.Value;
        }

        return aligned;
    }

    private static void WriteDataTable(IXLWorksheet sheet, IReadOnlyList<SampleRow> samples)
    {
        var headers = new List<string>
        {
            "Timestamp",
            "Measurement",
            "Units",
            "Value",
            "Thermistor_C",
        };

        // Always 14 filter columns, Fil_0 to Fil_13, placing them in columns 6 to 19 for 19 header
        // columns in all.
        for (int channel = 0; channel < 14; channel++)
        {
            headers.Add($"Fil_{channel}");
        }

        for (int column = 0; column < headers.Count; column++)
        {
            StyleHeaderCell(sheet.Cell(DataHeaderRow, column + 1), headers[column]);
        }

        // Freezing through row 24 keeps the title, calibration row, chart area and column headers
        // in view while the data scrolls.
        sheet.SheetView.FreezeRows(DataHeaderRow);

        for (int row = 0; row < samples.Count; row++)
        {
            SampleRow sample = samples[row];
            int excelRow = DataHeaderRow + 1 + row;
            // Every second sample is shaded: the first sample (row 25) is plain, the second (row
            // 26) banded.
            bool banded = row % 2 == 1;

            var timestampCell = sheet.Cell(excelRow, 1);
            timestampCell.Value = sample.Timestamp;
            timestampCell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
            StyleDataCell(timestampCell, banded);

            WriteText(sheet.Cell(excelRow, 2), sample.MeasurementName, banded);
            WriteText(sheet.Cell(excelRow, 3), sample.MeasurementUnits, banded);
            WriteNumber(sheet.Cell(excelRow, 4), sample.MeasurementValue, "0.000", banded);
            WriteOptionalNumber(sheet.Cell(excelRow, 5), sample.ThermistorCelsius, "0.00", banded);

            for (int channel = 0; channel < 14; channel++)
            {
                // Samples with fewer than 14 filter values leave the remaining cells blank, and
                // values beyond the fourteenth are not written.
                float? value = channel < sample.FilterValues.Count ? sample.FilterValues[channel] : null;
                WriteOptionalNumber(sheet.Cell(excelRow, 6 + channel), value, "0.0000", banded);
            }
        }

        if (samples.Count > 0)
        {
            // Width fitting looks at rows 1 through samples plus 24, capped at 80: 10 samples scan
            // rows 1–34, while 100 samples stop at row 80.
            sheet.Columns().AdjustToContents(1, Math.Min(samples.Count + DataHeaderRow, 80));
        }
        else
        {
            // With no data rows there is nothing to measure, so all 19 table columns get a fixed
            // width of 14.
            sheet.Columns(1, headers.Count).Width = 14;
        }
    }

    private static void StyleHeaderCell(IXLCell cell, string text)
    {
        cell.Value = text;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = XLColor.White;
        cell.Style.Fill.BackgroundColor = HeaderFillColor;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
    }

    /// <summary>
    /// Every data cell gets a thin light border and left alignment; only banded rows get the fill.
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
    /// A null value leaves the cell empty but still styled, so blank thermistor or filter cells
    /// keep the row's borders and banding.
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
