using System.Net;
using System.Net.Sockets;

namespace CyvoRio.Tests;

/// <summary>The rules the streaming jobs rest on: failover, reconnect and status, validation, silence fill.</summary>
public sealed class StreamRuleTests
{
    static StreamRuleTests() =>
        Environment.SetEnvironmentVariable("OAS_ENCODER_CONFIG_DIR", Path.Combine(Path.GetTempPath(), "oas-encoder-tests"));

    private static readonly byte[] Tone = Enumerable.Range(0, 4096).SelectMany(i => BitConverter.GetBytes((short)(Math.Sin(i * 0.06) * 8000))).ToArray();

    [Fact]
    public void Failover_SwitchesToAutoDjAfterHoldOff_AndReturnsOnlyAfterStableMain()
    {
        var router = new InputRouter(TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));
        var t = DateTime.UtcNow;
        router.ObservePcm(InputMode.Main, Tone, 44100, t);
        router.ObservePcm(InputMode.AutoDj, Tone, 44100, t);
        Assert.Equal(InputMode.Main, router.Resolve(InputMode.AutoFailover, t));

        router.ObservePcm(InputMode.AutoDj, Tone, 44100, t.AddMilliseconds(600));
        Assert.Equal(FailoverState.MainLostWaiting, router.Failover.State);
        router.ObservePcm(InputMode.AutoDj, Tone, 44100, t.AddMilliseconds(900));
        Assert.Equal(InputMode.AutoDj, router.Resolve(InputMode.AutoFailover, t.AddMilliseconds(900)));
        // A fixed input choice is never rerouted.
        Assert.Equal(InputMode.Main, router.Resolve(InputMode.Main, t.AddMilliseconds(900)));

        // Main comes back but drops again before the return hold-off: AutoDJ stays on air.
        router.ObservePcm(InputMode.Main, Tone, 44100, t.AddMilliseconds(1000));
        Assert.Equal(FailoverState.MainReturnWaiting, router.Failover.State);
        router.ObservePcm(InputMode.AutoDj, Tone, 44100, t.AddMilliseconds(1700));
        Assert.Equal(FailoverState.UsingAutoDj, router.Failover.State);

        router.ObservePcm(InputMode.Main, Tone, 44100, t.AddMilliseconds(1800));
        router.ObservePcm(InputMode.Main, Tone, 44100, t.AddMilliseconds(2100));
        Assert.Equal(InputMode.Main, router.Resolve(InputMode.AutoFailover, t.AddMilliseconds(2100)));
        Assert.Equal((1, 1), (router.Failover.FailoverCount, router.Failover.MainReturnCount));
    }

    [Fact]
    public void FailureKinds_MapToTheStatusTheStudioShows()
    {
        Assert.Equal(StreamStatus.AuthFailed, StreamSession.StatusFor(StreamFailure.AuthFailed));
        Assert.All(new[] { StreamFailure.Dns, StreamFailure.PortRefused, StreamFailure.Timeout, StreamFailure.Network },
            f => Assert.Equal(StreamStatus.ServerUnavailable, StreamSession.StatusFor(f)));
        Assert.All(new[] { StreamFailure.SourceInUse, StreamFailure.MountInvalid, StreamFailure.SidInvalid, StreamFailure.ServerFull, StreamFailure.WrongServerType },
            f => Assert.Equal(StreamStatus.ConnectionRejected, StreamSession.StatusFor(f)));
        Assert.Equal(StreamStatus.UnsupportedFormat, StreamSession.StatusFor(StreamFailure.FormatRejected));
        Assert.Equal(StreamStatus.Error, StreamSession.StatusFor(StreamFailure.ProtocolError));
    }

    [Fact]
    public async Task RefusedServer_IsRetriedAtTheInterval_UntilStopped()
    {
        await using var manager = new StreamManager([Profile(ClosedPort())], inputSettings: new InputSettings { ReconnectIntervalSeconds = 2 });
        await manager.StartAllAsync();
        await Task.Delay(2600);
        var snapshot = manager.Snapshot()[0];
        Assert.Equal((StreamSessionState.Reconnecting, 1), (snapshot.State, snapshot.ReconnectCount));
        Assert.Contains(snapshot.Status, new[] { "ServerUnavailable", "Reconnecting" });
        Assert.Contains("Port", snapshot.StatusText);
        await manager.StopAllAsync();
        Assert.Equal(("Offline", StreamSessionState.Stopped), (manager.Snapshot()[0].Status, manager.Snapshot()[0].State));
    }

    [Fact]
    public async Task WithoutAutoReconnect_AFailedLoginFaultsTheSession()
    {
        await using var manager = new StreamManager([Profile(ClosedPort())], inputSettings: new InputSettings { AutoReconnect = false });
        await manager.StartAllAsync();
        await Task.Delay(500);
        var snapshot = manager.Snapshot()[0];
        Assert.Equal((StreamSessionState.Faulted, "ServerUnavailable", 0), (snapshot.State, snapshot.Status, snapshot.ReconnectCount));
        Assert.False(manager.IsActive("t"));
    }

    [Fact]
    public async Task OnlineStreamWithoutInput_IsFedWithSilenceInRealTime()
    {
        var port = ClosedPort();
        await using var receiver = new LocalReceiver(port);
        await receiver.StartAsync(CancellationToken.None);
        await using var manager = new StreamManager([Profile(port)]);
        await manager.StartAllAsync();
        await Task.Delay(3000);
        var snapshot = manager.Snapshot()[0];
        Assert.Equal("Online", snapshot.Status);
        // 128 kbps is 16 kB/s: most of the three seconds must have reached the server.
        Assert.True(receiver.BytesReceived > 30_000 && snapshot.SilenceFillMs >= 2000, $"{receiver.BytesReceived} B, {snapshot.SilenceFillMs} ms");
        Assert.Equal(snapshot.BytesSent, snapshot.BytesEncoded);
    }

    [Fact]
    public void ProfileValidation_RejectsBadEndpointsAndEncoderSettings()
    {
        Assert.Equal(string.Empty, StreamManager.ValidationError(Profile(8000)));
        Assert.StartsWith("Host mora", StreamManager.EndpointError(With(p => p.Host = "http://radio.example/live")));
        Assert.StartsWith("Icecast mountpoint", StreamManager.EndpointError(With(p => p.Mount = "live")));
        Assert.StartsWith("SID mora", StreamManager.EndpointError(With(p => { p.ServerType = StreamServerType.Shoutcast; p.StreamId = 0; })));
        Assert.StartsWith("Novi red", StreamManager.EndpointError(With(p => p.StationName = "A\r\nIce-Public: 1")));
        Assert.Contains("100 kbps stereo", StreamManager.ValidationError(With(p => p.BitrateKbps = 100)));
        Assert.Contains("Opus nije dostupan", StreamManager.ValidationError(With(p => p.Codec = "opus")));
        var duplicate = Assert.Throws<InvalidOperationException>(() => StreamManager.ValidateProfiles([Profile(8000), With(p => p.Id = "T")]));
        Assert.Equal("Duplicate stream IDs", duplicate.Message);
    }

    [Fact]
    public async Task Manager_KeepsEnabledProfilesOnly_FirstOfARepeatedId()
    {
        await using var manager = new StreamManager([Profile(8000), With(p => p.Id = "T"), With(p => { p.Id = "off"; p.Enabled = false; })]);
        Assert.Equal(["t"], manager.StreamIds);
        Assert.Equal(8000, manager.Snapshot()[0].Port);
    }

    private static StreamProfile Profile(int port) => new()
    {
        Id = "t", Name = "t", Host = "127.0.0.1", Port = port, Mount = "/live", Password = "hackme", Codec = "mp3", BitrateKbps = 128,
    };

    private static StreamProfile With(Action<StreamProfile> change)
    {
        var profile = Profile(8001);
        change(profile);
        return profile;
    }

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
