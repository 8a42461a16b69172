/*
 * Nested types for MainWindow that hold display data: one record bundles the controls of a deck,
 * and plain row and option classes carry text and brushes ready for binding. They only store
 * values; the translated display text of the scheduler option is the one thing computed here.
 */
using BrariTecRadioStudio.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Path = System.Windows.Shapes.Path;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Groups the controls of one braritec deck, keyed by Side, so both decks can be updated by
        /// the same code.
        /// </summary>
        private sealed record DeckView(
            AirSide Side,
            Border Panel,
            Border Badge,
            Path BadgeIcon,
            TextBlock BadgeText,
            TextBlock Source,
            Path ArtIcon,
            TextBlock ArtGlyph,
            Border TypeBadge,
            TextBlock TypeText,
            TextBlock Artist,
            TextBlock Title,
            TextBlock Format,
            TextBlock ActionGlyph,
            TextBlock ActionText,
            Button ActionButton,
            Grid Wave,
            Path WaveRest,
            Path WavePlayed,
            Border WaveFill,
            Rectangle WaveKnob,
            Run Elapsed,
            Run Total,
            Button PlayButton,
            TextBlock PlayGlyph,
            Button StopButton,
            Button NextButton,
            TextBlock NextLabel,
            TextBlock NextText,
            Border ListAirBadge,
            TextBlock ListAirBadgeText,
            Border Art,
            TextBlock ArtLetter);

        /// <summary>
        /// Positional record, so each field is fixed at construction and two rows compare by their
        /// field values rather than by reference.
        /// </summary>
        internal sealed record EncoderProfileRow(string Name, string Detail, string State, Brush StateBrush, string Error);

        /// <summary>
        /// Each property is required and init-only, so every row must set all of them in one object
        /// initializer and cannot change afterwards.
        /// </summary>
        private sealed class AdListRow
        {
            public required int Index { get; init; }
            public required string DisplayName { get; init; }
            public required string DurationText { get; init; }
            public required string StatusText { get; init; }
            public required string NextPlayText { get; init; }
            public required string CountdownText { get; init; }
            public required Brush StatusBrush { get; init; }
            public required Brush StatusTextBrush { get; init; }
            public required Brush CountdownBrush { get; init; }
            /// <summary>
            /// Derived from Index on each read, so Index 3 shows as "3".
            /// </summary>
            public string IndexText => Index.ToString();
        }

        /// <summary>
        /// Pairs a stable Key for the code with its translated text for display.
        /// </summary>
        private sealed class SchedulerActionOption
        {
            public SchedulerActionOption(string key)
            {
                Key = key;
                // Display is fixed here and does not follow later changes to what
                // LanguageManager.T returns.
                Display = LanguageManager.T(key);
            }

            public string Key { get; }
            public string Display { get; }
            /// <summary>
            /// Returning Display lets controls that render an item through ToString show the
            /// translated text, while Key stays available to the code.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
