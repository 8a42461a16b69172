/*
 * Handles the ads workspace's ad removal, file dropping and list filtering, the archive tab, and
 * the blocks list with its draft editor. Archive views filter the shared _data snapshot to
 * campaigns that AdCampaignRules treats as archived on _data.ComputedAt.Date, and the details pane
 * finds the chosen campaign again through _selectedArchiveId. Blocks are ordered by their next
 * unaired slot, found by NextSlotOf in _data.Upcoming; NextSlotFor and ValidateDraft use the same
 * lookup. Block selection goes through SwitchBlock, which offers to save unsaved changes and then
 * loads a cloned draft. Code that changes the list highlight sets _suppressBlockSelection so the
 * SelectionChanged handler does not run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI
{
    public partial class AdsWorkspaceWindow : Window
    {
        /// <summary>
        /// Removes the selected ad only after a Yes answer. Any other dialog result, or a selection
        /// that is not a campaign row, returns with nothing changed.
        /// </summary>
        private void AdRemove_Click(object sender, RoutedEventArgs e)
        {
            if (AdsList.SelectedItem is not WsCampaignRow row)
                return;

            if (OasDialog.Show(this,
                    F("Ukloniti reklamu \"{0}\" iz liste reklama?\n\nUklanja se i iz svih blokova i njen sopstveni tajmer. Zapis kampanje i istorija emitovanja ostaju u ARHIVI.", row.Name),
                    T("Ukloni reklamu"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None) != MessageBoxResult.Yes)
                return;

            // Pending campaign edits are dropped without asking, because the selection and the
            // details pane are cleared right after the removal.
            _campaignDirty = false;
            // The host is told which ad to remove by its audio path, not by the campaign Id.
            _host.WorkspaceRemoveAd(row.AudioPath);
            _host.AdEventLog.Add(AdEventKind.Info, "Reklama \"{0}\" uklonjena iz liste (u arhivi).", row.Name);
            _selectedCampaignId = null;
            LoadCampaignDetails(null);
            RequestRefresh();
        }

        private void FileDrop_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only drags that carry files get the copy effect. Marking the preview event handled
            // keeps controls further along the route from applying their own drag handling.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void AdsList_Drop(object sender, DragEventArgs e)
        {
            // Drops that are not files, or that have an empty file array, are ignored. Every
            // dropped path goes to the host unchanged, with no filtering here.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length != 0)
            {
                _host.WorkspaceAdsDrop(files);
                RequestRefresh();
            }
        }

        private void AdFilter_Changed(object sender, EventArgs e)
        {
            // Filter events are ignored before the first data load and while the ads tab is not
            // showing.
            if (_data != null && IsAdsMode)
                RenderCampaignList();
        }

        private void FiltersToggle_Click(object sender, RoutedEventArgs e)
        {
            FilterRow.Visibility = FilterRow.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void FiltersReset_Click(object sender, RoutedEventArgs e)
        {
            AdSearchBox.Text = string.Empty;
            CategoryFilter.SelectedIndex = 0;
            StatusFilter.SelectedIndex = 0;
            ClientFilter.SelectedIndex = 0;
        }

        /// <summary>
        /// Expects _data to be non-null, as its callers check. Archived campaigns are sorted by
        /// display name (current culture, case-insensitive). BuildCampaignRow gets the 1-based
        /// position before the search filter is applied. For an archive A, B, C where the query
        /// matches only C, the single row is built with position 3.
        /// </summary>
        private void RenderArchive()
        {
            var data = _data;
            string query = ArchiveSearch.Text?.Trim() ?? string.Empty;

            var rows = data.Campaigns
                .Where(c => AdCampaignRules.IsArchived(c, data.ComputedAt.Date))
                .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select((c, i) => BuildCampaignRow(c, i + 1))
                .Where(r => query.Length == 0 || r.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToList();

            ArchiveList.ItemsSource = rows;
            // The earlier selection is restored by Id. If the search has filtered it out,
            // SelectedItem becomes null.
            if (_selectedArchiveId.HasValue)
                ArchiveList.SelectedItem = rows.FirstOrDefault(r => r.Id == _selectedArchiveId.Value);

            ArchiveCountText.Text = F("{0} reklama", rows.Count);
            ArchiveEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ArchiveSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Searches are applied only while neither ads mode nor blocks mode is active.
            if (_data != null && !IsAdsMode && !IsBlocksMode)
                RenderArchive();
        }

        private void ArchiveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection leaves _selectedArchiveId as it was, so the details pane keeps
            // showing the last chosen campaign.
            if (ArchiveList.SelectedItem is WsCampaignRow row)
                _selectedArchiveId = row.Id;
            RenderArchiveDetails();
        }

        private void RenderArchiveDetails()
        {
            // The archived check is repeated against ComputedAt's date. An id whose campaign is
            // missing or no longer archived therefore shows the empty-detail placeholder.
            AdCampaign campaign = _selectedArchiveId.HasValue
                ? _data?.Campaigns.FirstOrDefault(c => c.Id == _selectedArchiveId.Value)
                : null;

            bool archived = campaign != null && _data != null
                            && AdCampaignRules.IsArchived(campaign, _data.ComputedAt.Date);

            ArchiveDetailPanel.Visibility = archived ? Visibility.Visible : Visibility.Collapsed;
            ArchiveEmptyDetail.Visibility = archived ? Visibility.Collapsed : Visibility.Visible;
            // Restore is offered only for campaigns removed from the list whose audio file still
            // exists. Extend is offered only for campaigns that are archived without a RemovedAt
            // date. The two buttons are never visible at the same time.
            ArchiveRestoreButton.Visibility =
                archived && campaign.RemovedAt.HasValue && AdCampaignService.FileExistsSafe(campaign.AudioPath)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            ArchiveExtendButton.Visibility =
                archived && !campaign.RemovedAt.HasValue ? Visibility.Visible : Visibility.Collapsed;

            if (!archived)
            {
                ArchiveTitle.Text = "—";
                return;
            }

            var stats = _data.Stats.For(campaign.Id);
            ArchiveTitle.Text = campaign.DisplayName;
            ArClient.Text = string.IsNullOrWhiteSpace(campaign.Client) ? "—" : campaign.Client;
            ArCategory.Text = string.IsNullOrWhiteSpace(campaign.Category) ? "—" : campaign.Category;
            ArPeriod.Text = PeriodText(campaign);
            ArStatus.Text = campaign.RemovedAt.HasValue
                ? F("Uklonjena iz liste: {0}", campaign.RemovedAt.Value.ToString("dd.MM.yyyy"))
                : T("Istekla");
            ArTotal.Text = (stats?.Total ?? 0).ToString();
            ArLast.Text = stats?.Last is DateTime last ? last.ToString("dd.MM.yyyy HH:mm") : "—";
            ArFile.Text = campaign.AudioPath;

            // Takes Recent in reverse and keeps at most 50 entries. With 80 recorded entries,
            // entries 80 down to 31 are listed.
            var history = stats?.Recent.AsEnumerable().Reverse().Take(50).ToList() ?? new List<DateTime>();
            ArchiveHistory.Text = history.Count == 0
                ? T("Nema zapisa u as-run izveštaju.")
                : string.Join(Environment.NewLine, history.Select(r => r.ToString("dd.MM.yyyy  HH:mm:ss")));
        }

        private void ArchiveRestore_Click(object sender, RoutedEventArgs e)
        {
            // When _selectedArchiveId is null, no Guid compares equal to it, so no campaign is
            // found and the method returns.
            var campaign = _data?.Campaigns.FirstOrDefault(c => c.Id == _selectedArchiveId);
            if (campaign == null)
                return;

            // The log entry and refresh happen only when the host reports a successful restore. A
            // false result leaves the view unchanged and shows no message.
            if (_host.WorkspaceRestoreAdToList(campaign.AudioPath))
            {
                _host.AdEventLog.Add(AdEventKind.Info, "Reklama \"{0}\" vraćena u listu reklama.", campaign.DisplayName);
                RequestRefresh();
            }
        }

        /// <summary>
        /// Extends an archived campaign by switching to the ads tab and opening it in the campaign
        /// editor with focus on FieldTo. Unsaved edits to another campaign must be confirmed first.
        /// </summary>
        private void ArchiveExtend_Click(object sender, RoutedEventArgs e)
        {
            Guid? id = _selectedArchiveId;
            if (!id.HasValue || _data == null)
                return;
            if (_campaignDirty && !ConfirmLeaveCampaign())
                return;

            TabAds.IsChecked = true;
            _selectedCampaignId = id;
            _campaignDirty = false;
            _lastCheckAt = null;
            LoadCampaignDetails(_data.Campaigns.FirstOrDefault(c => c.Id == id));
            FieldTo.Focus();
        }

        /// <summary>
        /// Builds a string from the block fields that count as edits; LoadBlockDraft stores this
        /// string for the loaded block as _blockBaseSignature. Items add only their type and lock
        /// flag, in order, so other item properties do not change the signature. Null track or item
        /// lists count as empty.
        /// </summary>
        private static string BlockSignature(AdBlock b)
        {
            return string.Join("\n", b.TrackPaths ?? new List<string>())
                   + "|" + b.IntroFilePath
                   + "|" + b.TargetDurationSeconds
                   + "|" + b.AutoFillBeforeAir
                   + "|" + b.Name
                   + "|" + string.Join(",", (b.Items ?? new List<AdBlockItem>()).Select(i => i.Type + i.Locked.ToString()));
        }

        private AdDaySlot NextSlotOf(Guid blockId)
        {
            if (_data == null)
                return null;

            DateTime now = _data.ComputedAt;
            // A slot still counts as next if it is no more than 20 minutes past ComputedAt, or at
            // any age while BrariTec. Aired slots never count. With now at 14:00, an unaired slot at
            // 13:45 is returned, but one at 13:35 is returned only if it is BrariTec.
            return _data.Upcoming
                .SelectMany(p => p.Slots)
                .Where(s => s.BlockId == blockId
                            && (s.At >= now.AddMinutes(-20) || s.Status == AdSlotStatus.BrariTec)
                            && s.Status != AdSlotStatus.Emitted)
                .OrderBy(s => s.At)
                .FirstOrDefault();
        }

        /// <summary>
        /// Needs _data to be set whenever slot is non-null; NextSlotOf returns slots only in that
        /// case. With ComputedAt at 22:00 on the 5th, a slot at 01:30 on the 6th reads "Sutra u
        /// 01:30", and a slot on the 8th shows day, month and time.
        /// </summary>
        private string NextText(AdDaySlot slot)
        {
            if (slot == null)
                return "—";

            DateTime now = _data.ComputedAt;
            if (slot.At.Date == now.Date)
                return F("Danas u {0}", slot.At.ToString("HH:mm"));
            if (slot.At.Date == now.Date.AddDays(1))
                return F("Sutra u {0}", slot.At.ToString("HH:mm"));
            return slot.At.ToString("dd.MM. HH:mm");
        }

        private void RenderBlocksList()
        {
            var data = _data;
            // Blocks with no next slot sort last through DateTime.MaxValue, then by name.
            // NextSlotOf runs once for the ordering and again inside the projection, and each call
            // scans all upcoming slots.
            var rows = data.Blocks
                .OrderBy(b => NextSlotOf(b.Id)?.At ?? DateTime.MaxValue)
                .ThenBy(b => b.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(b =>
                {
                    var next = NextSlotOf(b.Id);
                    var items = b.Items ?? new List<AdBlockItem>();
                    TimeSpan total = AdBlockComposition.Total(b.IntroFilePath, items, data.Duration);
                    bool hasTimer = data.Timers.Any(t => t.BlockId == b.Id);
                    // The brush follows the next slot: Text3 when there is none, the BrariTec
                    // resource for a Conflict, Warn for the BrariTec status, and Ready otherwise.
                    Brush brush = next == null ? Res("Text3")
                        : next.Status == AdSlotStatus.Conflict ? Res("BrariTec")
                        : next.Status == AdSlotStatus.BrariTec ? Res("Warn")
                        : Res("Ready");

                    return new WsBlockRow
                    {
                        Id = b.Id,
                        Name = b.DisplayName,
                        Summary = F("{0} stavki", items.Count + (!string.IsNullOrWhiteSpace(b.IntroFilePath) ? 1 : 0)),
                        DurationText = Dur(total),
                        NextText = next != null ? NextText(next)
                            : hasTimer ? T("nema termina narednih dana")
                            : T("Nije zakazan"),
                        StatusBrush = brush,
                        Tooltip = next == null
                            ? T("Nema zakazanog termina")
                            : F("Sledeći termin: {0}", next.At.ToString("dd.MM.yyyy HH:mm"))
                    };
                })
                .ToList();

            // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag keeps
            // BlocksList_SelectionChanged from calling SwitchBlock, and finally clears it even if
            // an exception is thrown.
            _suppressBlockSelection = true;
            try
            {
                BlocksList.ItemsSource = rows;
                // The first row is picked only when no id is selected, the list is not empty and
                // no draft is open. This records the id and highlights the row without calling
                // SwitchBlock.
                if (!_selectedBlockId.HasValue && rows.Count > 0 && _blockDraft == null)
                    _selectedBlockId = rows[0].Id;
                if (_selectedBlockId.HasValue)
                    BlocksList.SelectedItem = rows.FirstOrDefault(r => r.Id == _selectedBlockId.Value);
            }
            finally
            {
                _suppressBlockSelection = false;
            }

            BlocksCountText.Text = F("{0} blokova", rows.Count);
            BlocksEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BlocksList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressBlockSelection)
                return;
            // Choosing the block that is already selected does nothing.
            if (BlocksList.SelectedItem is not WsBlockRow row || row.Id == _selectedBlockId)
                return;

            // If the switch is refused (Cancel, or a save that fails), the highlight moves back to
            // the block still being edited. The suppression flag keeps that change from running
            // this handler again.
            if (!SwitchBlock(row.Id))
            {
                _suppressBlockSelection = true;
                BlocksList.SelectedItem = (BlocksList.ItemsSource as IEnumerable<WsBlockRow>)
                    ?.FirstOrDefault(r => r.Id == _selectedBlockId);
                _suppressBlockSelection = false;
            }
        }

        /// <summary>
        /// Returns true only when the switch happened. Yes saves first and stops if the save fails,
        /// No discards the changes, and Cancel stops. A null or unknown id leaves no draft, and the
        /// editor is rendered empty.
        /// </summary>
        private bool SwitchBlock(Guid? id)
        {
            if (_blockDirty)
            {
                var answer = OasDialog.Show(this,
                    T("Blok ima nesačuvane izmene. Sačuvati ih?"),
                    T("Reklame i blokovi"),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.None);
                if (answer == MessageBoxResult.Cancel)
                    return false;
                if (answer == MessageBoxResult.Yes && !SaveBlock(true))
                    return false;
            }

            _blockDirty = false;
            _selectedBlockId = id;
            _findingsOverride = null;

            AdBlock block = id.HasValue ? _data?.Blocks.FirstOrDefault(b => b.Id == id.Value) : null;
            if (block != null)
                LoadBlockDraft(block);
            else
                _blockDraft = null;

            RenderBlockEditor();
            // The picker is re-rendered only while it is visible.
            if (PickerPanel.Visibility == Visibility.Visible)
                RenderPicker();
            return true;
        }

        /// <summary>
        /// Selects a block from code. It skips a block that is already selected and moves the list
        /// highlight only after SwitchBlock succeeds.
        /// </summary>
        private void TrySelectBlock(Guid id)
        {
            if (_selectedBlockId == id)
                return;

            if (SwitchBlock(id))
            {
                _suppressBlockSelection = true;
                BlocksList.SelectedItem = (BlocksList.ItemsSource as IEnumerable<WsBlockRow>)
                    ?.FirstOrDefault(r => r.Id == id);
                _suppressBlockSelection = false;
            }
        }

        private void LoadBlockDraft(AdBlock block)
        {
            // The draft is a clone, so edits do not touch the block in _data until they are saved.
            // The signature is taken from the original block, and the draft's Items is never left
            // null.
            _blockDraft = AdBlockService.CloneBlock(block);
            _blockDraft.Items ??= new List<AdBlockItem>();
            _blockBaseSignature = BlockSignature(block);

            // While _loadingBlock is set, change handlers that reach MarkBlockDirty return early,
            // so filling the fields does not mark the block dirty.
            _loadingBlock = true;
            try
            {
                // A target of zero or less leaves the box empty.
                BlockTargetBox.Text = block.TargetDurationSeconds > 0
                    ? Dur(TimeSpan.FromSeconds(block.TargetDurationSeconds))
                    : string.Empty;
                BlockAutoFillBeforeAir.IsChecked = block.AutoFillBeforeAir;
            }
            finally
            {
                _loadingBlock = false;
            }
        }

        private void MarkBlockDirty()
        {
            // Ignored while fields are being loaded or when no draft exists.
            if (_loadingBlock || _blockDraft == null)
                return;
            _blockDirty = true;
            RenderBlockEditor();
        }

        /// <summary>
        /// Returns the next slot's time and the day plan for that date. The plan is null when
        /// Upcoming has no plan for the date, and both values are null when there is no slot.
        /// </summary>
        private (DateTime? Slot, AdDayPlan Plan) NextSlotFor(Guid blockId)
        {
            var slot = NextSlotOf(blockId);
            if (slot == null || _data == null)
                return (null, null);

            return (slot.At, _data.Upcoming.FirstOrDefault(p => p.Date == slot.At.Date));
        }

        /// <summary>
        /// Returns null when there is no draft or no data. It validates against the draft's next
        /// slot and that day's ledger, falling back to AdPlayLedger.Empty when no plan matches. Now
        /// is the current clock time, not ComputedAt.
        /// </summary>
        private AdBlockValidation ValidateDraft()
        {
            if (_blockDraft == null || _data == null)
                return null;

            var (slotAt, plan) = NextSlotFor(_blockDraft.Id);
            return AdBlockValidator.Validate(new AdBlockValidationRequest
            {
                Block = MainWindow.ToAdBlockInfo(_blockDraft),
                SlotAt = slotAt,
                Now = DateTime.Now,
                FindCampaign = _data.FindCampaign,
                Ledger = plan?.Ledger ?? AdPlayLedger.Empty,
                FileExists = AdCampaignService.FileExistsSafe,
                ItemDuration = _data.Duration
            });
        }
    }
}
