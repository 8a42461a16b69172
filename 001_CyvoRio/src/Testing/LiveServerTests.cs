/*
 * Runs live integration checks against a real streaming server set up through environment
 * variables, and returns a process exit code. RunAsync picks one of three paths by mode. "matrix"
 * tries a list of login variants through ConnectionTester and only prints each outcome.
 * "reconnect" routes a StreamManager through the local DropProxy, cuts its connections twice, and
 * checks that it recovers while holding at most one upstream connection. Any other mode streams a
 * synthetic tone through each configured codec, sets metadata twice, and compares the measured
 * bitrate with the requested one. All paths share one LiveProfile builder that captures the host,
 * port and password read at the start.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CyvoRio.Testing;

/// <summary>
/// Integracioni testovi protiv stvarnog Icecast / SHOUTcast servera.
///
/// Konfiguracija iz okruženja:
///   OAS_LIVE_HOST / OAS_LIVE_PORT / OAS_LIVE_PASS  (obavezno)
///   OAS_LIVE_USER
///   OAS_LIVE_TYPE  icecast | shoutcast | shoutcast2   (matrica uvek šalje i shoutcast2)
///   OAS_LIVE_MOUNT /mount
///   OAS_LIVE_CODECS  npr. "mp3:128,aac-lc:128,he-aac:48,he-aac-v2:32"
///   OAS_LIVE_STATS   javni stats URL za metadata proveru (neobavezno)
/// </summary>
public static class LiveServerTests
{
    /// <returns>0 ako je sve uspelo, inače 1 (2 ako nedostaje konfiguracija).</returns>
    public static async Task<int> RunAsync(string mode, int seconds)
    {
        // Points this variable at a subfolder of the temp directory for the current process. It is
        // set before any manager or runtime is created, so code that reads it later in the process
        // sees the temp path.
        Environment.SetEnvironmentVariable(
            "OAS_ENCODER_CONFIG_DIR",
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oas-encoder-tests"));

        var host = EnvValue("OAS_LIVE_HOST");
        // A missing or non-numeric port becomes 0, which the check below treats the same as an
        // absent port.
        var port = int.TryParse(EnvValue("OAS_LIVE_PORT"), out var p) ? p : 0;
        var user = EnvValue("OAS_LIVE_USER");
        var pass = EnvValue("OAS_LIVE_PASS");
        // The user may be empty, because one matrix attempt deliberately logs in with the password
        // only. Host, port and password are required, and the missing-configuration case returns 2
        // rather than 1.
        if (host.Length == 0 || port == 0 || pass.Length == 0)
        {
            Console.WriteLine("Nedostaju OAS_LIVE_HOST / OAS_LIVE_PORT / OAS_LIVE_PASS");
            return 2;
        }

        // Reads the capabilities property once and discards the value, so only the work done by
        // reading it matters here.
        _ = AudioEncoderFactory.Capabilities;

        // Local builder for a one-stream profile with the fixed Id "live". That Id is the one
        // later passed to StartAsync. Host, port and password come from the captured locals, and
        // only type, mount, user, codec, bitrate and channels vary per call.
        StreamProfile LiveProfile(StreamServerType type, string mount, string username, string codec = "mp3", int kbps = 128, int channels = 2) => new()
        {
            Id = "live",
            Name = "Live test",
            ServerType = type,
            Host = host,
            Port = port,
            Mount = mount,
            Username = username,
            Password = pass,
            StreamId = 1,
            Codec = codec,
            BitrateKbps = kbps,
            Channels = channels,
            StationName = "BrariTec Studio TEST",
            Genre = "Test",
            SendMetadata = true,
            StatsUrl = EnvValue("OAS_LIVE_STATS"),
        };

        // Matrix mode never fails on its own. It prints ACCEPT or REJECT for each attempt and
        // always returns 0, so its result has to be read from the output.
        if (mode == "matrix")
        {
            // Matrica proba više realnih oblika prijave (mount, protokol, korisnik) —
            // jedno odbijanje nije dokaz da se encoder ne može povezati.
            var attempts = new List<(string Label, StreamProfile Profile)>
            {
                ("Icecast mount / user", LiveProfile(StreamServerType.Icecast, "/", user)),
                ("Icecast mount /live user", LiveProfile(StreamServerType.Icecast, "/live", user)),
                ("Icecast mount /stream user", LiveProfile(StreamServerType.Icecast, "/stream", user)),
                ("SHOUTcast v1 user:pass", LiveProfile(StreamServerType.Shoutcast, "/", user)),
                ("SHOUTcast v1 samo lozinka", LiveProfile(StreamServerType.Shoutcast, "/", string.Empty)),
                ("SHOUTcast v2 (Ultravox)", LiveProfile(StreamServerType.ShoutcastV2, "/", user)),
            };

            // The wrong-password attempt uses OAS_LIVE_MOUNT, or "/" when that is empty, so it
            // targets the configured mount with only the password changed.
            var wrongPassword = LiveProfile(StreamServerType.Icecast, EnvValue("OAS_LIVE_MOUNT") is { Length: > 0 } mt ? mt : "/", user);
            wrongPassword.Password = pass + "-pogresna";
            attempts.Add(("Pogrešna lozinka (Icecast)", wrongPassword));

            var wrongPort = LiveProfile(StreamServerType.Icecast, "/", user);
            // The port is shifted by 7, for example 8000 becomes 8007, to probe how a connection
            // to a port nothing answers on is reported.
            wrongPort.Port = port + 7;
            attempts.Add(("Pogrešan port " + (port + 7), wrongPort));

            foreach (var attempt in attempts)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Each attempt gets its own 25-second cancellation budget, so one hanging attempt
                // cannot stall the rest of the list.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                var result = await ConnectionTester.TestAsync(attempt.Profile, false, cts.Token);
                Console.WriteLine($"{(result.Success ? "ACCEPT" : "REJECT")} | {attempt.Label} | {result.Status} | {result.Summary} | odgovor: {result.ServerResponse} | {sw.ElapsedMilliseconds} ms");
                await Task.Delay(1500); // pauza između pokušaja
            }

            return 0;
        }

        if (mode == "reconnect")
        {
            // Posrednik na localhost-u dva puta obara konekciju; encoder mora sam ponovo da se poveže,
            // a da pri tome nikad ne drži više od jedne konekcije ka serveru.
            await using var drop = new DropProxy(host, port);
            // Any value other than the two shoutcast spellings, including an unset variable, falls
            // back to Icecast.
            var reconnectType = EnvValue("OAS_LIVE_TYPE") switch
            {
                "shoutcast" => StreamServerType.Shoutcast,
                "shoutcast2" => StreamServerType.ShoutcastV2,
                _ => StreamServerType.Icecast,
            };
            var profile = LiveProfile(reconnectType, EnvValue("OAS_LIVE_MOUNT") is { Length: > 0 } mt ? mt : "/", user, "he-aac", 48, 2);
            // The profile is redirected to the proxy's loopback port, so every connection the
            // encoder makes passes through DropProxy and is counted there.
            profile.Host = "127.0.0.1";
            profile.Port = drop.Port;
            // Auto-reconnect with a 3-second interval is what lets the session come back after
            // each forced drop.
            var manager = new StreamManager(new SingleItemSource<StreamProfile>(profile), null, new InputSettings { AutoReconnect = true, ReconnectIntervalSeconds = 3 });
            var runtime = EncoderRuntime.ForManager(manager);
            var interruptions = new List<string>();

            try
            {
                await runtime.StartAsync("live");
                var swR = System.Diagnostics.Stopwatch.StartNew();
                // One block is 4096 stereo frames of 16-bit samples, 4 bytes per frame, or 16384
                // bytes and about 92.9 ms at 44100 Hz.
                var bufR = new byte[4096 * 4];
                double tR = 0;
                long framesR = 0;
                var lastStatusR = string.Empty;
                var injected = 0;

                while (swR.Elapsed.TotalSeconds < seconds)
                {
                    for (var i = 0; i < 4096; i++)
                    {
                        // A 330 Hz sine at amplitude 2600 out of 32767. Each sample is written
                        // little-endian to both the left and right slots of the frame.
                        var v = (short)(Math.Sin(tR) * 2600);
                        tR += 2 * Math.PI * 330 / 44100;
                        bufR[i * 4] = (byte)v; bufR[i * 4 + 1] = (byte)(v >> 8);
                        bufR[i * 4 + 2] = (byte)v; bufR[i * 4 + 3] = (byte)(v >> 8);
                    }
                    manager.PublishInput(InputMode.Main, bufR);
                    framesR += 4096;

                    // The manager holds a single profile, so index 0 is that stream. A new trace
                    // entry is added only when the status text changes.
                    var snap = manager.Snapshot()[0];
                    if (snap.Status != lastStatusR)
                    {
                        lastStatusR = snap.Status;
                        interruptions.Add($"{swR.Elapsed.TotalSeconds:0.0}s {EncoderUiStatus(snap.Status)}{(snap.Status == "Online" ? string.Empty : $" ({snap.StatusText})")}");
                    }
                    // At most two drops are injected, and only while the session reports
                    // Connected. The first comes after 10 s and the second after 28 s (10 + 1 ×
                    // 18), which leaves time to reconnect in between.
                    if (injected < 2 && snap.State == StreamSessionState.Connected && swR.Elapsed.TotalSeconds > 10 + injected * 18)
                    {
                        drop.DropAll();
                        interruptions.Add($"{swR.Elapsed.TotalSeconds:0.0}s --- prekid mreže #{injected + 1} ---");
                        injected++;
                    }

                    // Sends in real time by sleeping until the wall clock catches up with the
                    // audio already sent. For example, after 10 blocks (40960 frames, about 0.929
                    // s) with 0.3 s elapsed, the loop waits about 0.629 s.
                    var wait = TimeSpan.FromSeconds(framesR / 44100.0) - swR.Elapsed;
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait);
                }

                var final = manager.Snapshot()[0];
                foreach (var t in interruptions)
                    Console.WriteLine("TRACE | " + t);
                // Passes only if the stream ends Connected, reconnected at least twice, and the
                // proxy never saw more than one upstream connection at a time.
                var okR = final.State == StreamSessionState.Connected && final.ReconnectCount >= 2 && drop.MaxConcurrent == 1;
                Console.WriteLine($"{(okR ? "PASS" : "FAIL")} | reconnect na stvarnom serveru | prekida {injected}, ponovnih povezivanja {final.ReconnectCount}, istovremenih konekcija max {drop.MaxConcurrent}, ukupno {drop.Total} | kraj: {final.Status} | odgovor: {final.ServerResponse}");
                return okR ? 0 : 1;
            }
            finally
            {
                // The runtime is disposed even when the loop throws. The proxy is disposed after
                // it by the await using declaration.
                await runtime.DisposeAsync();
            }
        }

        var type = EnvValue("OAS_LIVE_TYPE") switch
        {
            "shoutcast" => StreamServerType.Shoutcast,
            "shoutcast2" => StreamServerType.ShoutcastV2,
            _ => StreamServerType.Icecast,
        };

        var mount = EnvValue("OAS_LIVE_MOUNT") is { Length: > 0 } m ? m : "/";
        // Each entry must have the form codec:kbps. An entry without a colon or with a non-numeric
        // rate makes the indexing or int.Parse below throw, which ends the run.
        var codecs = (EnvValue("OAS_LIVE_CODECS") is { Length: > 0 } cs ? cs : "mp3:128,aac-lc:128,he-aac:48,he-aac-v2:32")
            .Split(',');

        var failures = 0;
        foreach (var part in codecs)
        {
            var bits = part.Split(':');
            var codec = bits[0];
            var kbps = int.Parse(bits[1]);
            var profile = LiveProfile(type, mount, user, codec, kbps, 2);
            var manager = new StreamManager(
                new SingleItemSource<StreamProfile>(profile),
                null,
                new InputSettings { AutoReconnect = true, ReconnectIntervalSeconds = 5 });
            var runtime = EncoderRuntime.ForManager(manager);

            try
            {
                await runtime.StartAsync("live");

                // Wait until this profile is actually connected before sending the test signal.
                var connectDeadline = DateTime.UtcNow.AddSeconds(20);
                // Polls every 100 ms for up to 20 s until the session reports Connected.
                while (DateTime.UtcNow < connectDeadline && manager.Snapshot()[0].State != StreamSessionState.Connected)
                    await Task.Delay(100);

                var snapshot = manager.Snapshot()[0];
                if (snapshot.State != StreamSessionState.Connected)
                {
                    failures++;
                    Console.WriteLine($"FAIL | {CodecIds.DisplayName(codec)} {kbps} | {snapshot.Status}: {snapshot.StatusText} | odgovor: {snapshot.ServerResponse}");
                    // The continue still runs the finally block, so the runtime is disposed and
                    // the 3-second pause happens before the next codec.
                    continue;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var buf = new byte[4096 * 4];
                double t = 0;
                long frames = 0;
                var metaStage = 0;
                while (sw.Elapsed.TotalSeconds < seconds)
                {
                    for (var i = 0; i < 4096; i++)
                    {
                        // A 440 Hz tone whose level is multiplied by 0.6 to 1.0, following a slow
                        // sine of elapsed audio seconds. The factor changes only between blocks,
                        // because frames advances once per block.
                        var v = (short)(Math.Sin(t) * 2600 * (0.6 + 0.4 * Math.Sin(frames / 44100.0)));
                        t += 2 * Math.PI * 440 / 44100;
                        buf[i * 4] = (byte)v; buf[i * 4 + 1] = (byte)(v >> 8);
                        buf[i * 4 + 2] = (byte)v; buf[i * 4 + 3] = (byte)(v >> 8);
                    }
                    manager.PublishInput(InputMode.Main, buf);
                    frames += 4096;

                    // The first title is sent once after 3 s. The second, which contains non-ASCII
                    // letters, is sent once past the halfway point; metaStage keeps each from
                    // repeating.
                    if (sw.Elapsed.TotalSeconds > 3 && metaStage == 0)
                    {
                        metaStage = 1;
                        runtime.SetMetadata($"BrariTec Studio - Test {CodecIds.DisplayName(codec)} A");
                    }
                    if (sw.Elapsed.TotalSeconds > seconds / 2.0 && metaStage == 1)
                    {
                        metaStage = 2;
                        runtime.SetMetadata($"BrariTec Studio - Test {CodecIds.DisplayName(codec)} B (č ć đ š ž)");
                    }

                    var wait = TimeSpan.FromSeconds(frames / 44100.0) - sw.Elapsed;
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait);
                }

                // The stopwatch keeps running through this pause and the stats request below, so
                // both count toward the elapsed time used for the bitrate.
                await Task.Delay(1500); // drain
                var snap = manager.Snapshot()[0];
                var icecastSays = "—";
                if (EnvValue("OAS_LIVE_STATS") is { Length: > 0 } statsUrl)
                {
                    try
                    {
                        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                        // Keeps the sid from the configured stats URL, or uses "1" when it is
                        // absent, and rebuilds the request as /stats?sid=…&json=1 on the same
                        // host.
                        var sid = System.Web.HttpUtility.ParseQueryString(new Uri(statsUrl).Query)["sid"] ?? "1";
                        var b = new UriBuilder(new Uri(statsUrl)) { Path = "/stats", Query = $"sid={sid}&json=1" };
                        using var doc = JsonDocument.Parse(await http.GetStringAsync(b.Uri));
                        var root = doc.RootElement;
                        // Missing JSON fields show as "—" or "?" instead of failing. Any
                        // exception, such as the 8-second timeout or bad JSON, is caught below and
                        // reported only by its type name.
                        icecastSays = $"{(root.TryGetProperty("songtitle", out var st) ? st.GetString() ?? "—" : "—")} | server javlja: content={(root.TryGetProperty("content", out var ce) ? ce.GetString() : "?")}, bitrate={(root.TryGetProperty("bitrate", out var br) ? br.ToString() : "?")}, samplerate={(root.TryGetProperty("samplerate", out var sr) ? sr.ToString() : "?")}, slušalaca={(root.TryGetProperty("currentlisteners", out var cl) ? cl.ToString() : "?")}";
                    }
                    catch (Exception ex)
                    {
                        icecastSays = "nedostupno: " + ex.GetType().Name;
                    }
                }
                Console.WriteLine("INFO | javni server (songtitle) posle testa: " + icecastSays);
                // Measured rate in kbps, for example 480000 bytes over 30 s is 128 kbps.
                var measuredKbps = snap.BytesSent * 8.0 / sw.Elapsed.TotalSeconds / 1000.0;
                // Passes only with no reconnects and a measured rate within 25% of the target. For
                // 128 kbps, the rate must fall strictly between 96 and 160.
                var ok = snap.State == StreamSessionState.Connected && snap.ReconnectCount == 0
                         && Math.Abs(measuredKbps - kbps) < kbps * 0.25;
                if (!ok) failures++;
                Console.WriteLine($"{(ok ? "PASS" : "FAIL")} | {CodecIds.DisplayName(codec)} ({CodecIds.TechnicalName(codec)}) {kbps} kbps | {snap.Protocol} | odgovor: {snap.ServerResponse} | MIME {snap.ContentType} | {snap.BytesSent:N0} B, {measuredKbps:0.0} kbps | reconnect {snap.ReconnectCount} | metadata: {snap.MetadataStatus} | slušaoci: {snap.Listeners?.ToString() ?? "—"} ({snap.ListenerStatus})");
            }
            finally
            {
                await runtime.DisposeAsync();
                // Waits 3 s after each codec before the next profile connects to the same server.
                await Task.Delay(3000);
            }
        }

        return failures == 0 ? 0 : 1;
    }

    /// <summary>Status u obliku za vremensku liniju prekida (velikim slovima).</summary>
    private static string EncoderUiStatus(string status) => status.ToUpperInvariant();

    /// <summary>
    /// An unset variable reads as an empty string, so callers only need to test its length.
    /// </summary>
    internal static string EnvValue(string name) => Environment.GetEnvironmentVariable(name) ?? string.Empty;

    /// <summary>
    /// TCP posrednik izmedu encodera i servera koji na zahtev obara postojece konekcije.
    /// Brojac istovremenih konekcija dokazuje da reconnect ne ostavlja vise od jedne
    /// konekcije ka serveru.
    /// </summary>
    private sealed class DropProxy : IAsyncDisposable
    {
        /// <summary>
        /// The number of proxied pairs currently open. MaxConcurrent records the highest value it
        /// reaches, and Total counts successful upstream connects.
        /// </summary>
        private int current;
        public int MaxConcurrent;
        public int Total;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        /// <summary>
        /// Binding to port 0 lets the operating system choose a free port, which Port reads back
        /// from the bound endpoint.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Used as a concurrent set of every open socket on both sides. The byte values are
        /// ignored.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<TcpClient, byte> open = new();
        private readonly CancellationTokenSource stop = new();

        public DropProxy(string host, int port)
        {
            listener.Start();
            // The accept loop runs until stop is cancelled. Cancelling it or stopping the listener
            // makes the accept throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                    catch { break; }

                    _ = Task.Run(async () =>
                    {
                        var upstream = new TcpClient();
                        try
                        {
                            await upstream.ConnectAsync(host, port, stop.Token);
                            var n = Interlocked.Increment(ref current);
                            Interlocked.Increment(ref Total);
                            // The lock makes the read-compare-write of MaxConcurrent atomic across
                            // pairs that connect at the same moment.
                            lock (open)
                                MaxConcurrent = Math.Max(MaxConcurrent, n);
                            open[client] = 0; open[upstream] = 0;
                            var tasks = new[] { client.GetStream().CopyToAsync(upstream.GetStream(), stop.Token), upstream.GetStream().CopyToAsync(client.GetStream(), stop.Token) };
                            // Returns as soon as either direction ends. The finally block then
                            // disposes both sockets, which also ends the other copy.
                            await Task.WhenAny(tasks);
                        }
                        catch { }
                        finally
                        {
                            Interlocked.Decrement(ref current);
                            open.TryRemove(client, out _); open.TryRemove(upstream, out _);
                            client.Dispose(); upstream.Dispose();
                        }
                    });
                }
            });
        }

        public void DropAll()
        {
            foreach (var c in open.Keys)
            {
                // A linger time of zero makes Close reset the connection instead of shutting it
                // down gracefully, so both ends see an abrupt network drop. Each pair's handler
                // then cleans up its own entries.
                try { c.Client.LingerState = new LingerOption(true, 0); c.Close(); } catch { }
            }
        }

        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            listener.Stop();
            DropAll();
            // The short delay gives the pair handlers time to run their finally blocks after the
            // sockets are closed.
            await Task.Delay(100);
        }
    }
}
