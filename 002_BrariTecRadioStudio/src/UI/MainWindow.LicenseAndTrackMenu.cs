/*
 * Gates radio actions on the current license state, builds the runtime license status text and,
 * when usage is blocked, stops all playback, the microphone and streaming. It also drives the
 * right-click menus of the playlist, library, mask, ads and block-item lists. A menu item's sender
 * is traced back to its ListBox, the selected row is resolved to a PlaylistTrack, and the action
 * is routed to the deck, overlay, sequence or list-ordering path for that list. "Set next"
 * reorders the list and records a locked next track in `_air`, optionally requesting an air
 * switch. A timer tick also polls the stream server for the current listener count and keeps a
 * bounded history of readings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Licensing;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    private static string BuildLicenseBlockSignature(LicenseState? state)
    {
        // A null state gets its own fixed value. Otherwise the four fields are joined with '|', so
        // the result changes whenever status, license id, machine hash or message changes.
        if (state == null) return "null";
        return $"{state.NormalizedStatus}|{state.LicenseId}|{state.MachineIdHash}|{state.Message}";
    }
    /// <summary>
    /// All three conditions must hold. A null current state always blocks braritec actions, even if
    /// the cached flag is still true.
    /// </summary>
    private bool IsRadioUsageAllowed() => _licenseUsageAllowed && _currentLicenseState != null && _currentLicenseState.IsUsageAllowed;

    private static bool IsTemporaryLicenseServerProblem(LicenseState? state)
    {
        // Only an active grace period counts as a temporary server problem. A null state, or any
        // non-grace blocked status, returns false.
        if (state == null) return false;
        if (state.IsGraceActive) return true;
        return false;
    }

    internal bool TryRequireRadioLicense(string actionName)
    {
        // Allowed actions return at once with no status or log output.
        if (IsRadioUsageAllowed()) return true;
        var msg = BuildLicenseRuntimeStatusText(_currentLicenseState);
        var nowUtc = DateTime.UtcNow;
        // The status line is appended at most once per two seconds, so repeated blocked clicks
        // don't flood it. The warning log below is still written on every blocked call.
        if ((nowUtc - _lastLicenseBlockNoticeUtc) > TimeSpan.FromSeconds(2))
        {
            AppendStatus(msg);
            _lastLicenseBlockNoticeUtc = nowUtc;
        }
        BrariTecRadioStudio.Services.AppLogger.Warn($"License blocked radio action: {actionName}; status={_currentLicenseState?.Status}; message={_currentLicenseState?.Message}");
        return false;
    }

    private string BuildLicenseRuntimeStatusText(LicenseState? state)
    {
        // A null state means no check has run yet. It is reported as unverified rather than as
        // invalid.
        if (state == null) return LanguageManager.T("Licenca nije proverena. Otvori Podešavanja → Licenca i aktiviraj licencu.");
        if (state.IsUsageAllowed)
        {
            // Grace hours are rounded up, so 5.2 remaining hours is shown as 6.
            if (state.IsGraceActive) return LanguageManager.F("Licenca: offline rezerva aktivna, preostalo oko {0} h.", Math.Ceiling(state.GraceRemaining.TotalHours));
            if (state.IsDemoActive) return LanguageManager.F("Demo režim je aktivan. Preostalo oko {0}.", FormatRemaining(state.DemoRemaining));
            return LanguageManager.T("Licenca: aktivna.");
        }

        // Blocked states map by normalized status to fixed texts; both demo and trial expiry share
        // one text. Unknown statuses fall back to the state's own message, or to a generic invalid
        // text when that message is blank.
        return state.NormalizedStatus switch
        {
            "expired" => LanguageManager.T("Licenca je istekla. Radio funkcije su blokirane dok se licenca ne obnovi."),
            "demo_expired" => LanguageManager.T("Demo period je istekao. Radio funkcije su blokirane dok se licenca ne aktivira."),
            "trial_expired" => LanguageManager.T("Demo period je istekao. Radio funkcije su blokirane dok se licenca ne aktivira."),
            "demo_unavailable" => LanguageManager.T("Demo server nije dostupan. Demo se ne može pokrenuti bez server potvrde."),
            "suspended" => LanguageManager.T("Licenca je suspendovana. Radio funkcije su blokirane."),
            "revoked" => LanguageManager.T("Licenca je opozvana. Radio funkcije su blokirane."),
            "server_unavailable" => LanguageManager.T("Licencni server nije dostupan i offline rezerva nije aktivna. Radio funkcije su blokirane."),
            "not_configured" => LanguageManager.T("Licenca nije aktivirana. Otvori Podešavanja → Licenca i aktiviraj licencu."),
            "missing_key" => LanguageManager.T("Licencni ključ nije unet. Otvori Podešavanja → Licenca i aktiviraj licencu."),
            _ => string.IsNullOrWhiteSpace(state.Message) ? LanguageManager.T("Licenca nije validna. Radio funkcije su blokirane.") : state.Message
        };
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        // Zero or negative spans show "0m". A span under a minute also ends as "0m" through the
        // minutes branch.
        if (remaining <= TimeSpan.Zero) return "0m";
        // For one hour or more, whole hours plus two-digit minutes are shown: 2h 5m 40s gives
        // TotalHours 2.09, floor 2, so "2h 05m". Seconds are always dropped.
        if (Math.Floor(remaining.TotalHours) >= 1) return $"{Math.Floor(remaining.TotalHours):0}h {remaining.Minutes:00}m";
        return $"{Math.Max(0, remaining.Minutes)}m";
    }

    private void ControlledStopRadioRuntimeBecauseLicenseBlocked()
    {
        try
        {
            // The delay timer and the pending and temporary sequence queues are cleared before the
            // decks stop. Otherwise a stopped track could start whatever was queued to follow it.
            _nextTrackDelayTimer.Stop();
            _pendingSequenceAfterTrackEnd.Clear();
            _pendingSequenceName = string.Empty;
            _temporarySequenceQueue.Clear();
            _isTemporarySequenceActive = false;
            // Each stop sits in its own try, so a failure on deck A, deck B or the mic still lets
            // the remaining steps run.
            try { _playbackService.StopA(PlayerStopOrigin.LicenseBlock, false); }
            catch (Exception stopAEx) { BrariTecRadioStudio.Services.AppLogger.Warn("License block StopA warning: " + stopAEx.Message); }
            try { _playbackService.StopB(); }
            catch (Exception stopBEx) { BrariTecRadioStudio.Services.AppLogger.Warn("License block StopB warning: " + stopBEx.Message); }
            try { _micService.Stop(); }
            catch (Exception micEx) { BrariTecRadioStudio.Services.AppLogger.Warn("License block mic stop warning: " + micEx.Message); }
            // Failures while detaching the mic from the master mix, ending ducking or updating the
            // mic button are swallowed without logging.
            try { _playbackService.DetachMicrophoneFromMasterMix(); } catch { }
            try { _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds); } catch { }
            try { UpdateMicButtonVisual(false); } catch { }
            _streamingService.StopForLicenseBlockAsync();
            EngineStatusText.Text = LanguageManager.T("Licenca blokirana");
            AppendStatus(BuildLicenseRuntimeStatusText(_currentLicenseState));
        }
        catch (Exception ex)
        {
            // The outer catch keeps a failure in the status or UI updates from escaping into the
            // caller.
            BrariTecRadioStudio.Services.AppLogger.Warn("Controlled license block stop failed without crash: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Library tab right-click context menu
    // ------------------------------------------------------------------

    private void PreviewToCue(string filePath, string displayName)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        // The file name is used only when the display name is null; an empty display name is kept
        // as is.
        var label = displayName ?? System.IO.Path.GetFileName(filePath);
        ShowCuePlayer(label);
        // The cue player is shown first. Loading is deferred at Background priority, so
        // higher-priority dispatcher work runs before the track loads and auto-plays on the cue
        // deck.
        _ = Dispatcher.BeginInvoke(new Action(() =>
            SafeUiAction(() => LoadTrackToCue(new PlaylistTrack(filePath), autoPlay: true), T("Greška pri preslušavanju"))),
            DispatcherPriority.Background);
    }

    private void AnyList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox) return;
        // A right-click on an unselected row replaces the selection with that row, so the menu
        // acts on what was clicked. Clicking a row that is already selected keeps a
        // multi-selection intact.
        if (ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) is ListBoxItem hit &&
            !hit.IsSelected)
        {
            listBox.SelectedItems.Clear();
            hit.IsSelected = true;
        }
        // Only the A/B playlist boxes have a side. Other lists leave the last focused side
        // unchanged.
        if (SideOf(listBox) is { } side) _lastFocusedListSide = side;
    }

    private PlaylistTrack? ResolveTrackFromListBox(ListBox? listBox)
    {
        if (listBox is null) return null;
        // The A/B playlists are checked first, then mask, ads, library and block items; any other
        // ListBox yields null.
        if (SideOf(listBox) is { } side) return SelectedTrackIn(side);
        if (listBox == MaskList) return SelectedMaskTrack();
        if (listBox == AdsList) return SelectedAdsTrack();
        if (listBox == LibraryList)
        {
            var lib = SelectedLibraryTrack();
            // Library entries are rewrapped as new PlaylistTrack objects built from the file path
            // alone.
            return lib is not null ? new PlaylistTrack(lib.FilePath) : null;
        }
        if (listBox == BlockItemsList)
        {
            var block = SelectedBlock();
            // The list shows only the block's existing files, so the row indexes those; out of range
            // gives no track.
            var path = block?.ExistingTrackPaths().ElementAtOrDefault(BlockItemsList.SelectedIndex);
            return path is not null ? new PlaylistTrack(path) : null;
        }
        return null;
    }

    private static ListBox? ContextListBox(object? sender) =>
        sender is MenuItem { Parent: ContextMenu { PlacementTarget: ListBox listBox } } ? listBox : null;

    private void ContextPreview_Click(object? sender, RoutedEventArgs e)
    {
        var track = ResolveTrackFromListBox(ContextListBox(sender));
        if (track is not null) PreviewToCue(track.FilePath, track.DisplayName);
    }

    private void ContextPlayNow_Click(object? sender, RoutedEventArgs e)
    {
        var listBox = ContextListBox(sender);
        var track = ResolveTrackFromListBox(listBox);
        if (listBox is null || track is null) return;
        SafeUiAction(() =>
        {
            // Playlists load to deck A tagged with their side, masks play as an overlay, and ads
            // and block items go through the immediate one-shot sequence. Anything else, such as
            // the library, loads to deck A untagged.
            if (SideOf(listBox) is { } side)
            {
                // Plays on deck A at once and keeps the mixer gain.
                LoadTrackToA(track, autoPlay: true, side: side);
            }
            else if (listBox == MaskList)
            {
                PlayMaskOverlay(track.FilePath, track.DisplayName);
            }
            else if (listBox == AdsList || listBox == BlockItemsList)
            {
                StartImmediateSequence([track.FilePath], track.DisplayName);
            }
            else
            {
                LoadTrackToA(track, autoPlay: true);
            }
            AppendStatus(T("Pušteno odmah u etar:") + " " + track.DisplayName);
        }, T("Greška pri puštanju u etar"));
    }

    private void ContextPlayOverlay_Click(object? sender, RoutedEventArgs e)
    {
        var track = ResolveTrackFromListBox(ContextListBox(sender));
        // Unlike Play Now, this sends any resolved track to the mask overlay, whatever list it
        // came from.
        if (track is not null) SafeUiAction(() => PlayMaskOverlay(track.FilePath, track.DisplayName), T("Greška pri puštanju maske"));
    }

    private void ContextPlayAfterCurrent_Click(object? sender, RoutedEventArgs e)
    {
        var listBox = ContextListBox(sender);
        var track = ResolveTrackFromListBox(listBox);
        if (listBox is null || track is null) return;

        if (SideOf(listBox) is { } side)
        {
            // An air switch is requested only when the chosen list is not the one braritec. On the
            // air list the track is just moved up.
            SetAsNextInList(side, track, alsoSwitchAfterCurrent: side != _air.AirSide);
        }
        else if (listBox == AdsList || listBox == BlockItemsList)
        {
            // Ads and block items wait in the sequence queue until the current track ends. Library
            // and mask tracks are inserted into the air list instead.
            QueueAdOrBlockAfterCurrentTrack([track.FilePath], track.DisplayName);
        }
        else
        {
            InsertAsNextInAirList(track);
        }
    }

    private void ContextSetNext_Click(object? sender, RoutedEventArgs e)
    {
        var listBox = ContextListBox(sender);
        var track = ResolveTrackFromListBox(listBox);
        if (listBox is null || track is null) return;

        if (SideOf(listBox) is { } side)
        {
            // Set-next never requests an air switch; it only reorders and locks the chosen list.
            SetAsNextInList(side, track, alsoSwitchAfterCurrent: false);
        }
        else
        {
            InsertAsNextInAirList(track);
        }
    }

    // Library context menu: "Set next" inserts right after the currently playing
    // position of the air list and locks it, so it plays without an air switch.
    private void InsertAsNextInAirList(PlaylistTrack track)
    {
        // The air side is read once, so the insert and the lock apply to the same list.
        var side = _air.AirSide;
        var service = ListService(side);
        // Paths compare case-insensitively, so a file already in the air list is reused rather
        // than added twice.
        if (!service.Tracks.Any(t => string.Equals(t.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            // The insert goes right after the playing deck-A path: playing at index 3 means insert
            // at 4. When that path is not in the list, the track goes to the top.
            var index = AirListController.IndexOf(service.Tracks, _currentTrackPathA);
            if (!service.Insert(index < 0 ? 0 : index + 1, track.FilePath))
            {
                AppendStatus(T("Stavka nije dodata (fajl nije dostupan):") + " " + track.DisplayName);
                return;
            }
        }
        // With duplicate paths in the list, the first match becomes the locked next track.
        var inserted = service.Tracks.First(t => string.Equals(t.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase));
        SetAsNextInList(side, inserted, alsoSwitchAfterCurrent: false);
    }

    private void SetAsNextInList(AirSide side, PlaylistTrack track, bool alsoSwitchAfterCurrent)
    {
        var service = ListService(side);
        var tracks = service.Tracks;
        var isAirSide = side == _air.AirSide;
        // The anchor is the playing track when this side is braritec and that track is in the list.
        // Otherwise it is the last track this side put braritec.
        var current = isAirSide && _playbackService.HasTrackA && AirListController.IndexOf(tracks, _currentTrackPathA) >= 0
            ? _currentTrackPathA
            : _air[side].LastAirPath;
        // If the track is the currently playing one there's nothing to do —
        // it is already braritec.
        if (isAirSide && _playbackService.HasTrackA && string.Equals(track.FilePath, _currentTrackPathA, StringComparison.OrdinalIgnoreCase))
        {
            AppendStatus(T("Trenutna pesma već svira; ne može biti postavljena kao sledeća sama sebi."));
            return;
        }
        var fromIndex = AirListController.IndexOf(tracks, track.FilePath);
        // A track not in this list is ignored with no status message.
        if (fromIndex < 0) return;
        var currentIndex = AirListController.IndexOf(tracks, current);
        // Example: anchor at index 2 and the track at index 7 gives a target of 3. With no anchor
        // found, the target is the top, index 0.
        var targetIndex = currentIndex < 0 ? 0 : currentIndex + 1;
        if (fromIndex != targetIndex) service.MoveToIndex(fromIndex, targetIndex);
        // The lock records an empty anchor when none was found, not the stale path.
        _air.SetLockedNext(side, track, currentIndex < 0 ? string.Empty : current);
        RefreshPlaylists();
        SelectTrackIn(side, track.FilePath, scrollIntoView: true);
        if (alsoSwitchAfterCurrent)
        {
            // With a switch, the air-switch request is the only follow-up and the set-next status
            // text is skipped.
            RequestAirSwitch(side, AirSwitchTiming.AfterCurrent, PreferredSwitchStyle, track);
        }
        else
        {
            AppendStatus($"{T("Postavljeno kao sledeće u listi")} {SideName(side)}: {track.DisplayName}");
        }
    }

    private void ContextShuffle_Click(object? sender, RoutedEventArgs e)
    {
        var listBox = ContextListBox(sender);
        // Only the A/B playlists, masks and ads can be shuffled; other lists do nothing here.
        if (SideOf(listBox) is { } side) { ShuffleListOnce(side); return; }
        if (listBox == MaskList) { _maskService.Shuffle(); RefreshMasks(); AppendStatus(T("Lista maski je promešana.")); return; }
        if (listBox == AdsList) { _adsService.Shuffle(); RefreshAds(); AppendStatus(T("Lista reklama je promešana.")); }
    }

    private void ContextRemove_Click(object? sender, RoutedEventArgs e)
    {
        var listBox = ContextListBox(sender);
        // Non-playlist lists reuse their own remove handlers, passing the menu item as sender.
        if (SideOf(listBox) is { } side) { RemoveSelectedFrom(side); return; }
        if (listBox == LibraryList) { LibraryRemove_Click(sender!, e); return; }
        if (listBox == MaskList) { MaskRemove_Click(sender!, e); return; }
        if (listBox == AdsList) { AdsRemove_Click(sender!, e); return; }
        if (listBox == BlockItemsList) { BlockRemoveItem_Click(sender!, e); }
    }

    private void ContextOpenFileLocation_Click(object? sender, RoutedEventArgs e)
    {
        var track = ResolveTrackFromListBox(ContextListBox(sender));
        if (track is null || string.IsNullOrWhiteSpace(track.FilePath))
        {
            AppendStatus(T("Nije izabran fajl za otvaranje lokacije."));
            return;
        }

        try
        {
            // For an existing file, Explorer opens with that file selected. The path is quoted so
            // spaces don't split the argument.
            if (File.Exists(track.FilePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + track.FilePath + "\"",
                    UseShellExecute = true
                });
                AppendStatus(T("Otvorena lokacija fajla:") + " " + track.DisplayName);
                return;
            }

            // For a missing file, its folder is opened through the shell when that folder still
            // exists.
            var directory = Path.GetDirectoryName(track.FilePath);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = directory,
                    UseShellExecute = true
                });
                AppendStatus(T("Otvoren folder za nedostajući fajl:") + " " + track.DisplayName);
            }
            else
            {
                AppendStatus(T("Lokacija fajla nije dostupna:") + " " + track.DisplayName);
            }
        }
        catch (Exception ex)
        {
            // Failures from starting the process are logged with the path and also shown in
            // status.
            BrariTecRadioStudio.Services.AppLogger.Warn("OPEN_FILE_LOCATION_FAILED | file=" + track.FilePath + " | error=" + ex.Message);
            AppendStatus(T("Ne mogu da otvorim lokaciju fajla:") + " " + ex.Message);
        }
    }

    private void ContextMoveToOtherList_Click(object? sender, RoutedEventArgs e)
    {
        // Only the A/B playlists can move to the other list; other boxes return early.
        if (SideOf(ContextListBox(sender)) is not { } from) return;
        MoveTracksBetweenLists(from, AirListController.Other(from), SelectedTracksIn(from));
    }

    private void MoveTracksBetweenLists(AirSide from, AirSide to, IReadOnlyList<PlaylistTrack> tracks)
    {
        if (tracks.Count == 0) return;
        var target = ListService(to);
        // A track counts as moved only when the target accepted it. Rejected tracks stay in the
        // source.
        var moved = tracks.Where(t => target.Add(t.FilePath)).ToList();
        if (moved.Count > 0)
        {
            // The target is saved before the moved tracks are removed from the source.
            target.SaveToDisk();
            RemoveTracksFrom(from, moved);
        }
        RefreshPlaylists();
        if (moved.Count > 0) SelectTrackIn(to, moved[0].FilePath, scrollIntoView: true);
        // With zero moved, the count branch runs and reports 0 items, so `moved[0]` is never read
        // when the list is empty.
        AppendStatus(moved.Count == 1
            ? $"{T("Premešteno u listu")} {SideName(to)}: {moved[0].DisplayName}"
            : $"{T("Premešteno u listu")} {SideName(to)}: {moved.Count} {T("stavki")}");
    }

    private void ContextAddToListA_Click(object? sender, RoutedEventArgs e) => AddFromContextToList(sender, AirSide.A);
    private void ContextAddToListB_Click(object? sender, RoutedEventArgs e) => AddFromContextToList(sender, AirSide.B);

    private void AddFromContextToList(object? sender, AirSide side)
    {
        var listBox = ContextListBox(sender);
        // Библиотека: множественный выбор — добавляем все выбранные треки
        var paths = new List<string>();
        // Other lists contribute at most the single resolved track.
        if (listBox == LibraryList)
        {
            paths.AddRange(SelectedLibraryTracks().Select(t => t.FilePath));
        }
        else
        {
            var track = ResolveTrackFromListBox(listBox);
            if (track is not null) paths.Add(track.FilePath);
        }
        var service = ListService(side);
        // `added` counts only the paths the service accepted. Saving and refreshing happen only
        // when at least one was added.
        var added = paths.Count(p => service.Add(p));
        if (added > 0) { service.SaveToDisk(); RefreshPlaylists(); }
        AppendStatus($"{T("Dodato u listu")} {SideName(side)}: {added}");
    }

    // Item-level affordances: hide recommendations that do not apply to the
    // right-clicked row (e.g. "switch after current" is meaningless while that
    // list is already braritec) and label Set-next for its actual effect.
    private void TrackContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        // Visibility and headers are recomputed on every open, since one menu is shared across
        // lists and the air side can change.
        if (sender is not ContextMenu { PlacementTarget: ListBox listBox }) return;
        var side = SideOf(listBox);
        var isList = side.HasValue;
        var isLibrary = listBox == LibraryList;
        var isMask = listBox == MaskList;
        var isBlockItem = listBox == BlockItemsList;
        // `other` is empty for non-playlist lists. It is used only by the Move item, which is
        // hidden there anyway.
        var other = side.HasValue ? SideName(AirListController.Other(side.Value)) : string.Empty;
        var brariTec = side.HasValue && side.Value == _air.AirSide;
        foreach (var item in ((ContextMenu)sender).Items.OfType<MenuItem>())
        {
            (bool Show, string Header) state = item.Uid switch
            {
                "Preview" => (true, T("Preslušaj (CUE)")),
                "PlayNow" => (!isMask, T("Pusti odmah u etar")),
                "PlayOverlay" => (isMask, T("Pusti preko muzike (maska)")),
                // Sequence items (ads/blocks in a block list) play
                // after the current track via the one-shot sequence
                // queue; list tracks use the list-switch flow.
                "PlayAfter" => ((isList && !brariTec) || isBlockItem,
                    isList && !brariTec ? T("Emituj po završetku trenutne (prelaz na listu)") + " " + SideName(side!.Value)
                    : T("Emituj po završetku trenutne")),
                "SetNext" => (isList || isLibrary, isLibrary ? T("Postavi kao sledeću u listi u etru") : T("Postavi kao sledeću")),
                "MoveOther" => (isList, T("Premesti u listu") + " " + other),
                "AddToA" => (isLibrary, T("Dodaj u listu A")),
                "AddToB" => (isLibrary, T("Dodaj u listu B")),
                "Shuffle" => (isList || isMask, T("Izmešaj listu")),
                "Remove" => (true, isLibrary ? T("Ukloni iz biblioteke") : T("Ukloni izabrane")),
                "OpenLocation" => (true, T("Otvori lokaciju fajla")),
                _ => (item.Visibility == Visibility.Visible, item.Header as string ?? string.Empty)
            };
            // Items with an unknown Uid keep their current visibility and header. An empty
            // computed header never overwrites an existing one.
            item.Visibility = state.Show ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(state.Header)) item.Header = state.Header;
        }
    }

    private async void ListenerStatsTimer_Tick(object? sender, EventArgs e)
    {
        // The async void timer handler awaits the refresh, which catches its own exceptions.
        await RefreshCurrentListenersAsync();
    }

    private async Task RefreshCurrentListenersAsync()
    {
        // A tick that arrives while an earlier query is still awaiting is skipped rather than run
        // in parallel.
        if (_listenerStatsRefreshInProgress)
            return;

        _listenerStatsRefreshInProgress = true;
        try
        {
            var target = ResolveListenerTarget();
            ListenerSnapshot snapshot;
            if (target is null)
            {
                snapshot = new ListenerSnapshot { Error = "Stream server nije podešen" };
            }
            else
            {
                // An explicit stats URL takes priority. Otherwise the Icecast or Shoutcast query
                // is chosen by server type.
                var (baseUrl, port, streamId, username, isIcecast, password, statsUrl) = target.Value;
                if (!string.IsNullOrWhiteSpace(statsUrl))
                {
                    snapshot = await QueryStatsUrlAsync(statsUrl, streamId, username, password);
                }
                else
                {
                    snapshot = isIcecast
                        ? await QueryIcecastListenersAsync(baseUrl, port, username, password)
                        : await QueryShoutcastListenersAsync(baseUrl, port, streamId, password);
                }
            }
            _listeners = snapshot;
            if (snapshot.Current is not null)
            {
                // Only successful readings enter the history. Oldest entries are dropped until the
                // count is back within `ListenerHistorySlots`.
                _listenerHistory.Add((DateTime.Now, snapshot.Current.Value));
                while (_listenerHistory.Count > ListenerHistorySlots) _listenerHistory.RemoveAt(0);
                BrariTecRadioStudio.Services.AppLogger.BlackBox($"LISTENER_STATS_OK | listeners={snapshot.Current} | type={snapshot.EndpointType} | profile={snapshot.ProfileName}");
            }
            else
            {
                BrariTecRadioStudio.Services.AppLogger.BlackBoxWarn($"LISTENER_STATS_UNAVAILABLE | type={snapshot.EndpointType} | endpoint={snapshot.Endpoint} | reason={snapshot.Error}");
            }
            ApplyListenerSnapshotToUi();
        }
        catch (Exception ex)
        {
            // On an exception, only its type name is kept as the error before the UI is updated.
            _listeners = new ListenerSnapshot { Error = ex.GetType().Name };
            ApplyListenerSnapshotToUi();
        }
        finally
        {
            // The flag is cleared in finally, so a failed query does not block later ticks.
            _listenerStatsRefreshInProgress = false;
        }
    }
}
