/*
 * Runs one profile's streaming session on a background task. StartAsync launches RunAsync, which
 * opens a connection, builds an encoder that writes through a CountingStream, and pumps queued PCM
 * into it until the connection fails or the token is cancelled; with AutoReconnect it waits the
 * configured delay and tries again. Input reaches the pump only through Enqueue, which writes into
 * a bounded channel that each new connection replaces. The loop writes the status fields, Snapshot
 * reads them from other threads, and SendMetadataAsync sends titles over the current connection,
 * either inline or through an HTTP admin request.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Channels;

namespace CyvoRio;

/// <summary>
/// One stream profile's connect → encode → send loop. It holds at most one server connection,
/// reconnects after every failure while AutoReconnect is on, keeps the server fed with silence
/// while no input arrives, and sends each distinct title once per connection.
/// </summary>
public sealed class StreamSession
{
    /// <summary>
    /// 44100 samples/s × 2 channels × 2 bytes gives 176400 bytes per second of 16-bit stereo, the
    /// pace the silence fill keeps.
    /// </summary>
    private const int BytesPerSecond = 44100 * 4;
    /// <summary>
    /// This is the capacity in blocks. BufferFill in Snapshot is count × 100 / 64; for example, 16
    /// queued blocks give 25.
    /// </summary>
    private const int QueueBlocks = 64;
    /// <summary>
    /// The silence fill starts only after this long without any input block.
    /// </summary>
    private static readonly TimeSpan InputGap = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ListenerInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// One client is shared by every session for admin metadata requests, with 5 s allowed per
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly StreamProfile profile;
    private readonly IStreamingServerConnection connection;
    private readonly InputSettings settings;
    private readonly string configError;
    private readonly object gate = new();
    /// <summary>
    /// StreamOnceAsync replaces this channel for each connection; Enqueue and Snapshot use
    /// whichever channel is current.
    /// </summary>
    private Channel<byte[]> queue = NewQueue();
    private CancellationTokenSource? stop;
    private Task? loop;
    /// <summary>
    /// These fields are volatile because Enqueue, SendMetadataAsync and Snapshot read them on
    /// threads other than the loop.
    /// </summary>
    private volatile SourceConnection? current;
    private volatile StreamSessionState state;
    private volatile string status = nameof(StreamStatus.Offline);
    private string statusText = string.Empty, serverResponse = string.Empty, protocol = string.Empty, lastError = string.Empty;
    private string metadataStatus = string.Empty, listenerStatus = string.Empty;
    /// <summary>
    /// This is the last title sent on the current connection. It is reset to null per connection,
    /// so after a reconnect the same title goes out again.
    /// </summary>
    private string? sentTitle;
    private int? listeners;
    private DateTime? connectedSince, nextRetry, lastAttempt, listenersUpdated;
    private long overflow, silenceFillMs;
    /// <summary>
    /// CountingStream adds to BytesSent and BytesEncoded with Interlocked, and Snapshot reads them
    /// the same way.
    /// </summary>
    private readonly HealthSnapshot counters = new(new ExternalStreamWorkerConfig());
    private int reconnects;

    public StreamSession(StreamProfile profile, IStreamingServerConnection connection, InputSettings settings, string configError)
    {
        this.profile = profile;
        this.connection = connection;
        this.settings = settings;
        this.configError = configError ?? string.Empty;
        // A configuration error is shown as Error from construction on, before any start.
        if (HasConfigError) { status = nameof(StreamStatus.Error); statusText = this.configError; }
    }

    public bool Enabled => profile.Enabled;
    public bool HasConfigError => configError.Length > 0;
    /// <summary>
    /// The loop task completes when RunAsync ends, either on cancellation or after a failure with
    /// AutoReconnect off.
    /// </summary>
    public bool IsRunning { get { lock (gate) return loop is { IsCompleted: false }; } }
    public InputMode InputMode => profile.InputMode;

    /// <summary>
    /// Starts the loop in the background and returns at once; a running session is left as it is.
    /// A profile with a configuration error is shown as Error and not started.
    /// </summary>
    public Task StartAsync(CancellationToken token)
    {
        lock (gate)
        {
            // A loop that is still running is not doubled.
            if (loop is { IsCompleted: false }) return Task.CompletedTask;
            if (HasConfigError)
            {
                SetStatus(StreamSessionState.Faulted, StreamStatus.Error, configError);
                return Task.CompletedTask;
            }
            // The old token source is disposed only here, where its loop has already completed or
            // never existed.
            stop?.Dispose();
            // The source is linked, so either the caller's token or StopAsync's Cancel stops the
            // loop.
            stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            reconnects = 0;
            var run = stop.Token;
            // CancellationToken.None keeps Task.Run from skipping RunAsync; RunAsync handles its
            // own cancellation.
            loop = Task.Run(() => RunAsync(run), CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    /// <summary>Stops the loop and waits until the connection is closed.</summary>
    public async Task StopAsync()
    {
        Task? running;
        lock (gate)
        {
            // The loop is cancelled under the lock but awaited after leaving it, since a lock
            // cannot span an await.
            stop?.Cancel();
            running = loop;
        }
        // RunAsync catches its own cancellation, so awaiting it after a stop completes without
        // throwing.
        if (running is not null) await running.ConfigureAwait(false);
        // A session with a configuration error keeps its Error status rather than showing Offline.
        if (!HasConfigError) SetStatus(StreamSessionState.Stopped, StreamStatus.Offline, "Zaustavljeno");
    }

    /// <summary>
    /// Takes a copy of the block for the send loop. Input arriving while no connection is online is
    /// not kept; a full queue drops the block and counts an overflow.
    /// </summary>
    public void Enqueue(ReadOnlySpan<byte> pcm, InputMode source)
    {
        if (state != StreamSessionState.Connected || pcm.IsEmpty) return;
        // ToArray copies the block because the caller's span may be reused. TryWrite never waits:
        // on a full channel it returns false and the block is dropped.
        if (!queue.Writer.TryWrite(pcm.ToArray())) Interlocked.Increment(ref overflow);
    }

    private async Task RunAsync(CancellationToken token)
    {
        var attempt = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The first pass shows Connecting; every later pass counts a reconnect and shows
                // the last error.
                if (attempt++ == 0) SetStatus(StreamSessionState.Connecting, StreamStatus.Connecting, "Povezivanje na " + profile.Endpoint);
                else
                {
                    Interlocked.Increment(ref reconnects);
                    SetStatus(StreamSessionState.Reconnecting, StreamStatus.Reconnecting, $"Ponovno povezivanje (pokušaj {reconnects}) — {lastError}");
                }
                lastAttempt = DateTime.UtcNow;
                nextRetry = null;
                try
                {
                    await StreamOnceAsync(token).ConfigureAwait(false);
                    // The send loop only ends by itself when the connection drops.
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (StreamConnectException ex)
                {
                    Fail(StatusFor(ex.Failure), ex.Message, ex.ServerResponse);
                }
                catch (Exception ex) when (state == StreamSessionState.Connected)
                {
                    Fail(StreamStatus.ConnectionLost, "Veza sa serverom je prekinuta: " + Log.SafeException(ex), serverResponse);
                }
                catch (Exception ex)
                {
                    Fail(StreamStatus.Error, Log.SafeException(ex), serverResponse);
                }
                // Without AutoReconnect the loop ends after the first failure. The state becomes
                // Faulted, and the status stays the one Fail set.
                if (!settings.AutoReconnect)
                {
                    state = StreamSessionState.Faulted;
                    break;
                }
                var delay = TimeSpan.FromSeconds(settings.EffectiveReconnectSeconds);
                nextRetry = DateTime.UtcNow + delay;
                // On a stop, Task.Delay throws OperationCanceledException, which the outer filter
                // absorbs.
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Fail always sets Reconnecting; RunAsync overrides this with Faulted when no retry follows.
    /// </summary>
    private void Fail(StreamStatus failure, string message, string response)
    {
        lastError = message;
        serverResponse = response;
        connectedSince = null;
        SetStatus(StreamSessionState.Reconnecting, failure, message);
    }

    /// <summary>One connection: log in, encode and send until the connection fails or the token stops it.</summary>
    private async Task StreamOnceAsync(CancellationToken token)
    {
        // The connection calls this callback during connect; it switches the status to
        // Authenticating and keeps the current state.
        var source = await connection.ConnectAsync(profile, token,
            () => SetStatus(state, StreamStatus.Authenticating, "Prijava izvora na " + profile.Endpoint)).ConfigureAwait(false);
        IAudioEncoder? encoder = null;
        try
        {
            current = source;
            serverResponse = source.ServerResponse;
            protocol = source.Protocol;
            // The encoder is built only after login, and its output passes through CountingStream
            // into the connection's audio stream.
            encoder = AudioEncoderFactory.Create(profile, new CountingStream(source.Audio, counters));
            // A fresh queue is created before the state turns Connected, so Enqueue, which checks
            // Connected first, writes only into this connection's queue and no block from an
            // earlier connection is sent.
            queue = NewQueue();
            sentTitle = null;
            connectedSince = DateTime.UtcNow;
            metadataStatus = string.Empty;
            // Enqueue starts accepting input from this point.
            SetStatus(StreamSessionState.Connected, StreamStatus.Online, $"ONLINE · {protocol} · {CodecIds.DisplayName(profile.Codec)} {profile.BitrateKbps} kbps");
            await PumpAsync(encoder, token).ConfigureAwait(false);
        }
        finally
        {
            // The encoder's last frames go out before the connection closes; the old connection is
            // always gone before the next one is opened.
            try { encoder?.Dispose(); } catch { }
            // current is cleared before the connection closes, so SendMetadataAsync stops picking
            // it up.
            current = null;
            source.Dispose();
        }
    }

    /// <summary>
    /// Encodes queued input as it arrives. When no input has come for a moment, silence keeps the
    /// stream at real-time pace so the server does not drop the source.
    /// </summary>
    private async Task PumpAsync(IAudioEncoder encoder, CancellationToken token)
    {
        var reader = queue.Reader;
        var clock = Stopwatch.StartNew();
        var lastInput = TimeSpan.Zero;
        var nextListeners = TimeSpan.FromSeconds(30);
        long pcmBytes = 0;
        // This is 17640 zero bytes, which is 100 ms of silent 16-bit stereo.
        byte[] silence = new byte[BytesPerSecond / 10];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // TryRead is the fast path. Otherwise the wait lasts at most 100 ms, so the silence
            // and listener checks still run when nothing arrives.
            if (!reader.TryRead(out var block))
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                wait.CancelAfter(100);
                try { block = await reader.ReadAsync(wait.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { block = null; }
            }
            if (block is not null)
            {
                encoder.Encode(block);
                pcmBytes += block.Length;
                lastInput = clock.Elapsed;
            }
            else if (clock.Elapsed - lastInput >= InputGap)
            {
                // due is the number of bytes real time would have produced minus the bytes
                // encoded. For example, 5 s after connecting with 3 s of input: 5 × 176400 −
                // 529200 = 352800 bytes, which is 20 silence blocks (2 s). A negative value adds
                // nothing.
                var due = (long)(clock.Elapsed.TotalSeconds * BytesPerSecond) - pcmBytes;
                // Only whole 100 ms blocks are sent; a remainder waits for a later pass.
                while (due >= silence.Length)
                {
                    encoder.Encode(silence);
                    pcmBytes += silence.Length;
                    due -= silence.Length;
                    Interlocked.Add(ref silenceFillMs, 100);
                }
            }
            // The first listener probe runs 30 s after connecting, then every 60 s.
            if (clock.Elapsed >= nextListeners)
            {
                nextListeners = clock.Elapsed + ListenerInterval;
                // The probe is not awaited, so the pump keeps its pace while the request runs.
                _ = ProbeListenersAsync(token);
            }
        }
    }

    private async Task ProbeListenersAsync(CancellationToken token)
    {
        try
        {
            var (count, reason) = await ListenerProbe.QueryAsync(profile, token).ConfigureAwait(false);
            listeners = count;
            listenerStatus = reason;
            listenersUpdated = DateTime.UtcNow;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sends the title while the stream is online, once per distinct title: Icecast through its admin
    /// request, SHOUTcast v2 inside the stream, SHOUTcast v1 through its admin.cgi request.
    /// </summary>
    public async Task SendMetadataAsync(string song, CancellationToken token)
    {
        var source = current;
        // The title is skipped when metadata is off, the session is not Connected, there is no
        // current connection, or the title equals the last one sent on this connection.
        if (!profile.SendMetadata || state != StreamSessionState.Connected || source is null || song == sentTitle) return;
        // The title is recorded before sending, so a failed request is not retried for the same
        // title.
        sentTitle = song;
        // A connection that carries inline metadata takes the title into the stream, and no HTTP
        // request is made.
        if (source.InlineMetadata is { } inline)
        {
            inline.QueueMetadata(song);
            metadataStatus = "Poslato u toku: " + song;
            return;
        }
        // Icecast updates by mount and states UTF-8. Every other server type uses admin.cgi with
        // the password in the query.
        var query = profile.ServerType == StreamServerType.Icecast
            ? $"/admin/metadata?mount={Uri.EscapeDataString(profile.Mount)}&mode=updinfo&song={Uri.EscapeDataString(song)}&charset=UTF-8"
            : $"/admin.cgi?pass={Uri.EscapeDataString(profile.Password)}&mode=updinfo&song={Uri.EscapeDataString(song)}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder("http", profile.Host, profile.Port).Uri + query.TrimStart('/'));
            // Both request kinds carry Basic credentials made from username:password in UTF-8 and
            // Base64.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{profile.Username}:{profile.Password}")));
            // SHOUTcast v1 answers admin requests only to browser-like clients.
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (BrariTec Studio)");
            using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
            metadataStatus = response.IsSuccessStatusCode
                ? "Poslato: " + song
                : $"Greška: server je odbio naslov (HTTP {(int)response.StatusCode})";
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            metadataStatus = "Greška: " + Log.SafeException(ex);
        }
    }

    public StreamHealthSnapshot Snapshot(InputRouter inputs)
    {
        var failover = inputs.Failover;
        var main = inputs.Main;
        // The count comes from the current connection's channel, or 0 if the reader cannot count.
        var queued = queue.Reader.CanCount ? queue.Reader.Count : 0;
        return new StreamHealthSnapshot
        {
            Id = profile.Id, Name = profile.Name, Enabled = profile.Enabled,
            ServerType = profile.ServerType.ToString(), ServerTypeDisplay = ServerTypes.DisplayName(profile.ServerType),
            Host = profile.Host, Port = profile.Port, Mount = profile.Mount, StreamId = profile.StreamId,
            State = state, Status = status, StatusText = statusText, ServerResponse = serverResponse,
            Protocol = protocol.Length > 0 ? protocol : StreamingServerConnectionFactory.For(profile.ServerType).Protocol,
            Codec = CodecIds.Normalize(profile.Codec), CodecDisplay = CodecIds.DisplayName(profile.Codec),
            CodecDetail = $"{CodecIds.TechnicalName(profile.Codec)} {profile.BitrateKbps} kbps {(profile.Channels == 1 ? "mono" : "stereo")} {profile.SampleRate} Hz",
            ContentType = CodecIds.ContentType(profile.Codec, profile.ServerType),
            Channels = profile.Channels, SampleRate = profile.SampleRate,
            NextRetryUtc = nextRetry, LastAttemptUtc = lastAttempt, LastError = lastError,
            ConfiguredInputMode = profile.InputMode,
            CurrentInputSource = profile.InputMode == InputMode.AutoFailover ? failover.CurrentInput : profile.InputMode,
            FailoverState = failover.State, FailoverCount = failover.FailoverCount, LastFailoverUtc = failover.LastFailoverUtc,
            MainHealthy = main.SignalPresent, AutoDjHealthy = inputs.AutoDj.SignalPresent,
            MetadataStatus = metadataStatus, BitrateKbps = profile.BitrateKbps,
            BufferFill = queued * 100 / QueueBlocks,
            BytesSent = Interlocked.Read(ref counters.BytesSent), BytesEncoded = Interlocked.Read(ref counters.BytesEncoded),
            OverflowCount = Interlocked.Read(ref overflow), SilenceFillMs = Interlocked.Read(ref silenceFillMs),
            ReconnectCount = reconnects, ConnectedSinceUtc = connectedSince, SendMetadata = profile.SendMetadata,
            Listeners = listeners, ListenerStatus = listenerStatus, ListenersUpdatedUtc = listenersUpdated, StatsUrl = profile.StatsUrl,
        };
    }

    /// <summary>The operator status a failed login or connect is shown as.</summary>
    public static StreamStatus StatusFor(StreamFailure failure) => failure switch
    {
        StreamFailure.AuthFailed => StreamStatus.AuthFailed,
        StreamFailure.Dns or StreamFailure.PortRefused or StreamFailure.Timeout or StreamFailure.Network => StreamStatus.ServerUnavailable,
        StreamFailure.SourceInUse or StreamFailure.MountInvalid or StreamFailure.SidInvalid or StreamFailure.ServerFull
            or StreamFailure.WrongServerType => StreamStatus.ConnectionRejected,
        StreamFailure.FormatRejected => StreamStatus.UnsupportedFormat,
        _ => StreamStatus.Error,
    };

    /// <summary>
    /// changed compares the old status name, so a log line is written only when the status itself
    /// changes, not when only the text changes.
    /// </summary>
    private void SetStatus(StreamSessionState newState, StreamStatus newStatus, string text)
    {
        var changed = status != newStatus.ToString();
        state = newState;
        statusText = text;
        status = newStatus.ToString();
        if (changed) EncoderLog.Write($"{profile.Id}|STATUS|{newStatus}|{text}");
    }

    /// <summary>
    /// In Wait mode Enqueue's TryWrite rejects the block when the channel is full instead of
    /// dropping an older block; SingleReader fits the single pump.
    /// </summary>
    private static Channel<byte[]> NewQueue() =>
        Channel.CreateBounded<byte[]>(new BoundedChannelOptions(QueueBlocks) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
}
