/*
 * Renders the ads workspace window from the snapshot held in _data. Apply redraws the day summary
 * and status bar, then only the panels of the current mode: ads, blocks, or the archive. In ads
 * mode the filter combos are refilled from non-removed campaigns, the campaign list is rebuilt as
 * filtered WsCampaignRow objects, and the selected campaign is loaded into the detail editor.
 * Selection changes go through SelectCampaign, which asks whether to save, discard or stay when
 * the editor holds unsaved edits. The _suppressAdSelection flag keeps list updates made by the
 * code from re-entering that path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using WinForms = System.Windows.Forms;
using Wpf = System.Windows;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Radni prostor „Reklame i blokovi“ — tri režima jednog prozora (reklame, blokovi, log) + inspektor.
/// </summary>
public partial class AdsWorkspaceWindow : Wpf.Window
{
    private void Apply()
    {
        // With no snapshot there is nothing to draw. The render methods below use _data! and
        // assume this guard has passed.
        if (_data == null) return;

        RenderDaySummary();
        StatusBarRight.Text = F("Osveženo {0} · as-run danas: {1} zapisa",
            _data.ComputedAt.ToString("HH:mm:ss"), _data.AsRunTodayCount);

        if (IsAdsMode)
        {
            RenderFilters();
            RenderCampaignList();
            // A clean editor is reloaded from the fresh snapshot. A dirty editor only gets its
            // status panel refreshed, so the user's unsaved field values survive the refresh. If
            // the campaign is gone from the snapshot, the status panel falls back to
            // _campaignBase.
            if (_selectedCampaignId.HasValue)
            {
                var selected = _data.Campaigns.FirstOrDefault(c => c.Id == _selectedCampaignId.Value);
                if (!_campaignDirty)
                    LoadCampaignDetails(selected);
                else
                    RenderCampaignStatus(selected ?? _campaignBase);
            }
            else if (!_campaignDirty && AdsList.Items.Count > 0)
                AdsList.SelectedIndex = 0;
            // Each mode returns early, so only one mode's panels are rendered per Apply.
            return;
        }
        if (IsBlocksMode)
        {
            RenderBlocksList();
            RenderSchedule();
            // Only a clean block draft is replaced from the snapshot. If the block no longer
            // exists, both the selection and the draft are cleared. A dirty draft is left as the
            // user edited it.
            if (_selectedBlockId.HasValue && !_blockDirty)
            {
                var block = _data.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId.Value);
                if (block != null) LoadBlockDraft(block); else { _selectedBlockId = null; _blockDraft = null; }
            }
            RenderBlockEditor();
            // The picker is redrawn only while it is shown.
            if (PickerPanel.Visibility == Wpf.Visibility.Visible) RenderPicker();
            return;
        }
        // Any mode other than ads or blocks falls through to the archive view.
        RenderArchive();
        RenderArchiveDetails();
    }

    // ══════════════════════════════ statusi / vizuelni par ═══════════════════════════════════

    private (string Text, Wpf.Media.Brush Fill, Wpf.Media.Brush Fore) CampaignStatusVisual(AdCampaignStatus status) => status switch
    {
        AdCampaignStatus.Active => (T("AKTIVNA"), Res("ReadyFill"), Res("OnFill")),
        AdCampaignStatus.Expiring => (T("ISTIČE"), Res("Warn"), Res("Bg")),
        AdCampaignStatus.Paused => (T("PAUZIRANA"), Res("WarnFill"), Res("OnFill")),
        AdCampaignStatus.Inactive => (T("NEAKTIVNA"), Res("BrariTecFill"), Res("OnFill")),
        _ => (T("ISTEKLA"), Res("Surface2"), Res("Text2")),
    };

    /// <summary>
    /// Gives mixed-case words with no T call, unlike the uppercase badge labels in
    /// CampaignStatusVisual. Any status not listed, such as Expired, maps to the last arm.
    /// </summary>
    private static string StatusWord(AdCampaignStatus status) => status switch
    {
        AdCampaignStatus.Active => "Aktivna",
        AdCampaignStatus.Expiring => "Ističe",
        AdCampaignStatus.Paused => "Pauzirana",
        AdCampaignStatus.Inactive => "Neaktivna",
        _ => "Istekla",
    };

    /// <summary>
    /// Each status maps to a label, an icon glyph and four brushes: stripe, card fill, card and
    /// border. Statuses not listed fall to the last, no-record style.
    /// </summary>
    private (string Text, string Icon, Wpf.Media.Brush Stripe, Wpf.Media.Brush CardFill, Wpf.Media.Brush Card, Wpf.Media.Brush Border) SlotVisual(AdSlotStatus status) => status switch
    {
        AdSlotStatus.Emitted => (T("EMITOVAN"), "\uE73E", Res("Ready"), Res("Tint.Ready"), Res("Ready"), Res("Ready")),
        AdSlotStatus.BrariTec => (T("U TOKU"), "\uE768", Res("Warn"), Res("Tint.Warn"), Res("Warn"), Res("Warn")),
        AdSlotStatus.Ready => (T("SPREMAN"), "\uE930", Res("Ready"), Wpf.Media.Brushes.Transparent, Res("Ready"), Res("Ready")),
        AdSlotStatus.Planned => (T("PLANIRAN"), "\uE823", Res("Text2"), Wpf.Media.Brushes.Transparent, Res("Text3"), Res("Text")),
        AdSlotStatus.Conflict => (T("KONFLIKT"), "\uE783", Res("BrariTec"), Res("Tint.BrariTec"), Res("BrariTec"), Res("BrariTec")),
        AdSlotStatus.Missed => (T("NIJE EMITOVAN"), "\uE711", Res("BrariTec"), Wpf.Media.Brushes.Transparent, Res("BrariTec"), Res("BrariTec")),
        _ => (T("BEZ ZAPISA"), "\uE946", Res("Text3"), Wpf.Media.Brushes.Transparent, Res("Text3"), Res("Text2")),
    };

    /// Stabilna nijansa po kategoriji (hash → paleta).
    private Wpf.Media.Brush CategoryBrush(string category)
    {
        // An empty normalised key gets the neutral brush instead of a palette colour.
        var key = AdCampaignRules.CategoryKey(category);
        if (key.Length == 0) return Res("Text3");
        // The hand-rolled hash gives the same colour for a category on every run, because
        // string.GetHashCode is randomised per process. unchecked lets the multiplication wrap
        // instead of throwing on long keys.
        unchecked
        {
            int h = 0;
            foreach (var ch in key) h = h * 31 + ch;
            // h % n can be negative, and Math.Abs turns it into a valid index. Example: key "ab"
            // gives 97, then 97*31+98 = 3105; with a palette of 8 entries, 3105 % 8 = 1, so index
            // 1 is used.
            return Res(CategoryPalette[Math.Abs(h % CategoryPalette.Length)]);
        }
    }

    private static string PeriodText(AdCampaign c)
    {
        // With no bounds the period is unlimited. A single missing bound is shown as an ellipsis
        // on that side of the dash.
        if (c.ValidFrom == null && c.ValidTo == null) return T("bez ograničenja");
        var from = c.ValidFrom?.ToString("dd.MM.yyyy.") ?? "…";
        var to = c.ValidTo?.ToString("dd.MM.yyyy.") ?? "…";
        return from + " – " + to;
    }

    private static string Dur(TimeSpan d)
    {
        // Rounds to whole seconds and shows mm:ss under an hour, h:mm:ss otherwise. Example: 59.6
        // s rounds to 60 and gives "01:00"; 3725 s gives "1:02:05".
        int s = (int)Math.Round(d.TotalSeconds);
        return s < 3600 ? $"{s / 60:00}:{s % 60:00}" : $"{s / 3600}:{(s % 3600) / 60:00}:{s % 60:00}";
    }

    private WsCampaignRow BuildCampaignRow(AdCampaign c, int index)
    {
        var d = _data!;
        // Status and today's play count use the snapshot's date rather than the clock, so every
        // row agrees with the same computation.
        var today = d.ComputedAt.Date;
        var status = AdCampaignRules.GetStatus(c, today);
        var (statusText, fill, fore) = CampaignStatusVisual(status);
        // Only the badge is overridden for removed campaigns. Status keeps the rule-based value.
        if (c.RemovedAt != null)
        {
            statusText = T("UKLONJENA");
            fill = Res("Surface2");
            fore = Res("Text3");
        }
        // The day's play count appears only in the tooltip, as played/limit (for example 3/5) when
        // a daily limit is set.
        int playedToday = d.Stats.CountOn(c.Id, today);
        var duration = d.Duration(c.AudioPath);
        var stats = d.Stats.For(c.Id);
        return new WsCampaignRow
        {
            Id = c.Id,
            IndexText = index.ToString(),
            Name = c.DisplayName,
            FileName = Path.GetFileName(c.AudioPath),
            Client = string.IsNullOrWhiteSpace(c.Client) ? "—" : c.Client,
            Category = c.Category,
            CategoryBrush = CategoryBrush(c.Category),
            PeriodText = PeriodText(c),
            LimitText = c.MaxPlaysPerDay > 0 ? F("Max {0}/dan", c.MaxPlaysPerDay) : T("bez limita"),
            DurationText = duration > TimeSpan.Zero ? Dur(duration) : "—",
            StatusText = statusText,
            StatusFill = fill,
            StatusTextBrush = fore,
            Status = status,
            Initials = WsImages.Initials(string.IsNullOrWhiteSpace(c.Client) ? c.DisplayName : c.Client),
            Logo = WsImages.TryLoad(c.LogoPath),
            ProblemText = AdCampaignService.FileExistsSafe(c.AudioPath) ? string.Empty : T("Nedostaje audio fajl"),
            Tooltip = F("{0}\nDanas emitovano: {1}", c.AudioPath,
                c.MaxPlaysPerDay > 0 ? $"{playedToday}/{c.MaxPlaysPerDay}" : playedToday.ToString()),
            AudioPath = c.AudioPath,
            SearchText = $"{c.DisplayName} {c.Client} {c.Category} {Path.GetFileName(c.AudioPath)}",
            TotalText = (stats?.Total ?? 0).ToString(),
            LastText = stats?.Last?.ToString("dd.MM.yy HH:mm") ?? "—",
            Removed = c.RemovedAt != null,
        };
    }

    // ══════════════════════════════ filteri / lista reklama ══════════════════════════════════

    private void RenderFilters()
    {
        // Only campaigns that are not removed feed the combos.
        var d = _data!;
        var active = d.Campaigns.Where(c => c.RemovedAt == null).ToList();
        RefillCombo(ClientFilter, T("Svi klijenti"), active.Select(c => c.Client));
        RefillCombo(CategoryFilter, T("Sve kategorije"), active.Select(c => c.Category));
        // _anyClientSet is computed before UpdateAdColumns is called.
        _anyClientSet = active.Any(c => !string.IsNullOrWhiteSpace(c.Client));
        UpdateAdColumns();
    }

    /// <summary>Unique, sortirano; čuva izabranu stavku ako je i dalje prisutna.</summary>
    private static void RefillCombo(Wpf.Controls.ComboBox combo, string allText, IEnumerable<string> values)
    {
        // The "all" entry always stays first. Values are trimmed, blanks are dropped, and
        // case-insensitive duplicates keep their first spelling before a culture sort. Example: "
        // Auto", "auto", "" yields [all, "Auto"].
        var items = new List<string> { allText };
        items.AddRange(values.Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase));
        var previous = combo.SelectedItem as string;
        // An identical list returns early, so ItemsSource and the current selection are left
        // untouched.
        if (combo.ItemsSource is List<string> old && old.SequenceEqual(items)) return;
        combo.ItemsSource = items;
        // The previous choice is restored only if it matches exactly, because List.Contains is
        // case-sensitive. Otherwise the combo resets to "all".
        combo.SelectedItem = previous != null && items.Contains(previous) ? previous : allText;
    }

    private void FillStaticCombos()
    {
        // The order of these entries must match the statusIndex switch in RenderCampaignList,
        // where index 5 is the problem filter.
        StatusFilter.ItemsSource = new List<string> { T("Svi statusi"), T("AKTIVNA"), T("ISTIČE"), T("PAUZIRANA"), T("NEAKTIVNA"), T("Problem") };
        StatusFilter.SelectedIndex = 0;
        CategoryFilter.ItemsSource = new List<string> { T("Sve kategorije") };
        CategoryFilter.SelectedIndex = 0;
        ClientFilter.ItemsSource = new List<string> { T("Svi klijenti") };
        ClientFilter.SelectedIndex = 0;
        PickerCategory.ItemsSource = new List<string> { T("Sve kategorije") };
        PickerCategory.SelectedIndex = 0;
        PickerClient.ItemsSource = new List<string> { T("Svi klijenti") };
        PickerClient.SelectedIndex = 0;
        // LoadCampaignDetails selects index ClampPriority(priority) - 1, so the clamped priority
        // must fall within these five entries.
        FieldPriority.ItemsSource = new List<string> { T("Nizak"), T("Niži"), T("Normalan"), T("Viši"), T("Visok") };
    }

    private void RenderCampaignList()
    {
        var d = _data!;
        var query = AdSearchBox.Text?.Trim() ?? string.Empty;
        // Index 0 is the "all" entry, so null means the filter is off.
        var client = ClientFilter.SelectedIndex > 0 ? ClientFilter.SelectedItem as string : null;
        var category = CategoryFilter.SelectedIndex > 0 ? CategoryFilter.SelectedItem as string : null;
        int statusIndex = StatusFilter.SelectedIndex;
        var today = d.ComputedAt.Date;

        // Removed and expired campaigns are excluded from both the list and the total count.
        var all = d.Campaigns
            .Where(c => c.RemovedAt == null && AdCampaignRules.GetStatus(c, today) != AdCampaignStatus.Expired)
            .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Numbers are assigned before filtering, so each row keeps its 1-based position in the
        // full sorted list and filtering leaves gaps. The client filter compares against the row's
        // Client, which is "—" for blank clients. Because the combo never offers blanks, such rows
        // never match a specific client.
        var rows = all.Select((c, i) => BuildCampaignRow(c, i + 1))
            .Where(r => query.Length == 0
                || r.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Where(r => client == null || string.Equals(r.Client, client, StringComparison.OrdinalIgnoreCase))
            .Where(r => category == null || string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase))
            .Where(r => statusIndex switch
            {
                1 => r.Status == AdCampaignStatus.Active,
                2 => r.Status == AdCampaignStatus.Expiring,
                3 => r.Status == AdCampaignStatus.Paused,
                4 => r.Status == AdCampaignStatus.Inactive,
                5 => r.HasProblem,
                _ => true,
            })
            .ToList();

        // Suppression keeps the swap of ItemsSource and the reselection from calling
        // SelectCampaign. The finally block clears the flag even if binding throws. If the
        // selected campaign is filtered out, the list shows no selection but _selectedCampaignId
        // is kept.
        _suppressAdSelection = true;
        try
        {
            AdsList.ItemsSource = rows;
            if (_selectedCampaignId.HasValue)
                AdsList.SelectedItem = rows.FirstOrDefault(r => r.Id == _selectedCampaignId.Value);
        }
        finally
        {
            _suppressAdSelection = false;
        }

        // Unfiltered, the text shows the total; otherwise it shows shown of total, for example "4
        // od 12".
        AdsCountText.Text = rows.Count == all.Count
            ? F("{0} reklama", all.Count)
            : F("{0} od {1}", rows.Count, all.Count);
        AdsEmptyText.Visibility = rows.Count == 0 ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
    }

    private void AdsList_SelectionChanged(object sender, Wpf.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressAdSelection) return;
        var row = AdsList.SelectedItem as WsCampaignRow;
        // A null row, from clearing or filtering, is ignored, as is reselecting the current
        // campaign.
        if (row == null || row.Id == _selectedCampaignId) return;
        SelectCampaign(row.Id, revertListOnCancel: true);
    }

    /// <summary>Vraća false ako je korisnik poništio prelazak sa nesačuvanim izmenama.</summary>
    private bool SelectCampaign(Guid id, bool revertListOnCancel)
    {
        if (_campaignDirty && !ConfirmLeaveCampaign())
        {
            // On cancel, the previous row is highlighted again under suppression, so the list and
            // the editor keep showing the same campaign.
            if (revertListOnCancel)
            {
                _suppressAdSelection = true;
                AdsList.SelectedItem = (AdsList.ItemsSource as IEnumerable<WsCampaignRow>)
                    ?.FirstOrDefault(r => r.Id == _selectedCampaignId);
                _suppressAdSelection = false;
            }
            return false;
        }
        // Once accepted, the pending state is reset before loading. A missing snapshot or unknown
        // id passes null, which clears the detail header.
        _selectedCampaignId = id;
        _campaignDirty = false;
        _lastCheckAt = null;
        LoadCampaignDetails(_data?.Campaigns.FirstOrDefault(c => c.Id == id));
        return true;
    }

    /// <summary>true = nastavi (sačuvano / odbačeno); false = ostani.</summary>
    private bool ConfirmLeaveCampaign()
    {
        var answer = BrariTecStudio.Ui.OasDialog.Show(this,
            T("Reklama ima nesačuvane izmene. Sačuvati ih?"),
            T("Reklame i blokovi"),
            Wpf.MessageBoxButton.YesNoCancel, Wpf.MessageBoxImage.Question, Wpf.MessageBoxResult.None);
        // Cancel stays on the current campaign. Yes continues only if SaveCampaign returns true.
        // No discards the edits by dropping the dirty flag.
        if (answer == Wpf.MessageBoxResult.Cancel) return false;
        if (answer == Wpf.MessageBoxResult.Yes) return SaveCampaign();
        _campaignDirty = false;
        return true;
    }

    private void UpdateDetailVisibility()
    {
        // Visibility follows _campaignBase, not the selected id. Save, revert and the dirty marker
        // also require pending edits.
        var has = _campaignBase != null;
        DetailScroll.Visibility = has ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        DetailEmptyText.Visibility = has ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        AdStatusPanel.Visibility = has ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        CheckNowButton.IsEnabled = has;
        DetailSaveButton.IsEnabled = has && _campaignDirty;
        DetailRevertButton.IsEnabled = has && _campaignDirty;
        DetailDirtyText.Visibility = has && _campaignDirty ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
    }

    private void LoadCampaignDetails(AdCampaign? campaign)
    {
        // Apply falls back to this stored clone when the selected campaign vanishes while edits
        // are pending.
        _campaignBase = campaign?.Clone();
        // The flag stays set while fields are filled. The finally block clears it and updates
        // visibility, including after the early return for null.
        _loadingCampaign = true;
        try
        {
            if (campaign == null)
            {
                DetailTitle.Text = "—";
                DetailInitials.Text = string.Empty;
                DetailLogo.Source = null;
                DetailStatusBadge.Visibility = Wpf.Visibility.Collapsed;
                DetailSaveInfo.Text = string.Empty;
                return;
            }
            DetailTitle.Text = campaign.DisplayName;
            // An empty Name shows the display name instead.
            FieldName.Text = campaign.Name.Length > 0 ? campaign.Name : campaign.DisplayName;
            FieldClient.Text = campaign.Client;
            FieldCategory.Text = campaign.Category;
            // ClampPriority keeps the value inside the combo's range before converting it to a
            // zero-based index.
            FieldPriority.SelectedIndex = AdCampaignRules.ClampPriority(campaign.Priority) - 1;
            FieldAudioPath.Text = campaign.AudioPath;
            FieldAudioPath.ToolTip = campaign.AudioPath;
            _draftLogo = campaign.LogoPath ?? string.Empty;
            FieldFrom.SelectedDate = campaign.ValidFrom;
            FieldTo.SelectedDate = campaign.ValidTo;
            // A null AllowedDays means every day. ToArray gives the draft its own array, so
            // toggling days does not change the campaign's collection.
            _draftDays = (campaign.AllowedDays ?? AdCampaign.AllDays()).ToArray();
            RenderDays();
            FieldEnabled.IsChecked = campaign.IsEnabled;
            FieldAutoFill.IsChecked = campaign.AllowAutoFill;
            FieldSameHour.IsChecked = campaign.AvoidSameHour;
            FieldOnlyBlocks.IsChecked = campaign.OnlyInsideBlocks;
            FieldMaxDaily.Text = campaign.MaxPlaysPerDay.ToString();
            FieldGap.Text = campaign.MinimumGapMinutes.ToString();
            DetailInitials.Text = WsImages.Initials(string.IsNullOrWhiteSpace(campaign.Client) ? campaign.DisplayName : campaign.Client);
            DetailLogo.Source = WsImages.TryLoad(campaign.LogoPath);
            // The badge here is computed against DateTime.Today, while list rows use the snapshot
            // date.
            var (text, fill, fore) = CampaignStatusVisual(AdCampaignRules.GetStatus(campaign, DateTime.Today));
            DetailStatusText.Text = text;
            DetailStatusText.Foreground = fore;
            DetailStatusBadge.Background = fill;
            DetailStatusBadge.Visibility = Wpf.Visibility.Visible;
            // Obrazloženje čovečjim jezikom, uvek vidljivo.
            DetailSaveInfo.Text = campaign.Migrated && campaign.UpdatedAt == campaign.CreatedAt
                ? T("Preneta postojeća reklama — pravila rade kao ranije dok ih ne promeniš.")
                : F("Poslednja izmena: {0}", campaign.UpdatedAt.ToString("dd.MM.yyyy HH:mm"));
            // This is the same status render that Apply calls for a dirty editor.
            RenderCampaignStatus(campaign);
        }
        finally
        {
            _loadingCampaign = false;
            UpdateDetailVisibility();
        }
    }
}
