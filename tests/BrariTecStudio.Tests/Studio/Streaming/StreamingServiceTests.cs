/*
 * Drives StreamingService against EncoderPeer over the real named pipes, so the tests join the
 * non-parallel StreamingPipes collection. They cover the config that start builds from AppSettings
 * and a refused start. They also cover how status polling maps snapshots onto sessions, and how
 * metadata is sent once unless forced. Stop commands and the pump that turns player float audio
 * into 16-bit PCM on the main pipe are covered as well. Each test creates the peer before the
 * service, so the control pipe is already listening.
 */
using System.IO.Pipes;
using BrariTecRadioStudio.AudioEngine.Streaming;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using CyvoRio;
using NAudio.Wave;

namespace BrariTecStudio.Tests.Studio.Streaming;

[Collection(nameof(StreamingPipes))]
public sealed class StreamingServiceTests
{
    /// <summary>
    /// The server is given as a URL with scheme, port and path, and Mono with BACKUP input; the
    /// start test checks how each is translated.
    /// </summary>
    private static AppSettings Settings() => new()
    {
        RadioName = "Radio Test", StreamingServerIp = "http://stream.example.org:8000/live", StreamingServerPort = 8000,
        StreamingPassword = "secret", StreamingSid = 3, StreamingBitrateKbps = 192, StreamingMode = "Mono", StreamingInputMode = "BACKUP"
    };

    [Fact]
    public async Task Start_SendsConfigFromSettingsAndReturnsOnceTheSessionIsConnected()
    {
        await using var peer = new EncoderPeer();
        using var service = new StreamingService();

        // Start sends config, and the peer answers by turning the profile into a Connected
        // snapshot; the service then reports streaming at 192 kbps.
        Assert.True(await service.StartAsync(Settings()));

        var config = Assert.Single(peer.Sent("config"));
        var profile = config.GetProperty("profile");
        // Only the host name is sent; scheme, port and path are stripped from the URL.
        Assert.Equal("stream.example.org", profile.GetProperty("host").GetString());
        Assert.Equal(8000, profile.GetProperty("port").GetInt32());
        Assert.Equal("secret", profile.GetProperty("password").GetString());
        Assert.Equal(3, profile.GetProperty("streamId").GetInt32());
        Assert.Equal(192, profile.GetProperty("bitrate").GetInt32());
        Assert.Equal("Radio Test", profile.GetProperty("name").GetString());
        Assert.Equal("shoutcastv2", profile.GetProperty("serverType").GetString());
        // The BACKUP input mode is sent as AUTO_FAILOVER, and Mono becomes one channel.
        Assert.Equal("AUTO_FAILOVER", profile.GetProperty("inputMode").GetString());
        Assert.Equal(1, profile.GetProperty("channels").GetInt32());
        // The pipe names sent here are the ones the PCM pump serves, as the last test connects to
        // the main one.
        Assert.Equal("BrariTecStudio.Main", config.GetProperty("mainPipe").GetString());
        Assert.Equal("BrariTecStudio.AutoDJ", config.GetProperty("autoDjPipe").GetString());
        Assert.True(service.IsStreaming);
        Assert.Equal(192, service.ActiveBitrateKbps);
        Assert.Equal("ONLINE", service.HeaderStatusText);
    }

    [Fact]
    public async Task Start_ReportsTheEncodersRefusalInStatus()
    {
        await using var peer = new EncoderPeer();
        using var service = new StreamingService();
        var settings = Settings();
        // With no password the peer's endpoint check refuses the profile, and its error text is
        // copied into StatusText.
        settings.StreamingPassword = string.Empty;

        Assert.False(await service.StartAsync(settings));
        Assert.Equal("Lozinka nije podešena", service.StatusText);
        Assert.False(service.IsConnecting);
    }

    [Fact]
    public async Task Getstatus_MapsStreamsOntoSessionState_AndAnUnansweredPollClearsThem()
    {
        var since = DateTime.UtcNow.AddMinutes(-5);
        // One stream is connected and one is reconnecting after an auth failure, so the service
        // must combine healthy and failing sessions.
        var peer = new EncoderPeer(
            new StreamHealthSnapshot { Id = "studio", Name = "Radio", State = StreamSessionState.Connected, Status = "Online", StatusText = "ONLINE · SHOUTcast v2", BitrateKbps = 128, BytesSent = 5000, ReconnectCount = 2, ConnectedSinceUtc = since, ConfiguredInputMode = InputMode.AutoFailover },
            new StreamHealthSnapshot { Id = "backup", Name = "Backup", State = StreamSessionState.Reconnecting, Status = "AuthFailed", BytesSent = 100, ReconnectCount = 1 });
        peer.Main.SignalPresent = true;
        peer.Main.LastDataUtc = since.AddMinutes(4);
        using var service = new StreamingService();
        var changes = 0;
        service.StatusChanged += (_, _) => Interlocked.Increment(ref changes);

        // Only getstatus is exchanged here; the session properties below all come from that one
        // reply.
        Assert.True(await service.EnsureEncoderBackgroundAsync());

        Assert.True(service.IsEncoderReachable);
        Assert.Equal(2, service.Sessions.Count);
        Assert.Equal((int)InputMode.AutoFailover, service.Sessions[0].ConfiguredInputMode);
        Assert.True(service.Sessions[1].IsFailing);
        // IsStreaming comes from the connected session and IsConnecting from the reconnecting one.
        Assert.True(service.IsStreaming && service.IsConnecting && service.HasActiveEncoderSession);
        // Counters are summed over sessions: 2 + 1 = 3 reconnects and 5000 + 100 = 5100 bytes.
        Assert.Equal(3, service.ReconnectCount);
        Assert.Equal(5100, service.TotalBytesSent);
        // Bitrate and connection start come from the connected session, so the duration is at
        // least the 5 minutes since.
        Assert.Equal(128, service.ActiveBitrateKbps);
        Assert.Equal(since, service.StreamConnectedUtc);
        Assert.True(service.CurrentConnectionDuration >= TimeSpan.FromMinutes(5));
        Assert.NotNull(service.LastSuccessfulWriteUtc);
        // The input signal time comes from the peer's Main LastDataUtc, four minutes after since.
        Assert.Equal(since.AddMinutes(4), service.LastInputSignalUtc);
        Assert.Equal("ONLINE · SHOUTcast v2", service.StatusText);
        Assert.True(changes > 0);

        // No encoder answers and none can be launched from the test folder.
        await peer.DisposeAsync();
        // With no reply, every session is cleared and the status falls back to the no-answer text.
        Assert.False(await service.EnsureEncoderBackgroundAsync());
        Assert.False(service.IsEncoderReachable || service.IsStreaming || service.HasActiveEncoderSession);
        Assert.Empty(service.Sessions);
        Assert.Equal("Encoder ne odgovara", service.StatusText);
        Assert.Equal("OFFLINE", service.HeaderStatusText);
    }

    [Fact]
    public async Task Metadata_SendsTheTitleOnce_UnlessForced()
    {
        await using var peer = new EncoderPeer();
        using var service = new StreamingService();
        await service.EnsureEncoderBackgroundAsync();

        // The title is trimmed before sending, and an identical title is not sent again unless
        // forceReplace is set.
        Assert.True(await service.SendMetadataAsync("  Artist - Title "));
        Assert.Equal("Artist - Title", service.LastMetadata);
        Assert.True(await service.SendMetadataAsync("Artist - Title"));
        Assert.Single(peer.Sent("metadata"));
        Assert.True(await service.SendMetadataAsync("Artist - Title", forceReplace: true));
        Assert.All(peer.Sent("metadata"), m => Assert.Equal("Artist - Title", m.GetProperty("song").GetString()));
        // The forced resend is the second message, with the same trimmed text.
        Assert.Equal(2, peer.Sent("metadata").Length);
    }

    [Fact]
    public async Task Stop_SendsStopstreamForTheStudioProfile_AndStopAllAndLicenceBlockSendStopall()
    {
        await using var peer = new EncoderPeer();
        using var service = new StreamingService();
        Assert.True(await service.StartAsync(Settings()));

        // A manual stop targets only the studio profile, whose id the service uses for its own
        // stream.
        await service.StopAsync(StreamStopOrigin.UserButton, manualStop: true);
        Assert.Equal("studio", Assert.Single(peer.Sent("stopstream")).GetProperty("id").GetString());
        Assert.False(service.IsStreaming || service.HasActiveEncoderSession || service.IsStopping);

        // StopAllEncoderSessionsAsync and the licence block each send one stopall, two in all.
        Assert.True(await service.StopAllEncoderSessionsAsync());
        await service.StopForLicenseBlockAsync();
        Assert.Equal(2, peer.Sent("stopall").Length);
    }

    [Fact]
    public async Task PcmPump_ServesThePlayerTapAsPcm16StereoOnTheMainPipe_UntilStopped()
    {
        await using var peer = new EncoderPeer();
        using var service = new StreamingService();
        // The tap is static, so it is reset to keep audio from earlier tests out of this one.
        PlayerStreamTap.Reset();
        Assert.True(await service.StartAsync(Settings()));

        // Connect as the encoder's ReadInputAsync does.
        await using var pipe = new NamedPipeClientStream(".", "BrariTecStudio.Main", PipeDirection.In, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        // Scaled by 32767 and truncated, 0.5 gives 16383 and 0.25 gives 8191, while 2 and -2 clip
        // to 32767 and -32767.
        float[] block = [0.5f, -0.5f, 1f, -1f, 2f, -2f, 0f, 0.25f];
        using var publishing = new CancellationTokenSource();
        var publisher = Task.Run(async () =>
        {
            // Audio queued before the encoder connected is dropped, so keep publishing until read.
            while (!publishing.IsCancellationRequested)
            {
                // Eight floats in a stereo float format are four frames, which become eight 16-bit
                // samples.
                PlayerStreamTap.Publish(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), block, 0, block.Length);
                await Task.Delay(10);
            }
        });
        // Eight samples at two bytes each make 16 bytes.
        var bytes = new byte[block.Length * 2];
        // The read waits at most 5 seconds, so a pump that never delivers fails the test instead
        // of hanging.
        await pipe.ReadExactlyAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        publishing.Cancel();
        await publisher;

        var samples = Enumerable.Range(0, block.Length).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
        Assert.Equal(new short[] { 16383, -16383, 32767, -32767, 32767, -32767, 0, 8191 }, samples);
        Assert.NotNull(service.LastInputSignalUtc);

        await service.StopAsync(StreamStopOrigin.UserButton, manualStop: true);
        var rest = new byte[4096];
        // After the stop the pump closes its end, and draining to a zero-length read proves the
        // pipe really ends.
        while (await pipe.ReadAsync(rest).AsTask().WaitAsync(TimeSpan.FromSeconds(5)) > 0) { }
    }
}
