/*
 * Runs the main window's playlist and transport commands for the two air lists, A and B. Each
 * action-bar handler gets its side from the sender, looks up that side's list service and list
 * box, changes the list, and then calls RefreshPlaylists to rebuild both views. RefreshPlaylists
 * filters each list by its search box and numbers rows by their position in the full list. It also
 * types each row from the mask and ad collections, then starts or schedules a duration warmup.
 * Warmup batches are merged back only while a UI version counter still matches. Playlist imports
 * run a background producer feeding a queue that a dispatcher timer drains in batches, with one
 * cancellation source per side.
 */
using Microsoft.Win32;
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LanguageManager = BrariTecRadioStudio.LanguageManager;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using MediaColor = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow
{
    /// <summary>
    /// The slider value is read as seconds, so a released value of 75 seeks deck B to 1:15 before
    /// _draggingB is cleared.
    /// </summary>
    private void SliderB_Up(object sender, MouseButtonEventArgs e) { _playbackService.SeekB(TimeSpan.FromSeconds(SliderB.Value)); _draggingB = false; }
    /// <summary>
    /// If no track is loaded on A, this starts playback from the braritec list instead of resuming.
    /// </summary>
    private void PlayA_Click(object sender, RoutedEventArgs e) { if (!TryRequireRadioLicense("program play")) return; if (!_playbackService.HasTrackA) { DeckPlay(_air.AirSide); return; } _playbackService.PlayA(); if (!string.IsNullOrWhiteSpace(_currentTrackPathA)) { var fallback = new PlaylistTrack(_currentTrackPathA); ReportMainBroadcastStart(fallback, "Ručno pušteno"); SendProgramMetadata(fallback); } EngineStatusText.Text = LanguageManager.T("Reprodukcija"); AppendStatus(T("Program pušten.")); }
    /// <summary>
    /// Pausing has no license check, unlike play and next, and OnOperatorPausedProgram runs after
    /// the status texts are set.
    /// </summary>
    private void PauseA_Click(object sender, RoutedEventArgs e) { _playbackService.PauseA(); EngineStatusText.Text = LanguageManager.T("Pauza"); AppendStatus(T("Program pauziran.")); OnOperatorPausedProgram(); }
    /// <summary>
    /// The broadcast end is reported before the seek UI is reset to zero, and _lastSliderValueA is
    /// set to -1 so it no longer equals any stored slider position.
    /// </summary>
    private void StopA_Click(object sender, RoutedEventArgs e) { _playbackService.StopA(PlayerStopOrigin.UserButton, true); ReportMainBroadcastEnd("Ručno zaustavljeno"); SliderA.Value = 0; _lastSliderValueA = -1; UpdateSeekBarA(0, 0); EngineStatusText.Text = LanguageManager.T("Stop"); AppendStatus(T("Program zaustavljen.")); OnOperatorStoppedProgram(); }
    /// <summary>
    /// The advance runs inside SafeUiAction, which gets a translated message to use if
    /// PlayNextTrackInA throws.
    /// </summary>
    private void NextA_Click(object sender, RoutedEventArgs e) { if (!TryRequireRadioLicense("program next")) return; SafeUiAction(() => PlayNextTrackInA(true), T("Greška pri prelasku na sledeću stavku")); }
    /// <summary>
    /// Either search box rebuilds both lists, because RefreshPlaylists always filters A and B
    /// together.
    /// </summary>
    private void SearchA_TextChanged(object sender, TextChangedEventArgs e) { SafeUiAction(() => RefreshPlaylists(), "Greška u pretrazi liste A"); }
    private void SearchB_TextChanged(object sender, TextChangedEventArgs e) { SafeUiAction(() => RefreshPlaylists(), "Greška u pretrazi liste B"); }
    private void LibrarySearch_TextChanged(object sender, TextChangedEventArgs e) { SafeUiAction(RefreshLibrary, "Greška u pretrazi biblioteke"); }
    private void MaskSearch_TextChanged(object sender, TextChangedEventArgs e) { SafeUiAction(RefreshMasks, "Greška u pretrazi maski"); }
    private void AdsSearch_TextChanged(object sender, TextChangedEventArgs e) { SafeUiAction(RefreshAds, "Greška u pretrazi reklama"); }
    /// <summary>
    /// Setting Text raises AdsSearch_TextChanged when the box held text, so RefreshAds can run
    /// twice; the direct call also covers a box that was already empty.
    /// </summary>
    private void AdsClearSearch_Click(object sender, RoutedEventArgs e) { AdsSearchBox.Text = string.Empty; RefreshAds(); }

    // Univerzalne liste: isti engine, handleri i statusne poruke za A i B.
    private void AddFilesTo(AirSide side) { if (ListService(side).AddFilesFromDialog()) { RefreshPlaylists(); AppendStatus(T("Dodati fajlovi u listu") + " " + SideName(side) + "."); } }
    private void AddFolderTo(AirSide side) { if (ListService(side).AddFolderFromDialog()) { RefreshPlaylists(); AppendStatus(T("Dodat folder u listu") + " " + SideName(side) + "."); } }
    /// <summary>Bira stvarne modele pre filtera/sortiranja, pa brisanje/pomeranje rade na pravom playlist indeksu i u filtriranom prikazu.</summary>
    private List<PlaylistTrack> SelectedTracksIn(AirSide side)
    {
        var svc = ListService(side);
        // Each selected row is matched back to the first service track with the same path,
        // ignoring case. Rows with no match are dropped and duplicate paths collapse, so two rows
        // for one file yield one track.
        var selected = ListBoxFor(side).SelectedItems
            .OfType<PlaylistListRow>()
            .Select(row => svc.Tracks.FirstOrDefault(t => string.Equals(t.FilePath, row.FilePath, StringComparison.OrdinalIgnoreCase)))
            .Where(track => track != null)
            .GroupBy(track => track.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Cast<PlaylistTrack>()
            .ToList();

        // When no row resolves, the single-track lookup is tried, so the result is empty only if
        // that also finds nothing.
        if (selected.Count == 0)
        {
            var track = SelectedTrackIn(side);
            if (track != null) selected.Add(track);
        }
        return selected;
    }

    /// <summary>
    /// Returns the position in the full, unfiltered list, found by file path; a negative result
    /// means the path is absent, which RemoveTracksFrom filters out.
    /// </summary>
    private int RealIndex(AirSide side, PlaylistTrack track) => AirListController.IndexOf(ListService(side).Tracks, track.FilePath);

    private int RemoveTracksFrom(AirSide side, IEnumerable<PlaylistTrack> tracks)
    {
        var list = ListService(side);
        // Indexes are removed from highest to lowest so each removal leaves the lower ones valid;
        // removing 5 and then 2 still hits both intended items. Distinct keeps one index from
        // being removed twice.
        var indexes = tracks.Select(track => RealIndex(side, track))
            .Where(index => index >= 0)
            .Distinct()
            .OrderByDescending(index => index)
            .ToList();
        // Only removals the service accepts are counted, and that count drives the status message.
        int removed = 0;
        foreach (var index in indexes)
            if (list.RemoveAt(index)) removed++;
        return removed;
    }

    private void RemoveSelectedFrom(AirSide side)
    {
        var selectedTracks = SelectedTracksIn(side);
        if (selectedTracks.Count == 0) return;
        var removed = RemoveTracksFrom(side, selectedTracks);
        // Nothing is refreshed or reported when the service rejected every removal.
        if (removed == 0) return;
        RefreshPlaylists();
        // A single removal shows the first selected track's name, while more than one shows the
        // count.
        AppendStatus(removed == 1
            ? $"{T("Obrisano iz liste")} {SideName(side)}: {selectedTracks[0].DisplayName}"
            : $"{T("Obrisano iz liste")} {SideName(side)}: {removed} {T("stavki")}");
    }

    /// <summary>
    /// Clearing needs Yes in the confirmation dialog, where No is the default, and it also clears
    /// the side's air lock.
    /// </summary>
    private void ClearList(AirSide side) { var list = ListService(side); if (list.Count == 0) return; if (OasDialog.Show(this, $"{T("Isprazniti celu listu")} {SideName(side)} ({list.Count} {T("stavki")})?", "BrariTec Studio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return; list.Clear(); _air.ClearLock(side); RefreshPlaylists(); AppendStatus(T("Lista je očišćena:") + " " + SideName(side)); }
    /// <summary>
    /// A negative direction moves up and any other value moves down. The real list index is used,
    /// so moving works under a search filter. The track is reselected by path because the refresh
    /// rebuilds every row.
    /// </summary>
    private void MoveSelected(AirSide side, int direction) { var track = SelectedTrackIn(side); if (track == null) return; var list = ListService(side); var realIndex = RealIndex(side, track); if (!(direction < 0 ? list.MoveUp(realIndex) : list.MoveDown(realIndex))) return; RefreshPlaylists(); SelectTrackIn(side, track.FilePath, scrollIntoView: true); AppendStatus($"{(direction < 0 ? T("Pomereno nagore u listi") : T("Pomereno nadole u listi"))} {SideName(side)}: {track.DisplayName}"); }
    /// <summary>
    /// The shuffle gets this side's cooldown value, and the side's shuffle history and air lock are
    /// reset so later picks start from the new order.
    /// </summary>
    private void ShuffleListOnce(AirSide side) { ListService(side).Shuffle(ShuffleCooldown(side)); _air[side].Shuffle.ResetHistory(); _air.ClearLock(side); RefreshPlaylists(); AppendStatus($"{T("Lista je promešana:")} {SideName(side)} · {T("isti izvođač posle")} {ShuffleCooldown(side)} {T("pesama")}"); }
    /// <summary>
    /// A null path from the import dialog means nothing was chosen, and the list is left untouched.
    /// </summary>
    private void LoadPlaylistFileInto(AirSide side) { SafeUiAction(() => { var p = ListService(side).SelectImportFile(); if (p != null) StartProgressivePlaylistLoad(side, p); }, T("Greška pri učitavanju liste") + " " + SideName(side)); }
    /// <summary>
    /// The file name suggested to the export dialog depends on the side.
    /// </summary>
    private void SavePlaylistFileFrom(AirSide side) { SafeUiAction(() => { if (ListService(side).ExportWithDialog(side == AirSide.B ? "listaB.m3u" : "listaA.m3u")) AppendStatus(T("Lista je sačuvana u odabrani format:") + " " + SideName(side)); }, T("Greška pri čuvanju liste") + " " + SideName(side)); }

    // Action bar handleri: Tag="A|B" određuje stranu.
    private static AirSide SideFromTag(object sender) => ((sender as FrameworkElement)?.Tag as string) == "B" ? AirSide.B : AirSide.A;
    /// <summary>
    /// Every action-bar handler reads its side from the sender's Tag. Only the string "B" selects
    /// B; a missing or other Tag, or a sender that is not a FrameworkElement, selects A.
    /// </summary>
    private void ListAdd_Click(object sender, RoutedEventArgs e) => AddFilesTo(SideFromTag(sender));
    private void ListFolder_Click(object sender, RoutedEventArgs e) => AddFolderTo(SideFromTag(sender));
    private void ListRemove_Click(object sender, RoutedEventArgs e) => RemoveSelectedFrom(SideFromTag(sender));
    private void ListClear_Click(object sender, RoutedEventArgs e) => ClearList(SideFromTag(sender));
    private void ListShuffleOnce_Click(object sender, RoutedEventArgs e) => ShuffleListOnce(SideFromTag(sender));
    private void ListLoad_Click(object sender, RoutedEventArgs e) => LoadPlaylistFileInto(SideFromTag(sender));
    private void ListSave_Click(object sender, RoutedEventArgs e) => SavePlaylistFileFrom(SideFromTag(sender));
    private void ListShuffleMode_Click(object sender, RoutedEventArgs e) => ToggleShuffleMode(SideFromTag(sender));
    private void ListShuffleSettings_Click(object sender, RoutedEventArgs e) => EditShuffleCooldown(SideFromTag(sender));

    /// <summary>
    /// Otvara kontekstni meni komandnog bara A/B plejliste i pri svakom otvaranju ažurira stanja stavki.
    /// </summary>
    private void OpenListMoreMenu_Click(object sender, RoutedEventArgs e)
    {
        // Only a button that has a context menu is handled.
        if (sender is not System.Windows.Controls.Button button || button.ContextMenu == null) return;
        var side = SideFromTag(button);
        foreach (var item in button.ContextMenu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            // Each item's Tag is overwritten with the side name on every open, so the items carry
            // the side of the button that opened the menu.
            item.Tag = SideName(side);
            // Označi uključenu režim‑stavku čim se meni otvori.
            if (string.Equals(item.Name, "ShuffleModeMenuItem", StringComparison.Ordinal) || item.Uid == "ShuffleMode")
                item.IsChecked = IsShuffleEnabled(side);
        }
        // The placement target is set before opening so the menu appears at this button.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
    private void PlaylistList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _playlistDragDropController.HandlePreviewMouseLeftButtonDown(sender, e);
    private void PlaylistList_MouseMove(object sender, MouseEventArgs e)
    {
        // The controller decides whether a drag starts, and the two delegates supply the dragged
        // track's path and the side letter. Nothing happens if it declines or returns no list box
        // or no data.
        if (!_playlistDragDropController.TryBuildDragData(
                sender,
                e,
                listBox => ResolveTrackFromListBox(listBox)?.FilePath,
                listBox => SideOf(listBox) == AirSide.B ? "B" : "A",
                out var listBox,
                out var dragData) || listBox == null || dragData == null) return;

        try
        {
            // DoDragDrop returns only when the drag ends, and any exception is logged and reported
            // instead of leaving the mouse handler.
            DragDrop.DoDragDrop(listBox, dragData, System.Windows.DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Greška pri prevlačenju stavke u plejliste.", ex);
            AppendStatus(T("Prevlačenje stavke nije uspelo."));
        }
        finally
        {
            // Reset runs whether the drop succeeded or threw, so the controller holds no drag
            // state into the next press.
            _playlistDragDropController.Reset();
        }
    }
    /// <summary>
    /// A library drag starts only while the left button is down over a real list item. It carries
    /// the selected track's path as a file drop with the Copy effect, and failures are only logged
    /// as warnings.
    /// </summary>
    private void LibraryList_MouseMove(object sender, MouseEventArgs e) { if (e.LeftButton != MouseButtonState.Pressed || sender is not ListBox list) return; var track = SelectedLibraryTrack(); if (track == null || ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem) return; try { var data = new DataObject(DataFormats.FileDrop, new[] { track.FilePath }); DragDrop.DoDragDrop(list, data, System.Windows.DragDropEffects.Copy); } catch (Exception ex) { AppLogger.Warn("Prevlačenje iz biblioteke nije uspelo: " + ex.Message); } }


    private void RefreshPlaylists(bool startDurationWarmup = false, bool scheduleDurationWarmup = true)
    {
        // Bumping this version makes MergePlaylistDurationBatch reject any batch from a warmup
        // started before this refresh.
        _playlistDurationUiVersion++;
        // The search boxes may be null, in which case the filter receives null text.
        _viewA = _playlistAService.Filter(SearchABox?.Text);
        _viewB = _playlistBService.Filter(SearchBBox?.Text);

        // Displayed numbers come from the full lists rather than the filtered view, so a track
        // keeps its number while a search is active.
        var playlistAPositions = BuildPlaylistPositionLookup(_playlistAService.Tracks);
        var playlistBPositions = BuildPlaylistPositionLookup(_playlistBService.Tracks);
        var playlistTypes = BuildTypeLookup();

        ListA.ItemsSource = _viewA
            .Select((track, index) => CreatePlaylistListRow(AirSide.A, track, GetPlaylistDisplayPosition(playlistAPositions, track, index), playlistTypes))
            .ToList();

        ListB.ItemsSource = _viewB
            .Select((track, index) => CreatePlaylistListRow(AirSide.B, track, GetPlaylistDisplayPosition(playlistBPositions, track, index), playlistTypes))
            .ToList();

        // Count and total-duration texts are rewritten from the cached durations known so far.
        UpdatePlaylistDurationTexts();
        FooterText.Text = $"A: {_playlistAService.Count} | B: {_playlistBService.Count} | {LanguageManager.T("Maske:")} {_maskService.Count} | {LanguageManager.T("Reklame:")} {_adsService.Count} | {LanguageManager.T("Biblioteka:")} {_libraryService.Count} | Scheduler: {_schedulerService.Items.Count}";

        // After the rows are rebuilt, the shuffle UI state, scrolling to the current track and
        // silence-trim analysis follow.
        UpdateShuffleUiState();
        KeepCurrentTrackVisibleInShuffleMode();
        QueueSilenceTrimAnalysis();

        // startDurationWarmup starts the warmup at once and takes precedence; otherwise the timer
        // is restarted unless scheduling is turned off.
        if (startDurationWarmup)
            StartPlaylistDurationWarmup();
        else if (scheduleDurationWarmup)
            SchedulePlaylistDurationWarmup();
    }

    private static Dictionary<string, int> BuildPlaylistPositionLookup(IReadOnlyList<PlaylistTrack> tracks)
    {
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tracks.Count; i++)
        {
            var path = tracks[i].FilePath;
            // The first occurrence of each path wins and positions are 1-based, so the list [x, y,
            // x] maps x to 1 and y to 2; blank paths get no entry.
            if (!string.IsNullOrWhiteSpace(path) && !positions.ContainsKey(path))
                positions[path] = i + 1;
        }

        return positions;
    }

    private static int GetPlaylistDisplayPosition(IReadOnlyDictionary<string, int> positions, PlaylistTrack track, int fallbackFilteredIndex)
    {
        // A track at index 0 of the filtered view that is third in the full list shows 3; if its
        // path were absent from the lookup it would show 1.
        return !string.IsNullOrWhiteSpace(track.FilePath) && positions.TryGetValue(track.FilePath, out var position)
            ? position
            : fallbackFilteredIndex + 1;
    }

    private void KeepCurrentTrackVisibleInShuffleMode()
    {
        var side = _air.AirSide;
        var box = ListBoxFor(side);
        // Only the braritec side is scrolled, and only while shuffle is on. The scroll is queued at
        // Background priority so it runs after the new ItemsSource has produced its items.
        if (!IsShuffleEnabled(side) || string.IsNullOrWhiteSpace(_currentTrackPathA) || box?.ItemsSource == null) return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            var match = box.Items.OfType<PlaylistListRow>()
                .FirstOrDefault(x => string.Equals(x.FilePath, _currentTrackPathA, StringComparison.OrdinalIgnoreCase));
            if (match != null) box.ScrollIntoView(match);
        }), DispatcherPriority.Background);
    }

    private Dictionary<string, string> BuildTypeLookup()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Ads are written after masks, so a path in both is typed as an ad. Block paths use TryAdd
        // and never override an earlier type, and a null TrackPaths counts as empty.
        foreach (var t in _maskService.Tracks) result[t.FilePath] = "MASKA";
        foreach (var t in _adsService.Tracks) result[t.FilePath] = "REKLAMA";
        foreach (var block in _adBlockService.Blocks)
            foreach (var p in block.TrackPaths ?? new List<string>()) result.TryAdd(p, "REKLAMA");
        return result;
    }
    private void UpdateRowTextResources()
    {
        // These resource keys hold the translated row status labels and are rewritten on each
        // language change.
        Resources["RowText.BrariTec"] = T("U ETRU");
        Resources["RowText.Paused"] = T("PAUZA");
        Resources["RowText.Next"] = "» " + T("SLEDEĆE");
        Resources["RowText.Ready"] = T("SPREMNO");
        Resources["RowText.Missing"] = T("NEDOSTUPNO");
    }

    private void RefreshCodeTextsForLanguageChange()
    {
        UpdateRowTextResources();
        // A language change rebuilds the rows without rescheduling the duration warmup.
        RefreshPlaylists(scheduleDurationWarmup: false);
        RefreshLibrary();
        RefreshMasks();
        RefreshAds();
        RefreshScheduler();
        UpdateTopBar();
    }

    private PlaylistListRow CreatePlaylistListRow(AirSide side, PlaylistTrack track, int displayIndex, IReadOnlyDictionary<string, string> types)
    {
        string typeKey;
        // Paths that are in neither the mask nor the ad lookup become VREME when
        // IsTimeAnnouncement matches, and MUZIKA otherwise. TypeTexts needs an entry for every one
        // of these keys, or the indexer throws.
        if (types.TryGetValue(track.FilePath, out var value)) typeKey = value;
        else typeKey = IsTimeAnnouncement(track.FilePath, track.DisplayName, string.Empty) ? "VREME" : "MUZIKA";
        return new PlaylistListRow
        {
            NumberText = displayIndex.ToString(),
            DisplayName = track.DisplayName,
            DurationText = _playlistDurationService.GetDurationText(track.FilePath),
            FilePath = track.FilePath,
            IsCurrent = side == _air.AirSide && string.Equals(track.FilePath, _currentTrackPathA, StringComparison.OrdinalIgnoreCase),
            TypeKey = typeKey,
            TypeText = T(TypeTexts[typeKey]),
            IsMissing = ListService(side).IsMissing(track.FilePath)
        };
    }

    private void SchedulePlaylistDurationWarmup()
    {
        // Stopping and then starting again restarts the interval, so repeated refreshes keep
        // pushing the tick back. A null timer disables scheduling.
        if (_playlistDurationWarmupTimer == null) return;
        _playlistDurationWarmupTimer.Stop();
        _playlistDurationWarmupTimer.Start();
    }

    private void PlaylistDurationWarmupTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped on its own tick, so each scheduled warmup runs once.
        _playlistDurationWarmupTimer?.Stop();
        StartPlaylistDurationWarmup();
    }

    private void StartPlaylistDurationWarmup()
    {
        _playlistDurationWarmupVersion++;
        var uiVersion = _playlistDurationUiVersion;
        // Paths from both lists, A first and then B, are warmed in a single pass.
        var paths = _playlistAService.Tracks
            .Concat(_playlistBService.Tracks)
            .Select(t => t.FilePath)
            .ToList();

        _playlistDurationService.StartWarmup(paths, (batch, version) =>
        {
            // Each batch is posted to the dispatcher at Background priority, so merging and the
            // text updates run on the UI thread with the UI version captured at start.
            Dispatcher.BeginInvoke(new Action(() => MergePlaylistDurationBatch(batch, version, uiVersion)), DispatcherPriority.Background);
        });
    }

    private void MergePlaylistDurationBatch(IReadOnlyCollection<KeyValuePair<string, TimeSpan>> batch, int version, int uiVersion)
    {
        // A refresh since the warmup began changes the UI version; if warmup captured 7 and a
        // later refresh made it 8, the batch is logged and dropped.
        if (uiVersion != _playlistDurationUiVersion)
        {
            AppLogger.Info("Trajanje plejliste: odbijen zastareo rezultat računanja.");
            return;
        }
        // The service checks its own batch version and may still refuse the batch; the texts are
        // updated only when it merges.
        if (!_playlistDurationService.MergeBatch(batch, version)) return;

        UpdatePlaylistDurationTexts();
    }

    private void UpdatePlaylistDurationTexts()
    {
        // Item counts and total durations come from the full track lists, not the filtered views.
        CountTextA.Text = $"{LanguageManager.F("{0} stavki", _playlistAService.Count)} | {_playlistDurationService.GetTotalDurationText(_playlistAService.Tracks)}";
        CountTextB.Text = $"{LanguageManager.F("{0} stavki", _playlistBService.Count)} | {_playlistDurationService.GetTotalDurationText(_playlistBService.Tracks)}";
    }

    private void StartProgressivePlaylistLoad(AirSide side, string playlistFilePath)
    {
        var list = ListService(side);
        var box = ListBoxFor(side);
        var name = SideName(side);
        var pending = new ConcurrentQueue<string>();
        int loaded = 0;
        bool producerDone = false;
        bool firstBatchShown = false;
        Exception? producerError = null;

        // A new import on the same side cancels the earlier one, whose timer stops on its next
        // tick.
        if (_playlistLoadCts.TryGetValue(side, out var oldCts))
            oldCts.Cancel();

        var cts = new CancellationTokenSource();
        _playlistLoadCts[side] = cts;
        var token = cts.Token;

        try
        {
            // Clearing and adding both skip saving. The list is saved only after the producer
            // finishes with no error, so a cancelled or failed import writes nothing to disk.
            list.Clear(saveToDisk: false);
            _air.ClearLock(side);
            RefreshPlaylists(scheduleDurationWarmup: false);
            AppendStatus($"{T("Lista")} {name}: {T("učitavanje počelo.")}");

            // The producer runs on the thread pool and only enqueues paths; every list change
            // happens on the UI thread in the timer tick.
            _ = Task.Run(() =>
            {
                try
                {
                    foreach (var path in list.EnumerateImportFilePaths(playlistFilePath, token))
                    {
                        if (token.IsCancellationRequested)
                            break;
                        pending.Enqueue(path);
                    }
                }
                catch (Exception ex) { producerError = ex; }
                finally { producerDone = true; }
            },
            token);

            // Every 90 ms the tick moves at most 40 queued paths into the list, which is up to
            // about 440 paths per second.
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(90)
            };

            timer.Tick += (_, _) =>
            {
                if (token.IsCancellationRequested)
                {
                    timer.Stop();
                    return;
                }

                var batch = new List<string>(40);
                while (batch.Count < 40 && pending.TryDequeue(out var path))
                    batch.Add(path);

                if (batch.Count > 0)
                {
                    // added can be smaller than the batch, and loaded counts only the paths the
                    // list accepted.
                    var added = list.AddRange(batch, saveToDisk: false);
                    if (added > 0)
                    {
                        loaded += added;

                        // The first batch that leaves the list non-empty refreshes the view and
                        // selects and scrolls to row 0, so a start is possible while loading
                        // continues.
                        if (!firstBatchShown && list.Count > 0)
                        {
                            firstBatchShown = true;
                            RefreshPlaylists(scheduleDurationWarmup: false);
                            box.SelectedIndex = 0;
                            if (box.Items.Count > 0)
                                box.ScrollIntoView(box.Items[0]);
                            AppendStatus($"{T("Lista")} {name}: {T("prve stavke su dostupne za start.")}");
                        }
                        else if (loaded % 400 == 0)
                        {
                            // Later refreshes happen only when the running total is an exact
                            // multiple of 400, for example after ten full batches of 40.
                            RefreshPlaylists(scheduleDurationWarmup: false);
                        }
                    }
                }

                // Completion needs both a finished producer and an empty queue, and the final
                // refresh starts the duration warmup at once.
                if (producerDone && pending.IsEmpty)
                {
                    timer.Stop();

                    // On a producer error the partial list stays on screen but is not saved.
                    if (producerError != null)
                    {
                        AppendStatus($"{T("Greška pri učitavanju liste")} {name}: {producerError.Message}");
                        return;
                    }

                    list.SaveToDisk();
                    RefreshPlaylists(startDurationWarmup: true, scheduleDurationWarmup: true);
                    AppendStatus($"{T("Lista")} {name} {T("je učitana. Stavki:")} {loaded}.");
                }
            };

            timer.Start();
        }
        catch (Exception ex)
        {
            // This catches failures in the synchronous setup only, while producer errors are
            // reported from the tick.
            AppendStatus($"{T("Greška pri učitavanju liste")} {name}: {ex.Message}");
        }
    }
}
