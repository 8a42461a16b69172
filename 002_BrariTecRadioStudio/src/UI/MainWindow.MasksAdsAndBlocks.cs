/*
 * Handles the main window's buttons for the mask/insert list, the ad list and the ad blocks, and
 * builds the row data shown by the ads/blocks popup window. Each handler calls the matching
 * service (`_maskService`, `_adsService`, `_adBlockService`, `_schedulerService`). When the
 * service reports a change, the handler refreshes the affected views and appends a localized
 * status line. Removing ads cascades: the deleted files are purged from scheduler entries, block
 * track lists, the pending after-track sequences and the overlay queue, and then every dependent
 * view is refreshed. Play handlers turn either one ad or a block's built sequence into a path list
 * and pass it to immediate or after-current-track start, with or without ducking. The `GetPopup…`
 * methods evaluate scheduler previews against one captured `now`, so status, next time and
 * countdown agree across a whole row set.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow
{
    private void MaskAddFiles_Click(object sender, RoutedEventArgs e)
    {
        // The view refresh and the status line happen only when the dialog reports that something
        // was added; a cancelled dialog leaves everything unchanged.
        if (_maskService.AddFilesFromDialog())
        {
            RefreshMasks();
            AppendStatus(LanguageManager.T("Dodati fajlovi u maske i upadice."));
        }
    }

    private void MaskAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_maskService.AddFolderFromDialog())
        {
            RefreshMasks();
            AppendStatus(LanguageManager.T("Dodat folder u maske i upadice."));
        }
    }

    private void MaskRemove_Click(object sender, RoutedEventArgs e)
    {
        var track = SelectedMaskTrack();
        if (track is null) return;

        // The index comes from a snapshot by exact, case-sensitive path equality and is -1 when
        // nothing matches; only a true result from `RemoveAt` refreshes the list.
        int index = _maskService.Tracks.ToList().FindIndex(t => t.FilePath == track.FilePath);
        if (_maskService.RemoveAt(index))
        {
            RefreshMasks();
            AppendStatus(LanguageManager.T("Obrisano iz maski:") + " " + track.DisplayName);
        }
    }

    private void MaskClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing masks touches only the mask list; unlike clearing ads, it does not purge
        // schedules, blocks or pending queues.
        _maskService.Clear();
        RefreshMasks();
        AppendStatus(LanguageManager.T("Lista maski je očišćena."));
    }

    private void AdsAddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_adsService.AddFilesFromDialog())
        {
            RefreshAds();
            AppendStatus(LanguageManager.T("Dodati fajlovi u reklame."));
        }
    }

    private void AdsAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_adsService.AddFolderFromDialog())
        {
            RefreshAds();
            AppendStatus(LanguageManager.T("Dodat folder u reklame."));
        }
    }

    /// <summary>
    /// The path is null when no ad row is selected.
    /// </summary>
    private void AdsRemove_Click(object sender, RoutedEventArgs e) => PopupAdsRemove(SelectedAdsTrack()?.FilePath);

    /// <summary>
    /// The track is found with `SamePath`, and its index by exact path equality. The order matters:
    /// the ad leaves the list first, then its references in schedules, blocks and pending queues
    /// are purged, and only then are ads, blocks, scheduler and ad windows refreshed, so no view
    /// still shows the deleted ad.
    /// </summary>
    private void PopupAdsRemove(string? path)
    {
        var track = _adsService.Tracks.FirstOrDefault(t => SamePath(t.FilePath, path));
        if (track is null) return;

        int index = _adsService.Tracks.ToList().FindIndex(t => t.FilePath == track.FilePath);
        if (_adsService.RemoveAt(index))
        {
            RemoveDeletedAdReferences(track.FilePath);
            RefreshAds();
            RefreshBlocks();
            RefreshScheduler();
            NotifyAdsWindows();
            AppendStatus(LanguageManager.T("Obrisano iz reklama i iz programa emitovanja:") + " " + track.DisplayName);
        }
    }

    private void AdsClear_Click(object sender, RoutedEventArgs e)
    {
        // The paths are captured before `Clear` so that the removed files can still be purged from
        // schedules and blocks afterwards.
        var paths = _adsService.Tracks.Select(t => t.FilePath).ToList();
        _adsService.Clear();
        RemoveDeletedAdReferences(paths);
        RefreshAds();
        RefreshBlocks();
        RefreshScheduler();
        NotifyAdsWindows();
        AppendStatus(LanguageManager.T("Lista reklama je očišćena i uklonjena iz programa emitovanja."));
    }

    private void RemoveDeletedAdReferences(string filePath)
    {
        // A blank path is ignored; the list overload also skips blanks, so this guard only avoids
        // building a one-element array for nothing.
        if (string.IsNullOrWhiteSpace(filePath)) return;
        RemoveDeletedAdReferences(new[] { filePath });
    }

    /// <summary>
    /// Deduplicates the paths case-insensitively and drops blanks, then removes them from the
    /// scheduler and the blocks through the services; the returned counts are only logged. The
    /// pending lists and the overlay queue are filtered with `ContainsPath`, which compares
    /// normalized full paths rather than raw text.
    /// </summary>
    private void RemoveDeletedAdReferences(IEnumerable<string> filePaths)
    {
        if (filePaths is null) return;
        var paths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0) return;

        int removedFromScheduler = _schedulerService.RemoveByFilePaths(paths);
        int removedFromBlocks = _adBlockService.RemoveTrackReferences(paths);

        // When a pending list becomes empty its name is reset, so no label remains for a sequence
        // with nothing left to play. For example, pending `[A, B]` with B deleted becomes `[A]`
        // and keeps its name; deleting both clears the name as well.
        _pendingSequenceAfterTrackEnd = _pendingSequenceAfterTrackEnd
            .Where(path => !ContainsPath(paths, path))
            .ToList();
        if (_pendingSequenceAfterTrackEnd.Count == 0)
        {
            _pendingSequenceName = string.Empty;
        }

        _pendingOverlaySequenceAfterTrackEnd = _pendingOverlaySequenceAfterTrackEnd
            .Where(path => !ContainsPath(paths, path))
            .ToList();
        if (_pendingOverlaySequenceAfterTrackEnd.Count == 0)
        {
            _pendingOverlaySequenceName = string.Empty;
        }

        // `ToList` materializes the survivors before `Clear`; a lazy query would otherwise read
        // the already emptied queue.
        var filteredOverlayQueue = _adOverlaySequenceQueue
            .Where(path => !ContainsPath(paths, path))
            .ToList();
        // The queue is rebuilt from the filtered copy, and the remaining paths keep their original
        // order.
        _adOverlaySequenceQueue.Clear();
        foreach (var path in filteredOverlayQueue)
        {
            _adOverlaySequenceQueue.Enqueue(path);
        }

        AppLogger.Info($"Reklama uklonjena iz programa emitovanja. Scheduler={removedFromScheduler}, blokovi={removedFromBlocks}, fajlova={paths.Count}.");
    }

    private static bool ContainsPath(IEnumerable<string> paths, string targetPath)
    {
        // A blank target never matches anything, even a blank entry in `paths`.
        if (string.IsNullOrWhiteSpace(targetPath)) return false;

        string normalizedTarget = NormalizePathForAdReferenceCompare(targetPath);
        // Every candidate is normalized again on each call, so the cost grows with the number of
        // paths times the number of entries checked.
        return paths.Any(path => string.Equals(NormalizePathForAdReferenceCompare(path), normalizedTarget, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces the compare key for ad references: the absolute path without trailing separators.
    /// For example, `C:\Ads\spot.mp3` and `C:\Ads\..\Ads\spot.mp3` both become `C:\Ads\spot.mp3`.
    /// Relative paths resolve against the process's current directory.
    /// </summary>
    private static string NormalizePathForAdReferenceCompare(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // If `GetFullPath` throws, for example on invalid characters, the trimmed raw text is
            // compared instead, so one bad path does not abort the whole purge.
            return path.Trim();
        }
    }

    /// <summary>
    /// The four single-ad play buttons wrap the selected ad's path in a one-element array and use
    /// the same start and queue entry points as blocks; with no selection they only post a prompt.
    /// </summary>
    private void AdsPlayNow_Click(object sender, RoutedEventArgs e)
    {
        var track = SelectedAdsTrack();
        if (track is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamu za emitovanje."));
            return;
        }

        StartAdOrBlockNow(new[] { track.FilePath }, track.DisplayName);
    }

    private void AdsPlayAfterTrack_Click(object sender, RoutedEventArgs e)
    {
        var track = SelectedAdsTrack();
        if (track is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamu za emitovanje."));
            return;
        }

        QueueAdOrBlockAfterCurrentTrack(new[] { track.FilePath }, track.DisplayName);
    }

    private void AdsPlayNowWithDucking_Click(object sender, RoutedEventArgs e)
    {
        var track = SelectedAdsTrack();
        if (track is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamu za emitovanje."));
            return;
        }

        StartAdOrBlockWithDuckingNow(new[] { track.FilePath }, track.DisplayName);
    }

    private void AdsPlayAfterTrackWithDucking_Click(object sender, RoutedEventArgs e)
    {
        var track = SelectedAdsTrack();
        if (track is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamu za emitovanje."));
            return;
        }

        QueueAdOrBlockWithDuckingAfterCurrentTrack(new[] { track.FilePath }, track.DisplayName);
    }

    private void BlockPlayNow_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        if (block is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamni blok."));
            return;
        }

        // The block sequence is materialized once before it is handed over, together with the
        // block's manual context.
        var paths = BuildBlockSequence(block).ToList();
        StartAdOrBlockNow(paths, block.DisplayName, ManualBlockContext(block));
    }

    private void BlockPlayAfterTrack_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        if (block is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamni blok."));
            return;
        }

        var paths = BuildBlockSequence(block).ToList();
        QueueAdOrBlockAfterCurrentTrack(paths, block.DisplayName, ManualBlockContext(block));
    }

    private void BlockPlayNowWithDucking_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        if (block is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamni blok."));
            return;
        }

        var paths = BuildBlockSequence(block).ToList();
        StartAdOrBlockWithDuckingNow(paths, block.DisplayName, ManualBlockContext(block));
    }

    private void BlockPlayAfterTrackWithDucking_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        if (block is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamni blok."));
            return;
        }

        var paths = BuildBlockSequence(block).ToList();
        QueueAdOrBlockWithDuckingAfterCurrentTrack(paths, block.DisplayName, ManualBlockContext(block));
    }

    /// <summary>
    /// Any change of the selected block rebuilds the block views through `RefreshBlocks`.
    /// </summary>
    private void BlocksList_Changed(object sender, SelectionChangedEventArgs e) => RefreshBlocks();

    private void BlockAdd_Click(object sender, RoutedEventArgs e)
    {
        // The new block is reselected by Id after the refresh. If it is not found, `FindIndex`
        // gives -1, which leaves the WPF list with no selection.
        var block = _adBlockService.AddBlock(null);
        RefreshBlocks();
        BlocksList.SelectedIndex = _adBlockService.Blocks.ToList().FindIndex(b => b.Id == block.Id);
        AppendStatus(LanguageManager.T("Dodat reklamni blok:") + " " + block.DisplayName);
    }

    private void BlockRemove_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        if (block is null) return;

        if (_adBlockService.RemoveBlock(block.Id))
        {
            RefreshBlocks();
            AppendStatus(LanguageManager.T("Obrisan reklamni blok:") + " " + block.DisplayName);
        }
    }

    private void BlockAddFromAds_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        var ad = SelectedAdsTrack();
        if (block is null || ad is null) return;

        // Blocks accept files from both the ad list and the library; only a true result from
        // `AddTrack` refreshes the view.
        if (_adBlockService.AddTrack(block.Id, ad.FilePath))
        {
            RefreshBlocks();
            AppendStatus(LanguageManager.F("U blok {0} dodata reklama: {1}", block.DisplayName, ad.DisplayName));
        }
    }

    private void BlockAddFromLibrary_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        var lib = SelectedLibraryTrack();
        if (block is null || lib is null) return;

        if (_adBlockService.AddTrack(block.Id, lib.FilePath))
        {
            RefreshBlocks();
            AppendStatus(LanguageManager.F("U blok {0} dodata stavka iz biblioteke: {1}", block.DisplayName, lib.Title));
        }
    }

    private void BlockRemoveItem_Click(object sender, RoutedEventArgs e)
    {
        var block = SelectedBlock();
        // The list shows only the block's existing files, so the selected row is mapped back to
        // its path and that path's stored position.
        var path = block?.ExistingTrackPaths().ElementAtOrDefault(BlockItemsList.SelectedIndex);
        if (block is null || path is null) return;

        // `IndexOf` returns the first stored occurrence, so if the same path appears twice in the
        // block, the earlier copy is removed.
        if (_adBlockService.RemoveTrack(block.Id, block.TrackPaths.IndexOf(path)))
        {
            RefreshBlocks();
            AppendStatus(LanguageManager.T("Obrisana stavka iz bloka:") + " " + block.DisplayName);
        }
    }

    private void AdsScheduleSetup_Click(object sender, RoutedEventArgs e) => ScheduleAd(SelectedAdsTrack(), this);

    /// <summary>
    /// Edits or creates the timer of one ad. An existing scheduler entry with source type `"Fajl"`
    /// for this file is loaded into the dialog. A cancelled dialog or a missing result leaves the
    /// schedule unchanged. `owner` lets a popup window, not only the main window, own the dialog.
    /// </summary>
    private void ScheduleAd(PlaylistTrack? track, Window owner)
    {
        if (track is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamu za podešavanje tajmera."));
            return;
        }

        var existing = _schedulerService.FindBySource(track.FilePath, "Fajl");
        var dialog = new AdScheduleDialog(track.FilePath, track.DisplayName, existing)
        {
            Owner = owner
        };

        if (dialog.ShowDialog() != true || dialog.ResultItem is null)
        {
            return;
        }

        // `Upsert` returns the stored item, which is what the status line reports; a disabled
        // timer shows `"Isključen"` instead of its mode.
        var saved = _schedulerService.Upsert(dialog.ResultItem);
        RefreshScheduler();
        AppendStatus($"{LanguageManager.T("Tajmer reklame sačuvan:")} {saved.Name} | {LanguageManager.T(saved.Enabled ? saved.Mode : "Isključen")} | {LanguageManager.T(saved.Action)}");
    }

    private void OpenAdsPopup_Click(object sender, RoutedEventArgs e)
    {
        OpenAdsWorkspace(0);
    }

    private void OpenBlocksPopup_Click(object sender, RoutedEventArgs e)
    {
        OpenAdsWorkspace(1);
    }

    /// <summary>
    /// Keeps at most one ads/blocks window. The `Closed` handler clears the field, because a closed
    /// WPF window cannot be shown again, so the next call creates a fresh one. The window is shown
    /// only when hidden, then switched to the requested tab, reloaded and activated to bring it to
    /// the front.
    /// </summary>
    private void OpenAdsBlocksPopup(bool openBlocksTab)
    {
        if (_adsBlocksWindow is null)
        {
            _adsBlocksWindow = new AdsBlocksWindow(this)
            {
                Owner = this
            };

            _adsBlocksWindow.Closed += (_, _) =>
            {
                _adsBlocksWindow = null;
            };
        }

        if (!_adsBlocksWindow.IsVisible)
        {
            _adsBlocksWindow.Show();
        }

        _adsBlocksWindow.SelectTab(openBlocksTab ? 1 : 0);
        _adsBlocksWindow.RefreshAllData();
        _adsBlocksWindow.Activate();
    }

    /// <summary>
    /// Builds the ad rows for one filter. Each ad is paired with its `"Fajl"` scheduler entry and a
    /// preview computed at the same `now`. `Index` is the 1-based position within the filtered
    /// list, not within the full ad list.
    /// </summary>
    public IReadOnlyList<PopupAdRow> GetPopupAdRows(string filter)
    {
        var now = DateTime.Now;
        var filteredAds = _adsService.Filter(filter)
            .ToList()
            .Select(t =>
            {
                var scheduled = _schedulerService.FindBySource(t.FilePath, "Fajl");
                return new
                {
                    Track = t,
                    Scheduled = scheduled,
                    Preview = SchedulerPreviewHelper.Build(scheduled, now)
                };
            })
            .ToList();

        // `nextScheduled` is the entry with the earliest next run among the filtered ads, and the
        // status resolvers receive it alongside each row. It is null when no ad has a next run.
        // `OrderBy` is stable, so on equal times the ad listed first wins.
        var nextScheduled = filteredAds
            .Where(x => x.Preview.NextRunAt.HasValue)
            .OrderBy(x => x.Preview.NextRunAt!.Value)
            .FirstOrDefault()?.Scheduled;

        return filteredAds.Select((row, index) => new PopupAdRow
            {
                Index = index + 1,
                DisplayName = row.Track.DisplayName,
                FilePath = row.Track.FilePath,
                DurationText = GetAdDurationText(row.Track.FilePath),
                StatusText = ResolveScheduledStatusText(row.Preview, row.Scheduled, nextScheduled),
                NextPlayText = FormatNextPlayText(row.Preview.NextRunAt),
                CountdownText = FormatCountdownText(row.Preview.NextRunAt, now),
                StatusBrush = ResolveScheduledStatusBrush(row.Preview, row.Scheduled, nextScheduled),
                StatusTextBrush = ResolveScheduledStatusTextBrush(row.Preview, row.Scheduled, nextScheduled),
                CountdownBrush = ResolveCountdownBrush(row.Preview.NextRunAt, now)
            })
            .ToList();
    }

    /// <summary>
    /// Block timers are looked up with the block Id's string as the source and type `"Blok"`, and
    /// the soonest block is chosen in the same way as for ads.
    /// </summary>
    public IReadOnlyList<PopupBlockRow> GetPopupBlockRows()
    {
        var now = DateTime.Now;
        var blocks = _adBlockService.Blocks
            .Select(b =>
            {
                var scheduled = _schedulerService.FindBySource(b.Id.ToString(), "Blok");
                return new
                {
                    Block = b,
                    Scheduled = scheduled,
                    Preview = SchedulerPreviewHelper.Build(scheduled, now)
                };
            })
            .ToList();

        var nextScheduled = blocks
            .Where(x => x.Preview.NextRunAt.HasValue)
            .OrderBy(x => x.Preview.NextRunAt!.Value)
            .FirstOrDefault()?.Scheduled;

        return blocks.Select(row =>
        {
            // The duration counts only track files that still exist, plus the intro when its file
            // exists; `Count` likewise counts only existing tracks.
            var durationTotal = TimeSpan.Zero;
            foreach (var path in row.Block.ExistingTrackPaths())
            {
                durationTotal += GetAudioDurationSafe(path);
            }

            if (!string.IsNullOrWhiteSpace(row.Block.IntroFilePath) && File.Exists(row.Block.IntroFilePath))
            {
                durationTotal += GetAudioDurationSafe(row.Block.IntroFilePath);
            }

            return new PopupBlockRow
            {
                Id = row.Block.Id,
                Name = row.Block.DisplayName,
                StatusText = ResolveScheduledStatusText(row.Preview, row.Scheduled, nextScheduled),
                StatusDot = ResolveScheduledStatusColor(row.Preview, row.Scheduled, nextScheduled),
                DurationText = FormatDuration(durationTotal),
                NextStartText = FormatNextPlayText(row.Preview.NextRunAt),
                CountdownText = FormatCountdownText(row.Preview.NextRunAt, now),
                CountdownBrush = ResolveCountdownBrush(row.Preview.NextRunAt, now),
                HasIntro = !string.IsNullOrWhiteSpace(row.Block.IntroFilePath) && File.Exists(row.Block.IntroFilePath),
                Count = row.Block.ExistingTrackPaths().Count()
            };
        }).ToList();
    }

    /// <summary>
    /// Returns an empty list for an unknown block Id. Every item shares the block's status, since
    /// the timer belongs to the block and not to its files. The block counts as active only with a
    /// timer that is enabled, not suspended and whose source is OK.
    /// </summary>
    public IReadOnlyList<PopupBlockItemRow> GetPopupBlockItemRows(Guid blockId)
    {
        var now = DateTime.Now;
        var block = _adBlockService.Blocks.FirstOrDefault(x => x.Id == blockId);
        if (block is null) return Array.Empty<PopupBlockItemRow>();

        var preview = SchedulerPreviewHelper.Build(_schedulerService.FindBySource(block.Id.ToString(), "Blok"), now);
        bool isActive = preview.HasTimer && preview.IsEnabled && !preview.IsSuspended && preview.SourceOk;
        bool isUpcoming = preview.IsUpcoming(now, 2);

        var rows = new List<PopupBlockItemRow>();
        // `offset` accumulates the durations of the preceding items. With tracks of 30 s and 45 s
        // and a next run at 12:00:00, the items start at +0 (12:00:00), +30 s (12:00:30) and +75 s
        // (12:01:15). The intro file is not counted in these offsets.
        var offset = TimeSpan.Zero;

        foreach (var path in block.ExistingTrackPaths())
        {
            var duration = GetAudioDurationSafe(path);

            var item = new PopupBlockItemRow
            {
                Index = rows.Count + 1,
                FilePath = path,
                DisplayName = Path.GetFileName(path),
                DurationText = FormatDuration(duration),

                StatusText = isActive
                    ? (isUpcoming ? "⚡ " + LanguageManager.T("Uskoro") : "🟢 " + LanguageManager.T("Aktivna"))
                    : "⛔ " + LanguageManager.T("Isključena"),
                StatusBrush = isActive ? (isUpcoming ? Brushes.Gold : Brushes.LimeGreen) : Brushes.Gray,

                OffsetText = "+" + FormatDuration(offset),
                RealStartText = preview.NextRunAt.HasValue ? preview.NextRunAt.Value.Add(offset).ToString("HH:mm:ss") : "—"
            };

            rows.Add(item);
            offset += duration;
        }

        return rows;
    }

    /// <summary>
    /// A thin pass-through to `SchedulerPreviewHelper.CalculateNextRunAt`.
    /// </summary>
    private static DateTime? CalculateNextScheduledTime(ScheduledItem item, DateTime now)
    {
        return SchedulerPreviewHelper.CalculateNextRunAt(item, now);
    }

    /// <summary>
    /// Shows `"—"` when there is no next run. Only the time of day is shown, so a run on a later
    /// day displays just its clock time.
    /// </summary>
    private static string FormatNextPlayText(DateTime? next)
    {
        if (next is null) return "—";
        return next.Value.ToString("HH:mm:ss");
    }
}
