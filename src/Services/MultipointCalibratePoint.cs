/*
 * Pairs a lab value with a sensor reading, with an exclusion flag.
 */
namespace BriveRen.Services;

public sealed class MultipointCalibratePoint
{
    public double Lab { get; init; }
    public double Sensor { get; init; }
    public bool Excluded { get; init; }
}
