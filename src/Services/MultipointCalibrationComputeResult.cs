/*
 * Holds the outcome of a multipoint calibration: per-row outlier statistics, an optional
 * regression, optional new span and zero, an outlier note, a quality status and counts of active,
 * excluded and flagged samples.
 */
namespace BriveRen.Services;

public sealed class MultipointCalibrationComputeResult
{
    public IReadOnlyList<MultipointOutlierStat> RowStats { get; init; } = Array.Empty<MultipointOutlierStat>();
    public MultipointLinearRegressionResult? Regression { get; init; }
    public double? NewSpan { get; init; }
    public double? NewZero { get; init; }
    public string? OutlierNote { get; init; }
    /// <summary>
    /// The default keeps a result with no samples showing an Unknown badge and a prompt.
    /// </summary>
    public MultipointQualityStatus Quality { get; init; } = new() { Badge = MultipointQualityBadge.Unknown, Text = "Add samples to calculate" };
    public int ActiveSampleCount { get; init; }
    public int ExcludedSampleCount { get; init; }
    public int FlaggedSampleCount { get; init; }
}
