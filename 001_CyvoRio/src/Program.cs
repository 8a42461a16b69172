/*
 * Runs the encoder worker in one of several modes picked from the command line: self-test, UI
 * snapshot, live, protocol, codec-probe and soak tests, the tray UI, or pipe mode. In pipe mode it
 * connects to a named pipe and reads a length-prefixed JSON config. With stream profiles, PCM from
 * the main pipe and an optional AutoDj pipe is handed to a StreamManager. Otherwise a reader task
 * fills a BoundedPcmBuffer while StreamAsync drains it into a LAME MP3 writer over a TCP source
 * connection. A HealthSnapshot is shared by both tasks and reported as pipe-separated status lines
 * on stdout.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Lame;
using NAudio.Wave;
using CyvoRio.Testing;
namespace CyvoRio;
internal static class Program
{
    /// <summary>
    /// Queue depth in blocks. With full 16 KiB blocks that is 96 × 16384 = 1,572,864 bytes, about
    /// 8.9 s of 44.1 kHz stereo PCM16 (176,400 bytes/s).
    /// </summary>
    private const int BufferCapacityBlocks = 96;
    /// <summary>
    /// Size of each pipe read; a block can be shorter when a read returns fewer bytes.
    /// </summary>
    private const int AudioBlockBytes = 16 * 1024;
    [STAThread]
    public static async Task<int> Main(string[] args)
    {
        // Runs before argument parsing, so every mode prints the RUNTIME and CODEC lines first.
        LogRuntimeDiagnostics();
        if (args.Length == 1 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase)) return SelfTest();
        if (args.Length == 2 && args[0].Equals("--ui-snapshot", StringComparison.OrdinalIgnoreCase)) return EncoderUi.Snapshot(args[1]);
        if (args.Length >= 2 && args[0].Equals("--live-test", StringComparison.OrdinalIgnoreCase))
        {
            return await LiveServerTests.RunAsync(args[1], args.Length > 2 && int.TryParse(args[2], out var seconds) ? seconds : 30).ConfigureAwait(false);
        }
        if (args.Length >= 1 && args[0].Equals("--protocol-test", StringComparison.OrdinalIgnoreCase))
        {
            return await ProtocolTests.RunAsync(args.Length > 1 && int.TryParse(args[1], out var seconds) ? seconds : 0).ConfigureAwait(false);
        }
        if (args.Length == 1 && args[0].Equals("--codec-probe", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var line in CodecProbe.Report) Console.WriteLine(line);
            return AudioEncoderFactory.Capabilities.Any(c => c.Available) ? 0 : 1;
        }
        if (args.Length == 2 && args[0].Equals("--soak-test", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(args[1], out var soakSeconds))
            return await SoakTestHarness.RunAsync(soakSeconds).ConfigureAwait(false);
        if (args.Length == 1 && args[0].Equals("--background", StringComparison.OrdinalIgnoreCase)) return EncoderUi.Run(true);
        if (args.Length == 0) return EncoderUi.Run(false);
        // In pipe mode the single argument is the pipe name. Exit codes: 0 for a stop, 1 for a
        // failed test or probe, 2 for bad arguments, 3 for a fault.
        if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.WriteLine("ERROR|Missing pipe name");
            return 2;
        }
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so Ctrl+C only cancels the token and the
        // using/finally cleanup below still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        try
        {
            await using var pipe = await ConnectPipeAsync(args[0], stop.Token).ConfigureAwait(false);
            // The config has to be the first data on the pipe; PCM follows it on the same stream.
            var config = await ReadConfigAsync(pipe, stop.Token).ConfigureAwait(false);
            Validate(config);
            if (config.Streams is { Count: > 0 })
                return await RunMultiStreamPipeAsync(pipe, config.Streams, config.Input, stop.Token).ConfigureAwait(false);
            var buffer = new BoundedPcmBuffer(BufferCapacityBlocks);
            var health = new HealthSnapshot(config);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            Console.WriteLine("STATUS|Connected|input=PCM16 stereo 44100Hz");
            // Started without awaiting, so reading and streaming run at once; the reader's finally
            // completes the buffer, which lets StreamAsync finish after draining.
            var reading = ReadPipeAsync(pipe, buffer, health, linked.Token);
            try { await StreamAsync(config, buffer, health, linked.Token).ConfigureAwait(false); }
            finally { linked.Cancel(); }
            await reading.ConfigureAwait(false);
            if (health.State == EncoderState.Faulted) return 3;
            Console.WriteLine("STATUS|Stopped");
            return 0;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { Console.WriteLine("STATUS|Stopped"); return 0; }
        catch (Exception ex) { Console.WriteLine("ERROR|" + Log.SafeException(ex)); return 3; }
    }
    /// <summary>
    /// Retries forever in 1 s attempts, printing a status line after each timeout; only
    /// cancellation (OperationCanceledException) or another connect error ends the loop.
    /// </summary>
    private static async Task<NamedPipeClientStream> ConnectPipeAsync(string name, CancellationToken token)
    {
        while (true)
        {
            try
            {
                var pipe = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(1000, token).ConfigureAwait(false);
                return pipe;
            }
            catch (TimeoutException)
            {
                Console.WriteLine("STATUS|Connecting input");
            }
        }
    }
    private static async Task ReadPipeAsync(Stream pipe, BoundedPcmBuffer buffer, HealthSnapshot health, CancellationToken token)
    {
        var readBuffer = new byte[AudioBlockBytes];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = await pipe.ReadAsync(readBuffer.AsMemory(), token).ConfigureAwait(false);
                // Zero bytes means the writing side closed the pipe; that is treated as end of
                // input, not as an error.
                if (read == 0) break;
                Interlocked.Add(ref health.BytesReceived, read);
                // Never blocks: when the queue is full the block is dropped, so a stalled server
                // cannot back up the pipe.
                buffer.TryWrite(readBuffer.AsSpan(0, read), health);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { health.IsCompleted = true; buffer.Complete(); }
    }
    /// <summary>
    /// Runs the profile-based path: all streams are started first, then the main pipe and, when
    /// configured, the AutoDj pipe feed the manager. WhenAll waits for both readers, and
    /// StopAllAsync runs even when one of them throws.
    /// </summary>
    private static async Task<int> RunMultiStreamPipeAsync(Stream pipe, IReadOnlyList<StreamProfile> profiles, InputSettings? inputSettings, CancellationToken token)
    {
        await using var manager = new StreamManager(profiles, inputSettings: inputSettings);
        await manager.StartAllAsync(token).ConfigureAwait(false);
        var main = ReadInputToManagerAsync(pipe, manager, InputMode.Main, token);
        var autoDj = string.IsNullOrWhiteSpace(inputSettings?.AutoDjPipe)
            ? Task.CompletedTask
            : ReadAutoDjToManagerAsync(inputSettings!.AutoDjPipe!, manager, token);
        try { await Task.WhenAll(main, autoDj).ConfigureAwait(false); }
        finally { await manager.StopAllAsync().ConfigureAwait(false); }
        return 0;
    }
    private static async Task ReadInputToManagerAsync(Stream pipe, StreamManager manager, InputMode mode, CancellationToken token)
    {
        var pcm = new byte[AudioBlockBytes];
        try
        {
            // Connection state is set true before the first read and reset in finally, so the
            // manager sees the input drop on EOF, cancellation or error.
            manager.Inputs.MarkConnection(mode, true);
            while (!token.IsCancellationRequested)
            {
                var read = await pipe.ReadAsync(pcm.AsMemory(), token).ConfigureAwait(false);
                if (read == 0) break;
                manager.PublishInput(mode, pcm.AsSpan(0, read));
            }
        }
        finally { manager.Inputs.MarkConnection(mode, false); }
    }
    /// <summary>
    /// Reconnect loop for the AutoDj pipe: after a connect timeout, an IO error or the pipe closing
    /// (EOF), it tries again. It leaves the loop only on cancellation or on an exception it does
    /// not catch.
    /// </summary>
    private static async Task ReadAutoDjToManagerAsync(string pipeName, StreamManager manager, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(1000, token).ConfigureAwait(false);
                await ReadInputToManagerAsync(pipe, manager, InputMode.AutoDj, token).ConfigureAwait(false);
            }
            catch (TimeoutException) { }
            catch (System.IO.IOException) when (!token.IsCancellationRequested) { }
        }
    }
    /// <summary>
    /// Keeps a source connection alive while the buffer has data. After a connection failure it
    /// waits 1, 2, 5, 10 s and then 30 s for each later attempt. Example: the third failure in a
    /// row uses delays[2] = 5 s, and the sixth and later all use 30 s. A successful connect resets
    /// the sequence.
    /// </summary>
    private static async Task StreamAsync(ExternalStreamWorkerConfig config, BoundedPcmBuffer buffer, HealthSnapshot health, CancellationToken token)
    {
        int[] delays = [1, 2, 5, 10, 30];
        var delayIndex = 0;
        while (!token.IsCancellationRequested)
        {
            NetworkStream? stream = null;
            LameMP3FileWriter? writer = null;
            try
            {
                SetState(health, EncoderState.Connecting);
                stream = await ConnectAndHandshakeAsync(config, token).ConfigureAwait(false);
                // The writer wraps the socket in a CountingStream tied to health, so encoded
                // output goes straight to the server as it is produced.
                writer = new LameMP3FileWriter(new CountingStream(stream, health), new WaveFormat(config.SampleRate, config.BitsPerSample, config.Channels), config.BitrateKbps);
                // Reset only after the handshake and writer creation both succeed.
                delayIndex = 0;
                SetState(health, EncoderState.Connected);
                Console.WriteLine("STATUS|Online");
                var lastHealth = DateTime.UtcNow;
                // TryRead blocks until a block arrives. It returns false when the buffer is
                // completed and empty, or on cancellation.
                while (!token.IsCancellationRequested && buffer.TryRead(out var block, health, token))
                {
                    writer.Write(block, 0, block.Length);
                    health.BufferFillBlocks = buffer.Count;
                    // Health is printed only when a block is processed and 5 s have passed, so no
                    // line appears while the input is idle.
                    if ((DateTime.UtcNow - lastHealth).TotalSeconds >= 5) { Console.WriteLine($"HEALTH|input={(health.IsCompleted ? "closed" : "connected")}|server={health.State}|buffer={health.BufferFillBlocks}/{BufferCapacityBlocks}|overflow={health.BufferOverflowCount}|underflow={health.BufferUnderflowCount}|received={health.BytesReceived}|encoded={health.BytesEncoded}|sent={health.BytesSent}|reconnects={health.ReconnectCount}"); lastHealth = DateTime.UtcNow; }
                }
                // Input closed and buffer drained: the run ends normally instead of reconnecting.
                if (health.IsCompleted) break;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (AuthFailureException ex)
            {
                health.LastError = ex.Message;
                SetState(health, EncoderState.Faulted);
                Console.WriteLine("ERROR|Authentication failure");
                break;
            }
            catch (Exception ex)
            {
                health.LastError = Log.SafeException(ex);
                Interlocked.Increment(ref health.ReconnectCount);
                SetState(health, EncoderState.Reconnecting);
                var delay = delays[Math.Min(delayIndex++, delays.Length - 1)];
                Console.WriteLine($"STATUS|Reconnecting|attempt={health.ReconnectCount}|delay={delay}s");
                try { await Task.Delay(TimeSpan.FromSeconds(delay), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally { try { writer?.Dispose(); } catch { } try { stream?.Dispose(); } catch { } }
        }
        // Stopped is set only on cancellation; an input-completed exit keeps the Connected state.
        if (token.IsCancellationRequested) SetState(health, EncoderState.Stopped);
    }
    private sealed class AuthFailureException : Exception { public AuthFailureException(string message) : base(message) { } }
    /// <summary>
    /// Tries port+1 first, then the configured port; for example 8000 gives 8001, then 8000. Each
    /// port is tried with every login candidate. Any exception, an auth rejection included, is kept
    /// and the next candidate tried. Only the last one is rethrown, so StreamAsync sees an auth
    /// failure only when it happens on the final attempt.
    /// </summary>
    private static async Task<NetworkStream> ConnectAndHandshakeAsync(ExternalStreamWorkerConfig config, CancellationToken token)
    {
        Exception? last = null;
        foreach (var port in new[] { config.Port + 1, config.Port }.Distinct())
            foreach (var login in BuildSourceLoginCandidates(config))
            {
                var client = new TcpClient { NoDelay = true };
                try
                {
                    await client.ConnectAsync(config.Host, port, token).ConfigureAwait(false);
                    var stream = client.GetStream();
                    await SendAsync(stream, login + "\n", token).ConfigureAwait(false);
                    var response = await ReadResponseAsync(stream, token).ConfigureAwait(false);
                    // The auth check runs first, so a reply containing both "invalid" and "OK"
                    // still counts as rejected.
                    if (response.Contains("invalid", StringComparison.OrdinalIgnoreCase) || response.Contains("in use", StringComparison.OrdinalIgnoreCase))
                        throw new AuthFailureException("Server rejected streaming credentials");
                    // An empty reply (nothing arrived within the wait) counts as accepted; a
                    // non-empty reply must contain "OK" or "icy".
                    if (!string.IsNullOrWhiteSpace(response) && !response.Contains("OK", StringComparison.OrdinalIgnoreCase) && !response.Contains("icy", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Server rejected source login");
                    await SendAsync(stream, BuildHeaderBlock(config), token).ConfigureAwait(false);
                    Console.WriteLine($"STATUS|Connected|server={config.Host}:{port}");
                    return stream;
                }
                catch (Exception ex) { last = ex; try { client.Dispose(); } catch { } }
            }
        throw last ?? new IOException("Streaming connection failed");
    }
    /// <summary>
    /// Lazily yields up to four candidates in order: password, password+sid, user:password,
    /// user:password+sid. The suffix is ":#N" only when Sid &gt; 1, e.g. Sid 2 gives "pass:#2".
    /// Otherwise the suffixed forms equal the plain ones. Without a password nothing is yielded.
    /// </summary>
    private static IEnumerable<string> BuildSourceLoginCandidates(ExternalStreamWorkerConfig c)
    {
        var pass = c.Password.Trim();
        var user = c.Username.Trim();
        var sid = c.Sid > 1 ? $":#{c.Sid}" : string.Empty;
        if (!string.IsNullOrWhiteSpace(pass)) { yield return pass; yield return pass + sid; }
        if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass)) { yield return user + ":" + pass; yield return user + ":" + pass + sid; }
    }
    /// <summary>
    /// ICY source headers with name and URL passed through Log.Header; the empty line at the end
    /// closes the header block before MP3 data starts.
    /// </summary>
    private static string BuildHeaderBlock(ExternalStreamWorkerConfig c) => $"icy-name:{Log.Header(c.RadioName)}\nicy-url:{Log.Header(c.WebsiteUrl)}\nicy-pub:1\nicy-br:{c.BitrateKbps}\ncontent-type:audio/mpeg\n\n";
    private static async Task SendAsync(Stream stream, string text, CancellationToken token) => await stream.WriteAsync(Encoding.ASCII.GetBytes(text), token).ConfigureAwait(false);
    /// <summary>
    /// Waits a fixed 150 ms, then reads once only if data is already waiting, taking at most 4096
    /// bytes. A slower reply is not seen here.
    /// </summary>
    private static async Task<string> ReadResponseAsync(Stream stream, CancellationToken token)
    {
        await Task.Delay(150, token).ConfigureAwait(false);
        if (stream is NetworkStream ns && !ns.DataAvailable) return string.Empty;
        var buffer = new byte[4096];
        var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
        return read <= 0 ? string.Empty : Encoding.UTF8.GetString(buffer, 0, read);
    }
    /// <summary>
    /// Frame layout: a 4-byte length in machine byte order (little-endian on x86/x64), then that
    /// many bytes of UTF-8 JSON. Lengths outside 1..65536 are rejected before allocating. Example:
    /// 00 01 00 00 gives 256.
    /// </summary>
    private static async Task<ExternalStreamWorkerConfig> ReadConfigAsync(Stream stream, CancellationToken token)
    {
        var lenBytes = new byte[4];
        await ReadExactlyAsync(stream, lenBytes, token).ConfigureAwait(false);
        var length = BitConverter.ToInt32(lenBytes);
        if (length <= 0 || length > 64 * 1024) throw new InvalidDataException("Invalid config length");
        var json = new byte[length];
        await ReadExactlyAsync(stream, json, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ExternalStreamWorkerConfig>(json) ?? throw new InvalidDataException("Invalid config");
    }
    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked; EOF before the buffer is full
    /// throws.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), token).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }
    /// <summary>
    /// Both paths require PCM16 stereo 44.1 kHz input. The profile path leaves host, password and
    /// bitrate checks to StreamManager.ValidateProfiles; the single-stream path checks them here,
    /// with bitrate in 24..320 kbps.
    /// </summary>
    private static void Validate(ExternalStreamWorkerConfig c)
    {
        if (c.Streams is { Count: > 0 })
        {
            if (c.SampleRate != 44100 || c.Channels != 2 || c.BitsPerSample != 16)
                throw new InvalidOperationException("Phase 2 input must be PCM16 stereo 44100Hz");
            StreamManager.ValidateProfiles(c.Streams);
            return;
        }
        if (string.IsNullOrWhiteSpace(c.Host) || c.Port <= 0) throw new InvalidOperationException("Server is not configured");
        if (string.IsNullOrWhiteSpace(c.Password)) throw new InvalidOperationException("Password is not configured");
        if (c.SampleRate != 44100 || c.Channels != 2 || c.BitsPerSample != 16) throw new InvalidOperationException("Phase 1 input must be PCM16 stereo 44100Hz");
        if (c.BitrateKbps < 24 || c.BitrateKbps > 320) throw new InvalidOperationException("Bitrate must be between 24 and 320 kbps");
    }
    /// <summary>
    /// Prints a STATE line only on a real change, so repeated calls with the same state stay
    /// silent.
    /// </summary>
    private static void SetState(HealthSnapshot h, EncoderState state) { if (h.State != state) { h.State = state; Console.WriteLine($"STATE|{state}"); } }
    /// <summary>
    /// Checks, in order, MP3 encoding, config and codec validation, buffer overflow counting,
    /// secret redaction and input failover. It returns 1 at the first failure and 0 after printing
    /// PASS.
    /// </summary>
    private static int SelfTest()
    {
        if (!TryEncodeSyntheticMp3(out var mp3Length, out var encoderError)) return Fail("lame encode: " + encoderError);
        if (mp3Length <= 0) return Fail("lame produced no MP3 bytes");
        var valid = new ExternalStreamWorkerConfig { Host = "localhost", Port = 8000, Password = "secret", SampleRate = 44100, Channels = 2, BitsPerSample = 16, BitrateKbps = 128 };
        Validate(valid);
        AudioEncoderFactory.Validate(new StreamProfile { Id = "mp3", Host = "localhost", Port = 8000, Password = "secret", Codec = "mp3", BitrateKbps = 128, SampleRate = 44100, Channels = 2 });
        try { AudioEncoderFactory.Validate(new StreamProfile { Id = "opus", Host = "localhost", Port = 8000, Password = "secret", Codec = "opus", BitrateKbps = 128, SampleRate = 44100, Channels = 2 }); return Fail("unsupported Opus accepted"); } catch (InvalidOperationException) { }
        var badFormat = new ExternalStreamWorkerConfig { Host = "localhost", Port = 8000, Password = "secret", SampleRate = 48000, Channels = 2, BitsPerSample = 16, BitrateKbps = 128 };
        try { Validate(badFormat); return Fail("format validation"); } catch (InvalidOperationException) { }
        var health = new HealthSnapshot(valid);
        var buffer = new BoundedPcmBuffer(2);
        // Capacity 2, three writes: the third is dropped, so the expected result is overflow 1 and
        // count 2.
        buffer.TryWrite(new byte[10], health); buffer.TryWrite(new byte[10], health); buffer.TryWrite(new byte[10], health);
        if (health.BufferOverflowCount != 1 || buffer.Count != 2) return Fail("bounded buffer overflow");
        if (Log.SafeException(new Exception("password=secret")).Contains("secret", StringComparison.OrdinalIgnoreCase)) return Fail("secret redaction");
        var inputRouter = new InputRouter(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        var pcm = new byte[4096];
        // Fills each 16-bit little-endian sample with the same non-zero value so the input is not
        // silent.
        for (var i = 0; i + 1 < pcm.Length; i += 2) { pcm[i] = 0; pcm[i + 1] = 0x20; }
        inputRouter.ObservePcm(InputMode.Main, pcm, 44100, DateTime.UtcNow);
        inputRouter.ObservePcm(InputMode.AutoDj, pcm, 44100, DateTime.UtcNow);
        // AutoDj is fed again 600 ms later while Main is not; evaluating 150 ms after that is
        // expected to switch to AutoDj. Main is then fed at the same instant and the next
        // evaluation is expected to switch back.
        var later = DateTime.UtcNow.AddMilliseconds(600);
        inputRouter.ObservePcm(InputMode.AutoDj, pcm, 44100, later);
        inputRouter.Failover.Evaluate(inputRouter.Main, inputRouter.AutoDj, later.AddMilliseconds(150));
        if (inputRouter.Failover.State != FailoverState.UsingAutoDj) return Fail("MAIN to AUTODJ failover");
        inputRouter.ObservePcm(InputMode.Main, pcm, 44100, later);
        inputRouter.Failover.Evaluate(inputRouter.Main, inputRouter.AutoDj, later.AddMilliseconds(150));
        if (inputRouter.Failover.State != FailoverState.UsingMain) return Fail("AUTODJ to MAIN return");
        buffer.Complete();
        Console.WriteLine($"PASS|encoder self-test|lameBytes={mp3Length}|config validation|state model|bounded buffer|secret redaction");
        return 0;
    }
    private static int Fail(string name) { Console.WriteLine("FAIL|" + name); return 1; }
    private static bool TryEncodeSyntheticMp3(out long bytes, out string error)
    {
        bytes = 0; error = string.Empty;
        try
        {
            using var memory = new MemoryStream();
            using (var writer = new LameMP3FileWriter(memory, new WaveFormat(44100, 16, 2), 128))
            {
                // 44100 × 4 / 2 = 88,200 bytes, half a second of stereo PCM16. The loop writes one
                // 4-byte frame (left and right) per step.
                var pcm = new byte[44100 * 4 / 2];
                for (var i = 0; i < pcm.Length; i += 4) { pcm[i] = 0; pcm[i + 1] = 0x20; pcm[i + 2] = 0; pcm[i + 3] = 0x20; }
                writer.Write(pcm, 0, pcm.Length);
            }
            // Read after the using block, because the writer finishes its output when disposed.
            bytes = memory.Length;
            return bytes > 0;
        }
        catch (Exception ex) { error = Log.SafeException(ex); return false; }
    }
    private static void LogRuntimeDiagnostics()
    {
        // Only checks whether the native library loads by that name; the handle is freed right
        // away.
        var lameOs = NativeLibrary.TryLoad("libmp3lame.dll", out var handle);
        if (lameOs) NativeLibrary.Free(handle);
        Console.WriteLine($"RUNTIME|processArch={(Environment.Is64BitProcess ? "x64" : "x86")}|osArch={(Environment.Is64BitOperatingSystem ? "x64" : "x86")}|encoderTarget=win-x86|lameLoadByName={(lameOs ? "ok" : "n/a (single-file: LAME se učitava iz paketa; važi proba ispod)")}");
        foreach (var codec in AudioEncoderFactory.Capabilities)
            Console.WriteLine($"CODEC|{codec.Codec}|{codec.DisplayName}|status={(codec.Available ? "AVAILABLE" : "UNAVAILABLE")}|backend={codec.Backend}|arch={codec.Architecture}|reason={codec.UnavailableReason ?? codec.Notes}");
    }
}
/// <summary>
/// Counters are public fields so both tasks can update them with Interlocked. State and IsCompleted
/// are plain properties that are set from both tasks.
/// </summary>
sealed class HealthSnapshot(ExternalStreamWorkerConfig config)
{
    public EncoderState State { get; set; }
    public bool IsCompleted { get; set; }
    public long BytesReceived;
    public long BytesEncoded;
    public long BytesSent;
    public long BufferOverflowCount;
    public long BufferUnderflowCount;
    public int ReconnectCount;
    public int BufferFillBlocks;
    public string LastError { get; set; } = string.Empty;
    public int Bitrate => config.BitrateKbps;
}
/// <summary>
/// Fixed-capacity FIFO of PCM blocks between the pipe reader and the encoder. Writes drop the
/// newest block when the queue is full, reads block until data arrives, and Complete ends reading
/// once the queue is empty.
/// </summary>
sealed class BoundedPcmBuffer
{
    private readonly BlockingCollection<byte[]> queue;
    public BoundedPcmBuffer(int capacity) { queue = new BlockingCollection<byte[]>(capacity); }
    public int Count => queue.Count;
    /// <summary>
    /// The guard makes repeated Complete calls harmless.
    /// </summary>
    public void Complete() { if (!queue.IsAddingCompleted) queue.CompleteAdding(); }
    public void TryWrite(ReadOnlySpan<byte> source, HealthSnapshot health)
    {
        // ToArray copies the span, which is needed because the reader reuses its read buffer for
        // the next block.
        if (!queue.TryAdd(source.ToArray()))
        {
            Interlocked.Increment(ref health.BufferOverflowCount);
            Console.WriteLine("BUFFER|Overflow|policy=drop-newest");
        }
    }
    public bool TryRead(out byte[] block, HealthSnapshot health, CancellationToken token)
    {
        try
        {
            // Underflow is counted when the queue is empty just before the blocking Take, meaning
            // the encoder is waiting for input.
            if (queue.Count == 0) Interlocked.Increment(ref health.BufferUnderflowCount);
            block = queue.Take(token);
            return true;
        }
        catch (InvalidOperationException) { block = []; return false; }
        catch (OperationCanceledException) { block = []; return false; }
    }
}
