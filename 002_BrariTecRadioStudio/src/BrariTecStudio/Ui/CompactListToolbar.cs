/*
 * Folds a DockPanel header's toolbar buttons to icons when the toolbar and title don't fit side by
 * side. Attach expects the toolbar panel as the first child and the title panel as the last, and
 * re-checks on every LayoutUpdated. Buttons are rewritten only when the compact state flips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrariTecStudio.Ui;

/// <summary>
/// 一覧の見出しツールバーを、表示幅に合わせて圧縮する。
/// 文言が収まらないときはボタンのラベルを隠してアイコンへ畳む。
/// </summary>
public static class CompactListToolbar
{
    public static void Attach(DockPanel header)
    {
        if (header.Children.Count < 2
            || header.Children[0] is not Panel toolbar
            || header.Children[^1] is not Panel title)
        {
            return;
        }

        Style? glyphStyle = header.TryFindResource("Ui.Glyph") as Style;
        var glyphMargins = new Dictionary<TextBlock, Thickness>();
        double fullToolbarWidth = 0;
        // null means undecided, so the first layout pass always applies a state.
        bool? compact = null;
        header.LayoutUpdated += (_, _) =>
        {
            if (header.ActualWidth <= 0)
            {
                return;
            }

            // The full width is measured only while expanded; once compact, the toolbar's desired
            // width shrinks, and using it would flip the state straight back.
            if (compact != true)
            {
                fullToolbarWidth = toolbar.DesiredSize.Width;
            }
            // The title panel's last child is left out of the sum, and hidden children don't
            // count.
            double titleWidth = title.Children.OfType<FrameworkElement>().Take(title.Children.Count - 1)
                .Where(c => c.Visibility == Visibility.Visible)
                .Sum(c => c.DesiredSize.Width);
            // Example: toolbar 300 plus title 250 plus 40 is 590, so the toolbar goes compact when
            // the header is narrower than 590.
            bool next = fullToolbarWidth + titleWidth + 40 > header.ActualWidth;
            if (next == compact)
            {
                return;
            }
            compact = next;

            foreach (Button button in toolbar.Children.OfType<Button>())
            {
                if (button.Content is not Panel content)
                {
                    continue;
                }
                foreach (TextBlock child in content.Children.OfType<TextBlock>())
                {
                    // Glyph texts keep showing but lose their margin; the first margin seen is
                    // stored so it can be restored.
                    if (glyphStyle is not null && child.Style == glyphStyle)
                    {
                        if (!glyphMargins.ContainsKey(child))
                        {
                            glyphMargins[child] = child.Margin;
                        }
                        child.Margin = next ? new Thickness(0) : glyphMargins[child];
                    }
                    else if (child.Tag as string != "NoLabel")
                    {
                        child.Visibility = next ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
            }
        };
    }
}
