namespace BriveRen.Services;

/// <summary>
/// Holds one row's outlier result: its flag, percent and residual, plus optional prediction and
/// test statistics and a tooltip text.
/// </summary>
public sealed class MultipointOutlierStat
{
    public MultipointOutlierFlag Flag { get; init; }
    public double Pct { get; init; }
    public double Residual { get; init; }
    public double? Predicted { get; init; }
    /// <summary>Standard error of prediction for this sample.</summary>
    public double? SePred { get; init; }
    public double? T { get; init; }
    public double? RawPValue { get; init; }
    /// <summary>
    /// Kept next to the raw p-value, so both the corrected and uncorrected values are available.
    /// </summary>
    public double? CorrectedPValue { get; init; }
    public int? Df { get; init; }
    public int? ActiveSampleCount { get; init; }
    /// <summary>
    /// Empty by default, so a row without a tooltip never holds null.
    /// </summary>
    public string Tooltip { get; init; } = string.Empty;
}
