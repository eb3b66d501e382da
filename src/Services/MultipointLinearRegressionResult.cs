/*
 * Holds the slope, intercept, R2, standard error and point count of a linear fit.
 */
namespace BriveRen.Services;

public sealed class MultipointLinearRegressionResult
{
    public double Slope { get; init; }
    public double Intercept { get; init; }
    public double R2 { get; init; }
    public double StdError { get; init; }
    public int Count { get; init; }
}
