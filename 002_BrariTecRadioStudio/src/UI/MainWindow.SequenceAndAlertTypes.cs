/*
 * Declares two private state enums nested in MainWindow, a settable record of one ad block run,
 * and a static builder that composes operator alert banners from the owner's resources.
 * OperatorAlertView.Build lays out a DockPanel from right to left in insertion order: close
 * button, secondary action, primary action, then an icon docked left, with the message text added
 * last so it fills the rest. Whether the level is Critical decides the fill, foreground, font
 * weight and border thickness throughout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    private enum AiEnergyLevel
    {
        Low,
        Medium,
        High
    }

    private enum StreamHealth
    {
        Offline,
        Connecting,
        Online,
        Fault,
        /// <summary>The encoder answers and no stream session runs: the stream is switched off.</summary>
        Disabled
    }
}

/// <summary>
/// Describes one triggered ad block run: the identity fields are init-only, and the skipped and
/// played counters and first play time stay settable so they can be updated while the block runs.
/// </summary>
internal sealed class AdSequenceContext
{
    public string BlockName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the local clock at the moment the object is created, unless an initializer sets
    /// it.
    /// </summary>
    public DateTime TriggeredAt { get; init; } = DateTime.Now;

    public Guid? BlockId { get; init; }

    public DateTime? SlotAt { get; init; }

    public bool FromScheduler { get; init; }

    public int SkippedCount { get; set; }

    public int PlayedCount { get; set; }

    public DateTime? FirstPlayedAt { get; set; }
}

internal static class OperatorAlertView
{
    public static FrameworkElement Build(FrameworkElement owner, OperatorAlertLevel level, string text, string actionText, Action action, string secondaryActionText, Action secondaryAction, Action close)
    {
        // Critical alerts get the BrariTecFill background, OnFill foregrounds, bold text and a
        // 1-pixel border; all other levels get Elevated, Text, semi-bold and a 2-pixel border.
        var critical = level == OperatorAlertLevel.Critical;
        // Critical alerts use the "BrariTec" brush, Warning uses "Warn", and every other level falls
        // back to "Info".
        var stripe = (Brush)owner.FindResource(level == OperatorAlertLevel.Critical ? "BrariTec" : level == OperatorAlertLevel.Warning ? "Warn" : "Info");
        var dock = new DockPanel { LastChildFill = true };
        // The close button is added only when a close callback exists, so without one the banner
        // has no dismiss control of its own.
        if (close is not null)
        {
            var closeButton = new Button { Style = (Style)owner.FindResource("Ui.Button.Icon"), Content = "\uE711", Width = 30, Height = 30, Margin = new Thickness(8, 0, 0, 0), ToolTip = LanguageManager.T("Sakrij upozorenje"), VerticalAlignment = VerticalAlignment.Center };
            if (critical) closeButton.Foreground = (Brush)owner.FindResource("OnFill");
            closeButton.Click += (_, _) => close();
            DockPanel.SetDock(closeButton, Dock.Right);
            dock.Children.Add(closeButton);
        }
        // Each right-docked child sits left of the one before it, so the secondary button lands
        // beside the close button and the primary one to its left.
        AddButton(owner, dock, secondaryActionText, secondaryAction, false, critical);
        AddButton(owner, dock, actionText, action, true, critical);
        // Info level uses one glyph and every other level another; on critical alerts the icon
        // switches to OnFill so it stays readable on the fill.
        var icon = new TextBlock { Text = level == OperatorAlertLevel.Info ? "\uE946" : "\uE7BA", FontFamily = (FontFamily)owner.FindResource("Font.Icon"), FontSize = 20, Foreground = critical ? (Brush)owner.FindResource("OnFill") : stripe, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        // Added last so LastChildFill gives the message all remaining width, where it wraps.
        dock.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = critical ? FontWeights.Bold : FontWeights.SemiBold, Foreground = (Brush)owner.FindResource(critical ? "OnFill" : "Text"), VerticalAlignment = VerticalAlignment.Center });

        return new Border
        {
            Background = critical ? (Brush)owner.FindResource("BrariTecFill") : (Brush)owner.FindResource("Elevated"),
            BorderBrush = stripe,
            BorderThickness = new Thickness(critical ? 1 : 2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 10, 10, 10),
            Margin = new Thickness(0, 0, 0, 6),
            MinWidth = 560,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .55, Color = Colors.Black },
            Child = dock
        };
    }

    /// <summary>
    /// Overflow line showing how many alerts were not rendered, formatted with count through
    /// LanguageManager.F.
    /// </summary>
    public static FrameworkElement More(FrameworkElement owner, int count) => new TextBlock { Text = LanguageManager.F("+ još {0} upozorenja", count), Foreground = (Brush)owner.FindResource("Text2"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };

    private static void AddButton(FrameworkElement owner, DockPanel dock, string text, Action action, bool primary, bool critical)
    {
        // A button needs both visible text and a callback; a missing one silently drops the
        // button.
        if (string.IsNullOrWhiteSpace(text) || action is null) return;
        // The primary style is used only outside critical alerts; a critical primary button takes
        // the small style and is recoloured below.
        var b = new Button { Style = (Style)owner.FindResource(primary && !critical ? "Ui.Button.Primary" : "Ui.Button.Small"), Content = text, Height = 32, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Inverts the critical colours (OnFill background, BrariTecFill text) so the main action
        // stands out against the critical fill.
        if (critical && primary)
        {
            b.Background = (Brush)owner.FindResource("OnFill");
            b.Foreground = (Brush)owner.FindResource("BrariTecFill");
            b.FontWeight = FontWeights.Bold;
        }
        b.Click += (_, _) => action();
        DockPanel.SetDock(b, Dock.Right);
        dock.Children.Add(b);
    }
}
