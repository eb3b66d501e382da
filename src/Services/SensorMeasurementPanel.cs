/*
 * Init-only description of one measurement's display panel: its index, name, units, title, value
 * text, alarm limits, and visibility and dry-basis flags.
 */
namespace BriveRen.Services;

public sealed class SensorMeasurementPanel
{
    public int MeasurementIndex { get; init; }
    public string MeasurementName { get; init; } = string.Empty;
    public string Units { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Shows a dash until a formatted value is supplied.
    /// </summary>
    public string ValueText { get; init; } = "—";
    public SensorAlarmLimits Limits { get; init; }
    public bool IsVisible { get; init; }
    public bool DryBasisEnabled { get; init; }
}
