/*
 * Row models that WPF item templates bind to, one for ad campaigns, one for blocks and one for
 * items inside a block. Each row holds text, brushes and glyphs already formatted for display, set
 * once through init accessors. The computed Visibility properties collapse an element whose
 * backing text is empty, so templates need no converter for those cases.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Status keeps the raw AdCampaignStatus next to the formatted StatusText and brushes, so code can
/// filter or sort by state without parsing display text.
/// </summary>
internal sealed class WsCampaignRow
{
    public Guid Id { get; init; }
    public string IndexText { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Client { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public Brush CategoryBrush { get; init; } = Brushes.Gray;
    /// <summary>
    /// IsNullOrWhiteSpace hides a category made only of spaces, unlike ProblemVisibility, which
    /// still shows a whitespace-only ProblemText.
    /// </summary>
    public Visibility CategoryVisibility => string.IsNullOrWhiteSpace(Category) ? Visibility.Collapsed : Visibility.Visible;
    public string PeriodText { get; init; } = string.Empty;
    public string LimitText { get; init; } = string.Empty;
    public string DurationText { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public Brush StatusFill { get; init; } = Brushes.Transparent;
    public Brush StatusTextBrush { get; init; } = Brushes.White;
    public ImageSource? Logo { get; init; }
    public string Initials { get; init; } = string.Empty;
    public AdCampaignStatus Status { get; init; }
    public string ProblemText { get; init; } = string.Empty;
    public Visibility ProblemVisibility => string.IsNullOrEmpty(ProblemText) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Tests the same condition as ProblemVisibility, giving code a boolean form and bindings a
    /// Visibility form.
    /// </summary>
    public bool HasProblem => !string.IsNullOrEmpty(ProblemText);
    public bool Removed { get; init; }
    public string Tooltip { get; init; } = string.Empty;
    public string AudioPath { get; init; } = string.Empty;
    public string SearchText { get; init; } = string.Empty;
    public string TotalText { get; init; } = string.Empty;
    public string LastText { get; init; } = string.Empty;
    public string ArchiveSub { get; init; } = string.Empty;
}

/// <summary>
/// StatusBrush defaults to gray when the code building the row sets no status.
/// </summary>
internal sealed class WsBlockRow
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string DurationText { get; init; } = string.Empty;
    public string NextText { get; init; } = string.Empty;
    public Brush StatusBrush { get; init; } = Brushes.Gray;
    public string Tooltip { get; init; } = string.Empty;
}

/// <summary>
/// CampaignId is nullable, so an item row can exist without any campaign id.
/// </summary>
internal sealed class WsItemRow
{
    public int Index { get; init; }
    public string IndexText { get; init; } = string.Empty;
    public string HandleGlyph { get; init; } = string.Empty;
    public string TypeText { get; init; } = string.Empty;
    public string TypeGlyph { get; init; } = string.Empty;
    public Brush TypeFill { get; init; } = Brushes.Transparent;
    public bool IsIntro { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Sub { get; init; } = string.Empty;
    /// <summary>
    /// This and StateVisibility collapse the subtitle and the state icon when their text is empty;
    /// a whitespace-only value still counts as visible.
    /// </summary>
    public Visibility SubVisibility => string.IsNullOrEmpty(Sub) ? Visibility.Collapsed : Visibility.Visible;
    public string DurationText { get; init; } = string.Empty;
    public string StateGlyph { get; init; } = string.Empty;
    public Brush StateBrush { get; init; } = Brushes.Gray;
    public string StateTooltip { get; init; } = string.Empty;
    public Visibility StateVisibility => string.IsNullOrEmpty(StateGlyph) ? Visibility.Collapsed : Visibility.Visible;
    public string LockGlyph { get; init; } = string.Empty;
    public string Tooltip { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public Guid? CampaignId { get; init; }
}
