/*
 * Runs the external CyvoRio encoder as a background process and drives it over a control pipe,
 * opening a new connection for each JSON request and letting a one-slot semaphore hold only one at
 * a time. The constructor starts a loop that sends getstatus every second; each poll replaces the
 * session array and reachability flag, and Refresh derives the status text from them and raises
 * StatusChanged only when its signature changes. StartAsync first makes sure the encoder answers
 * (launching it if needed), then starts the PCM pump tasks that serve audio as pipe servers, sends
 * config and polls until its own session connects, fails or times out. The stop paths cancel the
 * pumps before sending their command and poll once more afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrariTecRadioStudio.AudioEngine.Streaming;
using BrariTecRadioStudio.Models;
using CyvoRio.Protocol;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Client of the CyvoRio encoder: launches it in the background, commands it over the control
    /// pipe (one JSON line per connection), serves it PCM16 LE stereo 44.1 kHz on the main and
    /// AutoDJ pipes, and polls getstatus for the session state the UI shows.
    /// </summary>
    public sealed class StreamingService : IDisposable
    {
        /// <summary>
        /// The profile id sent in config and looked up in the session list; stopstream targets only
        /// this id.
        /// </summary>
        private const string ProfileId = "studio";
        private const int PollIntervalMs = 1000;
        private const int PollConnectTimeoutMs = 1000;
        /// <summary>
        /// Wait for the reply line once connected, separate from the pipe connect timeout each call
        /// passes.
        /// </summary>
        private const int ReplyTimeoutMs = 30000;
        /// <summary>
        /// Floats per read, i.e. 4096 interleaved stereo frames, about 93 ms at 44100 Hz; the byte
        /// buffer is twice as long because each sample becomes two bytes.
        /// </summary>
        private const int PcmBlockSamples = 8192;
        /// <summary>Peak below which the encoder counts its input as silent.</summary>
        private const float SilencePeak = 0.0008f;

        /// <summary>
        /// Case-insensitive so the encoder's session property names map regardless of their casing.
        /// </summary>
        private static readonly JsonSerializerOptions SessionJson = new() { PropertyNameCaseInsensitive = true };
        private static readonly UTF8Encoding Utf8NoBom = new(false);

        private readonly CyvoRioInputConfig _inputs = new();
        /// <summary>
        /// One slot: the encoder serves one control connection at a time, and the poll loop reads
        /// CurrentCount to skip a poll while a command holds the slot.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new(1, 1);
        /// <summary>
        /// Cancelled once by Dispose; it ends the poll loop, pending pipe operations and, through
        /// linked tokens, every pump.
        /// </summary>
        private readonly CancellationTokenSource _disposed = new();
        /// <summary>
        /// Guards the pump token and line-in capture as a pair, and the last status signature.
        /// </summary>
        private readonly object _sync = new();
        private Process? _encoderProcess;
        private CancellationTokenSource? _pumpStop;
        private WasapiCapture? _lineInCapture;
        /// <summary>
        /// Replaced as a whole by each poll; readers copy the reference to a local so one pass sees
        /// a single consistent array.
        /// </summary>
        private volatile EncoderSessionInfo[] _sessions = Array.Empty<EncoderSessionInfo>();
        private volatile bool _reachable;
        private volatile bool _starting;
        private volatile bool _stopping;
        private volatile string _lastMetadata = string.Empty;
        private volatile string _lastCommandError = string.Empty;
        private volatile string _statusText = "Stream nije pokrenut";
        /// <summary>
        /// Timestamps kept as raw ticks in longs and swapped with Interlocked; 0 means never and
        /// maps to null in TicksToUtc.
        /// </summary>
        private long _lastBytes;
        private long _lastWriteTicks;
        private long _pumpSignalTicks;
        private long _encoderSignalTicks;
        private string _signature = string.Empty;

        public StreamingService()
        {
            AudioValidationSession.RegisterStream(this);
            // The poll loop runs for the life of the instance and ends only when Dispose cancels
            // _disposed.
            _ = Task.Run(PollLoopAsync);
        }

        public event EventHandler? StatusChanged;

        public IReadOnlyList<EncoderSessionInfo> Sessions => _sessions;
        public bool IsStreaming => _sessions.Any(s => s.State == EncoderSessionInfo.Connected);
        /// <summary>
        /// True for the whole of StartAsync, even before the encoder reports any session.
        /// </summary>
        public bool IsConnecting => _starting || _sessions.Any(s => s.State is EncoderSessionInfo.Connecting or EncoderSessionInfo.Reconnecting);
        public bool IsStopping => _stopping;
        public bool IsEncoderReachable => _reachable;
        public bool HasActiveEncoderSession => _sessions.Any(s => s.IsActive);
        public string StatusText => _statusText;
        public string LastMetadata => _lastMetadata;
        public int ReconnectCount => _sessions.Sum(s => s.ReconnectCount);
        public long TotalBytesSent => _sessions.Sum(s => s.BytesSent);
        /// <summary>
        /// 0 when no session is connected.
        /// </summary>
        public int ActiveBitrateKbps => ConnectedSession?.BitrateKbps ?? 0;
        public DateTime? StreamConnectedUtc => ConnectedSession?.ConnectedSinceUtc;
        public TimeSpan CurrentConnectionDuration => StreamConnectedUtc is { } since ? DateTime.UtcNow - since : TimeSpan.Zero;
        public DateTime? LastSuccessfulWriteUtc => TicksToUtc(Interlocked.Read(ref _lastWriteTicks));
        /// <summary>
        /// The later of the Studio pump's own signal stamp and the encoder-reported one; if both
        /// are 0 the result is null.
        /// </summary>
        public DateTime? LastInputSignalUtc => TicksToUtc(Math.Max(Interlocked.Read(ref _pumpSignalTicks), Interlocked.Read(ref _encoderSignalTicks)));

        /// <summary>Short header label; a translation key.</summary>
        public string HeaderStatusText =>
            IsStreaming ? "ONLINE"
            : _stopping ? "ZAUSTAVLJANJE"
            : IsConnecting ? "POVEZIVANJE"
            : _reachable && _sessions.Any(s => s.IsFailing || s.State == EncoderSessionInfo.Faulted) ? "GREŠKA"
            : "OFFLINE";

        private EncoderSessionInfo? ConnectedSession
        {
            get
            {
                var sessions = _sessions;
                // Prefers this profile's connected session and falls back to any connected
                // session, so a connected stream of another profile still supplies bitrate and
                // uptime.
                return sessions.FirstOrDefault(s => s.State == EncoderSessionInfo.Connected && s.Id == ProfileId)
                    ?? sessions.FirstOrDefault(s => s.State == EncoderSessionInfo.Connected);
            }
        }

        public async Task<bool> StartAsync(AppSettings settings)
        {
            // Set before Refresh so the status text switches to the starting message at once.
            _starting = true;
            _lastCommandError = string.Empty;
            Refresh();
            try
            {
                // Pumps and config are only attempted once the encoder answers getstatus.
                if (!await EnsureEncoderBackgroundAsync().ConfigureAwait(false))
                {
                    _lastCommandError = "Encoder ne odgovara";
                    return false;
                }

                // The pumps start before config so their pipe servers are being set up when config
                // attaches the encoder's inputs; each pump keeps accepting, so a later encoder
                // connection is served too.
                StartPumps(settings);
                var reply = await RequestAsync(BuildConfigRequest(settings), EncoderControlContract.ConnectTimeoutMs).ConfigureAwait(false);
                if (!IsOk(reply))
                {
                    _lastCommandError = ErrorOf(reply);
                    AppLogger.Warn("Encoder config odbijen: " + _lastCommandError);
                    return false;
                }

                // config already starts the profile and attaches the inputs; wait for the server link.
                var deadline = Stopwatch.StartNew();
                // Each pass polls and inspects this profile's session; a failing or faulted
                // session ends the wait early with false, and running out of time also returns
                // false.
                while (deadline.ElapsedMilliseconds < EncoderControlContract.ConnectTimeoutMs && !_disposed.IsCancellationRequested)
                {
                    await PollAsync().ConfigureAwait(false);
                    var own = _sessions.FirstOrDefault(s => s.Id == ProfileId);
                    if (own?.State == EncoderSessionInfo.Connected) return true;
                    if (own is { } failed && (failed.IsFailing || failed.State == EncoderSessionInfo.Faulted)) return false;
                    // Pauses twice the retry delay between polls.
                    await Task.Delay(EncoderControlContract.RetryDelayMs * 2).ConfigureAwait(false);
                }

                return false;
            }
            catch (Exception ex)
            {
                _lastCommandError = ex.Message;
                AppLogger.Error("Streaming start greška.", ex);
                return false;
            }
            finally
            {
                // Cleared in finally so every exit path, including exceptions, recomputes the
                // status text.
                _starting = false;
                Refresh();
            }
        }

        /// <summary>
        /// manualStop only tells a user stop from a restart in the log; the service restarts nothing
        /// by itself.
        /// </summary>
        public Task<bool> StopAsync(StreamStopOrigin origin, bool manualStop) =>
            StopCoreAsync(new Dictionary<string, object> { ["command"] = "stopstream", ["id"] = ProfileId }, origin, manualStop);

        /// <summary>
        /// stopall ends every encoder session, not only this profile's, and is logged as a manual
        /// user stop.
        /// </summary>
        public Task<bool> StopAllEncoderSessionsAsync() =>
            StopCoreAsync(new Dictionary<string, object> { ["command"] = "stopall" }, StreamStopOrigin.UserButton, true);

        public async Task StopForLicenseBlockAsync()
        {
            try
            {
                // StopCoreAsync already catches its own failures; this catch also absorbs anything
                // escaping it.
                await StopCoreAsync(new Dictionary<string, object> { ["command"] = "stopall" }, StreamStopOrigin.LicenseBlock, false).ConfigureAwait(false);
            }
            catch
            {
                // The licence block goes on whatever the encoder does.
            }
        }

        private async Task<bool> StopCoreAsync(Dictionary<string, object> request, StreamStopOrigin origin, bool manualStop)
        {
            _stopping = true;
            Refresh();
            try
            {
                AppLogger.Info($"Streaming stop | command={request["command"]}; origin={origin}; manual={manualStop}");
                // The pumps are cancelled before the command, so the encoder's input pipes close
                // whether or not the encoder answers.
                StopPumps();
                var reply = await RequestAsync(request, EncoderControlContract.ConnectTimeoutMs).ConfigureAwait(false);
                // A successful reply clears any earlier command error.
                _lastCommandError = IsOk(reply) ? string.Empty : ErrorOf(reply);
                // Polls while _stopping is still set, so the sessions already reflect the stop
                // when the status is recomputed in finally.
                await PollAsync().ConfigureAwait(false);
                return IsOk(reply);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Streaming stop greška.", ex);
                return false;
            }
            finally
            {
                _stopping = false;
                Refresh();
            }
        }

        /// <summary>
        /// An unchanged title is not sent again unless forceReplace; the encoder repeats its
        /// current title to the servers by itself.
        /// </summary>
        public async Task<bool> SendMetadataAsync(string metadata, bool forceReplace = false)
        {
            // Null and whitespace-only titles become empty and return false without contacting the
            // encoder.
            var song = (metadata ?? string.Empty).Trim();
            if (song.Length == 0) return false;
            // Polls overwrite _lastMetadata with the encoder's current title, so this compares
            // against what the encoder holds; when the encoder is unreachable the title is sent
            // anyway.
            if (!forceReplace && _reachable && string.Equals(song, _lastMetadata, StringComparison.Ordinal)) return true;
            try
            {
                var reply = await RequestAsync(new Dictionary<string, object> { ["command"] = "metadata", ["song"] = song }, EncoderControlContract.ConnectTimeoutMs).ConfigureAwait(false);
                if (!IsOk(reply)) return false;
                // Recorded only after the encoder confirms it.
                _lastMetadata = song;
                Refresh();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Metadata nije poslat: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> EnsureEncoderBackgroundAsync()
        {
            try
            {
                // If the encoder already answers, nothing is launched.
                if (await PollAsync().ConfigureAwait(false)) return true;
                if (!LaunchEncoder()) return false;
                var elapsed = Stopwatch.StartNew();
                while (elapsed.ElapsedMilliseconds < EncoderControlContract.ConnectTimeoutMs && !_disposed.IsCancellationRequested)
                {
                    await Task.Delay(EncoderControlContract.RetryDelayMs).ConfigureAwait(false);
                    // After launching, polls every retry delay with a connect timeout of the same
                    // length until ConnectTimeoutMs runs out.
                    if (await PollAsync(EncoderControlContract.RetryDelayMs).ConfigureAwait(false)) return true;
                }

                AppLogger.Warn("CyvoRio encoder ne odgovara na " + EncoderControlContract.ControlPipeName);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CyvoRio encoder start greška.", ex);
                return false;
            }
        }

        public async Task EnsureEncoderUiAsync()
        {
            if (await EnsureEncoderBackgroundAsync().ConfigureAwait(false))
            {
                // The UI is requested only once the encoder answers; its reply is not inspected.
                await RequestAsync(new Dictionary<string, object> { ["command"] = "showui" }, EncoderControlContract.ConnectTimeoutMs).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            // A second Dispose returns here because the token is already cancelled.
            if (_disposed.IsCancellationRequested) return;
            _disposed.Cancel();
            StopPumps();
        }

        private Dictionary<string, object> BuildConfigRequest(AppSettings settings)
        {
            // The same name fills both the profile name and the station name; blank settings fall
            // back to the fixed default.
            var name = string.IsNullOrWhiteSpace(settings.RadioName) ? "BrariTec Studio" : settings.RadioName.Trim();
            // Defaults applied below: bitrate 0 or less becomes 128 and SID 0 or less becomes 1;
            // channels are 1 only when StreamingMode is "Mono" in any casing, otherwise 2.
            var profile = new Dictionary<string, object>
            {
                ["id"] = ProfileId,
                ["name"] = name,
                ["stationName"] = name,
                ["host"] = NormalizeHost(settings.StreamingServerIp),
                ["port"] = settings.StreamingServerPort,
                ["password"] = settings.StreamingPassword ?? string.Empty,
                ["username"] = string.IsNullOrWhiteSpace(settings.StreamingUsername) ? "source" : settings.StreamingUsername.Trim(),
                ["bitrate"] = settings.StreamingBitrateKbps <= 0 ? 128 : settings.StreamingBitrateKbps,
                ["codec"] = "mp3",
                // The encoder window configures SHOUTcast 2 only (server, port, SID).
                ["serverType"] = "shoutcastv2",
                ["streamId"] = settings.StreamingSid <= 0 ? 1 : settings.StreamingSid,
                ["mount"] = "/stream",
                // BACKUP streams the main feed and falls over to the AutoDJ feed when it is lost.
                ["inputMode"] = string.Equals(settings.StreamingInputMode, "BACKUP", StringComparison.OrdinalIgnoreCase) ? "AUTO_FAILOVER" : "MAIN",
                ["sampleRate"] = 44100,
                ["channels"] = string.Equals(settings.StreamingMode, "Mono", StringComparison.OrdinalIgnoreCase) ? 1 : 2
            };
            // The pipe names from _inputs go with the profile so the encoder opens the same pipes
            // the pumps serve.
            return new Dictionary<string, object>
            {
                ["command"] = "config",
                ["profile"] = profile,
                ["mainPipe"] = _inputs.MainPipe,
                ["autoDjPipe"] = _inputs.AutoDjPipe
            };
        }

        /// <summary>The encoder takes a bare host name: scheme, path and a single ':port' are dropped.</summary>
        private static string NormalizeHost(string? host)
        {
            var h = (host ?? string.Empty).Trim();
            var scheme = h.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) h = h[(scheme + 3)..];
            var path = h.IndexOf('/');
            if (path >= 0) h = h[..path];
            if (h.Count(c => c == ':') == 1) h = h[..h.IndexOf(':')];
            return h.Trim();
        }

        private bool LaunchEncoder()
        {
            // A process started by this instance and still running is reused.
            if (_encoderProcess is { HasExited: false }) return true;
            // The install directory is checked first, then a CyvoRio subfolder.
            var candidates = new[] { Path.Combine(AppPaths.InstallDirectory, "CyvoRio.exe"), Path.Combine(AppPaths.InstallDirectory, "CyvoRio", "CyvoRio.exe") };
            var path = candidates.FirstOrDefault(File.Exists);
            if (path is null)
            {
                AppLogger.Warn("CyvoRio encoder nije pronađen: " + string.Join(", ", candidates));
                return false;
            }

            var process = new Process
            {
                StartInfo = new ProcessStartInfo(path, "--background")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(path)!
                },
                EnableRaisingEvents = true
            };
            // Raising Exited needs EnableRaisingEvents; the handler logs and polls so the
            // reachability and sessions update without waiting for the next loop pass.
            process.Exited += (_, _) =>
            {
                AppLogger.Warn($"CyvoRio encoder je izašao | origin={StreamStopOrigin.WorkerFailure}");
                _ = PollAsync();
            };
            process.Start();
            _encoderProcess = process;
            AppLogger.Info($"CyvoRio encoder pokrenut u pozadini | pid={process.Id}; path={path}");
            return true;
        }

        private async Task PollLoopAsync()
        {
            while (!_disposed.IsCancellationRequested)
            {
                try
                {
                    // A command in flight holds the pipe; its own poll follows it.
                    if (_requestGate.CurrentCount > 0) await PollAsync().ConfigureAwait(false);
                    // The delay takes the disposal token so Dispose ends the loop promptly; that
                    // cancellation is the only exception that breaks it.
                    await Task.Delay(PollIntervalMs, _disposed.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_disposed.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop keeps polling.
                    AppLogger.Warn("Streaming status greška: " + ex.Message);
                }
            }
        }

        /// <summary>Sends getstatus and maps the reply; true when the encoder answered ok.</summary>
        private async Task<bool> PollAsync(int connectTimeoutMs = PollConnectTimeoutMs)
        {
            var reply = await RequestAsync(new Dictionary<string, object> { ["command"] = "getstatus" }, connectTimeoutMs).ConfigureAwait(false);
            // Counts as answered only with ok true and a result property present.
            var ok = IsOk(reply) && reply!.Value.TryGetProperty("result", out _);
            // An unanswered poll leaves an empty session array, so an unreachable encoder shows no
            // sessions at all.
            var sessions = Array.Empty<EncoderSessionInfo>();
            if (ok)
            {
                var result = reply!.Value.GetProperty("result");
                if (result.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
                    sessions = streams.Deserialize<EncoderSessionInfo[]>(SessionJson) ?? sessions;
                if (result.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.String)
                    _lastMetadata = metadata.GetString() ?? string.Empty;
                // The encoder's signal stamp changes only when SignalPresent is true and
                // LastDataUtc parses as a date.
                if (result.TryGetProperty("main", out var main) && main.ValueKind == JsonValueKind.Object
                    && main.TryGetProperty("SignalPresent", out var signal) && signal.ValueKind == JsonValueKind.True
                    && main.TryGetProperty("LastDataUtc", out var last) && last.TryGetDateTime(out var lastUtc))
                    Interlocked.Exchange(ref _encoderSignalTicks, lastUtc.ToUniversalTime().Ticks);
            }

            _reachable = ok;
            _sessions = sessions;
            var bytes = sessions.Sum(s => s.BytesSent);
            // The summed bytes sent replaces the stored total; only a rise stamps the last write,
            // e.g. 1000 then 1500 stamps, while a drop to 0 after an encoder restart only lowers
            // the baseline.
            if (bytes > Interlocked.Exchange(ref _lastBytes, bytes)) Interlocked.Exchange(ref _lastWriteTicks, DateTime.UtcNow.Ticks);
            Refresh();
            return ok;
        }

        /// <summary>
        /// One request per connection: a UTF-8 JSON line out, one reply line back. Requests are
        /// serialized because the encoder serves one connection at a time. Null when no answer.
        /// </summary>
        private async Task<JsonElement?> RequestAsync(Dictionary<string, object> request, int connectTimeoutMs)
        {
            await _requestGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using var pipe = new NamedPipeClientStream(".", EncoderControlContract.ControlPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // The connect attempt gives up after connectTimeoutMs or on disposal.
                await pipe.ConnectAsync(connectTimeoutMs, _disposed.Token).ConfigureAwait(false);
                var line = Utf8NoBom.GetBytes(JsonSerializer.Serialize(request) + "\n");
                await pipe.WriteAsync(line, _disposed.Token).ConfigureAwait(false);
                await pipe.FlushAsync(_disposed.Token).ConfigureAwait(false);
                // The reader leaves the pipe open, since the pipe's own using disposes it;
                // byte-order-mark detection is off, so the reply is always read as UTF-8.
                using var reader = new StreamReader(pipe, Utf8NoBom, false, 4096, true);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_disposed.Token);
                // The reply timeout is linked to disposal, so either one ends the read.
                timeout.CancelAfter(ReplyTimeoutMs);
                var reply = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                // An empty or blank reply counts as no answer.
                if (string.IsNullOrWhiteSpace(reply)) return null;
                using var document = JsonDocument.Parse(reply);
                // Cloned because the document and its memory are released when this using ends.
                return document.RootElement.Clone();
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        /// <summary>
        /// Only a JSON boolean true under "ok" counts as success.
        /// </summary>
        private static bool IsOk(JsonElement? reply) =>
            reply is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Falls back to the unreachable message when there is no string "error", including a null
        /// reply.
        /// </summary>
        private static string ErrorOf(JsonElement? reply) =>
            reply is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() ?? string.Empty
                : "Encoder ne odgovara";

        private void StartPumps(AppSettings settings)
        {
            // Any earlier pumps and capture are stopped first, so a single set runs at a time.
            StopPumps();
            // The player tap feeds the main pipe unless line-in replaces it below.
            Func<float[], int> main = buffer => PlayerStreamTap.Read(buffer, 0, buffer.Length, out _);
            WasapiCapture? capture = null;
            // Both "LineIn" and "Line In" select line-in, in any casing.
            if (string.Equals(settings.StreamingAudioSource, "LineIn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(settings.StreamingAudioSource, "Line In", StringComparison.OrdinalIgnoreCase))
            {
                var lineIn = OpenLineIn(settings.StreamingInputDeviceId, out capture);
                main = buffer => lineIn.Read(buffer, 0, buffer.Length);
            }

            // Linked to disposal, so either StopPumps or Dispose ends the pumps.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_disposed.Token);
            lock (_sync)
            {
                // Published under the lock so StopPumps always takes a matching token and capture.
                _pumpStop = stop;
                _lineInCapture = capture;
            }

            _ = Task.Run(() => ServePcmAsync(_inputs.MainPipe, main, true, stop.Token));
            // The AutoDJ pump runs only when a pipe name is set, and passes isMain false so it
            // never stamps the input signal.
            if (!string.IsNullOrWhiteSpace(_inputs.AutoDjPipe))
                _ = Task.Run(() => ServePcmAsync(_inputs.AutoDjPipe, buffer => AutoDjStreamTap.Read(buffer, 0, buffer.Length, out _), false, stop.Token));
        }

        private void StopPumps()
        {
            CancellationTokenSource? stop;
            WasapiCapture? capture;
            lock (_sync)
            {
                // The pair is taken and cleared under the lock, then stopped outside it.
                stop = _pumpStop;
                capture = _lineInCapture;
                _pumpStop = null;
                _lineInCapture = null;
            }

            try { stop?.Cancel(); } catch (ObjectDisposedException) { }
            // Errors while stopping or disposing the capture are ignored.
            try { capture?.StopRecording(); capture?.Dispose(); } catch { }
        }

        /// <summary>
        /// Captures the chosen input device and converts it to the encoder's 44.1 kHz stereo.
        /// </summary>
        private static ISampleProvider OpenLineIn(string deviceId, out WasapiCapture capture)
        {
            using var enumerator = new MMDeviceEnumerator();
            // The device is matched by id in any casing; no match, including a blank id, falls
            // back to the default multimedia capture endpoint.
            var device = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .FirstOrDefault(d => string.Equals(d.ID, deviceId, StringComparison.OrdinalIgnoreCase))
                ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            capture = new WasapiCapture(device);
            // Overflow is discarded so a stalled reader cannot grow the buffer, and ReadFully
            // false lets Read return only what is buffered, so the pump sees 0 and waits.
            var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
            capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            var source = buffer.ToSampleProvider();
            // Mono is duplicated to both channels; with more than two channels, the multiplexer's
            // default mapping keeps the first two.
            if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels > 2) source = new MultiplexingSampleProvider(new[] { source }, 2);
            // Resampling to 44100 Hz follows the channel conversion.
            if (source.WaveFormat.SampleRate != 44100) source = new WdlResamplingSampleProvider(source, 44100);
            // Recording starts only after the DataAvailable handler feeds the buffer.
            capture.StartRecording();
            AppLogger.Info("Streaming izvor: Line In " + device.FriendlyName);
            return source;
        }

        /// <summary>
        /// The Studio is the pipe server and the encoder the client: accept, write PCM16 until the
        /// encoder goes away, accept again. Audio queued while no encoder listened is dropped.
        /// </summary>
        private async Task ServePcmAsync(string pipeName, Func<float[], int> read, bool isMain, CancellationToken token)
        {
            // Both buffers are reused across every connection of this pump.
            var samples = new float[PcmBlockSamples];
            var bytes = new byte[PcmBlockSamples * 2];
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh single-instance server per connection, disposed when the encoder
                    // disconnects or the pump stops.
                    await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    // Discards everything that queued while no encoder was connected, reading
                    // until the source returns 0, so the encoder starts on current audio.
                    while (read(samples) > 0) { }
                    while (!token.IsCancellationRequested)
                    {
                        var count = read(samples);
                        if (count <= 0)
                        {
                            // No audio yet: waits 10 ms instead of spinning.
                            await Task.Delay(10, token).ConfigureAwait(false);
                            continue;
                        }

                        var peak = 0f;
                        for (var i = 0; i < count; i++)
                        {
                            // Clamping keeps the product within short range: 1.0 gives 32767 and
                            // -1.0 gives -32767.
                            var sample = Math.Clamp(samples[i], -1f, 1f);
                            peak = Math.Max(peak, Math.Abs(sample));
                            var value = (short)(sample * short.MaxValue);
                            // Little-endian: low byte first, e.g. 0x1234 is written as 0x34 then
                            // 0x12.
                            bytes[2 * i] = (byte)value;
                            bytes[2 * i + 1] = (byte)(value >> 8);
                        }

                        // Only the bytes for this read's samples are written.
                        await pipe.WriteAsync(bytes.AsMemory(0, count * 2), token).ConfigureAwait(false);
                        // The signal stamp is set only for the main feed, after a successful
                        // write, and only when the block's peak reaches SilencePeak.
                        if (isMain && peak >= SilencePeak) Interlocked.Exchange(ref _pumpSignalTicks, DateTime.UtcNow.Ticks);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Stopping ends the loop; the pipe is disposed by its await using.
                    break;
                }
                catch (Exception ex)
                {
                    // An IOException is the encoder closing its end; accept it again after a pause.
                    if (ex is not IOException) AppLogger.Warn($"PCM pipe {pipeName} greška: {ex.Message}");
                    // Pauses before accepting a new connection; a cancellation during the pause
                    // ends the pump.
                    try { await Task.Delay(EncoderControlContract.RetryDelayMs, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>Rebuilds the status line and raises StatusChanged when anything shown changed.</summary>
        private void Refresh()
        {
            var sessions = _sessions;
            // The shown session is this profile's active one, else any connected one, else any
            // active one, else the first.
            var own = sessions.FirstOrDefault(s => s.Id == ProfileId && s.IsActive) ?? ConnectedSession
                ?? sessions.FirstOrDefault(s => s.IsActive) ?? sessions.FirstOrDefault();
            // A blank StatusText falls back to the session's last error.
            var ownText = own is null ? string.Empty : string.IsNullOrWhiteSpace(own.StatusText) ? own.LastError : own.StatusText;
            // Priority: stopping, then starting until the shown session connects, then a command
            // error while that session is not active, then unreachable, then no session, then the
            // session's text or its state name.
            var status = _stopping ? "Zaustavljanje streama..."
                : _starting && own?.State != EncoderSessionInfo.Connected ? "Pokretanje streama..."
                : _lastCommandError.Length > 0 && own is not { IsActive: true } ? _lastCommandError
                : !_reachable ? "Encoder ne odgovara"
                : own is null ? "Stream nije pokrenut"
                : string.IsNullOrWhiteSpace(ownText) ? own.StateName : ownText;
            _statusText = status;

            // Covers everything the UI shows; BytesSent is included, so the event fires on each
            // poll while bytes are flowing.
            var signature = $"{_reachable}|{_starting}|{_stopping}|{status}|{_lastMetadata}|" +
                string.Join(";", sessions.Select(s => $"{s.Id},{s.State},{s.Status},{s.BytesSent},{s.ReconnectCount},{s.LastError}"));
            lock (_sync)
            {
                // Compare and store under the lock, so concurrent refreshes with the same
                // signature raise the event only once.
                if (signature == _signature) return;
                _signature = signature;
            }

            // Raised outside the lock on whatever thread called Refresh, often a thread-pool
            // thread.
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private static DateTime? TicksToUtc(long ticks) => ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
    }
}
