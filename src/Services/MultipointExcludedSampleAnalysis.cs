/*
 * Holds statistics for one excluded sample; each value is nullable, so it can stay unset.
 */
namespace BriveRen.Services;

public sealed class MultipointExcludedSampleAnalysis
{
    public double? Predicted { get; init; }
    public double? Residual { get; init; }
    public double? SePred { get; init; }
    public double? T { get; init; }
    public double? PValue { get; init; }
    public int? DegreesOfFreedom { get; init; }
}
