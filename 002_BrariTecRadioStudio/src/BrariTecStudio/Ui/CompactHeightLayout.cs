/*
 * Adapts a grid of at least three rows to its height. Attach sets the top and bottom row heights
 * on every load and resize, and picks one of three density levels, where 0 is the roomiest and 2
 * the tightest. When the level changes, SetLevel looks up named elements and resizes, hides or
 * rearranges them, skipping any name that isn't found. The current level lives in a local captured
 * by the handler, so SetLevel runs only on transitions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrariTecStudio.Ui;

/// <summary>
/// 表示領域の高さに合わせて、操作列や情報パネルを段階的に圧縮する。
/// 領域が余るときは情報を増やして戻す。
/// </summary>
public static class CompactHeightLayout
{
    /// <summary>
    /// Pixel heights for the rows: the Full values apply at the roomiest level, the Compact and Min
    /// values at the tightest.
    /// </summary>
    private const double TopFull = 306;
    private const double TopCompact = 268;
    private const double BottomFull = 272;
    private const double BottomMin = 196;
    private const double MiddleFull = 300;
    private const double MiddleCompact = 244;

    public static void Attach(Grid content)
    {
        // Rows 0 to 2 are indexed below, so a grid with fewer rows is left unchanged.
        if (content.RowDefinitions.Count < 3)
        {
            return;
        }

        // -1 matches no level, so the first Apply always calls SetLevel.
        int level = -1;
        void Apply()
        {
            double available = content.ActualHeight;
            // Before layout the height is zero, so nothing changes until a real height exists.
            if (available <= 0)
            {
                return;
            }

            // free is the height left below a full top row: a height of 1000 gives 694, level 0;
            // 800 gives 494, level 1; 700 gives 394, level 2.
            double free = available - TopFull;
            int next = free >= 572 ? 0 : (free >= 440 ? 1 : 2);
            // At level 1 the bottom row gets what is left after a compact middle, clamped to
            // 196–272: free 494 gives 494 − 244 = 250.
            double bottom = next switch
            {
                1 => Math.Clamp(free - MiddleCompact, BottomMin, BottomFull),
                0 => BottomFull,
                _ => BottomMin
            };
            double top = next == 2 ? TopCompact : TopFull;

            // Rows are reassigned only when they differ by more than half a pixel, so repeated
            // size events with the same result don't rewrite them.
            if (Math.Abs(content.RowDefinitions[0].Height.Value - top) > 0.5)
            {
                content.RowDefinitions[0].Height = new GridLength(top);
            }
            if (Math.Abs(content.RowDefinitions[2].Height.Value - bottom) > 0.5)
            {
                content.RowDefinitions[2].Height = new GridLength(bottom);
            }

            // Only the roomiest level guarantees the middle row 180 pixels.
            content.RowDefinitions[1].MinHeight = next == 0 ? 180 : 0;

            if (next != level)
            {
                level = next;
                SetLevel(content, next);
            }
        }

        // Loaded covers the first pass and SizeChanged every resize after it.
        content.SizeChanged += (_, _) => Apply();
        content.Loaded += (_, _) => Apply();
    }

    private static void SetLevel(FrameworkElement root, int level)
    {
        // F finds an element by its XAML name and yields null when it is missing or of another
        // type; H sets a height only when the name resolves.
        T? F<T>(string name) where T : class => root.FindName(name) as T;
        void H(string name, double value)
        {
            if (F<FrameworkElement>(name) is { } element)
            {
                element.Height = value;
            }
        }

        // The tightest level shrinks decks, buttons and the braritec panel and hides secondary
        // texts.
        bool tightest = level == 2;

        // The cartwall keeps 12 cells at every level, trading rows for columns: 6×2, 4×3, 3×4.
        if (F<UniformGrid>("CartwallGrid") is { } grid)
        {
            (int rows, int cols) = level switch
            {
                0 => (6, 2),
                1 => (4, 3),
                _ => (3, 4)
            };
            grid.Rows = rows;
            grid.Columns = cols;
        }

        H("TimeAnnounceButton", level switch
        {
            0 => 42,
            1 => 32,
            _ => 28
        });

        if (F<FrameworkElement>("MasksHeader") is { } cartHeader)
        {
            cartHeader.Visibility = level > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        H("StopBroadcastButton", tightest ? 32 : 38);

        if (F<Border>("BrariTecTab") is { } braritecTab)
        {
            braritecTab.Padding = tightest ? new Thickness(22, 4, 22, 5) : new Thickness(26, 6, 26, 8);
        }

        // Both decks get the same sizes; names are built as, for example, DeckAPlayButton or
        // WaveformB.
        foreach (string side in new[] { "A", "B" })
        {
            if (F<FrameworkElement>($"Deck{side}Art") is { } art)
            {
                art.Width = tightest ? 76 : 104;
                art.Height = tightest ? 76 : 104;
            }
            H($"Waveform{side}", tightest ? 28 : 38);
            foreach (string button in new[] { "Play", "Stop", "Next" })
            {
                H($"Deck{side}{button}Button", tightest ? 36 : 44);
            }
        }

        if (F<TextBlock>("BrariTecRemainingText") is { } remaining)
        {
            remaining.FontSize = tightest ? 32 : 38;
        }

        // Only the first row of the panel's inner grid is resized.
        if (F<Border>("BrariTecPanel") is { } braritec && braritec.Child is Grid braritecGrid)
        {
            if (braritecGrid.RowDefinitions.Count > 0)
            {
                braritecGrid.RowDefinitions[0].Height = new GridLength(tightest ? 38 : 46);
            }
        }

        H("AirSwitchButton", tightest ? 28 : 32);

        foreach (string name in new[] { "BrariTecElapsedText", "BrariTecSwitchCaption" })
        {
            if (F<UIElement>(name) is { } element)
            {
                element.Visibility = tightest ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        foreach (string name in new[] { "SwitchAfterCurrentRadio", "SwitchNowRadio" })
        {
            H(name, tightest ? 24 : 28);
        }
        H("SwitchFadeRadio", tightest ? 28 : 32);
        H("SwitchCutRadio", tightest ? 28 : 32);

        // extra hides secondary information at levels 1 and 2, while the changes tied to tightest
        // apply only at level 2.
        Visibility extra = level > 0 ? Visibility.Collapsed : Visibility.Visible;

        if (F<Grid>("EncoderInfoGrid") is { } infoGrid)
        {
            // Encoder info rows from index 3 on are hidden and set to zero height; at level 0 they
            // return to 19 pixels.
            foreach (UIElement child in infoGrid.Children.OfType<UIElement>().Where(
                c => Grid.GetRow(c) >= 3))
            {
                child.Visibility = extra;
            }
            for (int row = 3; row < infoGrid.RowDefinitions.Count; row++)
            {
                infoGrid.RowDefinitions[row].Height = new GridLength(level > 0 ? 0 : 19);
            }
        }

        // Goes two parents up from ListenersBigText and toggles that panel's first child, but only
        // when the panel has more than one child.
        if (F<FrameworkElement>("ListenersBigText") is { } big
            && big.Parent is FrameworkElement bigParent
            && bigParent.Parent is Panel bigPanel && bigPanel.Children.Count > 1)
        {
            bigPanel.Children[0].Visibility = tightest ? Visibility.Collapsed : Visibility.Visible;
        }

        foreach (string name in new[] { "ProcessorAirButtons", "MicDeviceCombo", "LineInStatusText" })
        {
            if (F<UIElement>(name) is { } element)
            {
                element.Visibility = extra;
            }
        }
    }
}
