/*
 * An immutable block row for a popup list, identified by Guid, with preformatted status and
 * countdown text; HasIntro and Count are optional and default to false and 0.
 */
using System;

namespace BrariTecRadioStudio.Models
{
    public sealed class PopupBlockRow
    {
        public required Guid Id { get; init; }
        public required string Name { get; init; }
        public required string StatusText { get; init; }
        public required string DurationText { get; init; }
        public required string StatusDot { get; init; }
        public required string NextStartText { get; init; }
        public required string CountdownText { get; init; }
        public required System.Windows.Media.Brush CountdownBrush { get; init; }
        public bool HasIntro { get; init; }
        public int Count { get; init; }

        public override string ToString() => Name;
    }
}
