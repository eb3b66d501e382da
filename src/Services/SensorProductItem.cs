/*
 * Describes one selectable sensor product entry by index and name.
 */
namespace BriveRen.Services;

public sealed class SensorProductItem
{
    public const int AddNewProductIndex = -1;

    public required int Index { get; init; }
    public required string Name { get; init; }

    public string DisplayName => Name;

    /// <summary>
    /// True only for the -1 sentinel entry, not a real product.
    /// </summary>
    public bool IsAddNewAction => Index == AddNewProductIndex;
}
