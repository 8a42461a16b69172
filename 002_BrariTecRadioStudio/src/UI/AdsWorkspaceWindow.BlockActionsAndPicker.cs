/*
 * Handles the block side of the ads workspace: creating, duplicating, renaming and deleting
 * blocks, running play and schedule actions on a saved block, a picker that filters campaigns and
 * adds them to the open block draft, and a daily schedule check. Block edits happen on
 * `_blockDraft`, with `_blockDirty` marking unsaved changes and `_selectedBlockId` naming the open
 * block, while `_host` performs create, duplicate, delete, play and schedule operations. Most
 * actions end with `RequestRefresh` so the lists follow the host's data. Window-level handlers for
 * the event log, menus, reports, responsive column widths and keyboard shortcuts close out the
 * file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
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
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace BrariTecRadioStudio.UI
{
    public partial class AdsWorkspaceWindow
    {
        // =================================================================
        //  BLOKOVI — lista, akcije, birač reklama, provera rasporeda
        // =================================================================

        private void BlockNew_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name numbers the new block one past the current count: with 3 blocks
            // it becomes "Blok 4", and with no data loaded it becomes "Blok 1".
            var dialog = new TextInputDialog(
                "Novi blok",
                "Unesi ime novog bloka:",
                $"{T("Blok")} {(_data?.Blocks.Count ?? 0) + 1}") { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

            // Unsaved edits of the open block go through `SwitchBlock` only after the name is
            // confirmed; a false result abandons creation, so the new block is never made while
            // the old draft is unresolved.
            if (_blockDirty && !SwitchBlock(_selectedBlockId)) return;
            // A null result from the host means nothing was created, so the current selection and
            // draft are left untouched.
            var block = _host.WorkspaceCreateBlock(dialog.InputText.Trim());
            if (block == null) return;
            _blockDirty = false;
            _selectedBlockId = block.Id;
            LoadBlockDraft(block);
            RenderBlockEditor();
            RequestRefresh();
        }

        private void BlockDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_blockDraft == null) return;
            // Unlike creation, pending edits are settled before the name prompt, because the host
            // duplicates by the draft's Id.
            if (_blockDirty && !SwitchBlock(_selectedBlockId)) return;
            var dialog = new TextInputDialog("Dupliraj blok", "Ime nove kopije:",
                F("{0} (kopija)", _blockDraft.DisplayName)) { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

            var copy = _host.WorkspaceDuplicateBlock(_blockDraft.Id, dialog.InputText.Trim());
            if (copy == null) return;
            _blockDirty = false;
            _selectedBlockId = copy.Id;
            LoadBlockDraft(copy);
            RenderBlockEditor();
            RequestRefresh();
        }

        private void BlockRename_Click(object sender, RoutedEventArgs e)
        {
            if (_blockDraft == null) return;
            var dialog = new TextInputDialog("Preimenuj blok", "Novo ime bloka:",
                _blockDraft.DisplayName) { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;
            // Only the draft is renamed and marked dirty; no host call is made here, so the new
            // name lives only in the draft until the block is saved.
            _blockDraft.Name = dialog.InputText.Trim();
            MarkBlockDirty();
        }

        private void BlockDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_blockDraft == null) return;
            // A block that has its own timer gets an extra warning line in the confirmation, since
            // deleting it also removes that timer.
            bool hasTimer = _host.BlockTimerFor(_blockDraft.Id) != null;
            if (BrariTecStudio.Ui.OasDialog.Show(
                    this,
                    F("Obrisati reklamni blok \"{0}\"?", _blockDraft.DisplayName)
                        + (hasTimer ? "\n\n" + T("Briše se i tajmer tog bloka — blok više neće ići u etar.") : string.Empty),
                    T("Obriši blok"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;

            var id = _blockDraft.Id;
            // Dirty flag, draft and selection are cleared before the host delete, so any unsaved
            // edits of the deleted block are dropped without a save prompt and the editor renders
            // with no block open.
            _blockDirty = false;
            _blockDraft = null;
            _selectedBlockId = null;
            _host.WorkspaceDeleteBlock(id);
            RenderBlockEditor();
            RequestRefresh();
        }

        /// <summary>Izvodi akciju nad BLOKOM samo ako je sačuvan. Ako otvoreni blok ima nesačuvane izmene,
        /// korisnik dobija upozorenje i akcija se ne izvodi.</summary>
        private void WithSavedBlock(Action<Guid> action, Guid? id = null)
        {
            // An explicit id (from a list or context menu) wins over the open draft, so actions
            // can target a block other than the one being edited.
            var target = id ?? _blockDraft?.Id;          // klik na blok u listi prosleđuje svoj Id
            if (target == null) return;
            // Only the open block is refused while dirty; a different block picked from the list
            // runs even if the draft has unsaved changes.
            if (_blockDirty && target == _blockDraft?.Id)
            {
                // bez automatskog čuvanja — korisnik svesno sačuva
                BrariTecStudio.Ui.OasDialog.Show(
                    this,
                    T("Blok ima nesačuvane izmene. Za emitovanje i tajmer koristi se sačuvani blok — prvo sačuvaj izmene."),
                    T("Reklame i blokovi"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Failures are logged rather than shown, and the refresh below still runs after a
            // failed action.
            try { action(target.Value); }
            catch (Exception ex) { AppLogger.Error("Reklame i blokovi: akcija nad blokom nije uspela.", ex); }
            RequestRefresh();
        }

        /// <summary>Vraća blok za koji je otvoren meni i poništava ga.</summary>
        private Guid? TakeMenuBlock()
        {
            // Reading clears the stored id so a later toolbar click cannot reuse a stale menu
            // target; a null result makes `WithSavedBlock` fall back to the open draft.
            var id = _menuBlockId;
            _menuBlockId = null;
            return id;
        }

        /// <summary>
        /// Each play or schedule handler passes the host operation and the menu's block, if any,
        /// through `WithSavedBlock`, so all of them share the same saved-block rule.
        /// </summary>
        private void BlockPlayNow_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockPlayNow, TakeMenuBlock());

        private void BlockPlayAfter_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockPlayAfter, TakeMenuBlock());

        private void BlockPlayNowDucking_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockPlayNowDucking, TakeMenuBlock());

        private void BlockPlayAfterDucking_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockPlayAfterDucking, TakeMenuBlock());

        private void BlockSchedule_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockSchedule, TakeMenuBlock());

        // --- Birač reklama za blok -------------------------------------------

        private void OpenPicker_Click(object sender, RoutedEventArgs e)
        {
            if (_blockDraft == null) return;
            PickerPanel.Visibility = Visibility.Visible;
            RenderPicker();
            // Focus goes to the search box so typing filters immediately after opening.
            PickerSearch.Focus();
        }

        private void ClosePicker_Click(object sender, RoutedEventArgs e) => ClosePicker();

        private void ClosePicker()
        {
            PickerPanel.Visibility = Visibility.Collapsed;
            // Focus returns to the block's item list when the picker hides.
            ItemsList.Focus();
        }

        private void RenderPicker()
        {
            if (_data == null || _blockDraft == null)
            {
                PickerList.ItemsSource = null;
                return;
            }
            var data = _data;
            var today = data.ComputedAt.Date;

            // Campaigns whose position in `positionById` equals the bonus-sale position are
            // excluded from everything below, including the category and client combo contents.
            var adCampaigns = data.Campaigns.Where(c => positionById.GetValueOrDefault(c.Id) != BonusSaleModule.Position).ToList();

            RefillCombo(PickerCategory, T("Sve kategorije"), adCampaigns.Select(c => c.Category));
            RefillCombo(PickerClient, T("Svi klijenti"), adCampaigns.Select(c => c.Client));

            // Provera dostupnosti — na termin bloka u dnevnom planu.
            var (slotAt, plan) = NextSlotFor(_blockDraft.Id);
            PickerSub.Text = $"{F("Blok \"{0}\"", _blockDraft.DisplayName)} · " +
                             (slotAt == null ? T("blok nema termin") : F("provera za termin {0}", slotAt.Value.ToString("HH:mm")));

            // A null item list is treated as an empty block.
            var items = _blockDraft.Items ?? [];
            // Campaign items are resolved to loaded campaigns; ids no longer present in `_data`
            // are dropped, so they contribute no category.
            var inBlock = items.Where(x => x.Role == AdItemRole.Campaign && x.CampaignId != null)
                .Select(x => data.Campaigns.FirstOrDefault(c => c.Id == x.CampaignId)).Where(c => c != null).ToList();
            // Categories already used in the block are passed to each row; blank categories are
            // never counted as used.
            var usedCategories = new HashSet<string>(inBlock.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)));

            string query = PickerSearch.Text?.Trim() ?? string.Empty;
            // Index 0 of each combo is the "all" entry, so only a later index applies a filter.
            string? category = PickerCategory.SelectedIndex > 0 ? PickerCategory.SelectedItem as string : null;
            string? client = PickerClient.SelectedIndex > 0 ? PickerClient.SelectedItem as string : null;
            // Prvo reklame koje mogu u blok, zatim po nazivu.
            var rows = adCampaigns
                .Where(c => query.Length == 0 || c.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                            || c.AudioPath.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Where(c => category == null || string.Equals(c.Category, category, StringComparison.CurrentCultureIgnoreCase))
                .Where(c => client == null || string.Equals(c.Client, client, StringComparison.CurrentCultureIgnoreCase))
                .Select(c =>
                {
                    // Emission counts come from the plan of the slot's day, for the campaign id the
                    // checker passes; a block without a slot has no plan and counts none.
                    var availability = AdAvailabilityChecker.Check(c, slotAt?.Date, slotAt?.TimeOfDay,
                        (from, to, campaignId) => plan?.CountEmissions(from, to, campaignId) ?? 0);
                    // The last two arguments flag whether the campaign's category is already used
                    // in the block and whether the campaign itself is already in it.
                    return new WsPickerRow(c, ColoredReasons(availability), usedCategories.Contains(c.Category),
                        items.Any(x => x.Role == AdItemRole.Campaign && x.CampaignId == c.Id));
                })
                .OrderByDescending(r => r.CanAdd)
                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Selekcija koja postoji u obe liste preživljava osvežavanje.
            var selectedIds = PickerList.SelectedItems.OfType<WsPickerRow>().Select(r => r.Id).ToHashSet();
            PickerList.ItemsSource = rows;
            foreach (var row in rows.Where(r => selectedIds.Contains(r.Id))) PickerList.SelectedItems.Add(row);

            PickerEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdatePickerButton();
        }

        private void UpdatePickerButton()
        {
            // Add is enabled when at least one selected row can be added; rows that cannot are
            // ignored by `AddPicked`.
            PickerAddButton.IsEnabled = PickerList.SelectedItems.OfType<WsPickerRow>().Any(r => r.CanAdd);
        }

        private void PickerList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePickerButton();

        private void PickerFilter_Changed(object sender, EventArgs e)
        {
            // The null check covers filter events raised before the panel field is set; a hidden
            // picker is not re-rendered.
            if (PickerPanel != null && PickerPanel.Visibility == Visibility.Visible) RenderPicker();
        }

        private void PickerList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AddPicked();

        private void PickerAdd_Click(object sender, RoutedEventArgs e) => AddPicked();

        private void AddPicked()
        {
            if (_blockDraft == null || _data == null) return;
            // Non-addable rows in a mixed selection are skipped silently; only when none is
            // addable does the status bar explain it.
            var campaigns = PickerList.SelectedItems.OfType<WsPickerRow>()
                .Where(r => r.CanAdd)
                .Select(r => _data.Campaigns.FirstOrDefault(c => c.Id == r.Id))
                .Where(c => c != null).Cast<AdCampaign>().ToList();
            if (campaigns.Count == 0)
            {
                StatusBarText.Text = T("Izabrana reklama ne može u ovaj blok — razlog piše ispod naziva.");
                return;
            }
            // Each campaign becomes one item typed "REKLAMA" carrying its audio path and campaign
            // Id.
            InsertItems(campaigns.Select(c => new AdBlockItem
            {
                Type = "REKLAMA",
                Path = c.AudioPath,
                CampaignId = c.Id,
            }));
            StatusBarText.Text = F("Dodato u blok: {0}", string.Join(", ", campaigns.Select(c => c.DisplayName)));
            PickerList.SelectedItems.Clear();
            // Selection is cleared and the picker re-rendered so the rows reflect the block's new
            // contents, for example the in-block and used-category flags.
            RenderPicker();
        }

        // --- Proveri raspored ------------------------------------------------

        /// <summary>Provera dnevnog plana; za danas se preskaču termini koji su već prošli.</summary>
        private async void CheckSchedule_Click(object sender, RoutedEventArgs e)
        {
            StatusBarText.Text = T("Provera rasporeda u toku…");
            // Svež plan pre provere.
            await RefreshAsync();
            if (_data == null) return;

            var plan = _data.DatePlan;
            // For today's plan, issues from one minute ago onward are kept: at 14:30:20 the cutoff
            // is 14:29:20, so a 14:30 slot is still checked, while an earlier day's plan is
            // checked in full.
            DateTime? from = plan.Date == DateTime.Today ? DateTime.Now.AddMinutes(-1) : null;
            var issues = plan.AllIssues(from).ToList();

            var rows = new List<WsLogRow>();
            if (issues.Count == 0)
            {
                rows.Add(new WsLogRow
                {
                    Brush = Res("Ready"),
                    TimeText = DateTime.Now.ToString("HH:mm"),
                    Text = T("✓ Nema problema"),
                    TextBrush = Res("Ready"),
                    Detail = F("Provereno termina: {0}", plan.Slots.Count(s => from == null || s.At >= from.Value)),
                });
            }
            else
            {
                foreach (var issue in issues)
                {
                    // An issue's slot is matched on both block Id and time; no match leaves the
                    // block name out of the row.
                    var slot = plan.Slots.FirstOrDefault(s => s.BlockId == issue.BlockId && s.At == issue.At);
                    var campaign = issue.CampaignId == null ? null : _data.Campaigns.FirstOrDefault(c => c.Id == issue.CampaignId);

                    // The suffix reads like "14:30 — Blok \"X\" · Reklama \"Y\""; an issue with no
                    // block but a known campaign is labelled as coming from the campaign's own
                    // timer, and a missing time shows a dash.
                    string suffix = issue.At?.ToString("HH:mm") ?? "—";
                    if (slot != null) suffix += $" — {F("Blok \"{0}\"", slot.BlockName)}";
                    else if (issue.BlockId == null && campaign != null) suffix += $" — {T("sopstveni tajmer")}";
                    if (campaign != null) suffix += $" · {F("Reklama \"{0}\"", campaign.DisplayName)}";

                    rows.Add(IssueLogRow(issue, issue.At, suffix));
                }
            }

            // The check result replaces the normal findings list under a title carrying the plan's
            // date.
            _findingsOverride = rows;
            _findingsOverrideTitle = F("PROVERA RASPOREDA {0}", plan.Date.ToString("dd.MM."));
            RenderFindings();

            // Every issue that is not an error counts as a warning: 5 issues with 2 errors report
            // 3 warnings.
            int errors = issues.Count(i => i.Severity == AdIssueSeverity.Error);
            StatusBarText.Text = issues.Count == 0
                ? T("Raspored proveren: nema problema.")
                : F("Raspored proveren: grešaka {0}, upozorenja {1}.", errors, issues.Count - errors);
            // The log entry is a success only when no issues were found; the counts are passed as
            // strings to the message format.
            _host.AdEventLog.Add(issues.Count == 0 ? AdEventKind.Success : AdEventKind.Warning,
                "Raspored za {0} proveren: grešaka {1}, upozorenja {2}.",
                plan.Date.ToString("dd.MM.yyyy"), errors.ToString(), (issues.Count - errors).ToString());
        }

        // --- Dnevnik, meni, izveštaji -----------------------------------------

        private void AdEventLog_Added(object sender, AdEvent e)
        {
            // Rendering is queued on the window's dispatcher so the handler works whatever thread
            // adds the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Ads mode with an open campaign takes precedence; the block log is re-rendered
                // only in blocks mode with a draft.
                if (IsAdsMode && _campaignBase != null)
                {
                    RenderCampaignLog(_campaignBase);
                    return;
                }
                if (IsBlocksMode && _blockDraft != null)
                    RenderBlockLog(_blockDraft);
            }));
        }

        /// <summary>
        /// The refresh task is discarded, so the click does not wait for it.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

        private void BackToStudio_Click(object sender, RoutedEventArgs e) => _host.WorkspaceActivateStudio();

        private void More_Click(object sender, RoutedEventArgs e) =>
            OpenMenu(MoreButton.ContextMenu, MoreButton, PlacementMode.Bottom);

        private void ClassicWindow_Click(object sender, RoutedEventArgs e) => _host.OpenClassicAdsWindow(IsBlocksMode);

        private void OpenLogFile_Click(object sender, RoutedEventArgs e)
        {
            // Only today's log file is opened, using its shell file association; if none exists
            // yet, the status bar says so.
            string path = _host.AdEventLog.FilePathFor(DateTime.Today);
            try
            {
                if (File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                else
                    StatusBarText.Text = T("Danas još nema događaja.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Otvaranje dnevnika reklama: " + ex.Message);
            }
        }

        private void ClientReport_Click(object sender, RoutedEventArgs e)
        {
            // The report is pre-filtered by the selected campaign's client, trimmed; no selection
            // or a blank client opens it unfiltered.
            string? client = _selectedCampaignId.HasValue
                ? _data?.Campaigns.FirstOrDefault(c => c.Id == _selectedCampaignId.Value)?.Client
                : null;
            _host.OpenReportsWindow(false, string.IsNullOrWhiteSpace(client) ? null : client.Trim());
        }

        private void OpenReportsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = _host.AsRunReportsDirectory;
                // The folder is created if needed so the shell always has something to open.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Otvaranje foldera izveštaja: " + ex.Message);
            }
        }

        // --- Raspored prozora i prečice ---------------------------------------

        private void UpdateAdColumns()
        {
            double width = AdsListColumn.ActualWidth;
            // The client column is hidden when no client is set or the list is under 560 wide, 84
            // wide from 560 to below 640, and 110 from 640 up: a 600-wide list gives 84.
            ClientColumnWidth = new GridLength(!_anyClientSet || width < 560 ? 0 : width < 640 ? 84 : 110);
            // The category column narrows from 156 to 124 below a list width of 520.
            CategoryColumnWidth = new GridLength(width < 520 ? 124 : 156);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAdColumns();
            // Below a window width of 1500 the subtitle hides and the title column shrinks to its
            // content instead of a fixed 470.
            SubtitleText.Visibility = ActualWidth < 1500 ? Visibility.Collapsed : Visibility.Visible;
            TitleColumn.Width = ActualWidth < 1500 ? GridLength.Auto : new GridLength(470);
            // Windows shorter than 860 give the schedule row 0.6 of a star share instead of a full
            // one.
            ScheduleRow.Height = new GridLength(ActualHeight < 860 ? 0.6 : 1, GridUnitType.Star);
            AdsCountText.Visibility = AdsListColumn.ActualWidth < 640 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 and Escape work without modifiers; Escape is consumed only while the picker is
            // open.
            if (e.Key == Key.F5)
            {
                _ = RefreshAsync();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && PickerPanel.Visibility == Visibility.Visible)
            {
                ClosePicker();
                e.Handled = true;
                return;
            }
            // Only plain Ctrl counts, so Ctrl+Shift or Ctrl+Alt combinations fall through
            // unhandled.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            switch (e.Key)
            {
                case Key.D1:
                    TabAds.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D2:
                    TabBlocks.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D3:
                    TabArchive.IsChecked = true;
                    e.Handled = true;
                    break;
                // Ctrl+F targets the current tab: ad search, the block picker, or archive search.
                case Key.F:
                    if (IsAdsMode) AdSearchBox.Focus();
                    else if (IsBlocksMode) OpenPicker_Click(sender, e);
                    else ArchiveSearch.Focus();
                    e.Handled = true;
                    break;
                // Ctrl+S saves only a dirty campaign or block, but the key is consumed in every
                // mode.
                case Key.S:
                    if (IsAdsMode && _campaignDirty) SaveCampaign();
                    else if (IsBlocksMode && _blockDirty) SaveBlock(true);
                    e.Handled = true;
                    break;
            }
        }
    }
}
