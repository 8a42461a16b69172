/*
 * Drives the on-air program player A, the cue player B and scheduler-triggered ad and overlay
 * sequences from the main window, and tears all of it down when the window closes. Service events
 * for the end of track A, the end of an overlay item and scheduler triggers are marshalled onto
 * the UI dispatcher with Dispatcher.Invoke. There they decide whether a running temporary sequence
 * continues, a sequence queued for the end of the track starts, or the next list track plays after
 * an optional gap. Two kinds of guard keep these flows from running twice: atomic flags around
 * each flow, and a per-load sequence number that LoadTrackToA increments, so a flow runs at most
 * once per loaded A track. A separate time-window guard debounces manual, automatic and crossfade
 * moves to the next track.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Models;
using System.Media;
using BrariTecStudio.Ui;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TabControl = System.Windows.Controls.TabControl;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Closes without asking when the OS session is ending. Otherwise, while broadcasting, it
        /// asks the operator with No as the default and cancels the close on anything but Yes. Past
        /// that point the close is committed and the teardown below runs in order: state is saved,
        /// handlers are detached, child windows and timers are stopped, and the services are
        /// disposed last.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (App.IsSessionEnding)
            {
                AppLogger.Warn("CLOSE_SESSION_ENDING | Windows se gasi; program se zatvara bez pitanja.");
            }
            else if (IsBroadcastActive())
            {
                var confirm = OasDialog.Show(this,
                    LanguageManager.T("Program je u etru ili je stream aktivan. Zatvaranjem se zaustavlja emitovanje. Da li sigurno želiš da zatvoriš BrariTec Studio?"),
                    "BrariTec Studio",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (confirm != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    AppLogger.Info("CLOSE_CANCELLED | operater je odustao od zatvaranja dok je radio aktivan.");
                    return;
                }

                AppLogger.Warn("CLOSE_CONFIRMED | operater je potvrdio zatvaranje dok je radio aktivan.");
            }

            // Air state is saved only on a normal close; during session end this call is skipped,
            // while the shutdown report and PersistState still run.
            if (!App.IsSessionEnding)
                SaveAirState(false);

            ReportBroadcastShutdown();
            PersistState();

            // Handlers are detached before the services are disposed below, so any event raised
            // during disposal no longer reaches this window's playback and scheduler flows.
            Loaded -= MainWindow_Loaded;
            PreviewKeyUp -= MainWindow_PreviewKeyUp;
            _playbackService.TrackAStopped -= PlaybackService_TrackAStopped;
            _playbackService.OverlayPlaybackStopped -= PlaybackService_OverlayPlaybackStopped;
            _schedulerService.ItemTriggered -= SchedulerService_ItemTriggered;
            _streamingService.StatusChanged -= StreamingService_StatusChanged;
            _adCampaignService.Changed -= AdCampaignService_Changed;

            // Each window close is wrapped on its own, so a failure in one does not stop the rest
            // of the teardown; the errors are discarded.
            try { _adsBlocksWindow?.Close(); } catch { }
            try { CloseAdsWorkspace(); } catch { }
            StopAdsPreAirPreparation();
            StopAirSafety();
            CloseReportsWindow();
            try { _cuePlayerWindow?.Close(); } catch { }
            try { _streamingEncoderWindow?.Close(); } catch { }
            // _nextTrackDelayTimer is the track-gap delay armed by PlaybackService_TrackAStopped;
            // it is stopped here together with the other timers before the services are disposed.
            _nextTrackDelayTimer.Stop();
            _licenseRuntimeGuardTimer.Stop();
            _listenerStatsTimer.Stop();
            _playlistDurationWarmupTimer?.Stop();
            _timer.Stop();
            _schedulerService.Stop();
            _schedulerService.Dispose();
            _micService.Dispose();
            _streamingService.Dispose();
            _playbackService.Dispose();
        }
        /// <summary>
        /// Atomically switches the flag from 0 to 1; only the caller that sees 0 wins, and every
        /// concurrent or nested entry on the same flag is logged and refused. A true result must be
        /// paired with ExitPlaybackFlowGuard in a finally block, otherwise the flow stays blocked.
        /// </summary>
        private bool TryEnterPlaybackFlowGuard(ref int guard, string guardName)
        {
            if (Interlocked.CompareExchange(ref guard, 1, 0) == 0)
                return true;

            AppLogger.Warn($"FLOW_GUARD | Odbijen dupli/paralelni ulaz: {guardName} | {CrashDebugSequenceState(guardName + ":blocked")}");
            return false;
        }

        /// <summary>
        /// Resets the flag to 0 unconditionally, so only the caller that entered the guard should
        /// call it.
        /// </summary>
        private static void ExitPlaybackFlowGuard(ref int guard)
        {
            Interlocked.Exchange(ref guard, 0);
        }

        /// <summary>
        /// Lets a flow run at most once per track-A load. It compares the current
        /// _trackALoadSequence, which LoadTrackToA increments, with the value stored in the
        /// caller's field, and records the new value when they differ. Example: after load 7 the
        /// first TrackAStopped stores 7 and proceeds, and a second stopped event for the same load
        /// sees 7 and is refused; loading track 8 re-arms it. Each flow keeps its own field, so
        /// different flows do not block each other.
        /// </summary>
        private bool TryMarkPlaybackFlowOnce(ref long lastHandledLoadSequence, string guardName)
        {
            var sequence = Interlocked.Read(ref _trackALoadSequence);
            // The lock makes the compare and the store one step, so two callers reading the same
            // sequence cannot both pass.
            lock (_playbackFlowOnceLock)
            {
                if (lastHandledLoadSequence == sequence)
                {
                    AppLogger.Warn($"FLOW_GUARD | Odbijen ponovljen ulaz za isti load: {guardName} | loadSeq={sequence} | {CrashDebugSequenceState(guardName + ":same-load-blocked")}");
                    return false;
                }

                lastHandledLoadSequence = sequence;
                return true;
            }
        }


        /// <summary>
        /// Builds one diagnostic line for the CRASH_DEBUG log entries. It holds the current A path,
        /// the state of player A, the temporary and pending sequence state, the optional scheduler
        /// item and the logger's last action.
        /// </summary>
        private string CrashDebugSequenceState(string action, ScheduledItem? item = null)
        {
            string playerState;
            string tempState;
            string pendingState;
            string itemState;
            // Reading the player can throw; the exception type and message are put into the line
            // instead, so a failed read does not break the log entry.
            try
            {
                playerState = $"hasTrackA={_playbackService.HasTrackA}; playingA={_playbackService.IsTrackAPlaying}; currentA={_playbackService.CurrentTimeA}; totalA={_playbackService.TotalTimeA}";
            }
            catch (Exception ex)
            {
                playerState = "player-state-read-error=" + ex.GetType().Name + ":" + ex.Message;
            }

            // Both branches carry the same fields and differ only in the active/inactive prefix.
            tempState = _isTemporarySequenceActive
                ? $"active; queueCount={_temporarySequenceQueue.Count}; resumeOriginal={_resumeOriginalTrackAfterSequence}; continuePlaylist={_continuePlaylistAfterSequence}; resumeTrack={_resumeTrackPath}"
                : $"inactive; queueCount={_temporarySequenceQueue.Count}; resumeOriginal={_resumeOriginalTrackAfterSequence}; continuePlaylist={_continuePlaylistAfterSequence}; resumeTrack={_resumeTrackPath}";

            pendingState = $"count={_pendingSequenceAfterTrackEnd.Count}; name={_pendingSequenceName}; overlayCount={_pendingOverlaySequenceAfterTrackEnd.Count}; overlayName={_pendingOverlaySequenceName}; overlayActive={_isAdOverlaySequenceActive}; overlayQueue={_adOverlaySequenceQueue.Count}";

            itemState = item == null
                ? "item=n/a"
                : $"itemName={item.Name}; action={item.Action}; source={item.SourceType}; file={item.FilePath}; intro={item.IntroFilePath}";

            return $"action={action}; currentTrack={_currentTrackPathA ?? "null"}; {playerState}; tempSeq={tempState}; pendingSeq={pendingState}; {itemState}; lastAction={AppLogger.GetLastAction()}";
        }

        /// <summary>
        /// Logs at error level with the exception attached; every caller in this file rethrows
        /// afterwards.
        /// </summary>
        private void LogCrashDebugSequence(string action, Exception ex, ScheduledItem? item = null)
        {
            AppLogger.Error("CRASH_DEBUG | " + CrashDebugSequenceState(action, item), ex);
        }

        /// <summary>
        /// Loads a track into program player A and, when autoPlay is set, starts it and reports it
        /// as on air. A null track does nothing, and an autoplay load stops there when the license
        /// check fails. A load without autoplay needs no license check and only prepares the track.
        /// </summary>
        private void LoadTrackToA(PlaylistTrack track, bool autoPlay, bool allowTrackFade = true, bool disableSilenceTrim = false, AirSide? side = null)
        {
            if (track == null)
                return;

            if (autoPlay && !TryRequireRadioLicense("load/play player A"))
                return;

            // Bumping the load sequence before loading re-arms the once-per-load marks of
            // TryMarkPlaybackFlowOnce, so the stop of this new track is handled again.
            Interlocked.Increment(ref _trackALoadSequence);

            AppLogger.BlackBox($"BLACKBOX_PLAY_A_LOAD_REQUEST | track={track.DisplayName}; file={track.FilePath}; autoPlay={autoPlay}; allowFade={allowTrackFade}; disableTrim={disableSilenceTrim}; side={(side.HasValue ? SideName(side.Value) : "-")}; before={BuildBlackBoxStateSnapshot("before-load-a")}");
            _playbackService.LoadA(track.FilePath, allowTrackFade, disableSilenceTrim);
            _currentTrackPathA = track.FilePath;
            // RegisterProgramTrackStart returns the list side the track counts under, or null; the
            // logs and the broadcast label below use that value.
            var playedSide = RegisterProgramTrackStart(track, side);
            NowPlayingA.Text = track.DisplayName;
            SliderA.Minimum = 0;
            // The maximum is at least 1, so the slider keeps a non-empty range when the duration
            // is zero or unknown; a 0.4 s file gets a maximum of 1.
            SliderA.Maximum = Math.Max(1, _playbackService.TotalTimeA.TotalSeconds);
            // -1 lies below the slider's minimum of 0 and the empty text is not a time, so neither
            // cached value can equal the new track's first position.
            _lastSliderValueA = -1;
            _lastTimeTextA = string.Empty;
            EngineStatusText.Text = LanguageManager.T(autoPlay ? "Reprodukcija" : "Priprema");
            RefreshPlaylists(false, true);
            AppendStatus(T("Program učitao:") + " " + track.DisplayName);
            AppLogger.SetLastAction("Program učitao: " + track.DisplayName);
            AppLogger.Info("Program učitao: " + track.DisplayName + " | lista=" + (playedSide.HasValue ? SideName(playedSide.Value) : "-"));

            if (autoPlay)
            {
                AppLogger.BlackBox("BLACKBOX_PLAY_A_START_REQUEST | track=" + track.DisplayName + "; file=" + track.FilePath);
                _playbackService.PlayA();
                // Labels the broadcast source. A running temporary sequence wins over the list
                // side, and a track from no list is reported as outside the lists.
                ReportMainBroadcastStart(track, _isTemporarySequenceActive ? "Privremena sekvenca / reklama" : playedSide.HasValue ? "Lista " + SideName(playedSide.Value) : "Van lista");
                AppLogger.BlackBox("BLACKBOX_PLAY_A_STARTED | track=" + track.DisplayName + "; after=" + BuildBlackBoxStateSnapshot("after-play-a"));
                SendProgramMetadata(track);
            }
        }

        /// <summary>
        /// Loads a track into player B for preview and opens the cue player window; playback starts
        /// only with autoPlay, after the license check. The A load sequence is not touched, so cue
        /// loads do not re-arm the program flow guards.
        /// </summary>
        private void LoadTrackToCue(PlaylistTrack track, bool autoPlay)
        {
            if (track == null)
                return;

            if (autoPlay && !TryRequireRadioLicense("load/play cue"))
                return;

            AppLogger.BlackBox($"BLACKBOX_CUE_LOAD_REQUEST | track={track.DisplayName}; file={track.FilePath}; autoPlay={autoPlay}");
            _playbackService.LoadB(track.FilePath);

            // Ne diraj NowPlayingA — NOW Playing je sada samo za program.
            NowPlayingB.Text = track.DisplayName;
            SliderB.Minimum = 0;
            // Same floor of 1 as for player A.
            SliderB.Maximum = Math.Max(1, _playbackService.TotalTimeB.TotalSeconds);
            _lastSliderValueB = -1;
            _lastTimeTextB = string.Empty;

            AppendStatus(T("Preslušavanje (CUE):") + " " + track.DisplayName);
            AppLogger.SetLastAction("Cue učitao: " + track.DisplayName);
            AppLogger.Info("Cue učitao: " + track.DisplayName);

            ShowCuePlayer(track.DisplayName);

            if (autoPlay)
                _playbackService.PlayB();
        }

        /// <summary>
        /// Only the file path is carried over; the PlaylistTrack is built from that path alone.
        /// </summary>
        private static PlaylistTrack ToPlaylistTrack(LibraryTrack track)
        {
            return new PlaylistTrack(track.FilePath);
        }

        /// <summary>
        /// The index is checked against _maskView rather than the list control, so -1 (no
        /// selection) or an index past the view returns null.
        /// </summary>
        private PlaylistTrack? SelectedMaskTrack()
        {
            return MaskList.SelectedIndex >= 0 && MaskList.SelectedIndex < _maskView.Count
                ? _maskView[MaskList.SelectedIndex]
                : null;
        }

        private PlaylistTrack? SelectedAdsTrack()
        {
            return AdsList.SelectedIndex >= 0 && AdsList.SelectedIndex < _adsView.Count
                ? _adsView[AdsList.SelectedIndex]
                : null;
        }

        private LibraryTrack? SelectedLibraryTrack()
        {
            return LibraryList.SelectedItem as LibraryTrack;
        }

        private List<LibraryTrack> SelectedLibraryTracks()
        {
            return LibraryList.SelectedItems.OfType<LibraryTrack>().ToList();
        }

        /// <summary>
        /// When the selected item is an AdBlock, the block is looked up again by Id in the
        /// service's list, so the result is the service's own entry, or null if that Id is no
        /// longer there. Otherwise it falls back to the selected index against the service list; a
        /// missing list control or an out-of-range index gives null.
        /// </summary>
        private AdBlock? SelectedBlock()
        {
            var selected = BlocksList?.SelectedItem;
            if (selected is AdBlock selectedBlock)
                return _adBlockService.Blocks.FirstOrDefault(b => b.Id == selectedBlock.Id);

            return BlocksList != null && BlocksList.SelectedIndex >= 0 && BlocksList.SelectedIndex < _adBlockService.Blocks.Count
                ? _adBlockService.Blocks[BlocksList.SelectedIndex]
                : null;
        }

        /// <summary>
        /// Returns -1 when nothing is selected.
        /// </summary>
        private int SelectedBlockIndex()
        {
            return BlocksList.SelectedIndex;
        }

        /// <summary>
        /// Says whether a sequence queued for the end of the track should start now. Nothing
        /// pending, or a temporary sequence already running, gives false. No track in A, or A not
        /// playing, gives true. A duration of zero or less gives false; otherwise the answer is
        /// true once 1200 ms or less remain. Example: a total of 180 s with 178.9 s played leaves
        /// 1.1 s, so true.
        /// </summary>
        private bool ShouldForceStartPendingSequenceAtTrackEnd()
        {
            if (_isTemporarySequenceActive || _pendingSequenceAfterTrackEnd.Count == 0)
                return false;

            if (!_playbackService.HasTrackA)
                return true;

            if (!_playbackService.IsTrackAPlaying)
                return true;

            var total = _playbackService.TotalTimeA;
            var current = _playbackService.CurrentTimeA;
            if (total <= TimeSpan.Zero)
                return false;

            return total - current <= TimeSpan.FromMilliseconds(1200);
        }

        /// <summary>
        /// Starts the sequence that waits for the end of the current track and returns true only
        /// when it started. The atomic guard refuses a parallel entry, the conditions are checked
        /// again inside it, and the per-load mark allows one start per track-A load.
        /// </summary>
        private bool TryStartPendingSequenceAfterTrackEnd()
        {
            if (!TryEnterPlaybackFlowGuard(ref _pendingSequenceStartInProgress, nameof(TryStartPendingSequenceAfterTrackEnd)))
                return false;

            try
            {
                if (_isTemporarySequenceActive || _pendingSequenceAfterTrackEnd.Count == 0)
                    return false;

                if (!TryMarkPlaybackFlowOnce(ref _lastPendingSequenceStartLoadSequence, nameof(TryStartPendingSequenceAfterTrackEnd)))
                    return false;

                // The pending list, name and context are copied and then cleared before the
                // sequence starts, so the same queue cannot be started a second time.
                var paths = _pendingSequenceAfterTrackEnd.ToList();
                var name = _pendingSequenceName;
                var context = _pendingSequenceContext;
                _pendingSequenceAfterTrackEnd.Clear();
                _pendingSequenceName = string.Empty;
                _pendingSequenceContext = null;

                // Kada sekvenca koja je čekala završetak pesme krene, A više nema značenje "pesme koja traje",
                // nego "pesme u duckingu" ili prethodnog emitovanja. Uvek obeleži kao kraj A stavke
                // da originalni bedž pesme (FILE/RAD/LIVE...) ne ostane zalepljen za reklamu/J.LIVE overlay.
                _air.ContinuationBasePath = _currentTrackPathA;
                // resumeOriginal is false because the song has ended; continuePlaylist lets the
                // list carry on once the sequence is done.
                StartTemporarySequence(paths, name, resumeOriginal: false, continuePlaylist: true, context: context);
                AppendStatus(LanguageManager.T("Scheduler posle kraja pesme pokrenuo:") + " " + name);
                AppLogger.Info("Scheduler posle kraja pesme pokrenuo: " + name);
                return true;
            }
            finally
            {
                ExitPlaybackFlowGuard(ref _pendingSequenceStartInProgress);
            }
        }

        /// <summary>
        /// Starts a ducked ad sequence queued for the end of the track. It shares the
        /// _pendingSequenceStartInProgress flag with TryStartPendingSequenceAfterTrackEnd, so the
        /// two cannot run at the same time, and it has no per-load mark. It refuses while a
        /// temporary or overlay sequence is active.
        /// </summary>
        private bool TryStartPendingOverlaySequenceAfterTrackEnd()
        {
            if (!TryEnterPlaybackFlowGuard(ref _pendingSequenceStartInProgress, nameof(TryStartPendingOverlaySequenceAfterTrackEnd)))
                return false;

            try
            {
                if (_isTemporarySequenceActive || _isAdOverlaySequenceActive || _pendingOverlaySequenceAfterTrackEnd.Count == 0)
                    return false;

                var paths = _pendingOverlaySequenceAfterTrackEnd.ToList();
                var name = _pendingOverlaySequenceName;
                var context = _pendingOverlayContext;
                _pendingOverlaySequenceAfterTrackEnd.Clear();
                _pendingOverlaySequenceName = string.Empty;
                _pendingOverlayContext = null;

                // With a next track whose file exists, that track is loaded and played in A first,
                // and the ads then start as an overlay over it. A list switch resolved here is
                // cleared only on this path.
                var (nextTrack, nextSide, switchApplied) = ResolveNextProgramTrack();
                if (nextTrack != null && File.Exists(nextTrack.FilePath))
                {
                    if (switchApplied)
                        _air.ClearPendingSwitch();
                    LoadTrackToA(nextTrack, autoPlay: true, allowTrackFade: true, disableSilenceTrim: false, side: nextSide);
                    StartAdOverlaySequence(paths, name, context);
                    AppendStatus(LanguageManager.T("Posle kraja pesme: sledeća pesma + reklama sa ducking-om:") + " " + name);
                    AppLogger.Info("Posle kraja pesme pokrenut ducking režim reklame: " + name);
                    return true;
                }

                // Without a playable next track the same paths run as a plain temporary sequence,
                // so the queued ads still air.
                StartTemporarySequence(paths, name, resumeOriginal: false, continuePlaylist: true, context: context);
                AppendStatus(LanguageManager.T("Nema sledeće pesme za ducking, reklama ide sama:") + " " + name);
                AppLogger.Info("Ducking režim reklame prebačen na čistu reklamu jer nema sledeće pesme: " + name);
                return true;
            }
            finally
            {
                ExitPlaybackFlowGuard(ref _pendingSequenceStartInProgress);
            }
        }

        /// <summary>
        /// Handles the end of track A. The atomic flag refuses parallel entries and the per-load
        /// mark refuses a second stop for the same load; the flag is released in finally even when
        /// the mark refuses.
        /// </summary>
        private void PlaybackService_TrackAStopped(object? sender, EventArgs e)
        {
            if (!TryEnterPlaybackFlowGuard(ref _trackAStoppedFlowInProgress, nameof(PlaybackService_TrackAStopped)))
                return;

            try
            {
                if (!TryMarkPlaybackFlowOnce(ref _lastHandledTrackAStoppedLoadSequence, nameof(PlaybackService_TrackAStopped)))
                    return;

            AppLogger.SetLastAction("UI TrackAStopped handler start");
            AppLogger.BlackBox("BLACKBOX_TRACK_A_STOPPED_EVENT | " + BuildBlackBoxStateSnapshot("track-a-stopped"));
            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:start"));
            try
            {
                // Dispatcher.Invoke runs the body on the UI thread and waits for it, so the guard
                // stays held until the whole decision has run. The order is fixed: continue a
                // running temporary sequence, else start a clean pending sequence, else start a
                // pending overlay sequence, else move to the next list track.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:dispatcher-enter"));
                        ReportMainBroadcastEnd("Kraj stavke");
                        if (_isTemporarySequenceActive)
                        {
                            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:continue-temp-seq"));
                            // Kraj privremenog audio stavka, EVENT, maske ili reklame.
                            ContinueTemporarySequence();
                        }
                        else
                        {
                            if (TryStartPendingSequenceAfterTrackEnd())
                            {
                                AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:started-pending-seq"));
                                // This return leaves only the lambda; the outer code then logs the
                                // ok state.
                                return;
                            }

                            if (TryStartPendingOverlaySequenceAfterTrackEnd())
                            {
                                AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:started-pending-overlay-seq"));
                                return;
                            }

                            // The gap timer is stopped first, so an earlier scheduled delay is
                            // replaced rather than kept alongside the new one.
                            _nextTrackDelayTimer.Stop();
                            if (_settings.TrackGapMilliseconds <= 0)
                            {
                                AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:auto-next-now"));
                                // With no gap configured, the next track plays at once through
                                // SafeUiAction with manualRequest false, which lets
                                // PlayNextTrackInA try the pending sequences as well.
                                SafeUiAction(() => PlayNextTrackInA(manualRequest: false), "Greška pri automatskom puštanju sledeće stavke");
                            }
                            else
                            {
                                // Any positive gap gets a floor of 25 ms: a 10 ms setting waits 25
                                // ms, and 500 ms waits 500 ms.
                                _nextTrackDelayTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(25, _settings.TrackGapMilliseconds));
                                _nextTrackDelayTimer.Start();
                                AppLogger.Info($"CRASH_DEBUG | {CrashDebugSequenceState("PlaybackService_TrackAStopped:auto-next-delayed")}; delayMs={_settings.TrackGapMilliseconds}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the sequence state and rethrown. The outer
                        // catch then logs it a second time under its own action tag before
                        // rethrowing to the event source.
                        LogCrashDebugSequence("PlaybackService_TrackAStopped:dispatcher-exception", ex);
                        throw;
                    }
                });
                AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("PlaybackService_TrackAStopped:ok"));
            }
            catch (Exception ex)
            {
                LogCrashDebugSequence("PlaybackService_TrackAStopped:exception", ex);
                throw;
            }
            }
            finally
            {
                ExitPlaybackFlowGuard(ref _trackAStoppedFlowInProgress);
            }
        }


        /// <summary>
        /// Handles the end of an overlay item on the UI thread, with no flow guard. While an ad
        /// overlay sequence is active, the next queued overlay plays if one is queued and starts.
        /// Otherwise the sequence is marked finished and its context is handed to
        /// OnAdSequenceFinished.
        /// </summary>
        private void PlaybackService_OverlayPlaybackStopped(object? sender, EventArgs e)
        {
            AppLogger.BlackBox("BLACKBOX_OVERLAY_STOPPED_EVENT | " + BuildBlackBoxStateSnapshot("overlay-stopped"));

            Dispatcher.Invoke(() =>
            {
                ReportOverlayBroadcastEnd("Kraj overlay stavke");
            if (_isAdOverlaySequenceActive)
            {
                if (_adOverlaySequenceQueue.Count > 0 && PlayNextAdOverlayFromQueue())
                    return;
                // The name and context are captured before their fields are cleared, so the
                // completion call and the status line still get them.
                var completedName = _adOverlaySequenceName;
                _isAdOverlaySequenceActive = false;
                _adOverlaySequenceName = string.Empty;
                var completedContext = _activeOverlayContext;
                _activeOverlayContext = null;
                OnAdSequenceFinished(completedContext);
                AppendStatus(LanguageManager.T("Ducking reklama završena, muzika vraćena na normalan nivo:") + " " + completedName);
                return;
            }

                // Reached when no ad overlay sequence was active, so the finished overlay was a
                // mask or jingle.
                AppendStatus(LanguageManager.T("Maska/upadica završena, muzika vraćena na normalan nivo."));
            });
        }

        /// <summary>
        /// These three predicates map the scheduler's action labels, compared ignoring case, to a
        /// playback mode, and each mode accepts two labels. Any other label, unknown ones included,
        /// falls through to the immediate clean start in SchedulerService_ItemTriggered.
        /// </summary>
        private static bool IsSchedulerActionAtScheduledTimeWithDucking(string action)
        {
            return string.Equals(action, "Odmah + ducking", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "U zadato vreme preko muzike (ducking kao maske)", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSchedulerActionAfterCurrentWithDucking(string action)
        {
            return string.Equals(action, "Čekaj kraj pesme + ducking", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "Posle pesme preko sledeće muzike (ducking kao maske)", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSchedulerActionAfterCurrentClean(string action)
        {
            return string.Equals(action, "Čekaj kraj pesme", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "Posle pesme - sama reklama", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs a scheduler item on the UI thread. It checks the license, resolves the item's audio
        /// paths, filters them when the item carries an ad context, and starts or queues them by
        /// action. The scheduler view is refreshed on every exit that does not throw.
        /// </summary>
        private void SchedulerService_ItemTriggered(object? sender, ScheduledItem item)
        {
            AppLogger.SetLastAction("Scheduler item triggered: " + item.Name);
            AppLogger.BlackBox($"BLACKBOX_SCHEDULER_TRIGGER | name={item.Name}; action={item.Action}; source={item.SourceType}; file={item.FilePath}; " + BuildBlackBoxStateSnapshot("scheduler-trigger"));
            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:start", item));
            try
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:dispatcher-enter", item));
                        if (!TryRequireRadioLicense("scheduler"))
                        {
                            RefreshScheduler();
                            return;
                        }

                        var paths = ResolveScheduledPlaybackPaths(item).ToList();
                        var adContext = BuildSchedulerAdContext(item);
                        // Only items with an ad context are filtered for air, and requireAtLeast
                        // is passed as true only when that context carries a block id.
                        if (adContext != null)
                            paths = FilterAdPathsForAir(paths, adContext, requireAtLeast: adContext.BlockId.HasValue);
                        AppLogger.Info($"CRASH_DEBUG | {CrashDebugSequenceState("SchedulerService_ItemTriggered:resolved-paths", item)}; paths={paths.Count}; values={string.Join(" | ", paths)}");
                        // An empty result, whether from resolution or from the ad filter, airs
                        // nothing and is only reported.
                        if (paths.Count == 0)
                        {
                            AppendStatus(LanguageManager.T("Scheduler nije našao izvor za emitovanje:") + " " + item.Name);
                            RefreshScheduler();
                            AppLogger.Warn("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:no-paths", item));
                            return;
                        }

                        // The checks run in this order and the first match wins: after current
                        // with ducking, now with ducking, after current clean, and anything else
                        // starts clean at once.
                        if (IsSchedulerActionAfterCurrentWithDucking(item.Action))
                        {
                            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:queue-after-current-ducking", item));
                            QueueAdOrBlockWithDuckingAfterCurrentTrack(paths, item.Name, adContext);
                        }
                        else if (IsSchedulerActionAtScheduledTimeWithDucking(item.Action))
                        {
                            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:start-now-ducking", item));
                            StartAdOrBlockWithDuckingNow(paths, item.Name, adContext);
                        }
                        else if (IsSchedulerActionAfterCurrentClean(item.Action))
                        {
                            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:queue-after-current", item));
                            QueueAdOrBlockAfterCurrentTrack(paths, item.Name, adContext);
                        }
                        else
                        {
                            AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:start-now", item));
                            StartAdOrBlockNow(paths, item.Name, adContext);
                        }

                        RefreshScheduler();
                        AppLogger.Info("CRASH_DEBUG | " + CrashDebugSequenceState("SchedulerService_ItemTriggered:ok", item));
                    }
                    catch (Exception exInner)
                    {
                        LogCrashDebugSequence("SchedulerService_ItemTriggered:dispatcher-exception", exInner, item);
                        throw;
                    }
                });
            }
            catch (Exception ex)
            {
                LogCrashDebugSequence("SchedulerService_ItemTriggered:exception", ex, item);
                throw;
            }
        }

        /// <summary>
        /// Starts a crossfade into the next list track shortly before A ends, returning true only
        /// when one started. It does nothing when track fade is off, a sequence is running or
        /// pending, the gap timer is running, or A is not playing.
        /// </summary>
        private bool TryStartAutoCrossfadeIfReady()
        {
            if (!_settings.EnableTrackFade)
                return false;

            if (_isTemporarySequenceActive || _pendingSequenceAfterTrackEnd.Count > 0 || _pendingOverlaySequenceAfterTrackEnd.Count > 0 || _nextTrackDelayTimer.IsEnabled)
                return false;

            if (!_playbackService.HasTrackA || !_playbackService.IsTrackAPlaying)
                return false;

            // The fade is clamped to 200–15000 ms, so a setting of 100 becomes 200.
            var fadeMs = Math.Clamp(_settings.CrossfadeMilliseconds, 200, 15000);
            var totalTime = _playbackService.TotalTimeA;
            var currentTime = _playbackService.CurrentTimeA;

            // Tracks no longer than the fade plus 1 s are never crossfaded; with a 5000 ms fade, a
            // 5.5 s track is skipped.
            if (totalTime <= TimeSpan.FromMilliseconds(fadeMs + 1000))
                return false;

            var remaining = totalTime - currentTime;
            // The window opens when the remaining time is at most the fade plus 125 ms. Example: a
            // 5000 ms fade on a 180 s track starts the crossfade once 174.875 s have played.
            if (remaining > TimeSpan.FromMilliseconds(fadeMs + 125))
                return false;

            if (!TryRequireRadioLicense("auto crossfade"))
                return false;

            if (!TryEnterNextTransitionGuard("auto-crossfade"))
                return false;

            try
            {
                if (_pendingSequenceAfterTrackEnd.Count > 0 || _isTemporarySequenceActive)
                    return false;

                var (nextTrack, nextSide, switchApplied) = ResolveNextProgramTrack();
                if (switchApplied)
                {
                    // A pending list switch with the Cut style is not crossfaded; the method
                    // returns false and the switch stays pending.
                    if (_air.PendingSwitch?.Style == AirSwitchStyle.Cut)
                        return false;
                }

                if (nextTrack == null || string.IsNullOrWhiteSpace(nextTrack.FilePath) || !File.Exists(nextTrack.FilePath))
                    return false;

                // The file already playing in A is never crossfaded into itself.
                if (string.Equals(nextTrack.FilePath, _currentTrackPathA, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!TryCrossfadeProgramTo(nextTrack, nextSide, switchApplied ? "Prelaz na listu " + SideName(nextSide) : "Auto crossfade", fadeMs))
                    return false;

                // The pending switch is cleared only after the crossfade has started, so a failed
                // attempt keeps it for the next try.
                if (switchApplied)
                    _air.ClearPendingSwitch();
                AppendStatus(T("Crossfade pokrenuo sledeću pesmu:") + " " + nextTrack.DisplayName);
                return true;
            }
            finally
            {
                ExitNextTransitionGuard();
            }
        }

        /// <summary>
        /// Moves program A to the next list track. An automatic request first tries the sequences
        /// queued for the end of the track. A manual request skips them and goes straight to the
        /// next list track, leaving them queued.
        /// </summary>
        private void PlayNextTrackInA(bool manualRequest)
        {
            if (!TryRequireRadioLicense(manualRequest ? "manual next" : "auto next"))
                return;

            if (!TryEnterNextTransitionGuard(manualRequest ? "manual" : "auto"))
                return;

            try
            {
                if (!manualRequest && TryStartPendingSequenceAfterTrackEnd())
                    return;

            if (!manualRequest && TryStartPendingOverlaySequenceAfterTrackEnd())
                return;

            var (nextTrack, nextSide, switchApplied) = ResolveNextProgramTrack();
            // With nothing to play, only a status line naming the list side is shown, and A is
            // left as it is.
            if (nextTrack == null)
            {
                AppendStatus(T("Nema dostupne sledeće stavke u listi") + " " + SideName(nextSide) + ".");
                return;
            }

            if (switchApplied)
                _air.ClearPendingSwitch();
            LoadTrackToA(nextTrack, autoPlay: true, allowTrackFade: true, disableSilenceTrim: false, side: nextSide);
            // Shuffle is read from the side the track came from and only chooses the status text;
            // the list-switch message takes priority over the shuffle and next messages.
            var wasShuffleCandidate = _air[nextSide].ShuffleEnabled;
            AppendStatus(switchApplied
                ? T("U etru je lista") + " " + SideName(nextSide) + ": " + nextTrack.DisplayName
                    : wasShuffleCandidate
                    ? (manualRequest ? T("Shuffle ručno izabrao sledeću stavku.") : T("Shuffle automatski izabrao sledeću stavku."))
                    : (manualRequest ? T("Ručno prebačeno na sledeću stavku.") : T("Automatski puštena sledeća stavka iz liste") + " " + SideName(nextSide) + "."));
            }
            finally
            {
                ExitNextTransitionGuard();
            }
        }

        /// <summary>
        /// Debounces moves to the next track. It refuses while a transition is running or within
        /// NextTransitionGuardWindow after the last accepted one. The time is taken at acceptance,
        /// so the window counts from the start of the previous transition, not its end. Using UTC
        /// keeps local clock changes out of the comparison.
        /// </summary>
        private bool TryEnterNextTransitionGuard(string source)
        {
            var now = DateTime.UtcNow;
            if (_nextTransitionInProgress || now - _lastNextTransitionAcceptedUtc < NextTransitionGuardWindow)
            {
                AppLogger.Info("NEXT ignorisan: zaštita od duplog okidanja (" + source + ").");
                return false;
            }

            _nextTransitionInProgress = true;
            _lastNextTransitionAcceptedUtc = now;
            AppLogger.Info("NEXT prihvaćen (" + source + ").");
            return true;
        }

        /// <summary>
        /// Clears only the running flag; the time window from the last acceptance still applies.
        /// </summary>
        private void ExitNextTransitionGuard()
        {
            _nextTransitionInProgress = false;
        }
    }
}
