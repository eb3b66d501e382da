/*
 * Sorts a copy of the readings once, then reads min, max and percentiles from it and computes the
 * mean, spread and error statistics, returning them in one series object. Percentiles interpolate
 * linearly between neighbouring sorted values. The board-row types group measurement statistics
 * under a board number and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveRen.Services;

public sealed class SensorLogBoardMeasurementStats
{
    public required string Name { get; init; }
    public required string Units { get; init; }

    public double Average { get; init; }
    public double Maximum { get; init; }
    public double Minimum { get; init; }
    public double StdDev { get; init; }
    public int Count { get; init; }
    public SensorValueColourState? Status { get; init; }
}

public sealed class SensorLogBoardRow
{
    public required int BoardNumber { get; init; }
    public required DateTime Timestamp { get; init; }
    public required IReadOnlyList<SensorLogBoardMeasurementStats> Measurements { get; init; }
}

public static class SensorLogStatistics
{
    public static SensorLogSeries BuildSeries(string name, string units, IReadOnlyList<double> values)
    {
        // Empty input returns a series with only name, units, values and a zero count set.
        if (values.Count == 0)
        {
            return new SensorLogSeries { Name = name, Units = units, Values = values, Count = 0 };
        }

        // Min, max and percentiles come from this sorted copy. The returned Values is the caller's
        // list in its original order.
        var sorted = values.OrderBy(v => v).ToArray();
        var count = sorted.Length;
        var min = sorted[0];
        var max = sorted[^1];
        var mean = sorted.Average();
        var median = Percentile(sorted, 50);
        var q1 = Percentile(sorted, 25);
        var q3 = Percentile(sorted, 75);
        var p5 = Percentile(sorted, 5);
        var p95 = Percentile(sorted, 95);
        var sumSq = sorted.Sum(v => (v - mean) * (v - mean));
        // Sample variance / stddev uses n - 1 (Bessel's correction).
        var variance = count > 1 ? sumSq / (count - 1) : 0;
        // With a single value the variance is 0, so the standard deviation and standard error are
        // also 0.
        var stdDev = Math.Sqrt(variance);
        // Standard error of the mean: stdDev / sqrt(n).
        var stdError = count > 0 ? stdDev / Math.Sqrt(count) : 0;
        // Relative spread as a percent of |mean|, so mean 50 and stdDev 2 give 4. A mean within
        // 1e-12 of zero yields 0 instead of dividing.
        var rsd = Math.Abs(mean) > 1e-12 ? 100.0 * stdDev / Math.Abs(mean) : 0;

        return new SensorLogSeries
        {
            Name = name,
            Units = units,
            Values = values,
            Count = count,
            Min = min,
            Max = max,
            Mean = mean,
            Median = median,
            StdDev = stdDev,
            Variance = variance,
            StdError = stdError,
            RsdPercent = rsd,
            Percentile5 = p5,
            Quartile1 = q1,
            Quartile3 = q3,
            Percentile95 = p95,
        };
    }

    private static double Percentile(IReadOnlyList<double> sortedAscending, double percentile)
    {
        if (sortedAscending.Count == 0) return 0;
        if (sortedAscending.Count == 1) return sortedAscending[0];

        // The rank maps 0–100 onto indices 0..n-1. With 5 values, the 25th percentile gives rank
        // 1, which is exactly sorted[1]. With 4 values, the 50th percentile gives rank 1.5,
        // halfway between sorted[1] and sorted[2].
        var rank = Math.Clamp(percentile, 0, 100) / 100.0 * (sortedAscending.Count - 1);
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        if (lower == upper) return sortedAscending[lower];
        var fraction = rank - lower;
        return sortedAscending[lower] + (sortedAscending[upper] - sortedAscending[lower]) * fraction;
    }
}
