/*
 * Refreshes the studio's status displays: the on-air centre panel, the top bar date and processor
 * badge, the status bar counters and system figures, the playlist row highlights and a clock of
 * the current hour. It also handles the list-switch button, the hold-to-stop button and the
 * automatic time announcement. The update methods read state from the playback service, the air
 * controller, the settings and the list services, and write it into named controls. Many of them
 * compare the current value with the new one and assign only when they differ. The stop-hold flow
 * is spread over several methods: mouse down records a start time, UpdateStopHold must be called
 * repeatedly to grow the meter and stop at StopHoldDuration, and release, leave or cancel reset
 * it.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Window = System.Windows.Window;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the deck's waveform from the left up to the given fraction of its width and puts
        /// the knob at the fill's right edge.
        /// </summary>
        private void SetWaveProgress(AirSide side, double ratio)
        {
            // Negativan ratio znači „skriven“.
            DeckView deck = Deck(side);
            bool visible = ratio >= 0;

            SetVisible(deck.WaveFill, visible);
            SetVisible(deck.WaveKnob, visible);
            if (!visible)
            {
                return;
            }

            // For example, a wave 400 px wide at ratio 0.25 gives a 100 px fill and a knob margin
            // of 99; at ratio 0 the Math.Max keeps the margin at 0 instead of -1.
            double width = deck.Wave.ActualWidth * ratio;
            deck.WaveFill.Width = width;
            deck.WaveKnob.Margin = new Thickness(Math.Max(0, width - 1), 0, 0, 0);
        }

        /// <summary>
        /// Derives the centre panel from whether track A is loaded and playing: playing shows
        /// BRARITEC, loaded but stopped shows PAUZA, and nothing loaded shows OFF AIR. It then
        /// fills in the title, source and pending-switch line, syncs the switch-mode radio buttons
        /// with the settings and refreshes the switch button.
        /// </summary>
        private void UpdateBrariTecCenter()
        {
            bool hasA = _playbackService.HasTrackA;
            bool playing = _playbackService.IsTrackAPlaying;
            SetText(BrariTecHeaderText, playing ? "BRARITEC" : hasA ? T("PAUZA") : "OFF AIR");
            SetForeground(BrariTecHeaderText, playing ? "OnFill" : "Warn");

            Brush brariTecStateBrush = ThemeBrush(playing ? "BrariTec" : "Text3");
            // Assigns only when a different brush instance is set, so repeated refreshes do not
            // reassign the same value.
            if (!ReferenceEquals(BrariTecIcon.Stroke, brariTecStateBrush))
            {
                BrariTecIcon.Stroke = brariTecStateBrush;
            }

            Brush panelBorderBrush = ThemeBrush(playing ? "BrariTecFill" : "Border");
            if (!ReferenceEquals(BrariTecPanel.BorderBrush, panelBorderBrush))
            {
                BrariTecPanel.BorderBrush = panelBorderBrush;
            }

            double glowOpacity = playing ? 0.85 : 0.0;
            // Both glows are set together, and only the panel glow is checked, so the tab glow is
            // expected to stay in step with it.
            if (BrariTecGlow.Opacity != glowOpacity)
            {
                BrariTecGlow.Opacity = glowOpacity;
                BrariTecTabGlow.Opacity = glowOpacity;
            }

            SetText(BrariTecTitleText, hasA ? TrackDisplayName.From(NowPlayingA.Text).Combined : T("Nema programa"));
            string sourceText;
            if (!hasA)
            {
                sourceText = "—";
            }
            else if (_isTemporarySequenceActive)
            {
                sourceText = T("REKLAME / SEKVENCA");
            }
            else
            {
                // A running temporary sequence takes precedence over the item type. Otherwise the
                // type key of the current path picks ads, time or, for anything else, the list
                // name of the current air side.
                sourceText = ItemTypeKey(_currentTrackPathA) switch
                {
                    "REKLAMA" => T("REKLAMA"),
                    "VREME" => T("TAČNO VREME"),
                    _ => T("LISTA") + " " + SideName(_air.AirSide),
                };
            }

            SetText(BrariTecSourceText, T("IZVOR") + ": " + sourceText);
            PendingAirSwitch pendingChange = _air.PendingSwitch;
            SetVisible(PendingInfoPanel, pendingChange != null);
            if (pendingChange != null)
            {
                // The track part is added only when the pending switch names a track, and it shows
                // only the file name.
                string pendingTrackSuffix = string.IsNullOrWhiteSpace(pendingChange.TrackPath)
                    ? string.Empty
                    : " · " + TrackDisplayName.From(Path.GetFileName(pendingChange.TrackPath)).Combined;
                SetText(PendingInfoText,
                    $"{T("Prelaz na listu")} {SideName(pendingChange.Target)} · {SwitchDescription(pendingChange.Timing, pendingChange.Style)}{pendingTrackSuffix}");
            }

            // Each radio pair is rewritten only when it disagrees with the settings. Both buttons
            // of the pair are set so the pair always mirrors the stored choice, even if the
            // setting changed elsewhere.
            if (SwitchAfterCurrentRadio.IsChecked != _settings.AirSwitchAfterCurrent)
            {
                SwitchAfterCurrentRadio.IsChecked = _settings.AirSwitchAfterCurrent;
                SwitchNowRadio.IsChecked = !_settings.AirSwitchAfterCurrent;
            }

            if (SwitchFadeRadio.IsChecked != _settings.AirSwitchFade)
            {
                SwitchFadeRadio.IsChecked = _settings.AirSwitchFade;
                SwitchCutRadio.IsChecked = !_settings.AirSwitchFade;
            }

            // Stopping is offered only while a track is loaded on A.
            StopBroadcastButton.IsEnabled = hasA;
            UpdateAirSwitchButton();
        }

        // Klik na dugme prelaza: ako prelaz već čeka, klik ga otkazuje; inače se traži prelaz na drugu listu.
        private void AirSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_air.PendingSwitch != null)
            {
                CancelPendingAirSwitch();
                return;
            }

            // The switch always targets the side that is not on air. Errors are reported through
            // SafeUiAction with a message naming that side.
            AirSide target = AirListController.Other(_air.AirSide);
            SafeUiAction(() => RequestAirSwitch(target), T("Greška pri prelazu na listu") + " " + SideName(target));
        }

        // Dugme pokazuje stanje: OTKAŽI PRELAZ dok prelaz čeka, inače NA LISTU sa drugom listom.
        private void UpdateAirSwitchButton()
        {
            PendingAirSwitch pending = _air.PendingSwitch;
            if (pending != null)
            {
                SetText(AirSwitchText, T("OTKAŽI PRELAZ"));
                SetText(AirSwitchGlyph, "\uE711");
                AirSwitchButton.ToolTip = $"{T("Prelaz na listu")} {SideName(pending.Target)} {T("čeka")} ({SwitchDescription(pending.Timing, pending.Style)}). {T("Klik ga otkazuje.")}";
                return;
            }

            AirSide other = AirListController.Other(_air.AirSide);
            SetText(AirSwitchText, T("NA LISTU") + " " + SideName(other));
            SetText(AirSwitchGlyph, "\uE8AB");
            // With no switch waiting, the tooltip describes what a click would do, using the
            // currently preferred timing and style.
            AirSwitchButton.ToolTip = $"{T("Etar prelazi na listu")} {SideName(other)}: {SwitchDescription(PreferredSwitchTiming, PreferredSwitchStyle)}. {T("Način se bira iznad (POSLE PESME/ODMAH, FADE/CUT).")}";
        }

        // STOP EMITOVANJE: dugme se drži pritisnuto dok se merač ne napuni.
        private void StopBroadcast_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press as handled keeps the button from processing an ordinary click. A
            // stop can then come only from a completed hold or a confirmed key press.
            e.Handled = true;
            if (!_playbackService.HasTrackA)
            {
                return;
            }

            // Capturing the mouse keeps the release and movement routed to the button even when
            // the pointer leaves it during the hold.
            _stopHoldStartedUtc = DateTime.UtcNow;
            StopBroadcastButton.CaptureMouse();
            SetText(StopBroadcastText, T("DRŽI ZA STOP…"));
        }

        // Otpuštanje pre isteka merača: STOP se ne izvršava.
        private void StopBroadcast_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The start time is still set only when the release came before the meter filled. A
            // completed hold has already cleared it, so no warning appears then.
            if (_stopHoldStartedUtc != null)
            {
                AppendStatus(T("STOP nije izvršen: dugme treba držati pritisnuto."));
            }

            CancelStopHold();
        }

        /// <summary>
        /// While the mouse is captured, leaving the button does not cancel the hold; the release or
        /// UpdateStopHold ends it.
        /// </summary>
        private void StopBroadcast_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!StopBroadcastButton.IsMouseCaptured)
            {
                CancelStopHold();
            }
        }

        // Enter/razmak dok dugme ima fokus: zaustavljanje traži potvrdu.
        private void StopBroadcast_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys are left unhandled so normal keyboard behaviour continues.
            if (e.Key != Key.Space && e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            if (!_playbackService.HasTrackA)
            {
                return;
            }

            // The dialog defaults to No, so pressing Enter again does not confirm by accident.
            if (OasDialog.Show(this,
                    T("Zaustaviti program u etru? Stream ostaje povezan, ali bez programa."), "BrariTec Studio", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                ExecuteProgramStop();
            }
        }

        /// <summary>
        /// Clears the hold start, releases capture, empties the meter and restores the label. With
        /// no hold in progress it only resets the visuals.
        /// </summary>
        private void CancelStopHold()
        {
            _stopHoldStartedUtc = null;
            if (StopBroadcastButton.IsMouseCaptured)
            {
                StopBroadcastButton.ReleaseMouseCapture();
            }

            StopHoldFill.Width = 0;
            SetText(StopBroadcastText, T("STOP EMITOVANJE"));
        }

        /// <summary>
        /// Grows the meter in proportion to how long the button has been held and triggers the stop
        /// once the full duration has passed.
        /// </summary>
        private void UpdateStopHold()
        {
            if (_stopHoldStartedUtc is not { } startedUtc)
            {
                return;
            }

            // Polls the real button state, so a release that never reached the button still
            // cancels the hold.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                CancelStopHold();
                return;
            }

            // For a hold duration D, holding for D/2 gives a ratio of 0.5 and fills half the
            // button. The clamp keeps the ratio within 0 to 1 even if a poll comes late.
            double ratio = Math.Clamp((DateTime.UtcNow - startedUtc).TotalMilliseconds / StopHoldDuration.TotalMilliseconds, 0, 1);
            StopHoldFill.Width = StopBroadcastButton.ActualWidth * ratio;
            if (ratio >= 1)
            {
                // The hold is cleared before stopping so the next poll does not see a full meter
                // and stop again.
                CancelStopHold();
                ExecuteProgramStop();
            }
        }

        /// <summary>
        /// Both stop paths, the completed hold and the confirmed key press, end here. Any waiting
        /// list switch is cancelled first so it cannot start new material after the stop. The stop
        /// itself reuses the deck A stop handler.
        /// </summary>
        private void ExecuteProgramStop()
        {
            AppLogger.Info("STOP EMITOVANJE potvrđen (zaštićeno dugme).");
            CancelPendingAirSwitch();
            StopA_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Refreshes the localized date, the processor state shown in three places, and the station
        /// name.
        /// </summary>
        private void UpdateTopBar()
        {
            DateTime now = DateTime.Now;
            CultureInfo culture = DisplayCulture();
            string dayText = now.ToString(DisplayDateFormat(), culture);
            // The empty check avoids indexing into an empty string. Cultures such as sr-Latn-RS,
            // it-IT and ru-RU write day names in lower case, which is why the first letter is
            // raised.
            SetText(DateText, dayText.Length > 0 ? char.ToUpper(dayText[0], culture) + dayText[1..] : dayText); // dan u nedelji počinje velikim slovom

            // Bypass is shown with the Warn colour and active processing with Ready, across the
            // state text, tile glyph and badge.
            bool bypass = _playbackService.MasterProcessor.State.GlobalBypass;
            string stateText = bypass ? "BYPASS" : T("AKTIVAN");
            string stateKey = bypass ? "Warn" : "Ready";
            SetText(ProcessorStateText, stateText);
            SetForeground(ProcessorStateText, stateKey);
            SetForeground(ProcessorTileGlyph, stateKey);
            SetText(ProcessorBadgeText, stateText);
            SetForeground(ProcessorBadgeText, stateKey);
            Brush processorBrush = ThemeBrush(stateKey);
            if (!ReferenceEquals(ProcessorBadge.BorderBrush, processorBrush))
            {
                ProcessorBadge.BorderBrush = processorBrush;
            }

            ProcessorTile.ToolTip = bypass
                ? T("Audio procesor je u bypass-u: program ide bez obrade. Klik: otvori procesor.")
                : T("Audio procesor obrađuje program (glavni izlaz i stream). Klik: otvori procesor.");

            // The footer always shows the name, or nothing when it is null. The header title is
            // replaced only when the name is not blank, so otherwise it keeps its previous text.
            SetText(StationFooterText, _settings.RadioName ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(_settings.RadioName))
            {
                SetText(HeaderTitleText, _settings.RadioName);
            }
        }

        /// <summary>
        /// Picks a long date pattern per UI language; any other code, including Serbian, uses the
        /// last pattern. Text in single quotes is printed literally.
        /// </summary>
        private static string DisplayDateFormat()
        {
            return LanguageManager.GetLanguageCode(LanguageManager.CurrentLanguage) switch
            {
                "en" => "dddd, d MMMM yyyy",
                "de" => "dddd, d. MMMM yyyy",
                "it" => "dddd d MMMM yyyy",
                "pt" => "dddd, d 'de' MMMM 'de' yyyy",
                "ru" => "dddd, d MMMM yyyy 'г.'",
                _ => "dddd, d. MMMM yyyy.",
            };
        }

        /// <summary>
        /// Maps the UI language to a specific culture so month and day names match the language. If
        /// that culture cannot be loaded, the current culture is used instead.
        /// </summary>
        private static CultureInfo DisplayCulture()
        {
            string code = LanguageManager.GetLanguageCode(LanguageManager.CurrentLanguage);
            string name = code switch
            {
                "en" => "en-GB", // dan pre meseca
                "de" => "de-DE",
                "it" => "it-IT",
                "pt" => "pt-PT",
                "ru" => "ru-RU",
                _ => "sr-Latn-RS",
            };
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// The display labels copy the hidden count texts with the pipe separators replaced by
        /// middle dots. The status line sums up the item counts of every list service.
        /// </summary>
        private void UpdateCounters()
        {
            SetText(CountTextADisplay, CountTextA.Text.Replace(" | ", " · "));
            SetText(CountTextBDisplay, CountTextB.Text.Replace(" | ", " · "));
            SetText(StatusCountersText, $"A {_playlistAService.Count} · B {_playlistBService.Count} · {T("Maske")} {_maskService.Count} · {T("Reklame")} {_adsService.Count} · {T("Biblioteka")} {_libraryService.Count}");
        }

        // Donja traka: CPU/RAM procesa + slobodno na disku podataka + sledeći zakazani posao. CPU = koliko je ovaj proces potrošio od prethodnog uzorka.
        private void UpdateStatusBarSystem()
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                DateTime nowUtc = DateTime.UtcNow;
                TimeSpan cpuTotal = process.TotalProcessorTime;

                // The first call finds the MinValue sentinel and only records a baseline, so CPU
                // appears from the second sample on. The divisor is wall time multiplied by the
                // core count. For example, 1000 ms on 4 cores gives 4000 ms of capacity, and 500
                // ms of process CPU in that time shows 12.5 %.
                if (_cpuLastSampleUtc != DateTime.MinValue)
                {
                    double elapsedMs = (nowUtc - _cpuLastSampleUtc).TotalMilliseconds * Environment.ProcessorCount;
                    double cpu = elapsedMs > 0 ? (cpuTotal - _cpuLastTotal).TotalMilliseconds / elapsedMs * 100.0 : 0;
                    SetText(CpuText, $"CPU: {Math.Clamp(cpu, 0, 100):0} %");
                }
                _cpuLastTotal = cpuTotal;
                _cpuLastSampleUtc = nowUtc;

                // 1048576 bytes per MiB; the disk figure below divides by 1073741824, bytes per
                // GiB.
                SetText(RamText, $"RAM: {process.WorkingSet64 / 1048576.0:0} MB");

                // Disk se proverava na svakih 60 tikova, ne na svaki.
                if (_studioSlowTickCount % 60 == 1)
                {
                    string? root = Path.GetPathRoot(AppPaths.DataDirectory);
                    if (!string.IsNullOrEmpty(root))
                    {
                        DriveInfo drive = new DriveInfo(root);
                        SetText(DiskText, $"Disk: {drive.AvailableFreeSpace / 1073741824.0:0} GB {T("slobodno")}");
                    }
                }
            }
            catch
            {
            }

            DateTime now = DateTime.Now;
            // Takes the earliest upcoming run over all items. When none has a next run,
            // DefaultIfEmpty yields default(DateTime), which the text below treats as nothing
            // scheduled.
            DateTime next = _schedulerService.Items.Select(item => SchedulerPreviewHelper.CalculateNextRunAt(item, now))
                .Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty().Min();

            // There are three outcomes: no items, items but nothing upcoming, or the time of the
            // next run.
            SetText(SchedulerStatusText, _schedulerService.Items.Count == 0
                ? T("Scheduler") + ": " + T("nema stavki")
                : next == default
                    ? $"{T("Scheduler")}: {_schedulerService.Items.Count} · {T("nema zakazanog")}"
                    : $"{T("Scheduler")}: {T("AKTIVAN")} · {T("sledeće")} {next:HH:mm}");
        }

        private void UpdatePlaylistRowStates()
        {
            UpdateListRowStates(AirSide.A);
            UpdateListRowStates(AirSide.B);
        }

        // Stanja redova: u etru (BrariTec/Paused), sledeća (Next), odsvirana (Played) i spremna na listi van etra (Ready).
        private void UpdateListRowStates(AirSide side)
        {
            // Rows are marked only when the list box is bound to PlaylistListRow objects;
            // otherwise nothing changes.
            if (ListBoxFor(side).ItemsSource is not IEnumerable<PlaylistListRow> rows)
            {
                return;
            }

            IReadOnlyList<PlaylistTrack> tracks = ListService(side).Tracks;
            // Only the side on air gets on-air, next and played states; the other side can get
            // only Ready.
            bool brariTec = side == _air.AirSide;

            string brariTecPath = _currentTrackPathA ?? string.Empty;
            // Position of the braritec track in its list, or -1. "Played" rows are marked only when
            // it is found.
            int brariTecIndex = brariTec ? IndexOfTrack(tracks, brariTecPath) : -1;
            (PlaylistTrack? programTrack, AirSide programSide, bool _) = brariTec ? ResolveNextProgramTrack() : (null, side, false);
            // Up-next is marked only when the resolved next program track comes from this same
            // side.
            string upNextPath = brariTec && programTrack != null && programSide == side ? programTrack!.FilePath : string.Empty;
            // In shuffle mode, list position says nothing about what has played, so Played marking
            // is turned off.
            bool shuffle = brariTec && IsShuffleEnabled(side);
            string readyPath = brariTec ? string.Empty : _readyPath[side];

            bool hasTrack = _playbackService.HasTrackA;
            bool isPlaying = _playbackService.IsTrackAPlaying;
            foreach (PlaylistListRow row in rows)
            {
                string state = string.Empty;
                // The checks are in priority order and the first match wins. The on-air row shows
                // BrariTec while playing, Paused when loaded but stopped, and nothing when no
                // track is loaded.
                if (brariTec && brariTecIndex >= 0 && string.Equals(row.FilePath, brariTecPath, StringComparison.OrdinalIgnoreCase))
                {
                    state = isPlaying ? "BrariTec" : (hasTrack ? "Paused" : string.Empty);
                }
                else if (brariTec && hasTrack && string.Equals(row.FilePath, upNextPath, StringComparison.OrdinalIgnoreCase))
                {
                    state = "Next";
                }
                else if (brariTec && !shuffle && brariTecIndex >= 0 && int.TryParse(row.NumberText, out int number) && number - 1 < brariTecIndex)
                {
                    state = "Played";
                }
                else if (!brariTec && !string.IsNullOrEmpty(readyPath) && string.Equals(row.FilePath, readyPath, StringComparison.OrdinalIgnoreCase))
                {
                    state = "Ready";
                }

                // Every row is written, so states left over from the previous refresh are cleared.
                row.RowState = state;
            }
        }
        private void Clock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowFormatClock();
        }

        private void ShowFormatClock_Click(object sender, RoutedEventArgs e)
        {
            ShowFormatClock();
        }

        /// <summary>
        /// The clock is redrawn on each opening, so it shows the moment the popup opens.
        /// </summary>
        private void ShowFormatClock()
        {
            SafeStudioView(DrawFormatClock);
            FormatClockPopup.IsOpen = true;
        }

        // Sat tekućeg sata: odsvirano, pesma u etru i planirano do kraja sata, sa iglom na trenutnom vremenu.
        private void DrawFormatClock()
        {
            Canvas canvas = FormatClockCanvas;
            // Clears the previous drawing before rebuilding it.
            canvas.Children.Clear();

            DateTime now = DateTime.Now;
            // Truncates to the start of the current hour; all arc angles are measured from this
            // point.
            DateTime hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            DateTime hourEnd = hourStart.AddHours(1);

            SetText(FormatClockTitleText, $"{T("SAT")} · {hourStart:HH}–{hourEnd:HH}h");
            // For example, at 14:47:30 this shows 12:30 left to the top of the hour.
            SetText(ClockToTopText, $"{T("do vrha sata")} {hourEnd - now:mm\\:ss}");

            // The background ring is offset by 12 so its centre lands at 96,96, the centre used by
            // the arcs and the needle.
            canvas.Children.Add(new Ellipse
            {
                Width = 168,
                Height = 168,
                Stroke = ThemeBrush("ClockEmpty"),
                StrokeThickness = 12,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform(12, 12),
            });

            // Collects time intervals with colours first; they are clamped to the hour and turned
            // into angles only when drawn.
            List<(DateTime Start, DateTime End, Brush Brush)> arcs = new();

            IReadOnlyList<PlaylistTrack> liveTracks = ListService(_air.AirSide).Tracks;
            int playingIndex = IndexOfTrack(liveTracks, _currentTrackPathA);
            bool shuffle = IsShuffleEnabled(_air.AirSide);
            string gapText = string.Empty;

            if (_playbackService.IsTrackAPlaying)
            {
                // The track's real start is found by going back from now by the play position. For
                // example, now 14:20:00 with 1:30 played out of 4:00 gives a start of 14:18:30 and
                // an end of 14:22:30.
                DateTime playbackOriginalStart = now - _playbackService.CurrentTimeA;
                DateTime playbackOriginalEnd = playbackOriginalStart + _playbackService.TotalTimeA;

                // Odsvirano: unazad po listi dok su trajanja poznata.
                Brush playedBrush = ThemeBrush("ClockPlayed");
                // Walks backward through the list, wrapping around, one known duration at a time,
                // for at most 60 steps or until the hour start is passed. The double modulo keeps
                // the index positive: index 0, step 1, count 10 gives 9. At the first unknown
                // duration, the rest back to the hour start is drawn as a single played arc.
                if (!shuffle && playingIndex >= 0 && liveTracks.Count > 1)
                {
                    DateTime cursor = playbackOriginalStart;
                    for (int step = 1; step <= 60 && cursor > hourStart; step++)
                    {
                        string prevPath = liveTracks[((playingIndex - step) % liveTracks.Count + liveTracks.Count) % liveTracks.Count].FilePath;
                        TimeSpan? prevDuration = KnownDuration(prevPath);
                        if (prevDuration == null)
                        {
                            arcs.Add((hourStart, cursor, playedBrush));
                            break;
                        }

                        arcs.Add((cursor - prevDuration.Value, cursor, playedBrush));
                        cursor -= prevDuration.Value;
                    }
                }
                else
                {
                    // In shuffle mode, or when the current track is not found in the list,
                    // everything from the hour start to the track's start is shown as one played
                    // block.
                    arcs.Add((hourStart, playbackOriginalStart, playedBrush));
                }

                arcs.Add((playbackOriginalStart, playbackOriginalEnd, ThemeBrush("BrariTec")));

                DateTime cursorEnd = playbackOriginalEnd;

                // Planirano: kod mešanja ili tačnog vremena samo sledeća stavka, inače redom po listi do kraja sata.
                Brush[] nextBrushes = { ThemeBrush("Info"), ThemeBrush("Info2") };
                (PlaylistTrack? concreteNext, AirSide concreteSide, bool isVreme) = ResolveNextProgramTrack();
                // For shuffle or a time announcement, only the single resolved next item is drawn,
                // and only if its duration is known.
                if (shuffle || isVreme)
                {
                    TimeSpan? nextDuration = concreteNext is not null ? KnownDuration(concreteNext!.FilePath) : null;
                    if (nextDuration != null)
                    {
                        arcs.Add((cursorEnd, cursorEnd + nextDuration.Value, nextBrushes[0]));
                        cursorEnd += nextDuration.Value;
                    }
                }
                else if (playingIndex >= 0 && liveTracks.Count > 0)
                {
                    // Otherwise walks forward through the list, wrapping around, until the hour is
                    // filled, an unknown duration appears or 60 steps have passed. step % 2
                    // alternates the two brushes so neighbouring tracks can be told apart.
                    for (int step = 1; step <= 60 && cursorEnd < hourEnd; step++)
                    {
                        TimeSpan? nDuration = KnownDuration(liveTracks[(playingIndex + step) % liveTracks.Count].FilePath);
                        if (nDuration == null)
                        {
                            break;
                        }

                        arcs.Add((cursorEnd, cursorEnd + nDuration.Value, nextBrushes[step % 2]));
                        cursorEnd += nDuration.Value;
                    }
                }

                // If the plan stops before the top of the hour, the gap text shows where the
                // unplanned time begins.
                if (cursorEnd < hourEnd)
                {
                    gapText = $"{T("neplanirano od")} {cursorEnd:HH:mm}";
                }
            }
            else
            {
                // Without playback, no arcs are added and the text tells a paused program from an
                // empty one.
                gapText = _playbackService.HasTrackA ? T("program je pauziran") : $"{T("prazno od")} {now:HH:mm}";
            }

            foreach ((DateTime start, DateTime end, Brush brush) in arcs)
            {
                // Arcs are clipped to the current hour, and any arc lying wholly outside it is
                // skipped.
                DateTime clampedStart = start < hourStart ? hourStart : start;
                DateTime clampedEnd = end > hourEnd ? hourEnd : end;
                if (clampedEnd <= clampedStart)
                {
                    continue;
                }

                // One hour maps to 360 degrees, so 15 minutes (900 s) is 90 degrees.
                double fromDeg = (clampedStart - hourStart).TotalSeconds / 3600.0 * 360.0;
                double toDeg = (clampedEnd - hourStart).TotalSeconds / 3600.0 * 360.0;
                // Arcs wider than 1.4 degrees are shortened by 0.8 degrees to leave a visible gap
                // before the next arc. Narrower arcs are left whole so they do not vanish.
                if (toDeg - fromDeg > 1.4)
                {
                    toDeg -= 0.8;
                }
                AddClockArc(canvas, 96, 84, 12, fromDeg, toDeg, brush);
            }

            // Igla na trenutnom vremenu.
            double needleAngle = (((now - hourStart).TotalSeconds / 3600.0) * 360.0 - 90) * Math.PI / 180.0;
            // The needle runs across the ring, from radius 74 to 94. Subtracting 90 degrees puts
            // minute 0 at the top, so 30 minutes past points straight down.
            const double needleFrom = 74;
            const double needleTo = 94;
            canvas.Children.Add(new Line
            {
                X1 = 96 + needleFrom * Math.Cos(needleAngle),
                Y1 = 96 + needleFrom * Math.Sin(needleAngle),
                X2 = 96 + needleTo * Math.Cos(needleAngle),
                Y2 = 96 + needleTo * Math.Sin(needleAngle),
                Stroke = ThemeBrush("OnFill"),
                StrokeThickness = 2.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            });

            // The gap line is hidden whenever there is nothing to report.
            SetText(ClockGapText, gapText);
            SetVisible(ClockGapText, gapText.Length > 0);
        }

        // Luk od fromDeg do toDeg (stepeni na satu: 0° je vrh, u smeru kazaljke).
        private static void AddClockArc(Canvas canvas, double center, double radius, double thickness, double fromDeg, double toDeg, Brush brush)
        {
            Point PointAt(double deg)
            {
                double rad = (deg - 90) * Math.PI / 180.0; // pomeri tako da se 0° postavi gore, ne na desno
                return new Point(center + radius * Math.Cos(rad), center + radius * Math.Sin(rad));
            }

            double sweep = toDeg - fromDeg;
            // Sweeps this small are not drawn at all.
            if (sweep <= 0.05)
            {
                return;
            }

            if (sweep >= 359.9)
            {
                // Pun krug: luk sa istim početkom i krajem ne bi ništa nacrtao.
                canvas.Children.Add(new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = brush, StrokeThickness = thickness, IsHitTestVisible = false, RenderTransform = new TranslateTransform(center - radius, center - radius) });
                return;
            }

            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(PointAt(fromDeg), false, false);
                // The large-arc flag is set above 180 degrees; otherwise WPF would take the
                // shorter way between the same two endpoints.
                ctx.ArcTo(PointAt(toDeg), new Size(radius, radius), 0, sweep > 180.0, SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry read-only, so WPF does not track changes to it.
            geometry.Freeze();
            canvas.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Stroke = brush, StrokeThickness = thickness, IsHitTestVisible = false });
        }

        /// <summary>
        /// Stores the toggle state in the settings and reports it, including the current schedule
        /// when turned on.
        /// </summary>
        private void AutoTimeToggle_Click(object sender, RoutedEventArgs e)
        {
            var enabled = AutoTimeToggle.IsChecked == true;
            UpdateSettings(s => s.AutoTimeAnnouncementEnabled = enabled);
            AppendStatus(enabled
                ? T("Automatsko tačno vreme uključeno") + " (" + AutoTimeScheduleText() + ")."
                : T("Automatsko tačno vreme isključeno."));
        }

        // Minuti za automatsko tačno vreme, prema terminu iz Podešavanja.
        private int[] AutoTimeMinutes()
        {
            // A null schedule counts as half-hourly, and so does any value other than "00" or
            // "15". AutoTimeScheduleText uses the same mapping, so the two must be changed
            // together.
            string schedule = _settings.TimeAnnouncementSchedule ?? "00_30";
            return schedule switch
            {
                "00" => new[] { 0 },
                "15" => new[] { 0, 15, 30, 45 },
                _ => new[] { 0, 30 },
            };
        }

        private string AutoTimeScheduleText()
        {
            string schedule = _settings.TimeAnnouncementSchedule ?? "00_30";
            return schedule switch
            {
                "00" => ":00",
                "15" => ":00/:15/:30/:45",
                _ => ":00/:30",
            };
        }

        /// <summary>
        /// Refreshes the auto-time label and tooltip on every call, even when disabled, and
        /// triggers an announcement at the start of each scheduled minute.
        /// </summary>
        private void CheckAutoTimeAnnouncement()
        {
            DateTime now = DateTime.Now;
            int[] minutes = AutoTimeMinutes();

            DateTime hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            // Takes the first slot later than now in this hour, or else the top of the next hour.
            // For example, at 14:40 with slots 0 and 30 this gives 15:00.
            DateTime next = minutes.Select(m => hourStart.AddMinutes(m)).Where(t => t > now).DefaultIfEmpty(hourStart.AddHours(1)).Min();
            SetText(AutoTimeText, AutoTimeToggle.IsChecked == true ? $"{T("Auto")} · {next:HH:mm}" : $"{T("Auto")} {AutoTimeScheduleText()} {T("isključeno")}");
            AutoTimeToggle.ToolTip = $"{T("Automatsko tačno vreme u")} {AutoTimeScheduleText()} ({T("pamti se; termini i način u Podešavanjima → Tačno vreme")})";

            if (AutoTimeToggle.IsChecked != true)
            {
                return;
            }

            // The announcement fires only within the first two seconds of a slot minute, so this
            // must be polled more often than that.
            if (minutes.Contains(now.Minute) && now.Second < 2)
            {
                // The key has minute precision, so further calls in the same two-second window do
                // not announce again.
                string key = now.ToString("yyyyMMddHHmm");
                if (_autoTimeLastTrigger == key)
                {
                    return;
                }

                _autoTimeLastTrigger = key;
                AppendStatus(LanguageManager.F("Automatsko emitovanje vremena ({0}).", now.ToString("HH:mm")));
                EmitTimeAnnouncement(automatic: true);
            }
        }

    }
}
