/*
 * Builds display-only row models and helpers for the weekly ad schedule views. WsPickerRow derives
 * its texts, brushes and add state from a campaign plus the caller's reason tuple and flags. The
 * slot, log and check rows are init-only property bags filled by their callers. WsImages gives
 * those views a small thumbnail or an initials fallback. The computed properties read other
 * properties on each get and store nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrariTecRadioStudio.Services.Ads;

#nullable enable

namespace BrariTecRadioStudio.UI
{
    internal sealed class WsPickerRow
    {
        /// <summary>
        /// A campaign in the block's picker: an error among the reasons, or being in the block
        /// already, keeps it out; a category the block already has is only shown.
        /// </summary>
        public WsPickerRow(AdCampaign campaign, (string Text, Brush Brush, bool Blocking) reasons, bool categoryUsed, bool inBlock)
        {
            Id = campaign.Id;
            Name = campaign.DisplayName;
            Client = campaign.Client;
            Category = campaign.Category;
            // Empty or whitespace parts are dropped before joining, so client "Acme" with category
            // "Food" gives "Acme · Food", and client "Acme" with a blank category gives just
            // "Acme".
            Sub = string.Join(" · ", new[] { campaign.Client, campaign.Category }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // A zero or negative length shows a dash instead of a formatted duration.
            DurationText = campaign.DurationSeconds > 0 ? AdText.Duration(TimeSpan.FromSeconds(campaign.DurationSeconds)) : "—";
            // Only one reason is shown, in this priority: already in the block, then the caller's
            // reason text, then the category note, else empty. The caller's text is read with
            // Length, so it must not be null.
            ReasonText = inBlock ? LanguageManager.T("Već je u bloku")
                : reasons.Text.Length > 0 ? reasons.Text
                : categoryUsed ? LanguageManager.T("Kategorija je već u bloku") : string.Empty;
            ReasonBrush = reasons.Brush;
            // The category note never blocks adding; only being in the block or a blocking reason
            // does.
            CanAdd = !inBlock && !reasons.Blocking;
            Tooltip = campaign.AudioPath;
        }

        public Guid    Id               { get; init; }
        public string  Name             { get; init; } = string.Empty;
        public string  Sub              { get; init; } = string.Empty;
        public string  Client           { get; init; } = string.Empty;
        public string  Category         { get; init; } = string.Empty;
        public string  DurationText     { get; init; } = string.Empty;
        public string  StatusText       { get; init; } = string.Empty;
        public Brush   StatusFill       { get; init; } = Brushes.Transparent;
        public Brush   StatusTextBrush  { get; init; } = Brushes.White;
        public string  ReasonText       { get; init; } = string.Empty;
        public Brush   ReasonBrush      { get; init; } = Brushes.Gray;
        /// <summary>
        /// Hides the reason line whenever no reason text was chosen.
        /// </summary>
        public Visibility ReasonVisibility => string.IsNullOrEmpty(ReasonText) ? Visibility.Collapsed : Visibility.Visible;
        public bool    CanAdd           { get; init; }
        /// <summary>
        /// Rows that cannot be added are drawn at half opacity.
        /// </summary>
        public double  RowOpacity       => CanAdd ? 1.0 : 0.5;
        public string  Tooltip          { get; init; } = string.Empty;
        public string  SearchText       { get; init; } = string.Empty;
    }

    internal sealed class WsSlotRow
    {
        public DateTime At { get; init; }
        public Guid     BlockId { get; init; }
        /// <summary>
        /// Declared non-null but with no value set here, so creators must always set it.
        /// </summary>
        public AdDaySlot Slot   { get; init; } = null!;
        public string   TimeText        { get; init; } = string.Empty;
        public Brush    TimeBrush       { get; init; } = Brushes.White;
        public Brush    BarBrush        { get; init; } = Brushes.Gray;
        public string   BlockName       { get; init; } = string.Empty;
        public string   SubText         { get; init; } = string.Empty;
        public Brush    SubBrush        { get; init; } = Brushes.Gray;
        public string   DurationText    { get; init; } = string.Empty;
        public string   StatusText      { get; init; } = string.Empty;
        public string   StatusGlyph     { get; init; } = string.Empty;
        public Brush    StatusBrush     { get; init; } = Brushes.Gray;
        public Brush    StatusFill      { get; init; } = Brushes.Transparent;
        public string   Tooltip         { get; init; } = string.Empty;
    }

    internal sealed class WsLogRow
    {
        public string   TimeText        { get; init; } = string.Empty;
        public string   Text            { get; init; } = string.Empty;
        public Brush    Brush           { get; init; } = Brushes.Gray;
        public Brush    TextBrush       { get; init; } = Brushes.White;
        public string   Detail          { get; init; } = string.Empty;
        /// <summary>
        /// The detail line shows only when Detail has text.
        /// </summary>
        public Visibility DetailVisibility => string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible;
        public Guid?    BlockId         { get; init; }
        public Guid?    CampaignId      { get; init; }
    }

    internal sealed class WsCheckLine
    {
        public string Glyph { get; init; } = string.Empty;
        public Brush  Brush { get; init; } = Brushes.Gray;
        public string Label { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
    }

    internal static class WsImages
    {
        /// <summary>
        /// Returns null for a blank path, a missing file or any load failure, so callers can fall
        /// back to Initials.
        /// </summary>
        public static ImageSource? TryLoad(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 160 pixels wide, and the height scales to match, which keeps memory
                // small for thumbnails.
                bmp.DecodePixelWidth = 160;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                // Freezing makes the bitmap read-only so it can be used from threads other than
                // the one that created it.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits on space, hyphen, underscore and dot. "news-top hits" gives "NT", "radio" gives
        /// "RA", "a" gives "A", and null or only separators give "?".
        /// </summary>
        public static string Initials(string? text)
        {
            var parts = (text ?? string.Empty).Split(new[] { ' ', '-', '_', '.' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            if (parts.Length == 1) return parts[0].Length >= 2 ? parts[0][..2].ToUpperInvariant() : parts[0].ToUpperInvariant();
            // Only the first two parts count, one letter each.
            return (parts[0][..1] + parts[1][..1]).ToUpperInvariant();
        }
    }
}
