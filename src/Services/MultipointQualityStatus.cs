/*
 * Pairs a quality badge with its display text; the text defaults to empty.
 */
namespace BriveRen.Services;

public sealed class MultipointQualityStatus
{
    public MultipointQualityBadge Badge { get; init; }
    public string Text { get; init; } = string.Empty;
}
