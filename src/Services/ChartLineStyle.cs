/*
 * The dash style of a chart series line, stored by name in the chart display settings.
 */
namespace BriveRen.Services;

public enum ChartLineStyle
{
    Solid,
    Dashed
}
