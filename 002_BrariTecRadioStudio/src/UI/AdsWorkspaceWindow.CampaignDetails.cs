/*
 * Drives the campaign detail panel of the ads workspace. It shows a chosen campaign's readiness,
 * play statistics, block membership, play history and matching log events, and keeps an editable
 * draft of its fields. Field edits, day toggles and logo picks go into draft state (_draftDays,
 * _draftLogo) and raise _campaignDirty through MarkCampaignDirty. BuildCampaignFromFields lays the
 * fields over a clone of _campaignBase and validates them. SaveCampaign passes that result to the
 * host and makes it the new base, while CheckNow_Click re-renders status from the unsaved draft.
 * List and menu handlers send the selected ad's path or campaign to host workspace operations and
 * then request a refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI
{
    public partial class AdsWorkspaceWindow
    {
        /// <summary>
        /// Fills every status, statistic and history control for one campaign from the current
        /// _data snapshot, and does nothing if either is null. The date-based status and the
        /// readiness check are computed separately and combined in the title. _lastCheckAt is set
        /// here only while it is null, so a time set by CheckNow_Click, or cleared by AddAds,
        /// decides the "checked at" label.
        /// </summary>
        private void RenderCampaignStatus(AdCampaign campaign)
        {
            if (campaign == null || _data == null) return;
            // Every control below reads through this one local reference, so all of them are
            // filled from the same snapshot.
            var data = _data;
            var now = DateTime.Now;
            // Status is judged on the date alone, while the readiness check gets the full current
            // time plus today's plan and upcoming items, so it can work out the next emission.
            var status = AdCampaignRules.GetStatus(campaign, now.Date);
            var check = AdCampaignForecast.CheckNow(
                campaign, now, data.TodayPlan, data.Upcoming, AdCampaignService.FileExistsSafe);
            _lastCheckAt ??= now;

            StatusTitle.Text = campaign.RemovedAt != null
                ? T("Uklonjena")
                : T(StatusWord(status)) + " · " + (check.Ready ? T("SPREMNA") : T("NIJE SPREMNA"));
            // Dot colour precedence: a removed campaign uses Text3 first, then any not-ready state
            // uses Warn, then an Expiring status also uses Warn even when ready, and only
            // otherwise Ready.
            StatusDot.Fill = campaign.RemovedAt != null ? Res("Text3")
                : !check.Ready ? Res("Warn")
                : status == AdCampaignStatus.Expiring ? Res("Warn")
                : Res("Ready");
            // When the campaign is not ready, only the first issue is shown here; the full list is
            // bound to CheckResultReasons further down.
            StatusSub.Text = check.Ready
                ? T("Reklama je spremna za emitovanje")
                : (check.Issues.Count > 0 ? FormatIssue(check.Issues[0]) : T("Nije spremna za emitovanje"));
            StatusSub.Foreground = check.Ready ? Res("Text2") : Res("Warn");

            // With now at 10 Mar 14:00, a next emission on 11 Mar 08:30 takes the "Sutra" branch
            // with 08:30, and one on 15 Mar 08:30 shows as "15.03. 08:30". An empty NextBlockName
            // makes the suffix fall back to the own-timer text.
            StatNext.Text = check.NextEmission == null
                ? "—"
                : (check.NextEmission.Value.Date == now.Date
                    ? F("Danas u {0}", check.NextEmission.Value.ToString("HH:mm"))
                    : check.NextEmission.Value.Date == now.Date.AddDays(1)
                        ? F("Sutra u {0}", check.NextEmission.Value.ToString("HH:mm"))
                        : check.NextEmission.Value.ToString("dd.MM. HH:mm"))
                  + (check.NextBlockName.Length > 0
                        ? " · " + check.NextBlockName : " · " + T("sopstveni tajmer"));

            var stats = data.Stats.For(campaign.Id);
            var today = data.Stats.CountOn(campaign.Id, now.Date);
            // A MaxPlaysPerDay of 0 means no daily limit, matching the 0–500 rule in
            // BuildCampaignFromFields. For example, 3 plays today with a limit of 5 shows "3 / 5".
            StatToday.Text = campaign.MaxPlaysPerDay > 0
                ? $"{today} / {campaign.MaxPlaysPerDay}"
                : F("{0} (bez limita)", today);
            // stats is null for a campaign with no recorded plays, and the pattern also skips a
            // null Last, so both cases show a dash.
            StatLast.Text = stats?.Last is { } last ? last.ToString("dd.MM.yyyy HH:mm") : "—";
            StatTotal.Text = (stats?.Total ?? 0).ToString();

            // A block counts if any of its items matches by campaign id or by audio path through
            // AdPathEquals, so items that carry only a path are still found. A null Items list is
            // treated as empty.
            var blocks = data.Blocks.Where(b => (b.Items ?? new List<AdBlockItem>()).Any(i =>
                    i.CampaignId == campaign.Id || AdPathEquals(i.Path, campaign.AudioPath)))
                .Select(b => b.DisplayName).ToList();
            StatBlocks.Text = blocks.Count == 0 ? T("nije ni u jednom bloku") : string.Join(", ", blocks);
            // The timer text is keyed by audio path, not by campaign id.
            StatTimer.Text = data.AdTimerText.TryGetValue(campaign.AudioPath, out var timer)
                ? timer : T("nema");
            // A zero or negative duration is treated as unknown and shown as a dash.
            FieldDuration.Text = (data.Duration(campaign.AudioPath) is var dur && dur > TimeSpan.Zero)
                ? Dur(dur) : "—";

            var brushOk = Res("Ready");
            var brushBad = Res("Warn");
            // Each forecast line becomes one row. Ok picks the glyph and the Ready or Warn brush,
            // the label template goes through T, and the value template is formatted with its own
            // arguments.
            CheckResultLines.ItemsSource = check.Lines.Select(l => new WsCheckLine
            {
                Glyph = l.Ok ? "\uE73E" : "\uE711",
                Brush = l.Ok ? brushOk : brushBad,
                Label = T(l.LabelTemplate),
                Value = LanguageManager.F(l.ValueTemplate, l.ValueArgs)
            }).ToList();
            CheckResultReasons.ItemsSource = check.Issues.Select(FormatIssue).ToList();
            // _lastCheckAt cannot be null here because it was filled above if it was still unset.
            StatLastCheck.Text = F("provereno {0}", _lastCheckAt.Value.ToString("HH:mm:ss"));

            // Istorija emitovanja (as-run): poslednjih 30 emitovanja, najnovija prva.
            var history = (stats != null
                    ? stats.Recent.AsEnumerable().Reverse().Take(30).ToList() : null)
                ?? new List<DateTime>();
            HistoryText.Text = history.Count == 0
                ? T("Još nema zapisa u as-run izveštaju.")
                : string.Join(Environment.NewLine,
                    history.Select(r => r.ToString("dd.MM.yyyy  HH:mm:ss")));

            // The event log is rendered last, from the host's log rather than from _data.
            RenderCampaignLog(campaign);
        }

        /// <summary>Poslednji događaji iz dnevnika reklama koji pominju ovu reklamu
        /// (po nazivu ili imenu fajla).</summary>
        private void RenderCampaignLog(AdCampaign campaign)
        {
            var name = campaign.DisplayName;
            var file = Path.GetFileName(campaign.AudioPath);
            // Only the 300 most recent events are scanned, and at most 15 matches are kept. An
            // event matches when any of its arguments equals the display name or the bare file
            // name as a whole string, ignoring case.
            var rows = _host.AdEventLog.Recent(300)
                .Where(ev => ev.Args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, file, StringComparison.OrdinalIgnoreCase)))
                .Take(15)
                .Select(EventRow)
                .ToList();
            // A single placeholder row keeps the list from appearing blank when nothing matched.
            if (rows.Count == 0)
                rows.Add(new WsLogRow { Brush = Res("Text3"), Text = T("Danas još nema događaja."), TextBrush = Res("Text2") });
            CampaignLogList.ItemsSource = rows;
        }

        /// <summary>
        /// Error events use the BrariTec resource for both dot and text. Warnings use Warn for
        /// both. Success gets the Ready dot but normal text, and any other kind gets the Info dot
        /// with normal text.
        /// </summary>
        private WsLogRow EventRow(AdEvent ev) => new()
        {
            Brush = ev.Kind switch
            {
                AdEventKind.Success => Res("Ready"),
                AdEventKind.Warning => Res("Warn"),
                AdEventKind.Error => Res("BrariTec"),
                _ => Res("Info")
            },
            TimeText = ev.At.ToString("HH:mm"),
            Text = ev.Format(LanguageManager.F),
            TextBrush = ev.Kind == AdEventKind.Warning ? Res("Warn")
                : ev.Kind == AdEventKind.Error ? Res("BrariTec") : Res("Text")
        };

        private void RenderDays()
        {
            foreach (var toggle in DaysPanel.Children.OfType<ToggleButton>())
            {
                // Each toggle's Tag holds a day index from 0 to 6 into _draftDays. A toggle with a
                // missing or out-of-range tag is left untouched.
                if (int.TryParse(toggle.Tag?.ToString(), out var day) && day >= 0 && day < 7)
                    toggle.IsChecked = _draftDays[day];
            }
        }

        private void Day_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton toggle) return;
            // The same tag check as RenderDays, so a bad tag can never index outside the
            // seven-element draft array.
            if (!int.TryParse(toggle.Tag?.ToString(), out var day) || day < 0 || day >= 7) return;
            // A null IsChecked counts as false.
            _draftDays[day] = toggle.IsChecked == true;
            MarkCampaignDirty();
        }

        private void Field_Changed(object sender, EventArgs e) => MarkCampaignDirty();

        private void MarkCampaignDirty()
        {
            // The _loadingCampaign guard stops programmatic filling of the fields from marking the
            // draft dirty. Without a base campaign there is nothing to edit.
            if (_loadingCampaign || _campaignBase == null) return;
            _campaignDirty = true;
            UpdateDetailVisibility();
        }

        private void Digits_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void Spin_Click(object sender, RoutedEventArgs e)
        {
            // The Tag has the form "TextBoxName|delta", such as "FieldGap|5". Any other shape, an
            // unknown name or a non-numeric delta makes the click do nothing.
            var parts = ((sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty).Split('|');
            if (parts.Length != 2
                || FindName(parts[0]) is not TextBox box
                || !int.TryParse(parts[1], out var delta)) return;
            // Unparseable box text leaves current at 0, so the step starts from zero.
            int.TryParse(box.Text, out var current);
            // FieldGap is capped at 1440 and every other box at 500, the same bounds validation
            // enforces. For example, a step of -1 from "0" stays at 0.
            box.Text = Math.Clamp(current + delta, 0,
                parts[0] == nameof(FieldGap) ? 1440 : 500).ToString();
        }

        private void CategorySuggest_Click(object sender, RoutedEventArgs e)
        {
            // Collects categories from all campaigns, trimmed and de-duplicated ignoring case (the
            // first spelling seen is kept), then sorted by the current culture. With no _data the
            // list is empty.
            var categories = _data?.Campaigns
                .Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList()
                ?? new List<string>();
            var menu = new ContextMenu { PlacementTarget = CategorySuggestButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // A disabled item keeps the menu from opening empty.
            if (categories.Count == 0)
                menu.Items.Add(new MenuItem { Header = T("Još nema korišćenih kategorija"), IsEnabled = false });
            foreach (var category in categories)
            {
                var item = new MenuItem { Header = category };
                // Each handler captures its own category, because the foreach variable is fresh on
                // every pass. The caret is moved to the end of the inserted text.
                item.Click += (_, _) => { FieldCategory.Text = category; FieldCategory.CaretIndex = category.Length; };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Gradi AdCampaign iz polja detalj-panela nad klonom osnovne reklame — polja koja panel
        /// ne prikazuje ostaju netaknuta. Vraća null ako unos nije ispravan (razlog ide u error).
        /// </summary>
        private AdCampaign BuildCampaignFromFields(out string error)
        {
            error = string.Empty;
            // With no base, null is returned with an empty error, which SaveCampaign treats as a
            // silent failure.
            if (_campaignBase == null) return null;
            var c = _campaignBase.Clone();
            c.Name = FieldName.Text.Trim();
            c.Client = FieldClient.Text.Trim();
            c.Category = FieldCategory.Text.Trim();
            // A SelectedIndex of -1 (nothing selected) maps to priority 1, like index 0; index 2
            // gives priority 3.
            c.Priority = Math.Max(0, FieldPriority.SelectedIndex) + 1;
            c.LogoPath = _draftLogo;
            c.ValidFrom = FieldFrom.SelectedDate?.Date;
            c.ValidTo = FieldTo.SelectedDate?.Date;
            // ToArray copies the draft days, so later toggling does not change the campaign built
            // here.
            c.AllowedDays = _draftDays.ToArray();
            c.IsEnabled = FieldEnabled.IsChecked == true;
            c.AllowAutoFill = FieldAutoFill.IsChecked == true;
            c.AvoidSameHour = FieldSameHour.IsChecked == true;
            c.OnlyInsideBlocks = FieldOnlyBlocks.IsChecked == true;

            // A blank field counts as 0 (no limit). Anything non-numeric or outside 0–500 stops
            // the build.
            if (!int.TryParse(string.IsNullOrWhiteSpace(FieldMaxDaily.Text) ? "0" : FieldMaxDaily.Text.Trim(), out var maxDaily)
                || maxDaily is < 0 or > 500)
            { error = T("Max emitovanja dnevno: unesi broj od 0 do 500 (0 = bez limita)."); return null; }
            if (!int.TryParse(string.IsNullOrWhiteSpace(FieldGap.Text) ? "0" : FieldGap.Text.Trim(), out var gap)
                || gap is < 0 or > 1440)
            { error = T("Minimalni razmak: unesi broj minuta od 0 do 1440."); return null; }
            // The order of the dates is checked only when both are set, so open-ended periods are
            // allowed.
            if (c.ValidFrom != null && c.ValidTo != null && c.ValidTo.Value < c.ValidFrom.Value)
            { error = T("Kraj perioda je pre početka."); return null; }
            // At least one of the seven days must be allowed.
            if (!c.AllowedDays.Any(d => d))
            { error = T("Izaberi bar jedan dozvoljeni dan."); return null; }

            c.MaxPlaysPerDay = maxDaily;
            c.MinimumGapMinutes = gap;
            return c;
        }

        /// <summary>
        /// Validira i čuva reklamu. Vraća true ako je snimanje uspelo.
        /// </summary>
        private bool SaveCampaign()
        {
            var campaign = BuildCampaignFromFields(out var error);
            if (campaign == null)
            {
                // An empty error means there was no base campaign, so no dialog is shown.
                if (error.Length > 0)
                    OasDialog.Show(this, error, T("Reklame i blokovi"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            // On a host-side failure, the base and the dirty flag stay as they were, so the draft
            // remains on screen for another attempt.
            if (!_host.WorkspaceSaveCampaign(campaign, out var message))
            {
                OasDialog.Show(this,
                    F("Reklama nije sačuvana: {0}\nPrethodni podaci su ostali netaknuti.", message),
                    T("Reklame i blokovi"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            _campaignDirty = false;
            // The saved campaign becomes the new base, so later builds and reverts start from it.
            _campaignBase = campaign;
            StatusBarText.Text = F("Sačuvana reklama: {0}", campaign.DisplayName);
            UpdateDetailVisibility();
            RequestRefresh();
            return true;
        }

        private void DetailSave_Click(object sender, RoutedEventArgs e) => SaveCampaign();

        /// <summary>Ukida izmene bez promene selekcije — ponovo puni panel sa poslednjim
        /// snimljenim podacima reklame.</summary>
        private void DetailRevert_Click(object sender, RoutedEventArgs e)
        {
            // Dirty is cleared first. The reload prefers the campaign in the current data with the
            // selected id, and falls back to the base when that id is not found.
            _campaignDirty = false;
            LoadCampaignDetails(_data?.Campaigns.FirstOrDefault(c => c.Id == _selectedCampaignId)
                                ?? _campaignBase);
        }

        private void Logo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the image opens the picker only while a campaign is loaded.
            if (_campaignBase != null) LogoPick_Click(sender, e);
        }

        private void LogoPick_Click(object sender, RoutedEventArgs e)
        {
            if (_campaignBase == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = LanguageManager.FileFilter(
                "Slike|*.png;*.jpg;*.jpeg;*.bmp|Svi fajlovi|*.*") };
            if (dialog.ShowDialog(this) != true) return;
            // Only the draft changes here; the path reaches LogoPath on the next build and is
            // stored by SaveCampaign.
            _draftLogo = dialog.FileName;
            DetailLogo.Source = WsImages.TryLoad(_draftLogo);
            MarkCampaignDirty();
        }

        private void LogoClear_Click(object sender, RoutedEventArgs e)
        {
            // An empty string, not null, becomes the LogoPath on the next build.
            _draftLogo = string.Empty;
            DetailLogo.Source = null;
            MarkCampaignDirty();
        }

        private void OpenAudioFolder_Click(object sender, RoutedEventArgs e)
        {
            var path = _campaignBase?.AudioPath;
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // If the file exists, Explorer opens with it selected. Otherwise its folder is
                // opened if it exists; failing that, only a status message is shown. Exceptions
                // are logged as warnings and not shown to the user.
                if (File.Exists(path))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                    { UseShellExecute = true });
                else
                {
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null && Directory.Exists(dir))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
                    else StatusBarText.Text = T("Nedostaje audio fajl");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Otvaranje foldera reklame: " + ex.Message);
            }
        }

        /// <summary>Ponovo računa operativni status (Spremna/Nije spremna + razlozi) iz trenutnih
        /// polja, sačuvanih ili ne, i beleži vreme provere. Sačuvana reklama se ne menja.</summary>
        private void CheckNow_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null || _campaignBase == null) return;
            // An invalid draft falls back to the saved base, and its validation error is
            // discarded.
            var c = BuildCampaignFromFields(out var error) ?? _campaignBase;
            // The time is set before rendering, so RenderCampaignStatus keeps this value instead
            // of its own default.
            _lastCheckAt = DateTime.Now;
            RenderCampaignStatus(c);
            StatusBarText.Text = F("Provereno: {0}", c.DisplayName);
        }

        /// <summary>
        /// The list selection's path is preferred, with the loaded base's path as fallback.
        /// </summary>
        private string SelectedAdPath() => (AdsList.SelectedItem as WsCampaignRow)?.AudioPath ?? _campaignBase?.AudioPath;

        /// <summary>
        /// A blank path only sets a status message. Exceptions from the action are logged, and a
        /// refresh follows whether the action succeeded or failed.
        /// </summary>
        private void WithSelectedAd(Action<string> action)
        {
            var path = SelectedAdPath();
            if (string.IsNullOrWhiteSpace(path)) { StatusBarText.Text = T("Izaberi reklamu."); return; }
            try { action(path); }
            catch (Exception ex) { AppLogger.Error("Reklame i blokovi: akcija nad reklamom nije uspela.", ex); }
            RequestRefresh();
        }

        private void AdNew_Click(object sender, RoutedEventArgs e) => AddAds(false);
        private void AdImport_Click(object sender, RoutedEventArgs e) => AddAds(true);

        private void AddAds(bool folder)
        {
            // Unsaved edits need confirmation before new ads are added. When anything is created,
            // the first new id is selected and the check time is reset. A refresh is requested
            // even when nothing was created.
            if (_campaignDirty && !ConfirmLeaveCampaign()) return;
            var created = _host.WorkspaceAddAds(folder);
            if (created.Count > 0)
            {
                _selectedCampaignId = created[0];
                _campaignDirty = false;
                _lastCheckAt = null;
            }
            RequestRefresh();
        }

        private void AdDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var source = _campaignBase;
            if (source == null) { StatusBarText.Text = T("Izaberi reklamu."); return; }
            if (_campaignDirty && !ConfirmLeaveCampaign()) return;
            // The file picker starts from the source campaign's path. A null result means the user
            // cancelled, and nothing is duplicated.
            var newPath = _host.WorkspacePickAudioFile(source.AudioPath, false, out _);
            if (newPath == null) return;          // korisnik je otkazao
            var created = _host.WorkspaceDuplicateCampaign(source, newPath);
            if (created != null) { _selectedCampaignId = created; _lastCheckAt = null; RequestRefresh(); }
        }

        private void AdMore_Click(object sender, RoutedEventArgs e)
            => OpenMenu(AdMenu, AdMoreButton, System.Windows.Controls.Primitives.PlacementMode.Bottom);

        private void AdRowMenu_Click(object sender, RoutedEventArgs e)
        {
            // When the menu button belongs to a row other than the selected one, selection is
            // switched first, and a false result from SelectCampaign stops the menu from opening.
            if (sender is System.Windows.FrameworkElement fe
                && fe.DataContext is WsCampaignRow row
                && row.Id != _selectedCampaignId)
            {
                if (!SelectCampaign(row.Id, false)) return;
                // The flag is raised only while SelectedItem is set, marking that change as
                // programmatic.
                _suppressAdSelection = true;
                AdsList.SelectedItem = row;
                _suppressAdSelection = false;
            }
            OpenMenu(AdMenu, sender as System.Windows.UIElement,
                System.Windows.Controls.Primitives.PlacementMode.Bottom);
        }

        private static void OpenMenu(ContextMenu menu, System.Windows.UIElement target,
            System.Windows.Controls.Primitives.PlacementMode placement)
        {
            // A null menu is ignored.
            if (menu == null) return;
            menu.PlacementTarget = target;
            menu.Placement = placement;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Each play and schedule action goes through WithSelectedAd, so each one gets the same
        /// path lookup, error logging and refresh.
        /// </summary>
        private void AdPreview_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspacePreview);
        private void AdPlayNow_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdPlayNow);
        private void AdPlayAfter_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdPlayAfter);
        private void AdPlayNowDucking_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdPlayNowDucking);
        private void AdPlayAfterDucking_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdPlayAfterDucking);
        private void AdSchedule_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdSchedule);
        private void AdToggleSuspend_Click(object sender, RoutedEventArgs e) => WithSelectedAd(_host.WorkspaceAdToggleSuspend);

        private void AdsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => FieldName.Focus();
    }
}
