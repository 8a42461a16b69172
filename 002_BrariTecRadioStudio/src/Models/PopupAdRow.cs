/*
 * An immutable display row for an ad popup list. All values are preformatted text and brushes set
 * at creation; ToString returns the display name.
 */
namespace BrariTecRadioStudio.Models;

public sealed class PopupAdRow
{
    public required int Index { get; init; }
    public required string DisplayName { get; init; }
    public required string FilePath { get; init; }
    public required string DurationText { get; init; }
    public required string StatusText { get; init; }
    public required string NextPlayText { get; init; }
    public required string CountdownText { get; init; }
    public required System.Windows.Media.Brush StatusBrush { get; init; }
    public required System.Windows.Media.Brush StatusTextBrush { get; init; }
    public required System.Windows.Media.Brush CountdownBrush { get; init; }

    public override string ToString() => DisplayName;
}
