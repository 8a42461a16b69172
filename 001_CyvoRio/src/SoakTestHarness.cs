/*
 * Runs a timed soak test of an external encoder worker process. It starts three loopback TCP
 * receivers that each behave differently, launches the worker with a fresh named-pipe name, and
 * sends a length-prefixed JSON config with one stream per receiver. It then streams sine-wave PCM
 * blocks for the requested number of seconds and closes the pipe. After the worker exits it prints
 * the worker's stdout and a SOAK summary line. It returns 0 only if the worker exited with code 0
 * and every receiver counted bytes; otherwise it returns 3.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CyvoRio;

public static class SoakTestHarness
{
    /// <summary>
    /// Runs the x86 encoder worker against three local TCP receivers: one that reads normally,
    /// one that disconnects mid-stream and one that reads slowly.
    /// </summary>
    public static async Task<int> RunAsync(int seconds, CancellationToken token = default)
    {
        if (seconds <= 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        int[] ports = Enumerable.Range(0, 3).Select(_ => GetFreePort()).ToArray();
        await using LocalReceiver r1 = new LocalReceiver(ports[0]);
        // The receiver's disconnect flag is set only once, so only the first connection that
        // pushes the running total past 250,000 bytes is closed. Any later connection is read
        // until its peer closes.
        await using LocalReceiver r2 = new LocalReceiver(ports[1]) { DisconnectAfterBytes = 250_000 };
        await using LocalReceiver r3 = new LocalReceiver(ports[2]) { ReadDelay = TimeSpan.FromMilliseconds(40) };
        // StartAsync binds the listener before it returns, so all three ports accept connections
        // before the worker is launched.
        await Task.WhenAll(r1.StartAsync(token), r2.StartAsync(token), r3.StartAsync(token));

        // Profile i targets ports[i], so bitrates come out as 128, 192 and 96 kbps for streams 1,
        // 2 and 3; stream 2 goes to the disconnecting receiver.
        StreamProfile[] profiles = Enumerable.Range(0, 3).Select(i => new StreamProfile
        {
            Id = $"stream-{i + 1}",
            Name = $"Test {i + 1}",
            Host = "127.0.0.1",
            Port = ports[i],
            Mount = "/test",
            Password = "test",
            ServerType = StreamServerType.Icecast,
            BitrateKbps = i == 1 ? 192 : i == 0 ? 128 : 96
        }).ToArray();

        string worker = FindX86Worker();
        // The "N" format gives 32 hex digits with no hyphens, so each run uses a pipe name of its
        // own.
        string pipe = "BrariTecSoak_" + Guid.NewGuid().ToString("N");
        await using NamedPipeServerStream server = new(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var process = StartWorker(worker, pipe);
        // The worker is started first and receives the pipe name as an argument, so this wait ends
        // when it connects. The config must be the first data written.
        await server.WaitForConnectionAsync(token).ConfigureAwait(false);
        var config = new ExternalStreamWorkerConfig { SampleRate = 44100, Channels = 2, BitsPerSample = 16, Streams = profiles.ToList() };
        await SendConfigAsync(server, config, token).ConfigureAwait(false);

        var pcm = new byte[16384];
        DateTime start = DateTime.UtcNow;
        int blocks = 0;
        while ((DateTime.UtcNow - start).TotalSeconds < seconds && !token.IsCancellationRequested)
        {
            // The block index keeps the sample counter running across blocks, so the wave has no
            // phase jump between writes.
            FillSine(pcm, blocks++);
            await server.WriteAsync(pcm.AsMemory(), token).ConfigureAwait(false);
            // Each block holds 16384 / 4 = 4096 stereo 16-bit frames, and 4096 / 44100 ≈ 93 ms, so this delay
            // paces each write to the length of the block it sends.
            await Task.Delay(TimeSpan.FromSeconds(pcm.Length / 4.0 / 44100), token).ConfigureAwait(false);
        }
        await server.FlushAsync(token).ConfigureAwait(false);
        // Closing the write end gives the worker end-of-stream on the pipe; only then is waiting
        // for its exit meaningful.
        server.Dispose();
        await process.WaitForExitAsync(token).ConfigureAwait(false);
        // Stdout is read only after exit, while stderr was already drained in StartWorker.
        string output = await process.StandardOutput.ReadToEndAsync(token).ConfigureAwait(false);
        Console.WriteLine(output.Trim());
        Console.WriteLine($"SOAK|seconds={seconds}|workerArch=x86|receiverBytes={r1.BytesReceived + r2.BytesReceived + r3.BytesReceived}|reconnectReceiverBytes={r2.BytesReceived}");
        bool ok = process.ExitCode == 0 && r1.BytesReceived > 0 && r2.BytesReceived > 0 && r3.BytesReceived > 0;
        return ok ? 0 : 3;
    }

    private static int GetFreePort()
    {
        // Port 0 asks the OS for any free loopback port; the listener is stopped right away so the
        // receiver can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
    }

    private static string FindX86Worker()
    {
        // Outside Windows no CyvoRio.exe exists: the worker is this build itself, started by dotnet
        // with the headless runtimeconfig beside it.
        if (!OperatingSystem.IsWindows()) return typeof(SoakTestHarness).Assembly.Location;
        // Searches the current directory recursively and takes the first executable whose path
        // contains "win-x86", ignoring case.
        string[] matches = Directory.GetFiles(Directory.GetCurrentDirectory(), "CyvoRio.exe", SearchOption.AllDirectories)
            .Where(p => p.Contains("win-x86", StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.FirstOrDefault() ?? throw new FileNotFoundException("x86 CyvoRio.exe not found; build the encoder Release artifact first.");
    }

    private static System.Diagnostics.Process StartWorker(string exe, string pipeName)
    {
        var dll = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        var runtimeConfig = Path.Combine(Path.GetDirectoryName(exe)!, "CyvoRio.headless.runtimeconfig.json");
        // For a .dll, the current process host runs "exec" with the headless runtimeconfig beside
        // the dll. An executable is started directly. In both cases the pipe name is the last
        // argument.
        var psi = new System.Diagnostics.ProcessStartInfo { FileName = dll ? Environment.ProcessPath! : exe, Arguments = dll ? $"exec --runtimeconfig \"{runtimeConfig}\" \"{exe}\" {pipeName}" : pipeName, WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("Could not start x86 encoder worker");
        // Stderr is drained in the background and the result discarded, so a full stderr pipe
        // cannot stall the worker.
        _ = p.StandardError.ReadToEndAsync();
        return p;
    }

    private static async Task SendConfigAsync(Stream pipe, ExternalStreamWorkerConfig config, CancellationToken token)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(config);
        // Writes a 4-byte length prefix in machine byte order, then the UTF-8 JSON. For example, a
        // 300-byte body on a little-endian machine gives the prefix 2C 01 00 00.
        await pipe.WriteAsync(BitConverter.GetBytes(json.Length), token).ConfigureAwait(false);
        await pipe.WriteAsync(json, token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }

    private static void FillSine(byte[] pcm, int block)
    {
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // Each 16-bit value counts as one step of the sample index: block 1 starts at 1 ×
            // 16384 / 2 = 8192. The amplitude is 8000 out of the 32767 maximum.
            short v = (short)(Math.Sin((block * pcm.Length / 2 + i / 2) * 2 * Math.PI * 440 / 44100) * 8000);
            // Low byte first, high byte second, which gives little-endian 16-bit PCM.
            pcm[i] = (byte)v;
            pcm[i + 1] = (byte)(v >> 8);
        }
    }
}

public sealed class LocalReceiver : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private Task? loop;
    /// <summary>
    /// Acts as a 0/1 flag that CompareExchange flips once, so the forced disconnect happens at most
    /// one time per receiver.
    /// </summary>
    private int disconnectTriggered;

    public LocalReceiver(int port) => listener = new TcpListener(IPAddress.Loopback, port);

    public int DisconnectAfterBytes { get; init; }
    public TimeSpan ReadDelay { get; init; }
    /// <summary>
    /// A single running total across every connection this receiver has accepted.
    /// </summary>
    public long BytesReceived { get; private set; }

    public Task StartAsync(CancellationToken token)
    {
        listener.Start();
        loop = Task.Run(() => LoopAsync(token));
        return Task.CompletedTask;
    }

    private async Task LoopAsync(CancellationToken token)
    {
        try
        {
            // The stop token is checked only between accepts; DisposeAsync stops the listener to
            // end a pending accept.
            while (!token.IsCancellationRequested && !stop.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(token);
                // Each connection is read on its own task and never awaited, so a slow or closing
                // client does not hold up further accepts.
                _ = Task.Run(() => ReadClientAsync(client, token), token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReadClientAsync(TcpClient client, CancellationToken token)
    {
        using TcpClient ownedClient = client;
        using NetworkStream stream = ownedClient.GetStream();
        byte[] buffer = new byte[8192];
        try
        {
            // The workers log in as Icecast sources, so the receiver accepts the login first;
            // what it counts after that is encoded audio.
            await stream.WriteAsync("HTTP/1.0 200 OK\r\n\r\n"u8.ToArray(), token);
            while (!token.IsCancellationRequested)
            {
                int read = await stream.ReadAsync(buffer, token);
                // A read of zero bytes means the peer closed its side.
                if (read == 0) break;
                BytesReceived += read;
                // Breaking out leaves the using blocks, which closes this connection.
                if (DisconnectAfterBytes > 0 && BytesReceived >= DisconnectAfterBytes && Interlocked.CompareExchange(ref disconnectTriggered, 1, 0) == 0)
                    break;
                if (ReadDelay > TimeSpan.Zero)
                    await Task.Delay(ReadDelay, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        // Whatever exception ends the loop after the listener is stopped is swallowed here.
        if (loop is not null) try { await loop; } catch { }
        stop.Dispose();
    }
}

/// <summary>
/// The harness sets only the sample format and Streams; the other fields keep their defaults, and
/// Input stays null.
/// </summary>
public sealed class ExternalStreamWorkerConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int Sid { get; set; } = 1;
    public int BitrateKbps { get; set; } = 128;
    public string Mode { get; set; } = "Stereo";
    public string RadioName { get; set; } = "BrariTec Studio";
    public string WebsiteUrl { get; set; } = string.Empty;

    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public int BitsPerSample { get; set; } = 16;

    public InputSettings? Input { get; set; }
    public List<StreamProfile>? Streams { get; set; }
}
