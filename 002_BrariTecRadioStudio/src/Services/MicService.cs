/*
 * Captures audio from one WASAPI input device and copies each captured block into two buffers. One
 * buffer is handed to a caller-supplied master-mix callback as a sample provider. The other is
 * optional and plays on a local render device for monitoring. Start resolves the devices, builds
 * both paths, publishes them under the lock, and only then starts playback and recording. Stop
 * swaps the fields out under the lock and tears the devices down outside it, and the capture
 * callback snapshots the buffers under the same lock, so after Stop later callbacks find nulls and
 * drop their data.
 */
using System;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services
{
    public sealed class MicService : IDisposable
    {
        /// <summary>
        /// Guards every mutable field below, and is held only for short reads and swaps, never
        /// across device calls.
        /// </summary>
        private readonly object _sync = new();
        private WasapiCapture? _capture;
        private WasapiOut? _output;
        private BufferedWaveProvider? _monitorBuffer;
        private BufferedWaveProvider? _streamBuffer;
        private bool _isActive;
        private string _activeInputName = string.Empty;
        private string _activeOutputName = string.Empty;

        public bool IsActive
        {
            get { lock (_sync) return _isActive; }
        }

        public string ActiveInputName
        {
            get { lock (_sync) return _activeInputName; }
        }

        /// <summary>
        /// Returns true when capture is running, including when it was already active, and false
        /// when the mix callback refuses the stream or any step throws.
        /// </summary>
        public bool Start(AppSettings settings, string? inputDeviceIdOverride = null, Func<ISampleProvider, string, bool>? attachToMasterMix = null)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            lock (_sync)
            {
                if (_isActive)
                    return true;
            }

            WasapiCapture? capture = null;
            WasapiOut? output = null;
            BufferedWaveProvider? monitorBuffer = null;
            BufferedWaveProvider? streamBuffer = null;

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // A null or whitespace override falls back to the settings device id.
                var inputDevice = ResolveInputDevice(enumerator, string.IsNullOrWhiteSpace(inputDeviceIdOverride) ? settings.StreamingInputDeviceId : inputDeviceIdOverride!);
                // With NetworkOnlyMicSend set, no render device is looked up and no local monitor
                // is built.
                var outputDevice = settings.NetworkOnlyMicSend ? null : ResolveMainRenderDevice(enumerator, settings.MainDeviceIndex);

                capture = new WasapiCapture(inputDevice);
                var format = capture.WaveFormat;
                // The stream buffer holds eight times the output buffer, clamped to 800–3000 ms:
                // 100 ms gives 800, 200 gives 1600, and 500 gives 3000 instead of 4000. When full,
                // extra incoming bytes are dropped rather than throwing.
                streamBuffer = new BufferedWaveProvider(format)
                {
                    BufferDuration = TimeSpan.FromMilliseconds(Math.Clamp(settings.OutputBufferMilliseconds * 8, 800, 3000)),
                    DiscardOnBufferOverflow = true
                };
                ISampleProvider streamProvider = streamBuffer.ToSampleProvider();
                // A false return aborts the start before any handler is wired or any field is
                // published, so the service stays inactive.
                if (attachToMasterMix != null && !attachToMasterMix(streamProvider, inputDevice.FriendlyName))
                {
                    AppLogger.Warn("Mikrofon start odbijen: internal master mix nije spreman za mic input.");
                    try { capture.Dispose(); } catch { }
                    return false;
                }

                if (!settings.NetworkOnlyMicSend)
                {
                    // A monitor failure is logged and does not fail Start; the stream path to the
                    // mix still goes ahead.
                    try
                    {
                        if (outputDevice == null)
                            throw new InvalidOperationException("Mikrofon lokalni monitoring nema validan output uređaj.");
                        // The monitor buffer holds four times the output buffer, clamped to
                        // 300–1200 ms, so 100 ms gives 400.
                        monitorBuffer = new BufferedWaveProvider(format)
                        {
                            BufferDuration = TimeSpan.FromMilliseconds(Math.Clamp(settings.OutputBufferMilliseconds * 4, 300, 1200)),
                            DiscardOnBufferOverflow = true
                        };
                        // Shared mode with polling, and latency clamped to 80–500 ms, so a 40 ms
                        // setting becomes 80.
                        output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, false, Math.Clamp(settings.OutputBufferMilliseconds, 80, 500));
                        output.Init(monitorBuffer);
                    }
                    catch (Exception monitorEx)
                    {
                        AppLogger.Warn("Mikrofon lokalni monitoring nije pokrenut, stream/master ostaje aktivan: " + monitorEx.Message);
                        monitorBuffer = null;
                        try { output?.Dispose(); } catch { }
                        output = null;
                    }
                }

                // Handlers are attached before recording starts, so no block is raised before they
                // exist.
                capture.DataAvailable += Capture_DataAvailable;
                capture.RecordingStopped += Capture_RecordingStopped;

                // Fields are published before Play and StartRecording, so the first DataAvailable
                // already sees both buffers.
                lock (_sync)
                {
                    _capture = capture;
                    _output = output;
                    _monitorBuffer = monitorBuffer;
                    _streamBuffer = streamBuffer;
                    _isActive = true;
                    _activeInputName = inputDevice.FriendlyName;
                    _activeOutputName = output == null
                        ? "Internal master only"
                        : (outputDevice?.FriendlyName ?? "Local monitor");
                }

                // The monitor starts before capture, and until data arrives the buffered provider
                // supplies silence.
                output?.Play();
                capture.StartRecording();
                AppLogger.Info($"Mikrofon start | input={inputDevice.FriendlyName} | stream=Internal MasterMix | localMonitor={output != null} | output={_activeOutputName} | format={format}");
                return true;
            }
            catch (Exception ex)
            {
                // Unwinds whatever was built so far and resets every field, leaving the service
                // inactive.
                AppLogger.Error("Greška pri pokretanju PC mikrofona.", ex);
                try
                {
                    if (capture != null)
                    {
                        capture.DataAvailable -= Capture_DataAvailable;
                        capture.RecordingStopped -= Capture_RecordingStopped;
                        capture.Dispose();
                    }
                }
                catch { }

                try { output?.Dispose(); } catch { }

                lock (_sync)
                {
                    _capture = null;
                    _output = null;
                    _monitorBuffer = null;
                    _streamBuffer = null;
                    _isActive = false;
                    _activeInputName = string.Empty;
                    _activeOutputName = string.Empty;
                }

                return false;
            }
        }

        /// <summary>
        /// Does nothing when nothing is active or held; otherwise safe to call repeatedly.
        /// </summary>
        public void Stop()
        {
            WasapiCapture? capture;
            WasapiOut? output;

            lock (_sync)
            {
                if (!_isActive && _capture == null && _output == null)
                    return;

                // References are taken and fields cleared in one locked step, so a concurrent
                // DataAvailable sees either the old buffers or nulls, never a half-cleared state.
                capture = _capture;
                output = _output;
                _capture = null;
                _output = null;
                _monitorBuffer = null;
                _streamBuffer = null;
                _isActive = false;
                _activeInputName = string.Empty;
                _activeOutputName = string.Empty;
            }

            try
            {
                if (capture != null)
                {
                    // Handlers are removed first so that stopping does not run this class's
                    // RecordingStopped logging, and later blocks are not pushed into buffers.
                    capture.DataAvailable -= Capture_DataAvailable;
                    capture.RecordingStopped -= Capture_RecordingStopped;
                    try { capture.StopRecording(); } catch { }
                    capture.Dispose();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Mikrofon stop capture greška (bez rušenja): " + ex.Message);
            }

            // The output is stopped in its own try so that a capture teardown error cannot skip
            // it.
            try
            {
                output?.Stop();
                output?.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Mikrofon stop output greška (bez rušenja): " + ex.Message);
            }

            AppLogger.Info("Mikrofon stop");
        }

        /// <summary>
        /// Runs on the capture thread; every exception is caught and logged, so a bad block cannot
        /// stop recording.
        /// </summary>
        private void Capture_DataAvailable(object? sender, WaveInEventArgs e)
        {
            try
            {
                BufferedWaveProvider? monitorBuffer;
                BufferedWaveProvider? streamBuffer;
                lock (_sync)
                {
                    monitorBuffer = _monitorBuffer;
                    streamBuffer = _streamBuffer;
                }

                // Empty blocks are skipped after the snapshot.
                if (e.BytesRecorded <= 0)
                    return;

                // The same bytes go to both buffers, which share the capture format, so no
                // conversion is needed.
                streamBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
                monitorBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Mikrofon DataAvailable greška (bez rušenja): " + ex.Message);
            }
        }

        /// <summary>
        /// Only logs; state is cleared by Stop, not here.
        /// </summary>
        private void Capture_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
                AppLogger.Warn("Mikrofon capture stopped greška (bez rušenja): " + e.Exception.Message);
        }

        /// <summary>
        /// Matches the preferred id case-insensitively. Without a match it takes the first active
        /// capture device, and asks for the default endpoint only when the list is empty.
        /// </summary>
        private static MMDevice ResolveInputDevice(MMDeviceEnumerator enumerator, string preferredId)
        {
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
            if (!string.IsNullOrWhiteSpace(preferredId))
            {
                var byId = devices.FirstOrDefault(d => string.Equals(d.ID, preferredId, StringComparison.OrdinalIgnoreCase));
                if (byId != null)
                    return byId;
            }

            return devices.FirstOrDefault() ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
        }

        /// <summary>
        /// Maps an output index from AudioDeviceService to a WASAPI endpoint by name. Any miss or
        /// exception ends at the default multimedia render endpoint.
        /// </summary>
        private static MMDevice? ResolveMainRenderDevice(MMDeviceEnumerator enumerator, int waveOutDeviceIndex)
        {
            try
            {
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
                if (devices.Count == 0)
                    return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                // Out-of-range indexes, including negative ones, skip name matching.
                if (waveOutDeviceIndex >= 0 && waveOutDeviceIndex < AudioDeviceService.OutputDeviceCount)
                {
                    var caps = AudioDeviceService.GetOutputCapabilities(waveOutDeviceIndex);
                    string productName = (caps.ProductName ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(productName))
                    {
                        // Containment is tested in both directions, so a shortened name on either
                        // side still matches.
                        var exact = devices.FirstOrDefault(d =>
                            d.FriendlyName.IndexOf(productName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            productName.IndexOf(d.FriendlyName, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (exact != null)
                            return exact;

                        // The second pass ignores spaces, punctuation and case, so "Speakers (USB
                        // Audio)" and "Speakers USB-Audio" both become "speakersusbaudio".
                        var normalizedProduct = NormalizeDeviceName(productName);
                        var normalizedMatch = devices.FirstOrDefault(d =>
                            NormalizeDeviceName(d.FriendlyName).Contains(normalizedProduct, StringComparison.OrdinalIgnoreCase) ||
                            normalizedProduct.Contains(NormalizeDeviceName(d.FriendlyName), StringComparison.OrdinalIgnoreCase));
                        if (normalizedMatch != null)
                            return normalizedMatch;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Mikrofon main output resolve fallback: " + ex.Message);
            }

            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }

        private static string NormalizeDeviceName(string value)
        {
            // Null or whitespace input gives an empty string.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Keeps only letters and digits and lowercases them, so "Line In 2" becomes "linein2".
            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Only stops capture; no disposed flag is set, so Start can be called again afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
