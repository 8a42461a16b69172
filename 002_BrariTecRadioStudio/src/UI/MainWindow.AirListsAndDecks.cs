/*
 * Manages which of the two playlists, A or B, feeds the single program player. It also covers the
 * deck buttons for each list, artist-aware track suggestions and the periodic air-safety checks.
 * Switching goes through the shared AirListController in _air: RequestAirSwitch either toggles or
 * cancels on the side already on air, defers the switch until the current track or temporary
 * sequence ends, or hands off to ExecuteAirSwitchNow, which crossfades or hard-loads the track.
 * _currentTrackPathA, _playbackService and _settings are read across all of these paths.
 * InitializeAirLists must run before anything touches _air, and InitializeAirSafety hooks the
 * timer and scheduler events that StopAirSafety later unhooks.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;
using WpfApplication = System.Windows.Application;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null unless shuffle is on for the list on air. A suggestion picked earlier is kept
    /// in _aiSuggestedAlternativeTrack and returned again while its path is still in that list, so
    /// repeated calls give a stable answer. Otherwise it picks at random among tracks that are
    /// neither the current track nor the locked next track. Any exception returns null.
    /// </summary>
    private PlaylistTrack? GetAiSuggestedAlternativeSafe(PlaylistTrack? lockedNextTrack)
    {
        try
        {
            var tracks = _air.Air.Tracks;
            if (!_air.Air.ShuffleEnabled)
                return null;

            // The cached pick is checked only for being present in the on-air list; the IndexOf
            // lookup is by file path.
            if (_aiSuggestedAlternativeTrack != null &&
                AirListController.IndexOf(tracks, _aiSuggestedAlternativeTrack.FilePath) >= 0)
            {
                return _aiSuggestedAlternativeTrack;
            }

            var list = tracks.ToList();
            if (list.Count == 0)
                return null;

            // With no current path, ExtractAiArtist gets an empty string and returns empty, so the
            // artist filter below is skipped.
            var currentArtist = ExtractAiArtist(_currentTrackPathA ?? string.Empty);

            // Paths are compared case-insensitively, so the same file with different casing counts
            // as the current or locked track.
            var candidates = list
                .Where(t => !string.Equals(t.FilePath, _currentTrackPathA, StringComparison.OrdinalIgnoreCase))
                .Where(t => lockedNextTrack == null || !string.Equals(t.FilePath, lockedNextTrack.FilePath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!string.IsNullOrWhiteSpace(currentArtist))
            {
                var differentArtist = candidates
                    .Where(t => !string.Equals(ExtractAiArtist(t.FilePath), currentArtist, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // The artist filter is a preference, not a rule. If every remaining candidate
                // shares the current artist, differentArtist is empty and the unfiltered
                // candidates are kept.
                if (differentArtist.Count > 0)
                    candidates = differentArtist;
            }

            if (candidates.Count == 0)
                return null;

            // A random non-negative index: a hash of 7 with 3 candidates gives index 1. If the
            // hash is int.MinValue, Math.Abs throws, and the catch returns null for that call.
            var idx = Math.Abs(Guid.NewGuid().GetHashCode()) % candidates.Count;
            _aiSuggestedAlternativeTrack = candidates[idx];
            return _aiSuggestedAlternativeTrack;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only when both the current and the next track yield a non-empty artist prefix and the
    /// two match ignoring case. A null next track, no current path, a name without a prefix, or an
    /// exception all give false.
    /// </summary>
    private bool IsAiRepeatArtistRisk(PlaylistTrack? nextTrack)
    {
        try
        {
            if (nextTrack == null || string.IsNullOrWhiteSpace(_currentTrackPathA))
                return false;

            var current = ExtractAiArtist(_currentTrackPathA!);
            var next = ExtractAiArtist(nextTrack.FilePath);

            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(next))
                return false;

            return string.Equals(current, next, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The artist is the file-name text before the first hyphen, with underscores turned into
    /// spaces. Example: "Some_Band - Hit.mp3" becomes "Some Band - Hit", the hyphen is at index 10,
    /// and the result is "Some Band". No hyphen, or a hyphen as the first character, gives an empty
    /// string.
    /// </summary>
    private static string ExtractAiArtist(string filePath)
    {
        var bare = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;
        bare = bare.Replace('_', ' ').Trim();

        // Only the first hyphen counts, so a name like "A-ha - Song" yields "A".
        var dash = bare.IndexOf('-');
        if (dash <= 0)
            return string.Empty;

        return bare.Substring(0, dash).Trim();
    }

    /// <summary>
    /// Prefers the text currently shown in NowPlayingA. It falls back to the current file's name,
    /// or to the localized no-active-track text, when the label is blank, shows the empty
    /// placeholder, or throws while being read.
    /// </summary>
    private string GetAiCurrentTrackNameSafe()
    {
        try
        {
            var nowPlaying = NowPlayingA?.Text?.Trim();

            // The placeholder is rejected both in its raw form and in the form AiUi returns for
            // it.
            if (!string.IsNullOrWhiteSpace(nowPlaying) &&
                !nowPlaying.Equals("Nema učitane pesme", StringComparison.OrdinalIgnoreCase) &&
                !nowPlaying.Equals(AiUi("Nema učitane pesme"), StringComparison.OrdinalIgnoreCase))
            {
                return nowPlaying;
            }
        }
        catch
        {
        }

        // Also reached when the label read throws, because the empty catch falls through to here.
        return GetAiDisplayName(_currentTrackPathA, AiUi("AI_NO_ACTIVE_TRACK"));
    }

    /// <summary>
    /// Turns a path into a readable name: "Some_Band - Hit.mp3" becomes "Some Band - Hit". The
    /// fallback is returned for a blank path or when the name is blank after trimming.
    /// </summary>
    private static string GetAiDisplayName(string? filePath, string fallback)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return fallback;

        var name = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;
        name = name.Replace('_', ' ').Trim();
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }



    // ============================================================
    // AIR LIST SWITCHER
    // ============================================================
    private bool IsAirB => _air.AirSide == AirSide.B;

    /// <summary>
    /// These side helpers treat every value other than B as A.
    /// </summary>
    private PlaylistService ListService(AirSide side) => side == AirSide.B ? _playlistBService : _playlistAService;

    private ListBox ListBoxFor(AirSide side) => side == AirSide.B ? ListB : ListA;

    private List<PlaylistTrack> ViewFor(AirSide side) => side == AirSide.B ? _viewB : _viewA;

    private static string SideName(AirSide side) => AirListController.Name(side);

    /// <summary>
    /// Returns null for any sender that is neither ListA nor ListB.
    /// </summary>
    private AirSide? SideOf(object? listBox) => listBox == ListA ? AirSide.A : listBox == ListB ? AirSide.B : null;

    /// <summary>
    /// MemberNotNull tells the compiler that _air is set after this call, so it has to run before
    /// any other member here uses _air. The controller gets delegates rather than lists, so it
    /// reads each service's Tracks property at the moment it calls them.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_air))]
    private void InitializeAirLists()
    {
        // The play history is loaded from its JSON file in the data directory, together with the
        // broadcast reports directory.
        var history = new PlayHistoryService(Path.Combine(AppPaths.DataDirectory, "istorija-emitovanja.json"));
        history.Load(_broadcastReportService.ReportsDirectory);
        _air = new AirListController(
            () => _playlistAService.Tracks,
            () => _playlistBService.Tracks,
            history: history);
    }

    /// <summary>
    /// Copies shuffle settings for both lists into the controller. Negative cooldowns are clamped
    /// to 0; for example, -3 becomes 0, which turns the artist cooldown off.
    /// </summary>
    private void ApplyShuffleSettingsToController()
    {
        _air.A.ShuffleEnabled = _settings.ShuffleAEnabled;
        _air.A.ArtistCooldown = Math.Max(0, _settings.ShuffleArtistCooldownTracks);
        _air.B.ShuffleEnabled = _settings.ShuffleBEnabled;
        _air.B.ArtistCooldown = Math.Max(0, _settings.ShuffleBArtistCooldownTracks);
    }

    /// <summary>
    /// Sledeći emitabilan track u etru s filterima, shufflom, artist
    /// cooldown-om i no-repeat-u — controller, ne lista.
    /// </summary>
    private PlaylistTrack? NextAirTrack() => _air.NextTrack(_air.AirSide, _currentTrackPathA);

    /// <summary>
    /// Delegates to the controller, which returns the next track, the preferred side and whether
    /// the result is usable.
    /// </summary>
    private (PlaylistTrack? track, AirSide preferred, bool valid) ResolveNextProgramTrack()
        => _air.ResolveNextProgram(_currentTrackPathA);

    /// <summary>Pun putnju selektovane pesme u datoj listi.</summary>
    private string? SelectedPathIn(AirSide side) =>
        (ListBoxFor(side).SelectedItem as PlaylistListRow)?.FilePath;

    /// <summary>Preferirani track iz date liste (selektovan, pa prvi dostupan).</summary>
    private PlaylistTrack? ReadyTrack(AirSide side) => _air.ReadyTrack(side, SelectedPathIn(side));

    /// <summary>
    /// Looks up the selected row's path in the service's full Tracks list, not the filtered view.
    /// Returns null when nothing is selected or the path is no longer in the list.
    /// </summary>
    private PlaylistTrack? SelectedTrackIn(AirSide side)
    {
        var path = SelectedPathIn(side);
        if (string.IsNullOrWhiteSpace(path)) return null;
        return ListService(side).Tracks.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
    }

    private void SelectTrackIn(AirSide side, string filePath, bool scrollIntoView = false)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        var lb = ListBoxFor(side);
        // The index found in the view is used directly as the ListBox index, so the view and the
        // ListBox items must be in the same order. A missing path or an index past Items.Count
        // leaves the selection unchanged.
        var idx = ViewFor(side).FindIndex(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (idx < 0 || idx >= lb.Items.Count) return;
        lb.SelectedIndex = idx;
        if (scrollIntoView) lb.ScrollIntoView(lb.SelectedItem);
    }

    /// <summary>
    /// Playout zove ovo kada program krene NA PLEJERU (poslednji startov
    /// wins). Controller razrešava čija je to lista i šalje ackowledgement
    /// istoriji (i kroz nju shuffle cooldown).
    /// </summary>
    private AirSide? RegisterProgramTrackStart(PlaylistTrack track, AirSide? explicitSide)
    {
        // The controller decides which list the started track belongs to. When it returns null,
        // nothing is recorded in history and no selection changes.
        var side = _air.OnProgramTrackStarted(track.FilePath, explicitSide);
        if (side != null)
        {
            // Recording the play feeds history, and through it the shuffle cooldown, before the
            // row is selected and remembered for that side.
            _air.RegisterPlayed(side.Value, track);
            SelectTrackIn(side.Value, track.FilePath);
            RememberAirTrack(side.Value, track.FilePath);
        }
        return side;
    }

    private AirSwitchTiming PreferredSwitchTiming => _settings.AirSwitchAfterCurrent ? AirSwitchTiming.AfterCurrent : AirSwitchTiming.Now;

    private AirSwitchStyle PreferredSwitchStyle => _settings.AirSwitchFade ? AirSwitchStyle.Fade : AirSwitchStyle.Cut;

    /// <summary>Zakaži/izvrši prelaz etra na listu.</summary>
    private void RequestAirSwitch(AirSide target, AirSwitchTiming? timing = null, AirSwitchStyle? style = null, PlaylistTrack? track = null)
    {
        // When the caller passes no timing or style, the current settings are used.
        timing ??= PreferredSwitchTiming;
        style ??= PreferredSwitchStyle;
        var name = SideName(target);
        // Pressing the list that is already braritec, with a loaded track and no explicit track,
        // toggles. It cancels a pending switch if there is one, and otherwise only reports that
        // the list is braritec.
        if (target == _air.AirSide && _playbackService.HasTrackA && track == null)
        {
            if (_air.PendingSwitch != null)
            {
                _air.ClearPendingSwitch();
                AppendStatus(T("Prelaz je otkazan; etar ostaje na listi") + " " + name + ".");
                return;
            }

            AppendStatus(T("Lista je već u etru:") + " " + name);
            return;
        }

        // An explicit track wins; otherwise the controller's ready track for the target list is
        // used.
        var next = track ?? ReadyTrack(target);
        if (next == null)
        {
            AppendStatus(T("Lista je prazna ili nijedan fajl nije dostupan:") + " " + name);
            return;
        }

        // The license check comes after the empty-list check, so an empty list is reported even
        // without a license. A failed check returns with nothing changed.
        if (!TryRequireRadioLicense("switch air list")) return;

        // Za vreme reklame/sekvence prelaz liste čeka kraj bloka.
        if (_isTemporarySequenceActive)
        {
            // During a temporary sequence the switch is always deferred with AfterCurrent, even
            // when Now was requested.
            _air.RequestSwitch(target, AirSwitchTiming.AfterCurrent, style.Value, next.FilePath);
            AppendStatus(T("Lista preuzima etar posle reklame/sekvence:") + " " + name + " · " + next.DisplayName);
            AppLogger.Info($"AIR_LIST_SWITCH_PENDING | after-sequence | {SideName(_air.AirSide)} -> {name} | track={next.DisplayName}");
            return;
        }

        // AfterCurrent only defers while player A is actually playing. If it is paused or empty,
        // the switch runs immediately.
        if (timing.Value == AirSwitchTiming.AfterCurrent && _playbackService.IsTrackAPlaying)
        {
            _air.RequestSwitch(target, AirSwitchTiming.AfterCurrent, style.Value, next.FilePath);
            AppendStatus(T("Lista preuzima etar posle trenutne pesme:") + " " + name + " · " + next.DisplayName);
            AppLogger.Info($"AIR_LIST_SWITCH_PENDING | after-current | style={style} | {SideName(_air.AirSide)} -> {name} | track={next.DisplayName}");
            return;
        }

        ExecuteAirSwitchNow(target, next, style.Value);
    }

    /// <summary>Prelaz odmah (ili fade).</summary>
    private void ExecuteAirSwitchNow(AirSide target, PlaylistTrack track, AirSwitchStyle style)
    {
        // The pending switch is cleared first so the same switch cannot be taken again after this
        // one.
        AppLogger.Info($"AIR_LIST_SWITCH | {SideName(_air.AirSide)} -> {SideName(target)} | style={style} | track={track.DisplayName}");
        _air.ClearPendingSwitch();
        // Fade prelaz: program koji svira se preliva na track druge liste;
        // inače se track učitava direktno.
        if (style == AirSwitchStyle.Fade && _playbackService.IsTrackAPlaying && !_isTemporarySequenceActive &&
            TryCrossfadeProgramTo(track, target, T("Prelaz na listu") + " " + SideName(target),
                Math.Clamp(_settings.CrossfadeMilliseconds, 200, 15000)))
        {
            AppendStatus(T("U etru je lista") + " " + SideName(target) + " (fade): " + track.DisplayName);
            return;
        }

        LoadTrackToA(track, true, true, side: target);
        AppendStatus(T("U etru je lista") + " " + SideName(target) + ": " + track.DisplayName);
    }

    /// <summary>
    /// Posle reklame/sekvence preuzima zakazani prelaz liste. Ako nema
    /// validnog tracka, etar ostaje na trenutnoj listi.
    /// </summary>
    private bool TryTakePendingAirSwitchAfterSequence()
    {
        // The pending switch is cleared even when its track cannot be resolved, so a failed switch
        // is dropped rather than retried and the air stays on the current list. Returns true only
        // when a track was loaded.
        var pending = _air.PendingSwitch;
        if (pending == null) return false;

        var track = _air.ResolvePendingTrack(pending);
        _air.ClearPendingSwitch();
        if (track == null) return false;

        AppLogger.Info("AIR_LIST_SWITCH | after-sequence | -> " + SideName(pending.Target) + " | track=" + track.DisplayName);
        LoadTrackToA(track, true, true, side: pending.Target);
        AppendStatus(T("U etru je lista") + " " + SideName(pending.Target) + ": " + track.DisplayName);
        return true;
    }

    private void CancelPendingAirSwitch()
    {
        // Without a pending switch there is nothing to cancel and no status message is shown.
        if (_air.PendingSwitch == null) return;
        _air.ClearPendingSwitch();
        AppendStatus(T("Zakazani prelaz između lista je otkazan."));
    }

    /// <summary>
    /// Preliva program na dati track; vraća false ako crossfade nije moguć.
    /// </summary>
    private bool TryCrossfadeProgramTo(PlaylistTrack track, AirSide? side, string note, int fadeMs)
    {
        // If the player refuses the crossfade, no window state has changed yet and the caller can
        // fall back to a hard load.
        if (!_playbackService.CrossfadeAWithFile(track.FilePath, fadeMs)) return false;
        // The new path is stored before RegisterProgramTrackStart, so everything after this line
        // sees the incoming track as current.
        _currentTrackPathA = track.FilePath;
        RegisterProgramTrackStart(track, side);
        NowPlayingA.Text = track.DisplayName;
        SliderA.Minimum = 0;
        // At least 1 second, so the slider keeps a non-zero range when the total time reads as 0.
        SliderA.Maximum = Math.Max(1, _playbackService.TotalTimeA.TotalSeconds);
        // These cached values are reset so they no longer match the previous track's values.
        _lastSliderValueA = -1;
        _lastTimeTextA = string.Empty;
        EngineStatusText.Text = LanguageManager.T("Crossfade");
        RefreshPlaylists();
        SendProgramMetadata(track);
        ReportMainBroadcastStart(track, note);
        AppLogger.Info($"PROGRAM_CROSSFADE | next={track.DisplayName} | side={(side.HasValue ? SideName(side.Value) : "-")} | fadeMs={fadeMs}");
        return true;
    }

    private void DeckPlay(AirSide side)
    {
        // A deck on air acts on player A: pause if it is playing, resume if a track is loaded,
        // otherwise load a track.
        if (side != _air.AirSide)
        {
            RequestAirSwitch(side); // nije u etru: Play = prelaz na tu listu
            return;
        }
        if (_playbackService.IsTrackAPlaying)
        {
            PauseA_Click(this, new RoutedEventArgs());
            return;
        }

        if (_playbackService.HasTrackA)
            PlayA_Click(this, new RoutedEventArgs());
        else
        {
            var track = SelectedTrackIn(side);
            // A selected track whose file is missing is replaced by the controller's ready track.
            if (track == null || !File.Exists(track.FilePath)) track = ReadyTrack(side);
            if (track == null)
            {
                AppendStatus(T("Lista je prazna:") + " " + SideName(side));
                return;
            }
            LoadTrackToA(track, true, true, side: side);
        }
    }

    private void DeckPauseToggle(AirSide side)
    {
        // Pause on the list that is not on air is ignored.
        if (side != _air.AirSide) return;
        if (_playbackService.IsTrackAPlaying) PauseA_Click(this, new RoutedEventArgs());
        else if (_playbackService.HasTrackA) PlayA_Click(this, new RoutedEventArgs());
    }

    private void DeckStop(AirSide side)
    {
        if (side == _air.AirSide)
        {
            // Nothing happens when no track is loaded. The confirmation defaults to No, so only an
            // explicit Yes stops the program.
            if (!_playbackService.HasTrackA) return;
            if (OasDialog.Show(this, T("Zaustaviti program u etru? Stream ostaje povezan, ali bez programa."), "BrariTec Studio",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                StopA_Click(this, new RoutedEventArgs());
            return;
        }
        // Stop on the list that is off air only cancels a switch pending to that list. It never
        // touches the program braritec.
        if (_air.PendingSwitch?.Target == side) CancelPendingAirSwitch();
    }

    private void DeckNext(AirSide side)
    {
        // On air, Next is the normal program Next. Off air, it only skips that list's ready track
        // without touching playback.
        if (side == _air.AirSide)
        {
            NextA_Click(this, new RoutedEventArgs());
            return;
        }

        var track = ReadyTrack(side);
        if (track == null) return;
        _air.SkipReady(side, track.FilePath);
        // Prelaz koji čeka i dalje ide na validnu listu (controller prereši).
        if (_air.PendingSwitch?.Target == side)
            _air.RequestSwitch(side, _air.PendingSwitch.Timing, _air.PendingSwitch.Style, null);
        AppendStatus(T("Spremna pesma preskočena u listi") + " " + SideName(side) + ".");
    }

    /// <summary>
    /// Play and Next run through SafeUiAction with a side-specific error text, while Pause and Stop
    /// call their deck methods directly.
    /// </summary>
    private void DeckAPlay_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => DeckPlay(AirSide.A), T("Greška u plejeru A"));
    private void DeckBPlay_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => DeckPlay(AirSide.B), T("Greška u plejeru B"));
    private void DeckAPause_Click(object sender, RoutedEventArgs e) => DeckPauseToggle(AirSide.A);
    private void DeckBPause_Click(object sender, RoutedEventArgs e) => DeckPauseToggle(AirSide.B);
    private void DeckAStop_Click(object sender, RoutedEventArgs e) => DeckStop(AirSide.A);
    private void DeckBStop_Click(object sender, RoutedEventArgs e) => DeckStop(AirSide.B);
    private void DeckANext_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => DeckNext(AirSide.A), T("Greška u plejeru A"));
    private void DeckBNext_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => DeckNext(AirSide.B), T("Greška u plejeru B"));

    private void AirSegmentA_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => RequestAirSwitch(AirSide.A), T("Greška pri prelazu na listu A"));
    private void AirSegmentB_Click(object sender, RoutedEventArgs e) => SafeUiAction(() => RequestAirSwitch(AirSide.B), T("Greška pri prelazu na listu B"));
    private void CancelPendingSwitch_Click(object sender, RoutedEventArgs e) => CancelPendingAirSwitch();
    /// <summary>
    /// Each button changes only one preference; the null argument leaves the other setting as it
    /// is.
    /// </summary>
    private void SwitchTimingAfterCurrent_Click(object sender, RoutedEventArgs e) => SetSwitchPreference(true, null);
    private void SwitchTimingNow_Click(object sender, RoutedEventArgs e) => SetSwitchPreference(false, null);
    private void SwitchStyleFade_Click(object sender, RoutedEventArgs e) => SetSwitchPreference(null, true);
    private void SwitchStyleCut_Click(object sender, RoutedEventArgs e) => SetSwitchPreference(null, false);

    /// <summary>
    /// Updates only the values that are given, through UpdateSettings.
    /// </summary>
    private void SetSwitchPreference(bool? afterCurrent, bool? fade) => UpdateSettings(s =>
    {
        if (afterCurrent.HasValue) s.AirSwitchAfterCurrent = afterCurrent.Value;
        if (fade.HasValue) s.AirSwitchFade = fade.Value;
    });

    /// <summary>
    /// Shorthand for LanguageManager.T, used for every status text in this class.
    /// </summary>
    private static string T(string key) => LanguageManager.T(key);



    /// <summary>
    /// Readable from within the assembly but set only inside this class.
    /// </summary>
    internal string? LastClockCheckText { get; private set; }
    internal string? BackupStatusText { get; private set; }

    /// <summary>
    /// Poziva se na startu: persistent state, ntfy tema, planer propuštenih
    /// termina, tajmer bezbednosti etra i status backup-a.
    /// </summary>
    private void InitializeAirSafety()
    {
        // The order matters here. A valid ntfy topic is generated and saved before
        // ApplyAirSafetySettings copies it to the notifier, and settings are applied before the
        // restart notice is sent.
        _airStateStore = new Services.Operations.AirStateStore(Path.Combine(AppPaths.DataDirectory, "air-state.json"));
        _notifier.Log += message => AppLogger.Warn(message);
        if (!Services.Operations.NtfyNotifier.IsValidTopic(_settings.NtfyTopic))
        {
            var topic = Services.Operations.NtfyNotifier.GenerateTopic(_settings.RadioName);
            UpdateSettings(s => s.NtfyTopic = topic);
        }
        ApplyAirSafetySettings();
        _schedulerService.ItemMissed += SchedulerService_ItemMissed;
        _airSafetyTimer.Tick += AirSafetyTimer_Tick;
        _airSafetyTimer.Start();
        RefreshBackupStatusText();
        if (AppLogger.PreviousSessionEndedUnexpectedly)
            _notifier.Notify("restart", LanguageManager.T("BrariTec Studio je ponovo pokrenut posle neočekivanog gašenja (pad programa, nestanak struje ili restart računara)."));
    }

    /// <summary>
    /// Undoes the timer and scheduler subscriptions made at startup. Exceptions are swallowed so
    /// shutdown can continue.
    /// </summary>
    private void StopAirSafety()
    {
        try
        {
            _airSafetyTimer.Stop();
            _airSafetyTimer.Tick -= AirSafetyTimer_Tick;
            _schedulerService.ItemMissed -= SchedulerService_ItemMissed;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Can be called again after settings change. Scheduler lateness is clamped to 0–240 minutes
    /// and the silence delay to 5–300 seconds, so a setting of 2 becomes 5. Turning off the silence
    /// alarm or the clock check clears its alert.
    /// </summary>
    private void ApplyAirSafetySettings()
    {
        _schedulerService.MaxLate = TimeSpan.FromMinutes(Math.Clamp(_settings.SchedulerMaxLateMinutes, 0, 240));
        _airSilence.Enabled = _settings.SilenceAlarmEnabled;
        _airSilence.AlarmAfter = TimeSpan.FromSeconds(Math.Clamp(_settings.SilenceAlarmSeconds, 5, 300));
        if (!_airSilence.Enabled) ClearOperatorAlert(SilenceAlertKey);
        _notifier.Enabled = _settings.TelegramEnabled;
        _notifier.Token = _settings.TelegramBotToken ?? string.Empty;
        _notifier.ChatId = _settings.TelegramChatId ?? string.Empty;
        _notifier.NtfyEnabled = _settings.NtfyEnabled;
        // A blank server setting falls back to the public ntfy.sh service.
        _notifier.NtfyServer = string.IsNullOrWhiteSpace(_settings.NtfyServer) ? "https://ntfy.sh" : _settings.NtfyServer;
        _notifier.NtfyTopic = _settings.NtfyTopic ?? string.Empty;
        _notifier.StationName = _settings.RadioName ?? string.Empty;
        if (!_settings.ClockCheckEnabled) ClearOperatorAlert(ClockAlertKey);
    }

    /// <summary>
    /// Acts only when the choice changed. The registry entry points at the running executable, or
    /// at the install directory copy when the process path is unknown.
    /// </summary>
    private void ApplyAutoStartChoice(bool previous, bool next)
    {
        if (previous == next) return;
        var exe = Environment.ProcessPath ?? Path.Combine(AppPaths.InstallDirectory, "BrariTecRadioStudio.exe");
        // Apply returns null on success or an error text, which is shown to the operator as a
        // warning alert.
        var error = Services.Operations.AutoStartRegistry.Apply(next, exe);
        if (error == null)
        {
            AppLogger.Info("AUTOSTART | " + (next ? "uključeno" : "isključeno") + " | " + exe);
            AppendStatus(next ? T("BrariTec Studio će se pokretati sa Windows-om.") : T("Pokretanje sa Windows-om je isključeno."));
        }
        else
        {
            AppLogger.Warn("AUTOSTART | izmena nije uspela: " + error);
            ShowOperatorAlert("autostart", OperatorAlertLevel.Warning, LanguageManager.F("Pokretanje sa Windows-om nije podešeno: {0}", error));
        }
    }

    /// <summary>
    /// Each tick runs alerts, silence, resume, backup and clock checks. The device check runs every
    /// 5th tick and the stream check every 2nd, so tick 10 runs both and tick 7 runs neither. Each
    /// check runs through RunSafe, so one that throws does not skip the rest.
    /// </summary>
    private void AirSafetyTimer_Tick(object? sender, EventArgs e)
    {
        _airSafetyTick++;
        RunSafe(ExpireOperatorAlerts, "alerts");
        RunSafe(MonitorAirSilence, "silence");
        RunSafe(TickAirResume, "resume");
        if (_airSafetyTick % 5 == 0) RunSafe(MonitorMainDevice, "device");
        if (_airSafetyTick % 2 == 0) RunSafe(MonitorStream, "stream");
        RunSafe(MaybeRunBackup, "backup");
        RunSafe(MaybeCheckClock, "clock");
    }

    /// <summary>
    /// Logs the failing area and the message, then returns so the caller can continue with the next
    /// check.
    /// </summary>
    private static void RunSafe(Action action, string area)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AIR_SAFETY | " + area + ": " + ex.Message);
        }
    }

    /// <summary>
    /// One missed item is reported to the status line and the black-box log, collected in
    /// _missedSinceAck, shown as an alert and sent to remote notification. An item whose source
    /// type is "Blok" is also logged as an ad warning. If any step throws, the remaining steps are
    /// skipped and only a warning is logged.
    /// </summary>
    private void SchedulerService_ItemMissed(object? sender, ScheduledMissedEventArgs e)
    {
        try
        {
            var time = SlotText(e.Slot);
            AppendStatus(LanguageManager.F("Propušten termin {0} · {1} (kasni {2}) — nije pušten.", time, e.Item.Name, FormatLateness(e.Late)));
            AppLogger.BlackBox($"BLACKBOX_SCHEDULER_MISSED | name={e.Item.Name}; source={e.Item.SourceType}; slot={e.Slot:O}; late={e.Late}");
            if (string.Equals(e.Item.SourceType, "Blok", StringComparison.OrdinalIgnoreCase))
                _adEventLog.Add(AdEventKind.Warning, "Blok {0} nije emitovan u {1}: program nije radio u vreme termina (kasni {2}).", e.Item.Name, time, FormatLateness(e.Late));
            _missedSinceAck.Add(e);
            ShowMissedAlert();
            _notifier.Notify("missed", LanguageManager.F("Propušten termin {0} · {1} — nije pušten jer kasni {2}.", time, e.Item.Name, FormatLateness(e.Late)));
            NotifyAdsWindows();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AIR_SAFETY | propušten termin: " + ex.Message);
        }
    }
}
