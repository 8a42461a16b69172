/*
 * An immutable row for one item inside a block popup, carrying preformatted timing text and a
 * status brush; ToString shows the name.
 */
namespace BrariTecRadioStudio.Models;

public sealed class PopupBlockItemRow
{
    public required int Index { get; init; }
    public required string DisplayName { get; init; }
    public required string FilePath { get; init; }
    public required string DurationText { get; init; }
    public required string StatusText { get; init; }
    public required System.Windows.Media.Brush StatusBrush { get; init; }
    public required string OffsetText { get; init; }
    public required string RealStartText { get; init; }

    public override string ToString() => DisplayName;
}
