namespace BriveRen.Services;

public static class SensorLogStatistics
{
    /// <summary>
    /// The statistics are computed on a sorted copy, while Values keeps the caller's list in its
    /// original order.
    /// </summary>
    public static SensorLogSeries BuildSeries(string name, string units, IReadOnlyList<double> values)
    {
        // An empty list returns zero for every statistic instead of failing on sorted[0].
        if (values.Count == 0)
        {
            return new SensorLogSeries
            {
                Name = name,
                Units = units,
                Values = values,
                Count = 0
            };
        }

        var sorted = values.OrderBy(v => v).ToArray();
        var count = sorted.Length;
        var min = sorted[0];
        var max = sorted[^1];
        var mean = sorted.Average();
        var median = Percentile(sorted, 50);
        var quartile1 = Percentile(sorted, 25);
        var quartile3 = Percentile(sorted, 75);
        var p5 = Percentile(sorted, 5);
        var p95 = Percentile(sorted, 95);
        var sumSquares = sorted.Sum(v => (v - mean) * (v - mean));
        // Sample variance with the n − 1 divisor; a single value gives zero.
        var variance = count > 1 ? sumSquares / (count - 1) : 0;
        var stdDev = Math.Sqrt(variance);
        var stdError = count > 0 ? stdDev / Math.Sqrt(count) : 0;
        // RSD is reported as zero when the mean is near zero, to avoid dividing by it.
        var rsdPercent = Math.Abs(mean) > 1e-12 ? 100 * stdDev / Math.Abs(mean) : 0;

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
            RsdPercent = rsdPercent,
            Percentile5 = p5,
            Quartile1 = quartile1,
            Quartile3 = quartile3,
            Percentile95 = p95
        };
    }

    /// <summary>
    /// Linear interpolation between the closest ranks; for example, the 25th percentile of [10, 20,
    /// 30, 40] has rank 0.75, which gives 10 + 10 × 0.75 = 17.5.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedAscending, double percentile)
    {
        if (sortedAscending.Count == 0)
            return 0;
        if (sortedAscending.Count == 1)
            return sortedAscending[0];

        // The percentile is clamped to 0–100 so the index always stays inside the list.
        var rank = Math.Clamp(percentile, 0, 100) / 100 * (sortedAscending.Count - 1);
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);
        if (lowerIndex == upperIndex)
            return sortedAscending[lowerIndex];

        var weight = rank - lowerIndex;
        return sortedAscending[lowerIndex] + (sortedAscending[upperIndex] - sortedAscending[lowerIndex]) * weight;
    }
}
