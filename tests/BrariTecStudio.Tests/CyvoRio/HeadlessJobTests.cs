using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvoRio.Tests;

/// <summary>CyvoRio's command-line jobs, each run as its own process through Program.Main.</summary>
public sealed class HeadlessJobTests(IcecastServer icecast) : IClassFixture<IcecastServer>
{
    [Fact]
    public void SelfTest_EncodesMp3AndPasses()
    {
        var (exit, output) = CyvoRioProcess.Run("--self-test", 30);
        Assert.Equal(0, exit);
        var bytes = Regex.Match(output, @"PASS\|encoder self-test\|lameBytes=(\d+)");
        Assert.True(bytes.Success && long.Parse(bytes.Groups[1].Value) > 0, output);
    }

    [Fact]
    public void CodecProbe_ReportsMp3AvailableAndAacUnavailableWithReason()
    {
        var (exit, output) = CyvoRioProcess.Run("--codec-probe", 30);
        Assert.Equal(0, exit);
        Assert.Matches(@"CODEC\|mp3\|stereo=32,.*,320\|mono=32,.*,320", output);
        Assert.Contains("CODEC|mp3|MP3|status=AVAILABLE", output);
        // Without the FDK library only Media Foundation could give AAC-LC, and it is Windows-only.
        Assert.Matches(@"CODEC\|aac-lc\|AAC\|status=UNAVAILABLE\|.*reason=FDK AAC biblioteka \S+ nije pronađena", output);
        Assert.Matches(@"CODEC\|he-aac\|AAC\+\|status=UNAVAILABLE\|.*reason=\S+", output);
    }

    [Fact]
    public void SoakTest_WorkerStreamsAudioToAllReceivers()
    {
        var (exit, output) = CyvoRioProcess.Run("--soak-test 5", 60);
        Assert.Equal(0, exit);
        var bytes = Regex.Match(output, @"SOAK\|seconds=5\|.*receiverBytes=(\d+)");
        // Three MP3 streams (128 + 192 + 96 kbps) carry far more than the three logins.
        Assert.True(bytes.Success && long.Parse(bytes.Groups[1].Value) > 50_000, output);
        Assert.Equal(3, Regex.Matches(output, @"STATUS\|Online").Count);
    }

    [Fact]
    public void LiveTest_StreamsMp3ToIcecastAndUpdatesTitle()
    {
        var (exit, output) = CyvoRioProcess.Run("--live-test stream 6", 90, new Dictionary<string, string>
        {
            ["OAS_LIVE_HOST"] = "127.0.0.1", ["OAS_LIVE_PORT"] = icecast.Port.ToString(), ["OAS_LIVE_USER"] = "source",
            ["OAS_LIVE_PASS"] = "hackme", ["OAS_LIVE_MOUNT"] = "/livetest", ["OAS_LIVE_CODECS"] = "mp3:128",
        });
        Assert.True(exit == 0, output);
        Assert.Contains("PASS | MP3 (MPEG-1 Layer III) 128 kbps | Icecast SOURCE", output);
        Assert.Contains("Metadata on mountpoint /livetest changed to \"BrariTec Studio - Test MP3 B", icecast.ErrorLog);
    }

    [Fact]
    public async Task Worker_SingleStreamConfig_GoesOnlineAndTheServerPlaysIt()
    {
        // The single-stream login is SHOUTcast v1 on port + 1, which icecast serves for /live.
        var config = new ExternalStreamWorkerConfig { Host = "127.0.0.1", Port = icecast.Port, Username = "source", Password = "hackme" };
        await RunWorkerAsync(config, "/live");
    }

    [Fact]
    public async Task Worker_SingleStreamRefusedLogin_FaultsAndExitsWhileTheInputStaysOpen()
    {
        // Every source login is refused; port + 1 is closed, so the refusal is the last failure.
        var refusing = new TcpListener(IPAddress.Loopback, 0);
        refusing.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await refusing.AcceptTcpClientAsync();
                await client.GetStream().ReadAsync(new byte[256]);
                await client.GetStream().WriteAsync("invalid password\r\n"u8.ToArray());
            }
        });
        var config = new ExternalStreamWorkerConfig { Host = "127.0.0.1", Port = ((IPEndPoint)refusing.LocalEndpoint).Port, Password = "wrong" };
        var pipeName = "cyvorio-test-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var worker = new CyvoRioProcess(pipeName);
        await SendConfigAsync(pipe, config);
        Assert.Equal(3, worker.WaitForExit(30));
        Assert.Contains("ERROR|Authentication failure", worker.Output);
        refusing.Stop();
    }

    [Fact]
    public async Task Worker_StreamsConfig_GoesOnlineThroughStreamManager()
    {
        var config = new ExternalStreamWorkerConfig
        {
            Streams = [new StreamProfile { Id = "multi", Name = "multi", Host = "127.0.0.1", Port = icecast.Port, Mount = "/multi", Password = "hackme" }],
        };
        await RunWorkerAsync(config, "/multi");
    }

    [Fact]
    public async Task Worker_RejectsConfigThatIsNotPcm16Stereo44100()
    {
        var config = new ExternalStreamWorkerConfig { Host = "127.0.0.1", Port = icecast.Port, Password = "hackme", SampleRate = 48000 };
        var pipeName = "cyvorio-test-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var worker = new CyvoRioProcess(pipeName);
        await SendConfigAsync(pipe, config);
        Assert.Equal(3, worker.WaitForExit(30));
        Assert.Contains("ERROR|InvalidOperationException: Phase 1 input must be PCM16 stereo 44100Hz", worker.Output);
    }

    private async Task RunWorkerAsync(ExternalStreamWorkerConfig config, string mount)
    {
        var pipeName = "cyvorio-test-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var worker = new CyvoRioProcess(pipeName);
        await SendConfigAsync(pipe, config);
        using var feeding = new CancellationTokenSource();
        var feeder = FeedToneAsync(pipe, feeding.Token);
        await worker.WaitForOutputAsync("STATUS|Online", 20);
        var heard = await icecast.ListenAsync(mount, 8192);
        var sync = heard.AsSpan(0, heard.Length - 1).IndexOf((byte)0xFF);
        Assert.True(sync >= 0 && (heard[sync + 1] & 0xE0) == 0xE0, "no MPEG frame sync in what a listener hears");
        feeding.Cancel();
        await feeder;
        pipe.Dispose();
        // A closed input pipe ends the worker normally.
        Assert.Equal(0, worker.WaitForExit(30));
    }

    private static async Task SendConfigAsync(NamedPipeServerStream pipe, ExternalStreamWorkerConfig config)
    {
        using var connect = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await pipe.WaitForConnectionAsync(connect.Token);
        var json = JsonSerializer.SerializeToUtf8Bytes(config);
        await pipe.WriteAsync(BitConverter.GetBytes(json.Length));
        await pipe.WriteAsync(json);
    }

    /// <summary>A 440 Hz tone in real time, 4096 stereo frames a block.</summary>
    private static async Task FeedToneAsync(Stream pipe, CancellationToken token)
    {
        var block = new byte[16384];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 0; !token.IsCancellationRequested;)
        {
            for (var i = 0; i < 4096; i++, frame++)
            {
                var v = (short)(Math.Sin(frame * 2 * Math.PI * 440 / 44100) * 8000);
                BitConverter.TryWriteBytes(block.AsSpan(i * 4), v);
                BitConverter.TryWriteBytes(block.AsSpan(i * 4 + 2), v);
            }
            try
            {
                await pipe.WriteAsync(block, token);
                var ahead = TimeSpan.FromSeconds(frame / 44100.0) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) await Task.Delay(ahead, token);
            }
            catch (OperationCanceledException) { }
        }
    }
}

/// <summary>--protocol-test: every mock-server check that does not need the FDK AAC library passes.</summary>
public sealed class ProtocolJobTests
{
    [Fact]
    public void ProtocolTest_PassesEveryCheckThatDoesNotNeedAac()
    {
        var (exit, output) = CyvoRioProcess.Run("--protocol-test", 300);
        var rows = output.Split('\n').Where(l => l.StartsWith("PASS | ") || l.StartsWith("FAIL | ")).ToArray();
        Assert.Equal(25, rows.Length);
        // The checks that encode AAC fail only because the codec is unavailable here; all others pass.
        var failed = rows.Where(r => r.StartsWith("FAIL")).ToArray();
        Assert.All(failed, r => Assert.Contains("nije dostupan", r));
        Assert.Equal(failed.Length == 0 ? 0 : 1, exit);
        Assert.True(rows.Length - failed.Length >= 17, output);
    }
}
