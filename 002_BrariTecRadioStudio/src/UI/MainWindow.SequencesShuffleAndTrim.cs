/*
 * Routes ads, blocks and masks onto the main air deck, and manages per-list shuffle settings and
 * silence trimming. An ad or block can play at once as a temporary sequence that takes over deck
 * A. It can also wait until the current song ends, or play over the music as ducked overlays. The
 * temporary and overlay paths each keep their own queue, name and context fields, which are reset
 * when the queue runs dry. A temporary sequence saves deck A's track and position, so that
 * FinishTemporarySequence can seek back to it, continue the playlist, or hand over to a pending
 * air switch. Silence trimming collects ad, mask, block and cartwall paths as short items with
 * tighter limits, and queues eligible files for background analysis.
 */
using Microsoft.Win32;
using NAudio.Dsp;
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using WF = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using NET = System.Net;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the items right away, interrupting deck A. StartImmediateSequence saves the song's
        /// resume point before the sequence takes over.
        /// </summary>
        private void StartAdOrBlockNow(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            if (!TryRequireRadioLicense("ad/block now")) return;
            // A null or empty list only posts a status message. Nothing on deck A is stopped or
            // changed.
            if (paths == null || paths.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema stavki za emitovanje:") + " " + name);
                return;
            }
            StartImmediateSequence(paths, name, context);
        }

        /// <summary>
        /// With a song playing on deck A, the list waits in the single pending slot until the song
        /// ends. With nothing playing, it starts immediately and the playlist continues after it.
        /// </summary>
        private void QueueAdOrBlockAfterCurrentTrack(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            if (!TryRequireRadioLicense("ad/block queue")) return;
            if (paths == null || paths.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema stavki za emitovanje:") + " " + name);
                return;
            }

            if (_playbackService.HasTrackA && _playbackService.IsTrackAPlaying)
            {
                // ToList copies the caller's list. A later queued request assigns the same fields,
                // so it replaces this one instead of adding to it.
                _pendingSequenceAfterTrackEnd = paths.ToList();
                _pendingSequenceName = name;
                _pendingSequenceContext = context;
                AppendStatus($"{LanguageManager.T("Na čekanju posle kraja pesme:")} {name} ({LanguageManager.F("{0} stavki", paths.Count)})");
                AppLogger.SetLastAction("Na čekanju posle kraja pesme: " + name);
                AppLogger.Info("Na čekanju posle kraja pesme: " + name);
            }
            else
            {
                // Nothing is playing, so there is nothing to resume. Resume is off, and the
                // playlist continues once the sequence ends.
                StartTemporarySequence(paths, name, resumeOriginal: false, continuePlaylist: true, context: context);
                AppendStatus(LanguageManager.T("Nema aktivne pesme, sekvenca kreće odmah:") + " " + name);
                AppLogger.SetLastAction("Sekvenca kreće odmah: " + name);
                AppLogger.Info("Sekvenca kreće odmah: " + name);
            }
        }

        /// <summary>
        /// Plays the items over the running song with the music ducked. When no song is playing, it
        /// degrades to an ordinary immediate sequence.
        /// </summary>
        private void StartAdOrBlockWithDuckingNow(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            if (!TryRequireRadioLicense("ad/block ducking now")) return;
            if (paths == null || paths.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema stavki za emitovanje:") + " " + name);
                return;
            }

            if (!_playbackService.HasTrackA || !_playbackService.IsTrackAPlaying)
            {
                // With no music to duck there is nothing to lay the items over. StartAdOrBlockNow
                // repeats the license and empty checks itself.
                StartAdOrBlockNow(paths, name, context);
                AppendStatus(LanguageManager.T("Nema muzike u pozadini, reklama ide sama:") + " " + name);
                return;
            }

            StartAdOverlaySequence(paths, name, context);
        }

        private void QueueAdOrBlockWithDuckingAfterCurrentTrack(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            if (!TryRequireRadioLicense("ad/block ducking queue")) return;
            if (paths == null || paths.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema stavki za emitovanje:") + " " + name);
                return;
            }

            if (_playbackService.HasTrackA && _playbackService.IsTrackAPlaying)
            {
                // Unlike the non-ducking pending list, this one drops missing files when it is
                // queued. The item count in the status message therefore shows only files that
                // exist now.
                _pendingOverlaySequenceAfterTrackEnd = paths.Where(File.Exists).ToList();
                _pendingOverlaySequenceName = name;
                _pendingOverlayContext = context;
                AppendStatus($"{LanguageManager.T("Na čekanju posle kraja pesme sa ducking-om:")} {name} ({LanguageManager.F("{0} stavki", _pendingOverlaySequenceAfterTrackEnd.Count)})");
                AppLogger.SetLastAction("Na čekanju posle kraja pesme sa ducking-om: " + name);
                AppLogger.Info("Na čekanju posle kraja pesme sa ducking-om: " + name);
            }
            else
            {
                // Nothing is playing, so this goes through the immediate ducking path. That path
                // in turn falls back to a plain sequence.
                StartAdOrBlockWithDuckingNow(paths, name, context);
            }
        }

        private void StartAdOverlaySequence(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            // Clearing first means a new overlay sequence replaces any one still in progress
            // instead of appending to it.
            _adOverlaySequenceQueue.Clear();
            foreach (var path in paths.Where(File.Exists))
                _adOverlaySequenceQueue.Enqueue(path);

            if (_adOverlaySequenceQueue.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema važećih audio stavki za ducking reklamu:") + " " + name);
                return;
            }

            // The name and context must be set before the first play, because
            // PlayNextAdOverlayFromQueue reads them for reporting and counting. It also resets
            // them when no item will start.
            _isAdOverlaySequenceActive = true;
            _adOverlaySequenceName = name;
            _activeOverlayContext = context;

            // If every file fails to start, the overlay state has already been reset and no start
            // is reported.
            if (PlayNextAdOverlayFromQueue())
            {
                EngineStatusText.Text = LanguageManager.T("Reklama ducking");
                AppendStatus(LanguageManager.T("Reklama ide preko muzike sa ducking-om kao maske:") + " " + name);
                AppLogger.SetLastAction("Reklama ducking start: " + name);
                AppLogger.Info("Reklama ducking start: " + name);
            }
        }

        /// <summary>
        /// Dequeues until PlayOverlayOnMain accepts a file. Files it rejects are dropped, and the
        /// rest of the queue is left for later calls. Once the queue is exhausted it clears the
        /// active flag, name and context and returns false.
        /// </summary>
        private bool PlayNextAdOverlayFromQueue()
        {
            while (_adOverlaySequenceQueue.Count > 0)
            {
                var path = _adOverlaySequenceQueue.Dequeue();
                if (_playbackService.PlayOverlayOnMain(path, _settings.MusicVolumeDuringMaskPercent, _settings.DuckingFadeMilliseconds))
                {
                    // The sequence name labels the broadcast report. A blank name falls back to a
                    // fixed label.
                    ReportOverlayBroadcastStart("REKLAMA", path, Path.GetFileName(path), string.IsNullOrWhiteSpace(_adOverlaySequenceName) ? "Ducking reklama" : _adOverlaySequenceName, _activeOverlayContext);
                    if (_activeOverlayContext != null)
                    {
                        // PlayedCount rises for every item that starts. ??= stamps FirstPlayedAt
                        // only for the first one, so a three-item sequence ends with count 3 and
                        // the time of item one.
                        _activeOverlayContext.PlayedCount++;
                        _activeOverlayContext.FirstPlayedAt ??= DateTime.Now;
                    }
                    EngineStatusText.Text = LanguageManager.T("Reklama ducking");
                    AppendStatus(LanguageManager.T("Ducking reklama:") + " " + Path.GetFileNameWithoutExtension(path));
                    return true;
                }
            }

            _isAdOverlaySequenceActive = false;
            _adOverlaySequenceName = string.Empty;
            _activeOverlayContext = null;
            return false;
        }

        /// <summary>
        /// For the "Blok" source type (case-insensitive), FilePath holds the block's Guid, which
        /// expands into the block's full item sequence. An unparsable Guid or an unknown block
        /// yields no paths. Every other item resolves to at most one path through the scheduler
        /// service.
        /// </summary>
        private IEnumerable<string> ResolveScheduledPlaybackPaths(ScheduledItem item)
        {
            if (string.Equals(item.SourceType, "Blok", StringComparison.OrdinalIgnoreCase))
            {
                if (Guid.TryParse(item.FilePath, out var blockId))
                {
                    var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == blockId);
                    return block == null ? new List<string>() : BuildBlockSequence(block).ToList();
                }

                return Array.Empty<string>();
            }

            var path = _schedulerService.ResolvePlaybackPath(item);
            return string.IsNullOrWhiteSpace(path) ? Array.Empty<string>() : new[] { path };
        }

        private void StartImmediateSequence(IReadOnlyList<string> paths, string name, AdSequenceContext context = null)
        {
            if (paths.Count == 0) return;

            // The resume point is saved only when no temporary sequence is running. A second
            // interruption during an ad keeps the original song's position. For example, a song
            // stopped at 1:20 still resumes at 1:20, not at the time inside the first ad.
            if (!_isTemporarySequenceActive)
            {
                _resumeTrackPath = _currentTrackPathA;
                _resumeTrackPosition = _playbackService.CurrentTimeA;
                // Resume is requested only when deck A actually holds a track. An empty deck
                // leaves nothing to return to.
                _resumeOriginalTrackAfterSequence = _playbackService.HasTrackA;
                _air.ContinuationBasePath = _currentTrackPathA;
            }

            // A fresh interruption passes continuePlaylist false. It stays true only when an
            // already running sequence was set to continue the playlist, so replacing that
            // sequence keeps its continuation.
            StartTemporarySequence(paths, name, _resumeOriginalTrackAfterSequence, continuePlaylist: _isTemporarySequenceActive && _continuePlaylistAfterSequence, context: context);
            AppendStatus(LanguageManager.T("Odmah emitovanje:") + " " + name);
        }

        private void StartTemporarySequence(IReadOnlyList<string> paths, string name, bool resumeOriginal, bool continuePlaylist, AdSequenceContext context = null)
        {
            if (!TryRequireRadioLicense("temporary sequence")) return;

            // The gap timer is stopped so that a delayed next-track start cannot fire and override
            // the sequence.
            _nextTrackDelayTimer.Stop();
            // Clearing the queue makes the new sequence replace any earlier one instead of
            // extending it.
            _temporarySequenceQueue.Clear();

            foreach (var path in paths.Where(File.Exists))
                _temporarySequenceQueue.Enqueue(path);

            if (_temporarySequenceQueue.Count == 0)
            {
                AppendStatus(LanguageManager.T("Nema važećih audio stavki za:") + " " + name);
                return;
            }

            _isTemporarySequenceActive = true;
            _resumeOriginalTrackAfterSequence = resumeOriginal;
            _continuePlaylistAfterSequence = continuePlaylist;
            _activeSequenceContext = context;
            _activeSequenceName = name;

            string? loadedPath = null;
            // Tries items in order until one loads onto deck A. Failed items are discarded, and
            // the items left in the queue are played later by ContinueTemporarySequence.
            while (_temporarySequenceQueue.Count > 0)
            {
                var candidate = _temporarySequenceQueue.Dequeue();
                if (TryLoadSequenceItemToA(candidate, name))
                {
                    loadedPath = candidate;
                    break;
                }
            }

            if (loadedPath == null)
            {
                AppendStatus(LanguageManager.T("Nema važećih audio stavki za:") + " " + name);
                // When nothing loads but the original song is still playing on deck A, the
                // sequence state is just dropped. The song keeps running instead of being reloaded
                // and sought by FinishTemporarySequence.
                if (resumeOriginal && _playbackService.HasTrackA && _playbackService.IsTrackAPlaying &&
                    string.Equals(_currentTrackPathA, _resumeTrackPath, StringComparison.OrdinalIgnoreCase))
                {
                    _isTemporarySequenceActive = false;
                    _resumeOriginalTrackAfterSequence = false;
                    _resumeTrackPath = string.Empty;
                    _activeSequenceContext = null;
                    _activeSequenceName = string.Empty;
                    return;
                }
                FinishTemporarySequence();
                return;
            }

            // Sequences that continue the playlist are labelled as an ad block, and others as
            // temporary airing.
            EngineStatusText.Text = continuePlaylist ? LanguageManager.T("Reklamni blok") : LanguageManager.T("Privremeno emitovanje");
            AppendStatus($"{LanguageManager.T("Pokrenuto emitovanje:")} {name} ({Path.GetFileNameWithoutExtension(loadedPath)})");
        }

        /// <summary>
        /// Advances the active sequence to its next loadable item, and finishes the sequence when
        /// none is left. The guard helpers can refuse entry, and then the call returns without
        /// touching the queue.
        /// </summary>
        private void ContinueTemporarySequence()
        {
            if (!TryRequireRadioLicense("continue temporary sequence")) return;
            if (!TryEnterPlaybackFlowGuard(ref _continueTemporarySequenceInProgress, "ContinueTemporarySequence")) return;

            try
            {
                if (!TryMarkPlaybackFlowOnce(ref _lastContinueTemporarySequenceLoadSequence, "ContinueTemporarySequence"))
                    return;

                while (_temporarySequenceQueue.Count > 0)
                {
                    var next = _temporarySequenceQueue.Dequeue();
                    if (TryLoadSequenceItemToA(next, _activeSequenceName))
                    {
                        AppendStatus(LanguageManager.T("Nastavak bloka/reklame:") + " " + Path.GetFileNameWithoutExtension(next));
                        return;
                    }
                }

                FinishTemporarySequence();
            }
            finally
            {
                // Releasing the guard in finally keeps it from staying set if loading or finishing
                // throws.
                ExitPlaybackFlowGuard(ref _continueTemporarySequenceInProgress);
            }
        }

        /// <summary>
        /// Closes the sequence and chooses what plays next. The order is a pending air switch
        /// first, then resuming the interrupted song, then continuing the playlist, and otherwise
        /// going idle.
        /// </summary>
        private void FinishTemporarySequence()
        {
            _isTemporarySequenceActive = false;
            // The context is captured before the fields are cleared, so OnAdSequenceFinished
            // receives the context of the sequence that just ended.
            var endedContext = _activeSequenceContext;
            _activeSequenceContext = null;
            _activeSequenceName = string.Empty;
            OnAdSequenceFinished(endedContext);

            // A pending air switch comes before resuming or continuing. Resume and continuation
            // are cleared first, so if the switch is taken, neither of them runs later; if it is
            // not taken, they are restored.
            if (_air.PendingSwitch != null)
            {
                var savedResume = _resumeOriginalTrackAfterSequence;
                var savedResumePath = _resumeTrackPath;
                var savedContinue = _continuePlaylistAfterSequence;
                _resumeOriginalTrackAfterSequence = false;
                _resumeTrackPath = string.Empty;
                _continuePlaylistAfterSequence = false;
                if (TryTakePendingAirSwitchAfterSequence()) return;
                _resumeOriginalTrackAfterSequence = savedResume;
                _resumeTrackPath = savedResumePath;
                _continuePlaylistAfterSequence = savedContinue;
            }

            // Resuming needs the flag, a non-blank path and a file that still exists. If the file
            // is gone, control falls through to playlist continuation or idle.
            if (_resumeOriginalTrackAfterSequence && !string.IsNullOrWhiteSpace(_resumeTrackPath) && File.Exists(_resumeTrackPath))
            {
                var resumePath = _resumeTrackPath;
                var resumePosition = _resumeTrackPosition;

                // The flag and path are cleared before loading, so a later finish cannot resume
                // the same song twice.
                _resumeOriginalTrackAfterSequence = false;
                _resumeTrackPath = string.Empty;

                var resumeTrack = new PlaylistTrack(resumePath);
                // autoPlay is false so the seek happens before playback. Otherwise the song would
                // play briefly from the start before jumping.
                LoadTrackToA(resumeTrack, autoPlay: false);
                _playbackService.SeekA(resumePosition);
                _playbackService.PlayA();
                SendProgramMetadata(resumeTrack);
                ReportMainBroadcastStart(resumeTrack, "Nastavak programa posle reklamnog prekida");
                EngineStatusText.Text = LanguageManager.T("Nastavak programa");
                AppendStatus(LanguageManager.T("Završen reklamni prekid, pesma nastavljena od mesta pauze."));
                AppLogger.Info("Privremena sekvenca završena, vraćena pesma.");
                return;
            }

            if (_continuePlaylistAfterSequence)
            {
                _continuePlaylistAfterSequence = false;
                // The current path is set back to the continuation base saved when the sequence
                // began, so the next-track step works from that point and not from the last
                // sequence item.
                _currentTrackPathA = _air.ContinuationBasePath;
                _nextTrackDelayTimer.Stop();

                // A gap of zero or less plays the next item at once. A positive gap goes through
                // the timer with a 25 ms floor: a 10 ms gap waits 25 ms, and an 800 ms gap waits
                // 800 ms.
                if (_settings.TrackGapMilliseconds <= 0)
                    SafeUiAction(() => PlayNextTrackInA(manualRequest: false), "Greška pri automatskom puštanju sledeće stavke");
                else
                {
                    _nextTrackDelayTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(25, _settings.TrackGapMilliseconds));
                    _nextTrackDelayTimer.Start();
                }
                AppendStatus(T("Blok završen, nastavlja lista") + " " + SideName(_air.AirSide) + ".");
                AppLogger.Info("Blok završen, nastavlja lista " + SideName(_air.AirSide) + ".");
                return;
            }

            // Neither resume nor continuation applied, so the deck is left idle.
            EngineStatusText.Text = LanguageManager.T("Spreman");
            AppLogger.Info("Privremena sekvenca završena.");
        }

        /// <summary>
        /// Plays one mask file over the music at the mask ducking volume. No queue or sequence
        /// state is involved, and a missing file or a refused overlay does nothing.
        /// </summary>
        private void PlayMaskOverlay(string path, string displayName)
        {
            if (!TryRequireRadioLicense("mask overlay")) return;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            if (_playbackService.PlayOverlayOnMain(path, _settings.MusicVolumeDuringMaskPercent, _settings.DuckingFadeMilliseconds))
            {
                EngineStatusText.Text = LanguageManager.T("Maska / upadica");
                AppendStatus(LanguageManager.T("Maska ide preko muzike:") + " " + displayName);
                AppLogger.SetLastAction("Maska start: " + displayName);
                AppLogger.Info("Maska start: " + displayName);
                ReportOverlayBroadcastStart("MASKA", path, displayName, "Maska/upadica preko muzike", null);
            }
        }


        // --------------------
        // Shuffle manual mode
        // --------------------

        private bool IsShuffleEnabled(AirSide side) =>
            side == AirSide.B ? _settings.ShuffleBEnabled : _settings.ShuffleAEnabled;

        /// <summary>
        /// Side B has its own cooldown setting, and every other side uses the A setting. Negative
        /// stored values read as 0.
        /// </summary>
        private int ShuffleCooldown(AirSide side) =>
            Math.Max(0, side == AirSide.B ? _settings.ShuffleBArtistCooldownTracks : _settings.ShuffleArtistCooldownTracks);

        /// <summary>
        /// Flips the side's shuffle flag in settings, then pushes the change to the controller and
        /// redraws the buttons. The status message reads the cooldown after the update.
        /// </summary>
        private void ToggleShuffleMode(AirSide side)
        {
            var next = !IsShuffleEnabled(side);
            UpdateSettings(s =>
            {
                if (side == AirSide.B) s.ShuffleBEnabled = next;
                else s.ShuffleAEnabled = next;
            });

            // Play history is reset only when shuffle is switched off. Turning it back on starts
            // with an empty history.
            if (!next)
                _air[side].Shuffle.ResetHistory();

            // The side's lock is cleared in both directions of the toggle.
            _air.ClearLock(side);
            ApplyShuffleSettingsToController();
            UpdateShuffleUiState();
            AppendStatus(next
                ? $"{T("Shuffle uključen za listu")} {SideName(side)} · {T("isti izvođač posle")} {ShuffleCooldown(side)} {T("pesama")}"
                : $"{T("Shuffle isključen za listu")} {SideName(side)}");
        }

        /// <summary>
        /// Asks for a new artist cooldown in a dialog. Cancelling changes nothing. Input is
        /// trimmed, so " 3 " saves 3. Zero is accepted, and non-numbers or negatives only show a
        /// notice.
        /// </summary>
        private void EditShuffleCooldown(AirSide side)
        {
            var dialog = new TextInputDialog(
                T("Shuffle podešavanje") + " · " + T("Lista") + " " + SideName(side),
                T("Isti izvođač može ponovo tek posle X pesama:"),
                ShuffleCooldown(side).ToString());
            dialog.Owner = this;
            if (!dialog.ShowDialog().GetValueOrDefault()) return;

            if (!int.TryParse(dialog.InputText?.Trim(), out var value) || value < 0)
            {
                OasDialog.Show(this, T("Unesi ceo broj 0 ili veći."), T("Shuffle podešavanje"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateSettings(s =>
            {
                if (side == AirSide.B) s.ShuffleBArtistCooldownTracks = value;
                else s.ShuffleArtistCooldownTracks = value;
            });

            _air.ClearLock(side);
            ApplyShuffleSettingsToController();
            UpdateShuffleUiState();
            AppendStatus($"{T("Shuffle podešen za listu")} {SideName(side)}: {T("isti izvođač posle")} {value} {T("pesama")}");
        }

        private void ShuffleModeA_Click(object sender, RoutedEventArgs e) => ToggleShuffleMode(AirSide.A);
        private void ShuffleModeB_Click(object sender, RoutedEventArgs e) => ToggleShuffleMode(AirSide.B);
        private void ShuffleSettingsA_Click(object sender, RoutedEventArgs e) => EditShuffleCooldown(AirSide.A);
        private void ShuffleSettingsB_Click(object sender, RoutedEventArgs e) => EditShuffleCooldown(AirSide.B);

        /// <summary>
        /// Refreshes the badges and buttons of both sides from the current settings.
        /// </summary>
        private void UpdateShuffleUiState()
        {
            UpdateShuffleBadge(AirSide.A, ShuffleABadge, ShuffleABadgeText);
            UpdateShuffleBadge(AirSide.B, ShuffleBBadge, ShuffleBBadgeText);
            UpdateShuffleButton(AirSide.A, ShuffleAButton, ShuffleAButtonText, ShuffleAButtonGlyph);
            UpdateShuffleButton(AirSide.B, ShuffleBButton, ShuffleBButtonText, ShuffleBButtonGlyph);
        }

        /// <summary>
        /// The badge is always collapsed, though its text is still kept current, for example
        /// "SHUFFLE · 3".
        /// </summary>
        private void UpdateShuffleBadge(AirSide side, FrameworkElement badge, TextBlock text)
        {
            if (badge == null || text == null) return;
            badge.Visibility = Visibility.Collapsed;
            text.Text = $"{T("Shuffle").ToUpper(DisplayCulture())} · {ShuffleCooldown(side)}";
        }

        /// <summary>
        /// Colours come from window resources: "Time" brushes when enabled, neutral ones when off.
        /// The label shows the cooldown only when enabled, for example "Shuffle · 3".
        /// </summary>
        private void UpdateShuffleButton(AirSide side, Button button, TextBlock text, TextBlock glyph)
        {
            if (button == null || text == null || glyph == null) return;
            var enabled = IsShuffleEnabled(side);
            var color = (Brush)FindResource(enabled ? "Time" : "Text");
            var border = (Brush)FindResource(enabled ? "Time" : "BorderStrong");
            var background = (Brush)FindResource(enabled ? "Tint.Time" : "Surface2");

            button.BorderBrush = border;
            button.Background = background;
            text.Foreground = color;
            glyph.Foreground = color;
            text.Text = enabled ? $"{T("Shuffle")} · {ShuffleCooldown(side)}" : T("Shuffle");
            button.ToolTip = enabled
                ? $"{T("Shuffle režim: isti izvođač tek posle")} {ShuffleCooldown(side)} {T("pesama")}. {T("Klik: isključi. Desni klik: razmak izvođača.")}"
                : $"{T("Shuffle je isključen za listu")} {SideName(side)}. {T("Klik: uključi. Desni klik: razmak izvođača.")}";
        }

        private void MigrateSilenceTrimSettings()
        {
            // Runs only when the relative threshold is 0 or less. Existing positive settings,
            // including the start and end limits, are left untouched.
            if (_settings.SilenceTrimRelativeDb > 0) return;

            UpdateSettings(s =>
            {
                s.SilenceTrimRelativeDb = 30;
                s.SilenceTrimStartMaxMs = 5000;
                s.SilenceTrimEndMaxMs = 12000;
            });
            AppLogger.Info("SILENCE_TRIM | podešavanja postavljena: prag 30 dB ispod proseka pesme, početak max 5 s, kraj max 12 s");
        }

        /// <summary>
        /// Hooks this window's resolver into playback and disposes the analyzer when the window
        /// closes.
        /// </summary>
        private void InitializeSilenceTrim()
        {
            _playbackService.SilenceTrimProvider = ResolveSilenceTrim;
            Closed += (_, _) => _silenceTrim.Dispose();
        }

        private void ApplySilenceTrimSettings()
        {
            // A non-positive setting falls back to 30 dB, and the result is clamped to 10–50. For
            // example, 60 becomes 50 and 5 becomes 10.
            _silenceTrim.RelativeDb = Math.Clamp(_settings.SilenceTrimRelativeDb <= 0 ? 30 : _settings.SilenceTrimRelativeDb, 10, 50);
        }

        /// <summary>
        /// Called by playback for each file. Returns null, meaning no trim, when the file is
        /// ineligible or has no analysis result. The short-item set is rebuilt on every call.
        /// </summary>
        private (TimeSpan Start, TimeSpan End)? ResolveSilenceTrim(string path)
        {
            var shortItems = BuildShortItemPaths();
            if (!IsSilenceTrimEligible(path, shortItems)) return null;
            if (_silenceTrim.TryGet(path) is not { } raw) return null;

            var isShort = shortItems.Contains(NormalizeTrimPath(path));
            // Negative limits from settings are treated as 0.
            var start = TimeSpan.FromMilliseconds(Math.Max(0, _settings.SilenceTrimStartMaxMs));
            var end = TimeSpan.FromMilliseconds(Math.Max(0, _settings.SilenceTrimEndMaxMs));
            // Short items are capped at ShortItemTrimMax. With an end limit of 12000 ms, a short
            // item gets the smaller of 12 s and that cap.
            if (isShort) { start = start < ShortItemTrimMax ? start : ShortItemTrimMax; end = end < ShortItemTrimMax ? end : ShortItemTrimMax; }
            // The last argument is 1.0 for short items and 30.0 for all others.
            return SilenceDetector.Limit(raw, TimeSpan.FromSeconds(raw.TotalSeconds), start, end, isShort ? 1.0 : 30.0);
        }

        /// <summary>
        /// Convenience overload that builds the short-item set itself.
        /// </summary>
        private bool IsSilenceTrimEligible(string path)
        {
            return IsSilenceTrimEligible(path, BuildShortItemPaths());
        }

        /// <summary>
        /// Blank paths and time announcements are never trimmed, even when listed as short items.
        /// Short items are always eligible. Other files need to be in list A or B unless
        /// checkInLists is false, and then any remaining file qualifies.
        /// </summary>
        private bool IsSilenceTrimEligible(string path, HashSet<string> shortItems, bool checkInLists = true)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (IsTimeAnnouncement(path, Path.GetFileName(path), string.Empty)) return false;
            if (shortItems.Contains(NormalizeTrimPath(path))) return true;
            return !checkInLists || _air.Contains(AirSide.A, path) || _air.Contains(AirSide.B, path);
        }

        /// <summary>
        /// Collects ad and mask tracks, block intros and items, and cartwall pads that have a file.
        /// Paths are normalized and compared case-insensitively.
        /// </summary>
        private HashSet<string> BuildShortItemPaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var track in _adsService.Tracks) paths.Add(NormalizeTrimPath(track.FilePath));
            foreach (var track in _maskService.Tracks) paths.Add(NormalizeTrimPath(track.FilePath));
            foreach (var block in _adBlockService.Blocks)
            {
                if (!string.IsNullOrWhiteSpace(block.IntroFilePath)) paths.Add(NormalizeTrimPath(block.IntroFilePath));
                foreach (var item in block.TrackPaths ?? new List<string>()) paths.Add(NormalizeTrimPath(item));
            }
            foreach (var pad in _cartwallService.Pads.Where(p => p.HasFile)) paths.Add(NormalizeTrimPath(pad.FilePath));
            return paths;
        }

        /// <summary>
        /// Produces a full path without trailing separators, so "C:\Ads\" and "C:\Ads" match in the
        /// set. If GetFullPath throws, the trimmed input is used instead.
        /// </summary>
        private static string NormalizeTrimPath(string path)
        {
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return path.Trim(); }
        }

        private void QueueSilenceTrimAnalysis()
        {
            // Nothing is queued while silence trimming is disabled in settings.
            if (!_settings.EnableSilenceTrim) return;
            var shortItems = BuildShortItemPaths();
            // Both playlists are added directly, so the list-membership check is skipped with
            // false. Blank block intro paths are then dropped by the eligibility check.
            var paths = _adsService.Tracks.Select(t => t.FilePath)
                .Concat(_adBlockService.Blocks.SelectMany(b => (b.TrackPaths ?? new List<string>()).Append(b.IntroFilePath ?? string.Empty)))
                .Concat(_cartwallService.Pads.Where(p => p.HasFile).Select(p => p.FilePath))
                .Concat(_maskService.Tracks.Select(t => t.FilePath))
                .Concat(_playlistAService.Tracks.Concat(_playlistBService.Tracks).Select(t => t.FilePath))
                .Where(p => IsSilenceTrimEligible(p, shortItems, false))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _silenceTrim.Enqueue(paths, false);
        }
    }
}
