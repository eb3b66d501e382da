/*
 * A sensor's display metadata as SensorMetadataLoader.LoadAsync reads it, and the alarm limits of
 * one measurement of the selected product.
 */
namespace BriveRen.Services;

public sealed class SensorDisplayMetadata
{
    public IReadOnlyList<SensorProductItem> Products { get; init; } = [];
    public int SelectedProductIndex { get; init; }
    public bool[] EnabledMeasurements { get; init; } = [];
    public bool DryBasisEnabled { get; init; }
    public int GateMode { get; init; }
    public int OutputMode { get; init; }
    public bool DisplayStats { get; init; }
    public int DecimalPrecision { get; init; }
    public IReadOnlyList<SensorMeasurementPanel> ValuePanels { get; init; } = [];
}

public sealed class SensorAlarmLimits
{
    public float Target { get; init; }
    public float AlertLo { get; init; }
    public float AlertHi { get; init; }
    public float AlarmLo { get; init; }
    public float AlarmHi { get; init; }
    public float RangeLo { get; init; }
    public float RangeHi { get; init; }
}
