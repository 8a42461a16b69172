/*
 * Guards what actually goes to air. On each MonitorAirSilence call the code samples playback,
 * decides whether the main output has stopped reading audio, tries to reopen that device, and
 * feeds an AirSample to _airSilence. The events that come back drive the start, ongoing and
 * recovery handling of the silence alarm, with an optional automatic resume. MonitorMainDevice
 * separately tracks whether the selected output device has disappeared from the Windows list. The
 * AIR_STATE section stores whether the program was on air, plus the side and track, through
 * _airStateStore. After a restart it counts down and resumes by loading the next track into A,
 * waiting a bounded time for the licence check. Flags such as _silenceAlertMuted,
 * _missingMainDevice and the _resume* fields carry state between ticks, and alerts are keyed so
 * each one replaces its own earlier version.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Provera stvarnog emitovanja (tišina u etru), problemi glavnog audio izlaza i
/// oporavak emitovanja posle neplaniranog restarta programa.
/// </summary>
public partial class MainWindow
{
    // ----------------------------------------------------------------------
    // Pauze/tišine u glavnom izlazu
    // ----------------------------------------------------------------------
    private void MonitorAirSilence()
    {
        var now = DateTime.UtcNow;
        var playing = _playbackService.IsTrackAPlaying;
        // _programPlayingSinceUtc keeps the start of the current uninterrupted playback.
        // IsMainOutputStalled relies on it before the output has read anything.
        if (playing)
            _programPlayingSinceUtc ??= now;
        else
            _programPlayingSinceUtc = null;

        // Marks the program as braritec only on the change of state, so the store is not rewritten
        // on every tick.
        if (playing && _airStateBrariTec != true)
            SaveAirState(true);

        // Stall detection runs before the silence sample is built. The same flag drives device
        // recovery and lets _airSilence report an OutputStalled kind.
        var stalled = IsMainOutputStalled(playing, now);
        TryRecoverMainOutput(stalled, now);
        var evt = _airSilence.Update(new AirSample(
            now, playing, _playbackService.MeterLevelA, SafeMicActive(), stalled));
        // Any other event kind needs no action on this tick.
        switch (evt.Kind)
        {
            case AirSilenceEventKind.AlarmStarted:
                OnSilenceAlarmStarted(evt);
                break;
            case AirSilenceEventKind.AlarmOngoing:
                // Once the operator presses "Znam", ongoing ticks stop redrawing the alert. A new
                // alarm start or a recovery clears the mute.
                if (!_silenceAlertMuted)
                    ShowSilenceAlert(evt);
                break;
            case AirSilenceEventKind.Recovered:
                OnSilenceRecovered(evt);
                break;
        }
    }

    private bool SafeMicActive()
    {
        // An exception from the mic service counts as an inactive mic, so sampling is not
        // interrupted.
        try { return _micService.IsActive; } catch { return false; }
    }

    /// <summary>
    /// Glavni audio izlaz ne čita zvuk dok program nominalno svira. Dok izlaz još nije
    /// ništa pročitao, zastoj se meri vremenom od početka reprodukcije.
    /// </summary>
    private bool IsMainOutputStalled(bool playing, DateTime nowUtc)
    {
        var lastReadTick = _playbackService.MainOutputLastReadTick;
        // A tick of 0 means the output has not read yet. The stall is then timed from the start of
        // playback: after 6 s of playing with no read, the output counts as stalled.
        if (lastReadTick == 0)
            return playing && _programPlayingSinceUtc is { } since && nowUtc - since > TimeSpan.FromSeconds(5);

        // Milliseconds since the last read are compared with OutputStallAfter. This branch does
        // not check whether the program is playing.
        return Environment.TickCount64 - lastReadTick > OutputStallAfter.TotalMilliseconds;
    }

    // ----------------------------------------------------------------------
    // Nemi ili nestali izlazni uređaj
    // ----------------------------------------------------------------------
    private (int Index, string Name)? SelectedMainDevice()
    {
        // Items have the form "index - name". For example, "3 - Speakers" gives (3, "Speakers"),
        // while a missing " - " or a non-numeric prefix gives null.
        if (MainDeviceBox.SelectedItem is not string item || string.IsNullOrWhiteSpace(item))
            return null;
        var dash = item.IndexOf(" - ", StringComparison.Ordinal);
        // dash > 0 requires a non-empty index before the separator. The name starts 3 characters
        // after it.
        return dash > 0 && int.TryParse(item[..dash], out var index) ? (index, item[(dash + 3)..]) : null;
    }

    private static int FindOutputDevice(string name, int preferredIndex)
    {
        try
        {
            var count = AudioDeviceService.OutputDeviceCount;
            // The remembered index is tried first, so when two devices share a product name the
            // one at the old position wins. Otherwise the first exact ordinal name match is used.
            if (preferredIndex >= 0 && preferredIndex < count &&
                string.Equals(AudioDeviceService.GetOutputCapabilities(preferredIndex).ProductName, name, StringComparison.Ordinal))
            {
                return preferredIndex;
            }
            for (var i = 0; i < count; i++)
            {
                if (string.Equals(AudioDeviceService.GetOutputCapabilities(i).ProductName, name, StringComparison.Ordinal))
                    return i;
            }
        }
        catch { /* Uređaj i dalje može biti dostupan ili trenutno zauzet hardver. */ }
        // -1 means there is no match, or the device query threw.
        return -1;
    }

    private void TryRecoverMainOutput(bool stalled, DateTime nowUtc)
    {
        // While the output stays stalled, reopening is tried at most once every 5 seconds.
        if (!stalled || nowUtc < _nextOutputRecoveryUtc)
            return;
        _nextOutputRecoveryUtc = nowUtc.AddSeconds(5);

        if (SelectedMainDevice() is not { } selected)
            return;

        var found = FindOutputDevice(selected.Name, selected.Index);
        if (found < 0)
            return; // Uređaj je pao sa Windows liste; postojeći device-lost tok već to prijavljuje.

        // The main output is rebuilt on the index found by name, which may differ from the one in
        // the combo box.
        var recreated = _playbackService.RecreateMainOutput(found);
        AppLogger.Warn($"AIR_DEVICE | ponovno otvaranje glavnog izlaza: {(recreated ? "uspelo" : "nije uspelo")} | {selected.Name} | broj={found}");
        if (!recreated)
            return;

        // The device moved in the Windows list, so the combo box and the saved index are
        // realigned.
        if (found != selected.Index)
            ReselectMainDevice(found);
        // Clearing the marker keeps MonitorMainDevice from treating the device as still missing.
        _missingMainDevice = null;
        ShowOperatorAlert(DeviceAlertKey, OperatorAlertLevel.Info,
            LanguageManager.F("Glavni izlaz je ponovo povezan: {0}. Program se nastavlja.", selected.Name),
            autoClear: true, autoClearAfterChecks: ListenerHistorySlots);
        _notifier.ResetThrottle("device");
        _notifier.Notify("device-ok", LanguageManager.F("Glavni izlaz je ponovo povezan: {0}. Program se nastavlja.", selected.Name));
    }

    private void ReselectMainDevice(int index)
    {
        try
        {
            var devices = _audioDeviceService.GetOutputDevices();
            // The flag stays true while both boxes are refilled and is reset in finally, even if
            // refilling throws.
            _isLoadingDevices = true;
            var selectedCue = CueDeviceBox.SelectedItem as string;
            MainDeviceBox.ItemsSource = devices;
            // The cue box gets its own copy of the list rather than sharing the main box's
            // instance.
            CueDeviceBox.ItemsSource = devices.ToList();
            // With an empty device list the upper bound is -1, below the lower bound. Math.Clamp
            // then throws, and the catch logs it.
            MainDeviceBox.SelectedIndex = Math.Clamp(index, 0, devices.Count - 1);
            // The cue device is reselected by its text. If it is no longer listed, IndexOf returns
            // -1 and Math.Max turns that into 0.
            CueDeviceBox.SelectedIndex = Math.Max(0, selectedCue is null ? 0 : devices.IndexOf(selectedCue));
            // The saved index follows what the box actually selected after clamping.
            _settings.MainDeviceIndex = MainDeviceBox.SelectedIndex;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AIR_DEVICE | osvežavanje liste uređaja: " + ex.Message);
        }
        finally
        {
            _isLoadingDevices = false;
        }
    }

    // ----------------------------------------------------------------------
    // Alarm tišine i automatsko "pravi izlaz → cue"
    // ----------------------------------------------------------------------
    private void OnSilenceAlarmStarted(AirSilenceEvent e)
    {
        // Every new alarm starts unmuted and with no automatic action recorded.
        _silenceAlertMuted = false;
        _silenceActionTaken = false;
        var what = SilenceDetail(e.Silence);
        AppLogger.Warn($"AIR_SILENCE | alarm | vrsta={e.Silence} | trajanje={e.Duration.TotalSeconds:0}s | track={_currentTrackPathA}");
        AppLogger.BlackBox("BLACKBOX_AIR_SILENCE | kind=" + e.Silence + "; duration=" + e.Duration + "; " + BuildBlackBoxStateSnapshot(SilenceAlertKey));
        AppendStatus(LanguageManager.F("TIŠINA U ETRU: {0}", what));
        _notifier.Notify("silence", LanguageManager.F("TIŠINA U ETRU ({0}): {1}", FormatLateness(e.Duration), what));
        // The setting is compared without regard to case. An OutputStalled alarm is never
        // auto-resumed; the operator is sent to the audio devices instead.
        if (string.Equals(_settings.SilenceAlarmAction, "Nastavi", StringComparison.OrdinalIgnoreCase)
            && e.Silence != AirSilenceKind.OutputStalled)
        {
            // The flag is set before the alert is built, so ShowSilenceAlert adds the "automatic
            // resume attempted" note.
            _silenceActionTaken = true;
            AppLogger.Warn("AIR_SILENCE | automatski nastavak programa (podešavanje: Upozori i nastavi).");
            ResumeProgramAfterSilence(e.Silence);
        }
        ShowSilenceAlert(e);
    }

    private void ShowSilenceAlert(AirSilenceEvent e)
    {
        // Durations under an hour show as m:ss, for example 75 s as "1:15". Longer ones show as
        // h:mm:ss, for example 3725 s as "1:02:05".
        var clock = FormatAlarmClock(e.Duration);
        string title;
        string? actionText = null;
        Action? action = null;
        switch (e.Silence)
        {
            case AirSilenceKind.SilentAudio:
                title = LanguageManager.F("TIŠINA U ETRU {0} — stavka u etru je nema: {1}", clock,
                    Path.GetFileName(_currentTrackPathA ?? string.Empty));
                actionText = LanguageManager.T("Sledeća stavka");
                action = () => ResumeProgramAfterSilence(AirSilenceKind.SilentAudio);
                break;
            case AirSilenceKind.OutputStalled:
                title = LanguageManager.F("IZLAZ NE RADI {0} — glavna zvučna kartica ne uzima zvuk; stream i etar su nemi. Proveri uređaj.", clock);
                actionText = LanguageManager.T("Audio uređaji");
                action = () => OpenSettingsSection("AudioSection");
                break;
            default:
                title = LanguageManager.F("TIŠINA U ETRU {0} — ništa ne svira (program je pauziran ili je stao).", clock);
                actionText = LanguageManager.T("Nastavi program");
                action = () => ResumeProgramAfterSilence(AirSilenceKind.NothingPlaying);
                break;
        }
        if (_silenceActionTaken)
            title += " " + LanguageManager.T("(automatski nastavak je pokušan)");
        // "Znam" mutes the alarm until its next start or recovery, and removes the alert now.
        ShowOperatorAlert(SilenceAlertKey, OperatorAlertLevel.Critical, title,
            actionText, action,
            LanguageManager.T("Znam"), () => { _silenceAlertMuted = true; ClearOperatorAlert(SilenceAlertKey); });
    }

    private void OnSilenceRecovered(AirSilenceEvent e)
    {
        AppLogger.Info($"AIR_SILENCE | zvuk se vratio posle {e.Duration.TotalSeconds:0}s | vrsta={e.Silence}");
        _silenceAlertMuted = false;
        // The critical alert is cleared first, and an info alert under the same key takes its
        // place.
        ClearOperatorAlert(SilenceAlertKey);
        ShowOperatorAlert(SilenceAlertKey, OperatorAlertLevel.Info,
            LanguageManager.F("Zvuk u etru se vratio posle {0} tišine.", FormatLateness(e.Duration)),
            autoClear: true, autoClearAfterChecks: 20);
        _notifier.ResetThrottle("silence");
        _notifier.Notify("silence-ok", LanguageManager.F("Zvuk u etru se vratio posle {0} tišine.", FormatLateness(e.Duration)));
    }

    /// <summary>Reč za alarm: šta se tačno desilo (jedno mesto za lokalni alarm i čujni javljač).</summary>
    private static string SilenceDetail(AirSilenceKind kind) => kind switch
    {
        AirSilenceKind.SilentAudio => LanguageManager.T("stavka u etru je nema"),
        AirSilenceKind.OutputStalled => LanguageManager.T("glavna zvučna kartica ne uzima zvuk"),
        _ => LanguageManager.T("ništa ne svira"),
    };

    /// <summary>
    /// Automatski nastavak (ista pravila kao dugmad operatera):
    /// - tišina uprkos svirajućoj stavci → sledeća stavka,
    /// - ništa ne svira → nastavi učitanu stavku A, a ako je nema, pokreni Air listu.
    /// </summary>
    private void ResumeProgramAfterSilence(AirSilenceKind kind)
    {
        // The item is playing but silent, so the program moves on to the next item.
        if (kind == AirSilenceKind.SilentAudio)
        {
            PlayNextTrackInA(manualRequest: false);
            return;
        }
        // The program started again in the meantime, so nothing is done.
        if (_playbackService.IsTrackAPlaying)
            return;

        // A track already loaded in A is resumed through the same handler as the operator's play
        // button. Only when A is empty does the Air side deck start.
        if (_playbackService.HasTrackA)
        {
            PlayA_Click(this, new RoutedEventArgs());
            return;
        }
        DeckPlay(_air.AirSide);
    }

    /// <summary>Operater je namerno ugasio emitovanje (pauza/stop) — alarm tišine o tome ne mora ništa da kaže.</summary>
    private void OnOperatorPausedProgram()
    {
        // Disarming stops a deliberate pause from being reported as silence. A stale alert and
        // mute are cleared as well.
        _airSilence.Disarm();
        _silenceAlertMuted = false;
        ClearOperatorAlert(SilenceAlertKey);
    }

    private void OnOperatorStoppedProgram()
    {
        _airSilence.Disarm();
        _silenceAlertMuted = false;
        ClearOperatorAlert(SilenceAlertKey);
        // A false air state means the resume after restart will not restart the program.
        SaveAirState(false); // Namerni stop; planirani restart ne vraća emitovanje.
    }

    /// <summary>Izabrani glavni audio uređaj je nestao (isključena/odklopljena zvučna kartica).</summary>
    private void MonitorMainDevice()
    {
        if (SelectedMainDevice() is not { } selected)
            return;
        var available = FindOutputDevice(selected.Name, selected.Index) >= 0;
        // The alert and notification fire only when the device first goes missing.
        // _missingMainDevice holds its name until it returns.
        if (!available && _missingMainDevice is null)
        {
            _missingMainDevice = selected.Name;
            AppLogger.Warn("AIR_DEVICE | glavni izlaz nije dostupan: " + selected.Name);
            ShowOperatorAlert(DeviceAlertKey, OperatorAlertLevel.Critical,
                LanguageManager.F("Glavni izlaz nije dostupan: {0}. Proveri da li je zvučna kartica uključena i povezana.", selected.Name),
                LanguageManager.T("Audio uređaji"), () => OpenSettingsSection("AudioSection"), autoClear: true);
            _notifier.Notify("device", LanguageManager.F("Glavni izlaz (zvučna kartica) nije dostupan: {0}", selected.Name));
        }
        else if (available && _missingMainDevice is not null)
        {
            AppLogger.Info("AIR_DEVICE | glavni izlaz je ponovo dostupan: " + selected.Name);
            _missingMainDevice = null;
            ClearOperatorAlert(DeviceAlertKey);
            // MinValue lets TryRecoverMainOutput try on the next stalled tick without waiting 5
            // seconds.
            _nextOutputRecoveryUtc = DateTime.MinValue;
        }
    }

    private void OpenSettingsSection(string section)
    {
        // The section is stored before the window opens, so the settings dialog can open at that
        // section.
        _settingsInitialSection = section;
        OpenSettings_Click(this, new RoutedEventArgs());
    }

    private static string FormatAlarmClock(TimeSpan span) =>
        span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");

    // ----------------------------------------------------------------------
    // AIR_STATE: program u etru, list and track, with automatic resume after restart
    // ----------------------------------------------------------------------
    private void RememberAirTrack(AirSide side, string path) => SaveAirState(true, side, path);

    /// <summary>
    /// Read-modify-write: a null side or blank path keeps the stored value. _airStateBrariTec
    /// changes only after a successful save, so a failed write is retried by MonitorAirSilence on
    /// later ticks while the program plays.
    /// </summary>
    private void SaveAirState(bool brariTec, AirSide? side = null, string? path = null)
    {
        try
        {
            // When nothing is stored yet, a new AirState is used.
            var state = _airStateStore.Load() ?? new AirState();
            state.BrariTec = brariTec;
            if (side is not null)
                state.Side = SideName(side.Value);
            if (!string.IsNullOrWhiteSpace(path))
                state.TrackPath = path;
            state.UpdatedAt = DateTime.Now;
            _airStateStore.Save(state);
            _airStateBrariTec = brariTec;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AIR_STATE | upis nije uspeo: " + ex.Message);
        }
    }

    private void ScheduleAirResumeIfNeeded()
    {
        // Runs only when the saved state says the program was braritec, for example when it ended
        // without an intentional stop.
        if (!_settings.ResumeAirAfterRestart)
            return;
        var state = _airStateStore.Load();
        if (state is null || !state.BrariTec)
            return;
        // _resumeRequestedUtc marks when the licence wait starts, and _resumeAtUtc is the
        // countdown deadline.
        _resumeState = state;
        _resumeRequestedUtc = DateTime.UtcNow;
        _resumeAtUtc = DateTime.UtcNow + ResumeCountdown;
        AppLogger.Warn($"AIR_RESUME | program je bio u etru pri gašenju ({state.UpdatedAt:yyyy-MM-dd HH:mm:ss}), lista {state.Side}; nastavak za {ResumeCountdown.TotalSeconds:0}s.");
        UpdateResumeAlert();
    }

    private void TickAirResume()
    {
        // A null deadline means no resume is pending.
        if (_resumeAtUtc is null)
            return;
        // Any track already loaded into A cancels the pending resume.
        if (_playbackService.HasTrackA)
        {
            CancelAirResume(LanguageManager.T("Program je već u etru; automatski nastavak nije potreban."), true);
            return;
        }
        if (DateTime.UtcNow < _resumeAtUtc.Value)
        {
            // While waiting for the licence, the countdown alert is not redrawn, so the waiting
            // message stays on screen.
            if (!_resumeWaitingLicense)
                UpdateResumeAlert();
            return;
        }
        ExecuteAirResume();
    }

    private void UpdateResumeAlert()
    {
        if (_resumeAtUtc is null || _resumeState is null)
            return;
        // Ceiling rounds 4.2 s up to 5. Math.Max keeps the count at 0 once the deadline has
        // passed.
        var seconds = Math.Max(0, (int)Math.Ceiling((_resumeAtUtc.Value - DateTime.UtcNow).TotalSeconds));
        ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Warning,
            LanguageManager.F("Program je bio u etru kada se ugasio. Emitovanje se nastavlja za {0} s (lista {1}).", seconds, _resumeState.Side),
            LanguageManager.T("Pusti odmah"), ExecuteAirResume,
            LanguageManager.T("Otkaži"), () => CancelAirResume(LanguageManager.T("Automatski nastavak emitovanja je otkazan."), true));
    }

    private void CancelAirResume(string message, bool log)
    {
        // Clearing all three fields ends the resume, and TickAirResume returns early from then on.
        _resumeAtUtc = null;
        _resumeWaitingLicense = false;
        _resumeState = null;
        ClearOperatorAlert(ResumeAlertKey);
        if (log)
        {
            AppLogger.Info("AIR_RESUME | " + message);
            AppendStatus(message);
        }
    }

    private void ExecuteAirResume()
    {
        // "Pusti odmah" can call this before the countdown ends. A null state means the resume was
        // already cancelled or done.
        var state = _resumeState;
        if (state is null)
            return;
        if (_playbackService.HasTrackA)
        {
            CancelAirResume(LanguageManager.T("Program je već u etru; automatski nastavak nije potreban."), true);
            return;
        }
        if (!IsRadioUsageAllowed())
        {
            // A licence check may still be running shortly after start,
            // so wait briefly before giving up on the resume.
            if (DateTime.UtcNow - _resumeRequestedUtc < ResumeLicenseWait)
            {
                _resumeAtUtc = DateTime.UtcNow.AddSeconds(5);
                _resumeWaitingLicense = true;
                ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Warning,
                    LanguageManager.T("Nastavak emitovanja čeka proveru licence..."),
                    LanguageManager.T("Otkaži"), () => CancelAirResume(LanguageManager.T("Automatski nastavak emitovanja je otkazan."), true));
                return;
            }
            // After the window the resume is dropped, and the operator is alerted and notified.
            CancelAirResume(string.Empty, false);
            AppLogger.Warn("AIR_RESUME | licenca nije dozvolila nastavak emitovanja.");
            ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Critical,
                LanguageManager.T("Emitovanje nije nastavljeno: licenca nije potvrđena. Pokreni program ručno."), autoClear: true);
            _notifier.Notify("resume", LanguageManager.T("Emitovanje NIJE nastavljeno posle restarta: licenca nije potvrđena."));
            return;
        }

        // Any stored side other than "B", including null, resumes on A.
        var side = string.Equals(state.Side, "B", StringComparison.OrdinalIgnoreCase) ? AirSide.B : AirSide.A;
        // The resume is cancelled before loading, so a failed pick or load is not retried on later
        // ticks.
        CancelAirResume(string.Empty, false);
        PlaylistTrack? track = null;
        try
        {
            // The item after the one last braritec is tried first, then any ready item on that side.
            track = _air.NextTrack(side, state.TrackPath) ?? ReadyTrack(side);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AIR_RESUME | izbor pesme: " + ex.Message);
        }
        // Neither a next track nor a ready track was found, or the pick threw.
        if (track is null)
        {
            ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Critical,
                LanguageManager.F("Emitovanje nije nastavljeno: lista {0} je prazna ili fajlovi nisu dostupni.", SideName(side)), autoClear: true);
            _notifier.Notify("resume", LanguageManager.F("Emitovanje NIJE nastavljeno posle restarta: lista {0} je prazna ili fajlovi nisu dostupni.", SideName(side)));
            return;
        }
        try
        {
            // autoPlay starts the chosen track in deck A on the saved side. A failure lands in the
            // catch and is shown as a critical alert.
            LoadTrackToA(track, autoPlay: true, side: side);
            AppLogger.Warn("AIR_RESUME | emitovanje nastavljeno | lista " + SideName(side) + " | " + track.DisplayName);
            AppendStatus(LanguageManager.F("Emitovanje je automatski nastavljeno (lista {0}): {1}", SideName(side), track.DisplayName));
            ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Info,
                LanguageManager.F("Emitovanje je automatski nastavljeno posle restarta (lista {0}).", SideName(side)),
                autoClear: true, autoClearAfterChecks: ListenerHistorySlots);
            _notifier.Notify("resume", LanguageManager.F("Emitovanje je automatski nastavljeno posle restarta (lista {0}): {1}", SideName(side), track.DisplayName));
        }
        catch (Exception ex)
        {
            AppLogger.Error("AIR_RESUME | nastavak nije uspeo.", ex);
            ShowOperatorAlert(ResumeAlertKey, OperatorAlertLevel.Critical, LanguageManager.F("Emitovanje nije nastavljeno: {0}", ex.Message), autoClear: true);
        }
    }
}
