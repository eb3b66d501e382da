/*
 * Data types for multipoint calibration: lab and sensor reading pairs that can be excluded, a
 * least-squares fit summary, per-row outlier statistics, a quality badge, statistics for excluded
 * samples, and a result that bundles these with the proposed span and zero and the sample counts.
 * Every property is init-only, so each object is filled in once when it is built.
 */
using System;
using System.Collections.Generic;
using BriveRen.Pages;

namespace BriveRen.Services;

/// <summary>
/// A single lab ↔ sensor measurement pair.
/// </summary>
public sealed class MultipointCalibratePoint
{
    public double Lab      { get; init; }
    public double Sensor   { get; init; }
    /// <summary>True when the operator has excluded this row from regression.</summary>
    public bool   Excluded { get; init; }
}

/// <summary>Result of a least-squares linear regression over calibrate points.</summary>
public sealed class MultipointLinearRegressionResult
{
    /// <summary>Slope of the best-fit line.</summary>
    public double Slope     { get; init; }
    /// <summary>Y-intercept of the best-fit line.</summary>
    public double Intercept { get; init; }
    /// <summary>Coefficient of determination (0–1); higher is better.</summary>
    public double R2        { get; init; }
    /// <summary>
    /// Standard error of the regression estimate (residual standard error).
    /// </summary>
    public double StdError  { get; init; }
    /// <summary>Number of active (non-excluded) calibrate points used.</summary>
    public int    Count     { get; init; }
}

/// <summary>
/// The nullable members can be left unset, so a row can carry just a flag, tooltip, percentage and
/// residual without any prediction statistics.
/// </summary>
public sealed class MultipointOutlierStat
{
    public MultipointOutlierFlag Flag { get; init; }
    public string Tooltip { get; init; } = string.Empty;
    public double Pct { get; init; }
    public double Residual { get; init; }
    public double? Predicted { get; init; }
    public double? SePred { get; init; }
    public double? T { get; init; }
    public double? RawPValue { get; init; }
    public double? CorrectedPValue { get; init; }
    public int? Df { get; init; }
    public int? ActiveSampleCount { get; init; }
}

public sealed class MultipointQualityStatus
{
    public MultipointQualityBadge Badge { get; init; }
    public string Text { get; init; } = string.Empty;
}

/// <summary>
/// Every member is nullable, so any statistic that was not produced stays null instead of reading
/// as zero.
/// </summary>
public sealed class MultipointExcludedSampleAnalysis
{
    public double? Predicted { get; init; }
    public double? Residual { get; init; }
    public double? SePred { get; init; }
    public double? T { get; init; }
    public double? PValue { get; init; }
    public int? DegreesOfFreedom { get; init; }
}

/// <summary>
/// Result from evaluating a set of calibrate points.
/// </summary>
public sealed class MultipointCalibrationComputeResult
{
    /// <summary>Least-squares fit over active (non-excluded) calibrate points.</summary>
    public MultipointLinearRegressionResult Regression { get; init; } = null!;

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<MultipointOutlierStat> RowStats { get; init; } = Array.Empty<MultipointOutlierStat>();

    /// <summary>
    /// A result built without samples still shows a status: the badge is Unknown and the text
    /// prompts for samples.
    /// </summary>
    public MultipointQualityStatus Quality { get; init; } = new()
    {
        Badge = MultipointQualityBadge.Unknown,
        Text = "Add samples to calculate"
    };

    /// <summary>
    /// NewSpan and NewZero stay null unless the computation sets them.
    /// </summary>
    public double? NewSpan { get; init; }
    public double? NewZero { get; init; }

    public string? OutlierNote { get; init; }
    public int ActiveSampleCount { get; init; }
    public int ExcludedSampleCount { get; init; }
    public int FlaggedSampleCount { get; init; }
}
