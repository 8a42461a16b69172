/*
 * Edits one ad block as a draft (_blockDraft): the target box, the auto-fill check box and the
 * item buttons change the draft in place and then call MarkBlockDirty. SaveBlock hands the draft
 * to the host and then resets the dirty flag and the base signature. Items are addressed by a
 * row's Index into the draft's Items list, so add, remove, lock, move and drag-drop all work on
 * that list directly. The same part also opens the block menus, links the schedule list back to
 * block selection, moves the selected day and summarises it, and builds the picker's line of
 * reasons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BrariTecRadioStudio.Services.Ads;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI;

public partial class AdsWorkspaceWindow : Window
{
    // ---- Block save / revert / fields ----------------------------------------

    /// <summary>
    /// Saves the draft through the studio. With <paramref name="interactive"/> the operator sees why
    /// a save stops and confirms saving a block whose rules still report errors.
    /// </summary>
    private bool SaveBlock(bool interactive)
    {
        // With no draft there is nothing to save, and no message is shown even in interactive
        // mode.
        if (_blockDraft == null) return false;
        // The box is parsed again at save time because BlockTarget_TextChanged keeps the last
        // valid value while the text is unreadable, so an unreadable box stops the save.
        if (!TryParseTarget(BlockTargetBox.Text, out var seconds))
        {
            if (interactive)
                OasDialog.Show(this, T("Ciljno trajanje: unesi mm:ss (npr. 03:00) ili ostavi prazno."), T("Reklame i blokovi"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        _blockDraft.TargetDurationSeconds = seconds;
        // Validation and the confirm dialog run only in interactive mode; a non-interactive save
        // skips them and goes straight to the host. The dialog shows how many issues are errors.
        if (interactive && ValidateDraft() is { HasErrors: true } validation
            && OasDialog.Show(this, F("Blok ima grešaka: {0}. Sačuvati ipak?",
                    validation.Issues.Count(i => i.Severity == AdIssueSeverity.Error)),
                T("Reklame i blokovi"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;
        // The host can refuse the draft and return the reason in error; the draft then stays
        // dirty.
        if (!_host.WorkspaceSaveBlock(_blockDraft, out var error))
        {
            if (interactive)
                OasDialog.Show(this, F("Blok nije sačuvan: {0}", error), T("Reklame i blokovi"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        _blockDirty = false;
        // The saved state becomes the new baseline signature, so later edits can be compared
        // against it.
        _blockBaseSignature = BlockSignature(_blockDraft);
        StatusBarText.Text = F("Sačuvan blok: {0}", _blockDraft.DisplayName);
        RenderBlockEditor();
        RequestRefresh();
        return true;
    }

    /// <summary>Target as "mm:ss", "h:mm:ss" or seconds; empty means no target.</summary>
    private static bool TryParseTarget(string text, out int seconds)
    {
        // Each part multiplies the running total by 60 and adds itself: "03:00" gives 3 and then
        // 180, "1:02:03" gives 1, 62, 3723, and "90" gives 90.
        seconds = 0;
        var parts = (text ?? string.Empty).Trim().Split(':');
        // Only empty or whitespace text means no target, stored as 0; "::" fails because its empty
        // parts do not parse.
        if (parts.Length == 1 && parts[0].Length == 0) return true;
        if (parts.Length > 3) return false;
        foreach (var part in parts)
        {
            // A part that is not a number, or is negative such as "-5", rejects the whole text.
            if (!int.TryParse(part, out var n) || n < 0) return false;
            seconds = seconds * 60 + n;
        }
        return true;
    }

    private void BlockSave_Click(object sender, RoutedEventArgs e) => SaveBlock(true);

    private void BlockRevert_Click(object sender, RoutedEventArgs e)
    {
        // Reverting drops the unsaved changes and the findings override, then reloads the draft
        // from the selected block in _data. If that block no longer exists, the editor is left
        // with no draft.
        _blockDirty = false;
        _findingsOverride = null;
        var block = _data?.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId);
        if (block != null) LoadBlockDraft(block); else _blockDraft = null;
        RenderBlockEditor();
    }

    private void BlockTarget_TextChanged(object sender, TextChangedEventArgs e)
    {
        // _loadingBlock stops the box from marking the draft dirty while a block is being loaded
        // into it.
        if (_loadingBlock || _blockDraft == null) return;
        // An unreadable target keeps the last valid one until the box is corrected.
        if (TryParseTarget(BlockTargetBox.Text, out var seconds)) _blockDraft.TargetDurationSeconds = seconds;
        MarkBlockDirty();
    }

    private void BlockAutoFillBeforeAir_Click(object sender, RoutedEventArgs e)
    {
        if (_blockDraft == null) return;
        // An unset (null) IsChecked counts as false.
        _blockDraft.AutoFillBeforeAir = BlockAutoFillBeforeAir.IsChecked == true;
        MarkBlockDirty();
    }

    private void TermButton_Click(object sender, RoutedEventArgs e) => WithSavedBlock(_host.WorkspaceBlockSchedule);

    private (string Label, string Text, string Action) TermInfo(Guid blockId)
    {
        // With no timer the block shows as unscheduled. Otherwise the label shows whether the
        // timer is suspended, and the text uses the next slot when there is one, or else the
        // timer's own status text.
        var timer = _host.BlockTimerFor(blockId);
        if (timer == null) return (T("TERMIN"), T("Nije zakazan"), T("Zakaži"));
        var next = NextSlotOf(blockId);
        return (timer.Suspended ? T("TERMIN · SUSPENDOVAN") : T("SLEDEĆI TERMIN"),
            next != null ? NextText(next) : timer.StatusText, T("Promeni termin"));
    }

    // ---- Block menu (row "⋯" and the editor's action button) -----------------

    private void BlockRowMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not WsBlockRow row) return;
        // The row's block id is stored before the shared BlockMenu opens; the editor's button
        // clears it instead.
        _menuBlockId = row.Id;
        OpenMenu(BlockMenu, (UIElement)sender, PlacementMode.Bottom);
    }

    private void BlockActions_Click(object sender, RoutedEventArgs e)
    {
        // The editor's menu acts on the open draft.
        _menuBlockId = null;
        OpenMenu(BlockMenu, (UIElement)sender, PlacementMode.Bottom);
    }

    // ---- Items: add, remove, move, lock, drag ---------------------------------

    private void AddMenu_Click(object sender, RoutedEventArgs e)
        => OpenMenu(AddMenuButton.ContextMenu, AddMenuButton, PlacementMode.Bottom);

    /// <summary>Adds audio files as items of the type named by the menu item's Tag.</summary>
    private void AddItemType_Click(object sender, RoutedEventArgs e)
    {
        if (_blockDraft == null || _data == null) return;
        // A missing Tag is passed to Normalize as an empty string.
        var type = AdItemType.Normalize((sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty);
        // The last item's path, or an empty string, is passed to the file picker.
        var lastPath = _blockDraft.Items?.LastOrDefault()?.Path ?? string.Empty;
        // A null result from the picker inserts nothing.
        if (_host.WorkspacePickAudioFile(lastPath, true, out var files) == null) return;
        InsertItems(files.Select(path => new AdBlockItem
        {
            Type = type,
            Path = path,
            // Paid types are tied to the campaign of the same file when there is one.
            CampaignId = type is AdItemType.Ad or AdItemType.Sponsor ? _data.FindCampaign(null, path)?.Id : null,
        }));
    }

    /// <summary>Inserts after the selected row, or where auto-fill would put ads.</summary>
    private void InsertItems(IEnumerable<AdBlockItem> items)
    {
        if (_blockDraft == null) return;
        var list = _blockDraft.Items ??= new List<AdBlockItem>();
        // With row 2 selected in a list of 5 items, the new items go in at 3; Math.Min keeps an
        // index from an old row within the list. With no row selected, AdAutoFill decides the
        // position.
        var index = ItemsList.SelectedItem is WsItemRow row
            ? Math.Min(row.Index + 1, list.Count)
            : AdAutoFill.InsertionIndex(list);
        list.InsertRange(index, items);
        MarkBlockDirty();
    }

    private WsItemRow? ItemRowOf(object sender)
        => (sender as FrameworkElement)?.DataContext is WsItemRow { IsIntro: false } row
           && _blockDraft?.Items is { } items && row.Index < items.Count ? row : null;

    private void ItemRemove_Click(object sender, RoutedEventArgs e)
    {
        if (ItemRowOf(sender) is not { } row) return;
        _blockDraft!.Items!.RemoveAt(row.Index);
        MarkBlockDirty();
    }

    private void ItemLock_Click(object sender, RoutedEventArgs e)
    {
        if (ItemRowOf(sender) is not { } row) return;
        var item = _blockDraft!.Items![row.Index];
        item.Locked = !item.Locked;
        MarkBlockDirty();
    }

    private void ItemUp_Click(object sender, RoutedEventArgs e)
    {
        // MoveItem rejects targets outside the list, so moving the first item up or the last item
        // down does nothing.
        if (ItemRowOf(sender) is { } row) MoveItem(row.Index, row.Index - 1);
    }

    private void ItemDown_Click(object sender, RoutedEventArgs e)
    {
        if (ItemRowOf(sender) is { } row) MoveItem(row.Index, row.Index + 1);
    }

    private void MoveItem(int from, int to)
    {
        var items = _blockDraft?.Items;
        // Both indexes must lie inside the list before anything is removed, and equal indexes do
        // nothing.
        if (items == null || from < 0 || from >= items.Count || to < 0 || to >= items.Count || from == to) return;
        var item = items[from];
        items.RemoveAt(from);
        // After the item is removed, to is still a valid insert position: in [A,B,C], moving from
        // 0 to 2 gives [B,C] and then [B,C,A].
        items.Insert(to, item);
        MarkBlockDirty();
        // Looking the row up after MarkBlockDirty finds the row at the new position, so the moved
        // item stays selected for repeated moves.
        ItemsList.SelectedItem = (ItemsList.ItemsSource as IEnumerable<WsItemRow>)?.FirstOrDefault(r => r.Index == to);
    }

    private void ItemsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A drag starts only from a row's handle, so the row's buttons keep their clicks.
        _dragStart = e.GetPosition(ItemsList);
        // -1 means the press was not on a handle, and the mouse-move handler then never starts a
        // drag.
        _dragRowIndex = e.OriginalSource is FrameworkElement { Tag: "DragHandle", DataContext: WsItemRow { IsIntro: false } row } ? row.Index : -1;
    }

    private void ItemsList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragRowIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(ItemsList) - _dragStart;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var from = _dragRowIndex;
        // The index is cleared before DoDragDrop so that one press starts at most one drag.
        _dragRowIndex = -1;
        // The data is stored under the WsItemRow type and carries only the source index as an int.
        DragDrop.DoDragDrop(ItemsList, new DataObject(typeof(WsItemRow), from), DragDropEffects.Move);
    }

    private void ItemsList_Drop(object sender, DragEventArgs e)
    {
        // Drops that do not carry that format, such as files from outside, are ignored.
        if (e.Data.GetData(typeof(WsItemRow)) is not int from || _blockDraft?.Items is not { } items) return;
        // Dropped on a row: the item takes that row's place; on the intro it goes first; on empty
        // space it goes last.
        var to = (e.OriginalSource as FrameworkElement)?.DataContext is WsItemRow row
            ? Math.Max(0, row.Index)
            : items.Count - 1;
        // Dropping item 0 on row 2 of [A,B,C] gives [B,C,A].
        MoveItem(from, to);
    }

    // ---- Schedule list, date ---------------------------------------------------

    private void ScheduleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _suppressScheduleSelection keeps selections made by code in the schedule list from
        // selecting a block again.
        if (_suppressScheduleSelection || ScheduleList.SelectedItem is not WsSlotRow row) return;
        TrySelectBlock(row.BlockId);
    }

    private void DatePrev_Click(object sender, RoutedEventArgs e) => ChangeDate(_selectedDate.AddDays(-1));
    private void DateNext_Click(object sender, RoutedEventArgs e) => ChangeDate(_selectedDate.AddDays(1));
    private void DateToday_Click(object sender, RoutedEventArgs e) => ChangeDate(DateTime.Today);

    private void ChangeDate(DateTime date)
    {
        // Only the date part is kept, so comparisons with DateTime.Today hold.
        _selectedDate = date.Date;
        UpdateDateButton();
        RequestRefresh();
    }

    private void UpdateDateButton()
    {
        // The prefix appears only for today; the day name comes from the current culture's "ddd"
        // format.
        DateText.Text = (_selectedDate == DateTime.Today ? T("Danas") + " · " : string.Empty)
                        + _selectedDate.ToString("ddd dd.MM.yyyy.");
    }

    private void RenderDaySummary()
    {
        var plan = _data!.DatePlan;
        int count(AdSlotStatus status) => plan.Slots.Count(s => s.Status == status);
        // Conflicts and missed slots together decide whether the summary is shown in the warning
        // colour.
        int problems = count(AdSlotStatus.Conflict) + count(AdSlotStatus.Missed);
        DaySummaryText.Text = F("Termina: {0} · emitovano {1} · konflikata {2} · nije emitovano {3}",
            plan.Slots.Count, count(AdSlotStatus.Emitted), count(AdSlotStatus.Conflict), count(AdSlotStatus.Missed));
        DaySummaryText.Foreground = problems > 0 ? Res("Warn") : Res("Text2");
    }

    // ---- Picker ------------------------------------------------------------------

    /// <summary>The picker's reason line: errors block the ad, warnings only show.</summary>
    private (string Text, Brush Brush, bool Blocking) ColoredReasons(List<AdIssue> issues)
    {
        var errors = issues.Where(i => i.Severity == AdIssueSeverity.Error).ToList();
        // When there are errors, only the errors are listed and the ad is blocked. Otherwise every
        // issue is listed in the warning colour. An empty list gives empty text that does not
        // block.
        return (string.Join(" · ", (errors.Count > 0 ? errors : issues).Select(FormatIssue)),
            errors.Count > 0 ? Res("BrariTec") : Res("Warn"), errors.Count > 0);
    }

    /// <summary>Picker position of each campaign; no campaign is placed in the bonus-sale position.</summary>
    private readonly Dictionary<Guid, int> positionById = new();
}

/// <summary>The bonus-sale position of the ad picker, which only ordinary ads fill.</summary>
internal static class BonusSaleModule
{
    public const int Position = 1;
}
