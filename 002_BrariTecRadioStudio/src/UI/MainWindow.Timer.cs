/*
 * Refreshes the main window once per timer tick. Each tick gives a pending sequence a chance to
 * start at track end, advances playback automation and any automatic crossfade, and returns early
 * if one of these starts playback. Otherwise it syncs the deck A and B sliders and time labels,
 * the clock, the ads list, the PTT check, the AI panel meters and the stream status, then writes a
 * heartbeat log at most once a minute. The _last* fields cache what was last shown, so controls
 * are only written when their value changes.
 */
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Order matters: the sequence start, the automation update and the crossfade check all run
        /// before any display update, and a successful start skips the rest of this tick.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            MaybeWriteBlackBoxStateLog("timer");

            // The same check runs again after automation, so a change made by
            // UpdatePlaybackAutomation can be acted on in this tick rather than the next.
            if (ShouldForceStartPendingSequenceAtTrackEnd())
            {
                // The delay timer is stopped even if the start attempt below fails.
                _nextTrackDelayTimer.Stop();

                if (TryStartPendingSequenceAfterTrackEnd())
                {
                    return;
                }
            }

            _playbackService.UpdatePlaybackAutomation();

            if (TryStartAutoCrossfadeIfReady())
            {
                return;
            }

            if (ShouldForceStartPendingSequenceAtTrackEnd())
            {
                _nextTrackDelayTimer.Stop();

                if (TryStartPendingSequenceAfterTrackEnd())
                {
                    return;
                }
            }

            if (_playbackService.HasTrackA && !_draggingA)
            {
                // A floor of 1 second keeps the slider range valid when the length is zero or
                // unknown.
                double totalA = Math.Max(1.0, _playbackService.TotalTimeA.TotalSeconds);

                // The 0.5 s tolerance avoids resetting Maximum on every tick for tiny changes in
                // reported length.
                if (Math.Abs(SliderA.Maximum - totalA) > 0.5)
                {
                    SliderA.Maximum = totalA;
                }

                double sliderValueA = Math.Min(
                    SliderA.Maximum,
                    _playbackService.CurrentTimeA.TotalSeconds);

                // Only moves of at least 0.2 s are pushed to the slider. For example, last 10.0
                // and now 10.15 gives no update, while 10.25 does.
                if (Math.Abs(sliderValueA - _lastSliderValueA) >= 0.2)
                {
                    SliderA.Value = sliderValueA;
                    _lastSliderValueA = sliderValueA;
                }

                UpdateSeekBarA(sliderValueA, totalA);

                TimeSpan totalTimeA = _playbackService.TotalTimeA;
                // Negative totals are clamped for deck A only; deck B formats TotalTimeB as
                // reported.
                if (totalTimeA < TimeSpan.Zero)
                {
                    totalTimeA = TimeSpan.Zero;
                }

                string timeTextA =
                    FormatTime(_playbackService.CurrentTimeA) + " / " +
                    FormatTime(totalTimeA);

                if (!string.Equals(timeTextA, _lastTimeTextA, StringComparison.Ordinal))
                {
                    TimeTextA.Text = timeTextA;
                    _lastTimeTextA = timeTextA;
                }
            }

            // The else branch also runs while the user drags slider B, not only when no track B is
            // loaded.
            if (_playbackService.HasTrackB && !_draggingB)
            {
                double totalB = Math.Max(1.0, _playbackService.TotalTimeB.TotalSeconds);

                if (Math.Abs(SliderB.Maximum - totalB) > 0.5)
                {
                    SliderB.Maximum = totalB;
                }

                double sliderValueB = Math.Min(
                    SliderB.Maximum,
                    _playbackService.CurrentTimeB.TotalSeconds);

                if (Math.Abs(sliderValueB - _lastSliderValueB) >= 0.2)
                {
                    SliderB.Value = sliderValueB;
                    _lastSliderValueB = sliderValueB;
                }

                string timeTextB =
                    FormatTime(_playbackService.CurrentTimeB) + " / " +
                    FormatTime(_playbackService.TotalTimeB);

                if (!string.Equals(
                    timeTextB,
                    _lastTimeTextB,
                    StringComparison.Ordinal))
                {
                    TimeTextB.Text = timeTextB;
                    _lastTimeTextB = timeTextB;
                }
            }
            else
            {
                if (_cuePlayerWindow is not null &&
                    _cuePlayerWindow.IsVisible)
                {
                    _cuePlayerWindow.ResetPosition();
                }
            }

            RefreshCuePopup();

            string clockValue = DateTime.Now.ToString("HH:mm:ss");

            if (!string.Equals(
                clockValue,
                _lastClockText,
                StringComparison.Ordinal))
            {
                ClockText.Text = clockValue;

                _lastClockText = clockValue;

                // This block runs at most once per second, when the clock text changes, so ads
                // refresh on seconds divisible by five. The refresh is skipped while the user
                // hovers over the list or has focus in it.
                if (DateTime.Now.Second % 5 == 0 &&
                    AdsList.IsVisible &&
                    !AdsList.IsMouseOver &&
                    !AdsList.IsKeyboardFocusWithin)
                {
                    RefreshAds();
                }
            }

            CheckPttStillHeld();

            // Both values come from deck A: the left and right meter levels rounded to 3 decimals,
            // or 0 when A is not playing.
            float livePadA =
                _playbackService.IsTrackAPlaying
                    ? (float)Math.Round(
                        _playbackService.MeterLevelLeftA,
                        3)
                    : 0f;

            float livePadB =
                _playbackService.IsTrackAPlaying
                    ? (float)Math.Round(
                        _playbackService.MeterLevelRightA,
                        3)
                    : 0f;

            UpdateAiPanel(
                livePadA,
                livePadB);
            UpdateStreamRuntimeStatus();
            TryWriteHeartbeat();
        }


        /// <summary>
        /// The throttle stamp is set before logging, so a failing log attempt is not retried on
        /// every tick but waits a full minute.
        /// </summary>
        private void TryWriteHeartbeat()
        {
            DateTime now = DateTime.UtcNow;
            if (now - _lastHeartbeatAtUtc < TimeSpan.FromMinutes(1))
            {
                return;
            }

            _lastHeartbeatAtUtc = now;

            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                // Bytes are divided by 1024 twice to give megabytes with one decimal in the log.
                double workingSetMb = currentProcess.WorkingSet64 / 1024.0 / 1024.0;
                double privateMemoryMb = currentProcess.PrivateMemorySize64 / 1024.0 / 1024.0;
                string currentTrack = string.IsNullOrWhiteSpace(_currentTrackPathA) ? "n/a" : Path.GetFileName(_currentTrackPathA);
                string stateA = _playbackService.PlaybackStateA ?? "n/a";
                TimeSpan currentPos = _playbackService.CurrentTimeA;
                TimeSpan totalPos = _playbackService.TotalTimeA;

                AppLogger.Info(
                    $"HEARTBEAT | ws={workingSetMb:F1}MB | private={privateMemoryMb:F1}MB | stateA={stateA} | current={currentPos:hh\\:mm\\:ss} | total={totalPos:hh\\:mm\\:ss} | track={currentTrack} | tempSeq={_isTemporarySequenceActive} | pendingSeq={_pendingSequenceAfterTrackEnd.Count} | schedulerItems={_schedulerService.Items.Count}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Greška pri heartbeat logovanju.", ex);
            }
        }

        private static string FormatTime(TimeSpan time)
        {
            // Only the minutes and seconds components are shown, so 1 h 05 min 30 s displays as
            // 05:30.
            return time.ToString(@"mm\:ss");
        }
    }
}
