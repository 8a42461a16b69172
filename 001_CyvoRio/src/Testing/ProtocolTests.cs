/*
 * Runs a console suite of end-to-end streaming tests against in-process mock servers that speak
 * the Icecast, SHOUTcast v1 and SHOUTcast v2 source protocols. Each test builds a stream profile
 * aimed at a mock, starts it through a StreamManager wrapped in a TestRun, and polls health
 * snapshots until an expected status appears. Where audio is needed, it feeds a paced sine tone
 * and then checks what the mock recorded: request lines, headers, login strings, message order,
 * frame types and raw bytes. Test records each outcome in the shared Results list, and RunAsync
 * prints that list at the end and turns it into an exit code.
 */
using System.Diagnostics;
using System.Net.Sockets;
using CyvoRio.Codecs;

namespace CyvoRio.Testing;

/// Mock serveri i testovi protokola: Icecast, SHOUTcast v1 i v2.
/// PASS/FAIL izveštaj se ispisuje na konzoli.
public static class ProtocolTests
{
    /// <summary>
    /// Written only by Test and read only at the end of RunAsync; tests are awaited one at a time,
    /// so the list is never touched concurrently.
    /// </summary>
    private static readonly List<(string Test, bool Pass, string Detail)> Results = new();

    /// <summary>
    /// Returns 0 when every recorded test passed and 1 otherwise. When soakSeconds is zero or
    /// negative, the long parallel soak test is skipped.
    /// </summary>
    public static async Task<int> RunAsync(int soakSeconds)
    {
        // Set first so that anything later in the process that reads this variable finds a test
        // folder under the temp path.
        Environment.SetEnvironmentVariable("OAS_ENCODER_CONFIG_DIR",
            Path.Combine(Path.GetTempPath(), "oas-encoder-tests"));
        // The auth-failure test below waits 5 s and expects at least two reconnects, which relies
        // on this 2-second reconnect interval.
        var settings = new InputSettings { AutoReconnect = true, ReconnectIntervalSeconds = 2 };
        // Evaluated and discarded before the first test, so any work done on first access does not
        // count against a test's time limit.
        _ = AudioEncoderFactory.Capabilities;

        await Test("Icecast MP3: ONLINE, audio/mpeg, MP3 okviri, SOURCE zahtev nepromenjen", async () =>
        {
            // Declared before the run, so `await using` disposes the run first and the server
            // after it; the encoder stops before the mock drops its sockets.
            await using var server = new MockIcecast();
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            await run.Feed(2);
            Assert(server.LastContentType == "audio/mpeg", "content-type " + server.LastContentType);
            Assert(server.LastRequestLine == "SOURCE /live HTTP/1.0", "zahtev " + server.LastRequestLine);
            // At 128 kbps, 2 s of feed is about 32,000 bytes, so 10,000 is a loose floor. The
            // first two bytes must carry the 11-bit MP3 frame sync, which proves the server
            // received nothing in front of the audio.
            Assert(server.Received.Length > 10_000 && server.Received[0] == 0xFF && (server.Received[1] & 0xE0) == 0xE0, "MP3 sync");
            return $"{server.Received.Length} B, Basic auth={server.LastAuthUser}";
        });

        // Each tuple is codec id, bitrate, channel count and the Content-Type the Icecast mock
        // must see. The last row repeats HE-AAC in mono at a lower rate.
        foreach (var (codec, kbps, channels, expectedType) in new[]
        {
            ("aac-lc", 128, 2, "audio/aac"),
            ("he-aac", 48, 2, "audio/aacp"),
            ("he-aac-v2", 32, 2, "audio/aacp"),
            ("he-aac", 32, 1, "audio/aacp")
        })
        {
            await Test($"Icecast {CodecIds.DisplayName(codec)} {kbps} kbps {(channels == 1 ? "mono" : "stereo")}: " +
                       $"{expectedType} + stvarni profil u primljenom toku", async () =>
            {
                await using var server = new MockIcecast();
                var profile = server.Profile(codec, kbps);
                // Overrides the channel count, because the mock's Profile helper does not set one.
                profile.Channels = channels;
                await using var run = await Run(profile, settings);
                await run.WaitStatus(StreamStatus.Online, 8);
                await run.Feed(3);
                Assert(server.LastContentType == expectedType, "content-type " + server.LastContentType);
                // The detail string comes from decoding the bytes the server actually received,
                // not from headers the encoder claims to send.
                return VerifyAacStream(server.Received, codec, channels);
            });
        }

        await Test("SHOUTcast v1 MP3: prijava bajt-za-bajt kao ranije („lozinka\\n“, korisnik „source“ se ne šalje)",
            async () =>
            {
                // The mock accepts only the bare password line "tajna". The profile's username
                // "source" must therefore be left out of the login.
                await using var server = new MockShoutcastV1("tajna");
                var profile = server.Profile("mp3", 128);
                profile.Username = "source";
                await using var run = await Run(profile, settings);
                await run.WaitStatus(StreamStatus.Online, 8);
                await run.Feed(1);
                // LastLogin is the first line read from the socket, with the trailing CR/LF
                // stripped.
                Assert(server.LastLogin == "tajna", "login " + server.LastLogin);
                Assert(server.LastContentType == "audio/mpeg", "content-type " + server.LastContentType);
                return $"login=„lozinka“, {server.Received.Length} B";
            });

        await Test("SHOUTcast v1 SID 2 + DJ korisnik: „dj:lozinka:#2“; AAC+ → audio/aacp", async () =>
        {
            // With a non-default user and stream id 2, the expected login is user, password and
            // "#2" joined by colons.
            await using var server = new MockShoutcastV1("dj:tajna:#2");
            var profile = server.Profile("he-aac", 48);
            profile.Username = "dj";
            profile.StreamId = 2;
            await using var run = await Run(profile, settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            await run.Feed(2);
            Assert(server.LastContentType == "audio/aacp", "content-type " + server.LastContentType);
            // The password is masked in the detail text that gets printed.
            return "login=" + server.LastLogin.Replace("tajna", "***") + "; " + VerifyAacStream(server.Received, "he-aac", 2);
        });

        foreach (var codec in new[] { "mp3", "he-aac-v2" })
        {
            await Test($"SHOUTcast v2 (Ultravox mock) {CodecIds.DisplayName(codec)}: redosled poruka, XTEA prijava, okviri, metadata u toku",
                async () =>
                {
                    // The mock's expected user and password match the credentials in its own
                    // Profile helper, so the XTEA login should succeed.
                    await using var server = new MockShoutcastV2("korisnik", "tajna");
                    await using var run = await Run(server.Profile(codec, codec == "mp3" ? 128 : 32), settings);
                    await run.WaitStatus(StreamStatus.Online, 8);
                    // Metadata is set before feeding starts, so it has to travel inside the data
                    // stream after the handshake, as a message of the type DataLoop stores into
                    // MetadataXml.
                    run.Runtime.SetMetadata("Izvođač Č - Naslov Đ");
                    await run.Feed(3);
                    // Every data message must carry this one type: 0x7000 for MP3 and 0x8003 for
                    // the AAC codec. DataLoop records one type per message received.
                    var expectedType = codec == "mp3" ? (ushort)0x7000 : (ushort)0x8003;
                    // The handshake must match this exact ten-message order, and it ends with the
                    // message that switches the mock into data mode.
                    Assert(server.Sequence.SequenceEqual(new ushort[]
                    {
                        0x1009, 0x1001, 0x1040, 0x1002,
                        0x1003, 0x1008, 0x1100, 0x1101,
                        0x1103, 0x1004
                    }), "redosled " + string.Join(",", server.Sequence.Select(s => s.ToString("X4"))));
                    Assert(server.DataTypes.All(t => t == expectedType) && server.DataBytes > 5000,
                        "okviri " + string.Join(",", server.DataTypes.Distinct()
                            .Select(t => t.ToString("X4"))));
                    // The mime type reported in the handshake must equal the one CodecIds derives
                    // for this codec and server type.
                    Assert(server.Mime == CodecIds.ContentType(codec, StreamServerType.ShoutcastV2),
                        "mime " + server.Mime);
                    // The XML must carry the title and artist split from "artist - title" into
                    // separate tags, with their non-ASCII letters preserved through UTF-8.
                    Assert(server.MetadataXml.Contains("<TIT2>Naslov Đ</TIT2>") &&
                           server.MetadataXml.Contains("<TPE1>Izvođač Č</TPE1>"), "metadata " + server.MetadataXml);
                    return $"mime={server.Mime}, {server.DataBytes} B audio, metadata XML primljen";
                });
        }

        await Test("SHOUTcast v1: uneti port ne odgovara (harbor/HTTP), port+1 odgovara OK2 → ONLINE, stvarni port u odgovoru",
            async () =>
            {
                // Korisnik unese port koji nije izložen na internet; servis sluša na sledećem portu.
                TcpListener? silent = null;
                // Up to 20 tries to find a free port whose next port is also free. FreePort only
                // checks the first port, so a failure to start the listener or to bind port+1
                // throws, and the loop tries again.
                MockShoutcastV1? server = null;
                for (var attempt = 0; attempt < 20 && server == null; attempt++)
                {
                    // The silent listener takes this port and the real mock takes port+1. This
                    // models a user who typed the wrong port while the service listens on the next
                    // one.
                    var port = FreePort();
                    try
                    {
                        silent = new TcpListener(System.Net.IPAddress.Loopback, port);
                        silent.Start();
                        server = new MockShoutcastV1("tajna", port + 1);
                    }
                    catch { silent?.Stop(); silent = null; }
                }

                // Reached only when all 20 attempts failed to bind a pair of ports.
                if (server == null || silent == null) throw new InvalidOperationException("nema slobodnog para portova");
                var held = new List<TcpClient>();
                // Accepts connections on the silent port and keeps them open without replying, so
                // the client sees a live TCP peer that never answers the login. Stopping the
                // listener makes the accept throw, which ends the loop.
                _ = Task.Run(async () =>
                {
                    try { while (true) held.Add(await silent.AcceptTcpClientAsync()); }
                    catch { }
                });
                try
                {
                    var profile = server.Profile("mp3", 128);
                    // The profile points at the silent port. Reaching Online is only possible if
                    // the client itself retries on port+1.
                    profile.Port = server.Port - 1;      // korisnik je uneo port na koji niko ne odgovara
                    await using var run = await Run(profile, settings);
                    await run.WaitStatus(StreamStatus.Online, 15);
                    // The server-response text must mention "+ 1", showing that the client reports
                    // it used the next port.
                    Assert(run.Snapshot().ServerResponse.Contains("+ 1"), run.Snapshot().ServerResponse);
                    return run.Snapshot().ServerResponse;
                }
                finally
                {
                    // Runs after the awaited run has been disposed at the end of the try block.
                    // Held sockets are closed only after the listener stops, so none are added
                    // during cleanup.
                    silent.Stop();
                    foreach (var c in held) c.Dispose();
                    await server.DisposeAsync();
                }
            });

        await Test("Pogrešna lozinka (Icecast 401) → AUTH FAILED, pokušaji se nastavljaju (nema trajnog gašenja)", async () =>
        {
            // The profile still sends "hackme", so every SOURCE attempt gets 401.
            await using var server = new MockIcecast { Password = "druga" };
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.AuthFailed, 8);
            // With a 2 s reconnect interval, 5 s should cover at least two retries. The state must
            // be Reconnecting, showing that an auth failure does not stop the stream for good.
            await Task.Delay(5000);
            var snapshot = run.Snapshot();
            Assert(snapshot.State == StreamSessionState.Reconnecting && snapshot.ReconnectCount >= 2,
                $"state={snapshot.State} reconnects={snapshot.ReconnectCount}");
            return $"{snapshot.StatusText} · ponovnih pokušaja {snapshot.ReconnectCount} · odgovor „{snapshot.ServerResponse}“";
        });

        await Test("Pogrešna lozinka (SHOUTcast v1 „invalid password“) → AUTH FAILED", async () =>
        {
            // The profile sends "tajna", so the mock replies "invalid password" and closes.
            await using var server = new MockShoutcastV1("prava");
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.AuthFailed, 8);
            return run.Snapshot().StatusText;
        });

        await Test("Pogrešna lozinka (SHOUTcast v2 NAK Deny) → AUTH FAILED", async () =>
        {
            // The mock expects "prava", so the encrypted password in the login does not match and
            // the mock answers NAK:2.1:Deny.
            await using var server = new MockShoutcastV2("korisnik", "prava");
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.AuthFailed, 8);
            return run.Snapshot().StatusText + " · " + run.Snapshot().ServerResponse;
        });

        await Test("Pogrešan port (niko ne sluša) → SERVER UNAVAILABLE „Port odbija“", async () =>
        {
            // FreePort returns a port whose listener has been stopped, so connecting should be
            // refused and the status text must mention "Port".
            await using var run = await Run(new StreamProfile { Id = "t", Name = "t", Host = "127.0.0.1", Port = FreePort(),
                    Password = "x", Mount = "/live", Codec = "mp3", BitrateKbps = 128 }, settings);
            await run.WaitStatus(StreamStatus.ServerUnavailable, 8);
            Assert(run.Snapshot().StatusText.Contains("Port"), run.Snapshot().StatusText);
            return run.Snapshot().StatusText;
        });

        await Test("Nepostojeći host → SERVER UNAVAILABLE (DNS)", async () =>
        {
            await using var run = await Run(new StreamProfile { Id = "t", Name = "t", Host = "ne-postoji-oas.invalid", Port = 8000,
                Password = "x", Mount = "/live", Codec = "mp3", BitrateKbps = 128 }, settings);
            // .invalid je rezervisan za testove i brzo se odbija; provera je na našoj strani stvarna putanja DNS greške.
            await run.WaitStatus(StreamStatus.ServerUnavailable, 15);
            Assert(run.Snapshot().StatusText.Contains("DNS"), run.Snapshot().StatusText);
            return run.Snapshot().StatusText;
        });

        await Test("Server prima TCP ali ne odgovara na prijavu → timeout prijave (8 s), bez visenja", async () =>
        {
            // Port 0 lets the OS choose the port. The listener accepts but never writes, so the
            // client connects and then waits for a login reply.
            using var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            var accepted = new List<System.Net.Sockets.TcpClient>();
            _ = Task.Run(async () => { try { while (true) accepted.Add(await silent.AcceptTcpClientAsync()); } catch { } });
            await using var run = await Run(new StreamProfile { Id = "t", Name = "t", Host = "127.0.0.1",
                    Port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port,
                    Password = "x", Mount = "/live", Codec = "mp3", BitrateKbps = 128 }, settings);
            // The wait of 14 s is longer than the 8 s login timeout named in the test title, which
            // leaves room for the timeout to fire and be reported.
            await run.WaitStatus(StreamStatus.ServerUnavailable, 14);
            silent.Stop();
            foreach (var c in accepted) c.Dispose();
            return run.Snapshot().StatusText;
        });

        await Test("Pogrešan tip servera (SHOUTcast v1 prema Icecast portu) → timeout prijave sa uputstvom „tip servera“",
            async () =>
            {
                await using var server = new MockIcecast();
                var profile = server.Profile("mp3", 128);
                // The client sends its password line to the Icecast mock. The mock reads that line
                // as a request line and then waits for a blank header line that never comes, while
                // the client waits for OK2. Neither side replies, so the login times out.
                profile.ServerType = StreamServerType.Shoutcast;
                await using var run = await Run(profile, settings);
                await run.WaitStatus(StreamStatus.ServerUnavailable, 14);
                Assert(run.Snapshot().StatusText.Contains("tip servera"), run.Snapshot().StatusText);
                return run.Snapshot().StatusText;
            });

        await Test("Pogrešan tip servera (Icecast prema SHOUTcast v1 portu) → odbijeno sa uputstvom o tipu servera",
            async () =>
            {
                await using var server = new MockShoutcastV1("tajna");
                var profile = server.Profile("mp3", 128);
                // The SHOUTcast v1 mock reads the SOURCE request line as the login. It does not
                // equal "tajna", so the mock replies "invalid password", and the client must
                // explain this as a likely server-type mismatch.
                profile.ServerType = StreamServerType.Icecast;
                profile.Mount = "/live";
                profile.Username = "source";
                await using var run = await Run(profile, settings);
                await run.WaitAnyStatus(new[] { StreamStatus.Error, StreamStatus.ConnectionRejected }, 8);
                Assert(run.Snapshot().StatusText.Contains("SHOUTcast") || run.Snapshot().StatusText.Contains("tip servera"),
                    run.Snapshot().StatusText);
                return run.Snapshot().StatusText;
            });

        await Test("„Mountpoint in use“ 2× pa slobodan → sam se poveže (ranije: trajno ugašen)", async () =>
        {
            // The first two SOURCE attempts with correct credentials get 403 "Mountpoint in use",
            // and the third is accepted.
            await using var server = new MockIcecast { RejectInUseTimes = 2 };
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.ConnectionRejected, 8);
            await run.WaitStatus(StreamStatus.Online, 12);
            return $"ONLINE posle {run.Snapshot().ReconnectCount} odbijanja";
        });

        await Test("Pad / restart servera → CONNECTION LOST → RECONNECTING → ONLINE, najviše 1 konekcija istovremeno",
            async () =>
            {
                await using var server = new MockIcecast();
                await using var run = await Run(server.Profile("mp3", 128), settings);
                await run.WaitStatus(StreamStatus.Online, 8);
                // Feeding runs for 12 s in the background across both forced drops, so the encoder
                // has live input the whole time.
                var feeding = run.Feed(12);
                await Task.Delay(1500);
                // DropAll resets every open socket. The client must notice the loss and reconnect.
                server.DropAll();
                var seen = await run.WaitAnyStatus(new[] { StreamStatus.ConnectionLost, StreamStatus.Reconnecting }, 6);
                await run.WaitStatus(StreamStatus.Online, 10);
                await Task.Delay(1500);
                server.DropAll();
                await run.WaitStatus(StreamStatus.Online, 10);
                await feeding;
                // MaxConcurrent counts only connections inside SourceBodyAsync. A value of 1 shows
                // that a new source connection never started while the old one was still open.
                Assert(server.MaxConcurrent == 1, "istovremeno " + server.MaxConcurrent);
                return $"viđeno {seen} → ONLINE; konekcija ukupno {server.TotalConnections}, istovremeno max {server.MaxConcurrent}";
            });

        await Test("Metadata A → B bez prekida audio veze (Icecast admin, UTF-8)", async () =>
        {
            await using var server = new MockIcecast();
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            var feeding = run.Feed(6);
            run.Runtime.SetMetadata("Artist A - Song A");
            // The 2.2 s pauses give each metadata update time to reach the admin endpoint before
            // the next one or the end of the feed.
            await Task.Delay(2200);
            run.Runtime.SetMetadata("Izvođač Š - Pesma Ž");
            await Task.Delay(2200);
            await feeding;
            Assert(server.Metadata.SequenceEqual(new[] { "Artist A - Song A", "Izvođač Š - Pesma Ž" }),
                "metadata " + string.Join(" | ", server.Metadata));
            // Metadata requests end before SourceBodyAsync and so are not counted.
            // TotalConnections of 1 therefore means the audio connection was never reopened for a
            // metadata update.
            Assert(server.TotalConnections == 1, "audio konekcija " + server.TotalConnections);
            return $"primljeno: {string.Join(" → ", server.Metadata)} · charset={server.MetadataCharset} · audio konekcija: {server.TotalConnections}";
        });

        await Test("Server odbija metadata (401) → audio ostaje ONLINE, status metadata = greška", async () =>
        {
            // Every admin metadata request gets 401, while SOURCE is still accepted.
            await using var server = new MockIcecast { RejectMetadata = true };
            await using var run = await Run(server.Profile("mp3", 128), settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            var feeding = run.Feed(4);
            run.Runtime.SetMetadata("Artist - Title");
            await Task.Delay(3000);
            await feeding;
            var snapshot = run.Snapshot();
            Assert(snapshot.State == StreamSessionState.Connected && server.TotalConnections == 1 &&
                   snapshot.MetadataStatus.StartsWith("Greška"), $"{snapshot.State} {snapshot.MetadataStatus}");
            return snapshot.MetadataStatus;
        });

        await Test("Nema zvuka iz Studija 4 s → encoder šalje tišinu, veza ostaje", async () =>
        {
            await using var server = new MockIcecast();
            // No Feed call is made here, so any bytes the server receives must come from silence
            // the encoder produces on its own.
            await using var run = await Run(server.Profile("he-aac", 48), settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            var before = server.Received.Length;
            await Task.Delay(4000);
            var sent = server.Received.Length;
            var snapshot = run.Snapshot();
            // At 48 kbps, 4 s is about 24,000 bytes, so 12,000 is half the nominal amount. At
            // least 2.5 s of the 4 s must be reported as silence fill.
            Assert(sent - before > 12_000 && snapshot.SilenceFillMs >= 2500 &&
                   snapshot.State == StreamSessionState.Connected, $"poslato {sent - before} B, tišina {snapshot.SilenceFillMs} ms");
            return $"{sent - before} B za 4 s bez ulaza (tišina {snapshot.SilenceFillMs} ms)";
        });

        await Test("Promena codec-a dok radi (MP3 → AAC+): stara veza zatvorena pre nove, nikad 2 izvora", async () =>
        {
            await using var server = new MockIcecast();
            var profile = server.Profile("mp3", 128);
            await using var run = await Run(profile, settings);
            await run.WaitStatus(StreamStatus.Online, 8);
            // The cloned profile keeps the same id, so the update replaces the running profile
            // rather than adding a second one.
            var next = profile.Clone();
            next.Codec = "he-aac";
            next.BitrateKbps = 64;
            await run.Runtime.Manager.UpdateProfileAsync(next);
            await run.Runtime.StartAsync(next.Id);
            await run.WaitStatus(StreamStatus.Online, 8);
            await run.Feed(2);
            // MaxConcurrent of 1 across the MP3-to-AAC+ switch shows the old source was closed
            // before the new one opened.
            Assert(server.MaxConcurrent == 1 && server.LastContentType == "audio/aacp",
                $"istovremeno {server.MaxConcurrent}, {server.LastContentType}");
            return $"konekcija {server.TotalConnections}, istovremeno max {server.MaxConcurrent}, novi tip {server.LastContentType}";
        });

        await Test("Test konekcije: ispravni podaci PASS, pogrešna lozinka AUTH FAILED, zatvaranje bez zvuka", async () =>
        {
            await using var server = new MockIcecast();
            // Both probes run against the same mock. The good one uses the mock's credentials; the
            // bad one changes only the password.
            var ok = await ConnectionTester.TestAsync(server.Profile("he-aac-v2", 32), false, CancellationToken.None);
            var wrong = server.Profile("mp3", 128);
            wrong.Password = "pogresna";
            var bad = await ConnectionTester.TestAsync(wrong, false, CancellationToken.None);
            Assert(ok.Success && !bad.Success && bad.Status == StreamStatus.AuthFailed,
                $"{ok.Summary} / {bad.Status}");
            // A successful test connection reaches the 200 reply and SourceBodyAsync, but it must
            // close without writing audio bytes.
            Assert(server.Received.Length == 0, "test poslao zvuk: " + server.Received.Length);
            return $"{ok.Summary} ({ok.Steps.Count} koraka) / {bad.Summary}";
        });

        if (soakSeconds > 0)
        {
            await Test($"Kontinuirani stream {soakSeconds} s: MP3 128 + AAC+ 48 + AAC++ 32 paralelno, bez prekida i gubitaka",
                async () =>
                {
                    await using var a = new MockIcecast();
                    await using var b = new MockIcecast();
                    await using var c = new MockShoutcastV2("korisnik", "tajna");
                    // Three profiles share one manager under ids "a", "b" and "c", and all three
                    // take their audio from a single fed input.
                    var manager = new StreamManager(new[] { a.Profile("mp3", 128, "a"), b.Profile("he-aac", 48, "b"),
                        c.Profile("he-aac-v2", 32, "c") }, null, settings);
                    // This TestRun has an empty default id, so every Snapshot and WaitStatus call
                    // on it in this test passes an explicit id.
                    await using var runtime = new TestRun(manager);
                    await manager.StartAllAsync();
                    foreach (var id in new[] { "a", "b", "c" })
                        await runtime.WaitStatus(StreamStatus.Online, 10, id);
                    // `GC.GetTotalMemory(true)` forces a collection before it measures, so both
                    // readings are taken after a full collection.
                    var memBefore = GC.GetTotalMemory(true);
                    var watch = Stopwatch.StartNew();
                    await runtime.Feed(soakSeconds);
                    var snapshots = manager.Snapshot();
                    var memAfter = GC.GetTotalMemory(true);
                    // Bytes times 8, divided by elapsed seconds and by 1000, gives kbps. For
                    // example, 960,000 bytes over 60 s is 128.0. For the v2 server only the
                    // data-message payloads in DataBytes are counted.
                    var rates = new[] { a.Received.Length * 8d / watch.Elapsed.TotalSeconds / 1000,
                        b.Received.Length * 8d / watch.Elapsed.TotalSeconds / 1000, c.DataBytes * 8d / watch.Elapsed.TotalSeconds / 1000 }.ToArray();
                    Assert(snapshots.All(s => s.State == StreamSessionState.Connected &&
                                              s.ReconnectCount == 0 && s.OverflowCount == 0),
                        string.Join("; ", snapshots.Select(s => $"{s.Id}:{s.State}/{s.ReconnectCount}/{s.OverflowCount}")));
                    // The allowed deviations are ±20 kbps for MP3 128, ±12 for AAC+ 48 and ±10 for
                    // AAC++ 32.
                    Assert(Math.Abs(rates[0] - 128) < 20 && Math.Abs(rates[1] - 48) < 12 && Math.Abs(rates[2] - 32) < 10,
                        "bitrate " + string.Join(", ", rates.Select(r => r.ToString("0.0"))));
                    return $"stvarni bitrate {rates[0]:0.0} / {rates[1]:0.0} / {rates[2]:0.0} kbps · overflow 0 · " +
                           $"reconnect 0 · memorija {memBefore / 1.048576e6:0.0} → {memAfter / 1.048576e6:0.0} MB";
                });
        }

        Console.WriteLine();
        foreach (var row in Results)
            Console.WriteLine((row.Pass ? "PASS" : "FAIL") + " | " + row.Test + " | " + row.Detail);
        Console.WriteLine($"UKUPNO: {Results.Count(r => r.Pass)} PASS / {Results.Count(r => !r.Pass)} FAIL");
        // The return value is meant to be used as the process exit code.
        return Results.All(r => r.Pass) ? 0 : 1;
    }

    /// <summary>
    /// Any exception from the body, including a failed Assert or a TimeoutException from a status
    /// wait, is recorded as a FAIL with its message. Tests are awaited one after another, so a
    /// failure never stops the remaining tests.
    /// </summary>
    private static async Task Test(string name, Func<Task<string>> body)
    {
        Console.WriteLine("… " + name);
        try
        {
            var detail = await body();
            Results.Add((name, true, detail));
        }
        catch (Exception exception)
        {
            Results.Add((name, false, exception.Message));
        }
    }

    private static void Assert(bool condition, string message)
    {
        // Failures are thrown rather than returned, so the first failing check ends the test body
        // and its message becomes the FAIL detail.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// Dekodovanje primljenog toka i provera stvarnog profila (ne samo polja zaglavlja):
    /// jezgro 44,1/22,05 kHz, pošiljalac stvarno emituje SBR/PS u profilu, kanali, i šta Windows Media Foundation
    /// prijavljuje za ISTI bajtstrim.
    private static string VerifyAacStream(byte[] data, string codec, int channels)
    {
        // Skips forward to the first ADTS sync: 0xFF followed by a byte whose top four bits are
        // set and whose two layer bits are zero. The mask 0xF6 ignores the MPEG version bit and
        // the protection bit.
        var offset = 0;
        while (offset + 1 < data.Length && !(data[offset] == 0xFF && (data[offset + 1] & 0xF6) == 0xF0))
            offset++;
        var frames = new List<AdtsHeader>();
        var span = data.AsSpan(offset);
        var position = 0;
        // Collects consecutive ADTS frames until a header fails to parse or a frame would run past
        // the end of the data. `position` then ends on the last complete frame, and only that
        // prefix is decoded below.
        while (position < span.Length && AdtsHeader.TryParse(span[position..], out var h) &&
               position + h.FrameLength <= span.Length)
        {
            frames.Add(h);
            position += h.FrameLength;
        }

        // More than 20 frames are required, so a handful of stray bytes that happen to look like a
        // header cannot pass.
        Assert(frames.Count > 20, "ADTS okvira: " + frames.Count);
        var profile = codec switch
        {
            "he-aac" => AacProfile.HeV1,
            "he-aac-v2" => AacProfile.HeV2,
            _ => AacProfile.Lc
        };
        // The profile whose underlying value is zero expects a 44.1 kHz core; every other profile
        // expects a 22.05 kHz core. HE-AAC v2 carries a mono core regardless of output channels,
        // while the other profiles carry the requested channel count.
        var coreRate = (int)profile == 0 ? 44100 : 22050;
        var coreChannels = profile == AacProfile.HeV2 ? 1 : channels;
        // Every frame must carry ADTS profile field 1, the AAC-LC core, even when SBR or PS is
        // layered on top, along with the expected core rate and channels.
        Assert(frames.All(f => f.Profile == 1 && f.SampleRate == coreRate && f.ChannelConfig == coreChannels),
            $"ADTS {frames[0].SampleRate} Hz ch={frames[0].ChannelConfig}");

        var decoded = CodecProbe.Decode(span[..position].ToArray(), out var error);
        if (decoded == null) throw new InvalidOperationException("dekodovanje primljenog toka: " + error);
        var t = decoded.Value;
        // SBR counts as present when the decoder sets flag bit 0x8000 or reports extension object
        // type 5 or 29. PS counts as present on flag bit 0x20000 or type 29.
        var sbr = (t.Flags & 0x8000) != 0 || t.ExtAot == 5 || t.ExtAot == 29;
        var ps = (t.Flags & 0x20000) != 0 || t.ExtAot == 29;
        // AAC-LC bez SBR/PS, HE-AAC SBR bez PS, HE-AAC v2 i SBR i PS.
        Assert(profile switch
        {
            AacProfile.Lc => !sbr && !ps,
            AacProfile.HeV1 => sbr && !ps,
            _ => sbr && ps
        }, $"primljen tok: sbr={sbr} ps={ps}");
        // Decoder output must be 44.1 kHz for every profile, so the HE streams have to double
        // their 22.05 kHz core.
        Assert(t.SampleRate == 44100, "izlaz dekodera " + t.SampleRate);

        // Writes the same complete frames to a temp file named after codec and channels, so the
        // Media Foundation reader opens exactly the bytes that were checked above.
        var path = Path.Combine(Path.GetTempPath(), $"oas-probe-{codec}-{channels}.aac");
        File.WriteAllBytes(path, span[..position].ToArray());
        string wmf;
        try
        {
            using var reader = new NAudio.Wave.MediaFoundationReader(path);
            wmf = $"Windows MF: {reader.WaveFormat.SampleRate} Hz/{reader.WaveFormat.Channels} ch " +
                  "(samo jezgro)";
        }
        catch (Exception exception)
        {
            // A failure of the Media Foundation reader is only reported in the detail text; it
            // does not fail the test.
            wmf = "Windows MF: " + exception.GetType().Name;
        }

        return $"{frames.Count} ADTS okvira, jezgro {coreRate} Hz/{coreChannels} ch; primljeni tok dekodovan: " +
               $"{t.SampleRate} Hz, SBR={(sbr ? "da" : "ne")}, PS={(ps ? "da" : "ne")} → " +
               $"{CodecIds.TechnicalName(codec)}; {wmf}";
    }

    /// <summary>
    /// Asks the OS for any free loopback port, reads the assigned number and releases it. Nothing
    /// reserves the port after Stop.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Builds a single-profile manager, wraps it and starts that profile before returning. Callers
    /// then poll status on the returned run.
    /// </summary>
    private static async Task<TestRun> Run(StreamProfile profile, InputSettings settings)
    {
        var manager = new StreamManager(new[] { profile }, null, settings);
        var run = new TestRun(manager, profile.Id);
        await run.Runtime.StartAsync(profile.Id);
        return run;
    }

    /// <summary>
    /// Ties an EncoderRuntime to one stream id, so the status waits and Feed can run against it;
    /// disposing it disposes the runtime.
    /// </summary>
    private sealed class TestRun : IAsyncDisposable
    {
        private readonly string id;
        public EncoderRuntime Runtime { get; }

        public TestRun(StreamManager manager, string id = "")
        {
            this.id = id;
            Runtime = EncoderRuntime.ForManager(manager);
        }

        /// <summary>
        /// `which` overrides the default id. First throws if the manager has no snapshot with that
        /// id.
        /// </summary>
        public StreamHealthSnapshot Snapshot(string? which = null)
        {
            return Runtime.Manager.Snapshot().First(s => s.Id == (which ?? id));
        }

        /// <summary>
        /// Polls every 50 ms and compares the snapshot's status string with the enum name. When the
        /// deadline passes it throws, with the last status and text in the message.
        /// </summary>
        public async Task WaitStatus(StreamStatus status, int seconds, string? which = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (Snapshot(which).Status == status.ToString()) return;
                await Task.Delay(50);
            }
            var s = Snapshot(which);
            throw new TimeoutException($"čekano {status}, stanje {s.Status}: {s.StatusText}");
        }

        /// <summary>
        /// Returns the first matching status string it sees, and polls every 20 ms so that
        /// short-lived states such as ConnectionLost are less likely to be missed. It always uses
        /// the default id.
        /// </summary>
        public async Task<string> WaitAnyStatus(StreamStatus[] statuses, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var current = Snapshot().Status;
                if (statuses.Any(x => x.ToString() == current)) return current;
                await Task.Delay(20);
            }
            throw new TimeoutException("nije viđeno " + string.Join("/", statuses));
        }

        /// Šalje ton na glavni ulaz po realnom tempu.
        public async Task Feed(int seconds)
        {
            // Sinusni ton 440 Hz, isti u oba kanala.
            var block = new byte[16384];     // 4096 stereo 16-bit okvira = 93 ms
            // Each block holds 4096 frames of 4 bytes each, which is 16-bit little-endian samples
            // with the same value written to left and right. That is about 92.9 ms at 44.1 kHz.
            var watch = Stopwatch.StartNew();
            long frames = 0;
            // The phase carries across blocks, so the tone stays continuous at block boundaries.
            double phase = 0;
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                for (var i = 0; i < 4096; i++)
                {
                    // An amplitude of 9000 out of 32767 keeps the tone well below full scale.
                    var pulse = (short)(Math.Sin(phase) * 9000);
                    phase += 2 * Math.PI * 440 / 44100;
                    block[i * 4] = (byte)pulse;
                    block[i * 4 + 1] = (byte)(pulse >> 8);
                    block[i * 4 + 2] = (byte)pulse;
                    block[i * 4 + 3] = (byte)(pulse >> 8);
                }

                Runtime.Manager.PublishInput(InputMode.Main, block);
                frames += 4096;
                // Pacing follows the total frames sent, not the time per block. For example, after
                // 10 blocks, 40,960 frames target 0.929 s, and the loop sleeps only if it is ahead
                // of that.
                var target = TimeSpan.FromSeconds(frames / 44100.0);
                var wait = target - watch.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Runtime.DisposeAsync();
        }
    }

    /// Osnova mock servera: TCP listener, brojač istovremenih konekcija, sakupljanje primljenog zvuka.
    private abstract class MockServer : IAsyncDisposable
    {
        /// <summary>
        /// Cancelled only by DisposeAsync; it ends the accept loop and is passed to every handler.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource stop = new();
        protected readonly TcpListener Listener;
        /// <summary>
        /// Used as a concurrent set of open clients, so that DropAll can reach connections still
        /// inside their handlers.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Net.Sockets.TcpClient, byte> clients = new();
        private readonly MemoryStream received = new();
        private readonly object gate = new();
        /// <summary>
        /// Counts connections currently inside SourceBodyAsync; MaxConcurrent keeps the highest
        /// value seen.
        /// </summary>
        private int concurrent;
        public int MaxConcurrent;
        public int TotalConnections;

        /// <summary>
        /// Passing a non-zero port binds that exact port, which makes the constructor throw if the
        /// port is taken. The test that retries on port+1 relies on this.
        /// </summary>
        protected MockServer(int port = 0)
        {
            Listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            Listener.Start();
            // Accepting starts straight away in the constructor, so the mock already takes
            // connections when Profile hands its port to a client.
            _ = Task.Run(AcceptLoop);
        }

        public int Port => ((System.Net.IPEndPoint)Listener.LocalEndpoint).Port;
        protected abstract Task HandleAsync(NetworkStream stream, CancellationToken token);

        /// <summary>
        /// Each client gets its own task, so a slow or stuck handler does not block the next
        /// accept. Handler exceptions are swallowed, and the client is always removed from the set
        /// when its handler ends.
        /// </summary>
        private async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient client;
                // Cancellation or stopping the listener makes the accept throw, and that ends the
                // loop.
                try { client = await Listener.AcceptTcpClientAsync(stop.Token); }
                catch { break; }
                _ = Task.Run(async () =>
                {
                    clients[client] = 0;
                    try
                    {
                        using (client)
                        await HandleAsync(client.GetStream(), stop.Token);
                    }
                    catch { }
                    finally { clients.TryRemove(client, out _); }
                });
            }
        }

        /// Zajedničko telo: SOURCE/v1 telo sa brojanjem istovremenih konekcija i snimanjem.
        protected async Task SourceBodyAsync(Stream stream, CancellationToken token, Action<byte[], int>? sink = null)
        {
            // The local copy of the incremented count is what gets compared, so MaxConcurrent
            // reflects this connection's own arrival even if another connection leaves at the same
            // moment.
            var concurrent = Interlocked.Increment(ref this.concurrent);
            Interlocked.Increment(ref TotalConnections);
            lock (gate) MaxConcurrent = Math.Max(MaxConcurrent, concurrent);
            try
            {
                var buffer = new byte[16384];
                while (!token.IsCancellationRequested)
                {
                    // A zero-byte read means the peer closed the connection; reset sockets throw
                    // instead, and the accept loop's catch swallows that.
                    var read = await stream.ReadAsync(buffer, token);
                    if (read == 0) break;
                    // When no sink is passed, bytes go into the shared received buffer under the
                    // lock, so Received can copy it from another thread at any time.
                    if (sink != null) sink(buffer, read);
                    else lock (gate) received.Write(buffer, 0, read);
                }
            }
            finally { Interlocked.Decrement(ref this.concurrent); }
        }

        /// <summary>
        /// A linger of zero makes Close reset the connection instead of ending it gracefully, so
        /// the client sees an abrupt loss just like a server crash.
        /// </summary>
        public void DropAll()
        {
            foreach (var client in clients.Keys)
            {
                try
                {
                    client.Client.LingerState = new LingerOption(true, 0);
                    client.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can keep it while recording continues.
        /// </summary>
        public byte[] Received { get { lock (gate) return received.ToArray(); } }

        /// <summary>
        /// Reads one byte at a time, so nothing past the newline is consumed and audio that follows
        /// the headers stays in the stream. End of stream also ends the loop, returning whatever
        /// was read, or an empty string, which also ends the header loops.
        /// </summary>
        protected static async Task<string> ReadLine(Stream s, CancellationToken t)
        {
            var sb = new System.Text.StringBuilder();
            var one = new byte[1];
            while (await s.ReadAsync(one, t) == 1 && one[0] != '\n') sb.Append((char)one[0]);
            return sb.ToString().TrimEnd('\r');
        }

        /// <summary>
        /// The short delay gives handler tasks a moment to see the cancellation and closed sockets
        /// before the test continues.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            Listener.Stop();
            DropAll();
            await Task.Delay(50);
        }
    }

    /// Icecast: SOURCE + Basic auth, admin metadata sa HTTP Basic, status-json.
    private sealed class MockIcecast : MockServer
    {
        /// <summary>
        /// Checked only on SOURCE requests; admin metadata always requires the fixed pair
        /// source:hackme.
        /// </summary>
        public string Password { get; init; } = "hackme";
        /// <summary>
        /// Decremented once for each rejected SOURCE attempt that passed authentication, so a value
        /// of 2 means exactly two "Mountpoint in use" replies.
        /// </summary>
        public int RejectInUseTimes { get; set; }
        public bool RejectMetadata { get; init; }
        public string LastContentType = "";
        public string LastRequestLine = "";
        public string LastAuthUser = "";
        public string MetadataCharset = "";
        public readonly List<string> Metadata = new();

        public MockIcecast() : base() { }

        /// <summary>
        /// The profile always sends source:hackme, so a different Password property produces 401.
        /// </summary>
        public StreamProfile Profile(string codec, int kbps, string id = "t") => new()
        {
            Id = id, Name = "Icecast test " + id, ServerType = StreamServerType.Icecast,
            Host = "127.0.0.1", Port = Port, Mount = "/live", Username = "source", Password = "hackme",
            Codec = codec, BitrateKbps = kbps, StationName = "OAS", SendMetadata = true
        };

        /// <summary>
        /// Reads the request line and then headers up to the first empty line. It routes admin
        /// metadata and status requests first, and only other requests are treated as a SOURCE
        /// attempt.
        /// </summary>
        protected override async Task HandleAsync(NetworkStream stream, CancellationToken token)
        {
            async Task Send(string text) => await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(text), token);
            var request = await ReadLine(stream, token);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line; (line = await ReadLine(stream, token)).Length > 0;)
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }

            // Takes the text after the "Basic " prefix as Base64 and decodes it. A missing header
            // gives an empty string; a malformed value throws, which closes the connection without
            // a reply.
            var authBasic = headers.TryGetValue("Authorization", out var auth)
                ? System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(auth["Basic ".Length..]))
                : "";
            if (request.StartsWith("GET /admin/metadata"))
            {
                if (RejectMetadata || authBasic != "source:hackme")
                {
                    await Send("HTTP/1.0 401 Authentication Required\r\n\r\n");
                    return;
                }
                // The query string follows the first '?' in the request target. "song" is appended
                // in arrival order, and the charset of the latest request overwrites earlier ones.
                var parameters = System.Web.HttpUtility.ParseQueryString(request.Split(' ')[1].Split('?')[1]);
                lock (Metadata) Metadata.Add(parameters["song"] ?? "");
                MetadataCharset = parameters["charset"] ?? "";
                await Send("HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\n\r\n" +
                           "<?xml version=\"1.0\"?><iceresponse><message>Metadata update successful</message>" +
                           "<return>1</return></iceresponse>");
                return;
            }

            if (request.StartsWith("GET /status-json.xsl"))
            {
                // Returns a fixed status document with a listen URL built from this mock's port
                // and seven listeners.
                await Send($"HTTP/1.0 200 OK\r\n\r\n{{\"icestats\":{{\"source\":{{\"listenurl\":" +
                           $"\"http://127.0.0.1:{Port}/live\",\"listeners\":7}}}}}}");
                return;
            }

            // Recorded before any check, so a rejected request also updates these values.
            LastRequestLine = request;
            LastAuthUser = authBasic.Split(':')[0];
            if (!request.StartsWith("SOURCE /live "))
            {
                await Send("HTTP/1.0 404 Not Found\r\n\r\n");
                return;
            }

            if (authBasic != "source:" + Password)
            {
                await Send("HTTP/1.0 401 Authentication Required\r\n\r\n");
                return;
            }

            if (RejectInUseTimes > 0)
            {
                RejectInUseTimes--;
                await Send("HTTP/1.0 403 Forbidden\r\nContent-Type: text/html\r\n\r\nMountpoint in use");
                return;
            }

            // Recorded only once all checks have passed, so LastContentType always comes from an
            // accepted source connection.
            LastContentType = headers.GetValueOrDefault("Content-Type", "");
            await Send("HTTP/1.0 200 OK\r\n\r\n");
            await SourceBodyAsync(stream, token);
        }
    }

    /// SHOUTcast v1: lozinka\n, OK2\r\n… , headeri, pa zvuk.
    private sealed class MockShoutcastV1 : MockServer
    {
        /// <summary>
        /// Compared exactly against the whole first line the client sends.
        /// </summary>
        private readonly string expected;   // “password” ili “user:password[:#sid]”
        public string LastLogin;
        public string LastContentType;

        /// <summary>
        /// A fixed port lets the port+1 test place this mock next to its silent listener.
        /// </summary>
        public MockShoutcastV1(string expectedLogin, int port = 0) : base(port)
        {
            expected = expectedLogin;
            LastLogin = "";
            LastContentType = "";
        }

        /// <summary>
        /// The profile sends password "tajna", an empty username and stream id 1; tests change
        /// these to build other login forms.
        /// </summary>
        public StreamProfile Profile(string codec, int kbps) => new()
        {
            Id = "t", Name = "SC1 test", ServerType = StreamServerType.Shoutcast, Host = "127.0.0.1", Port = Port,
            StreamId = 1, Username = "", Password = "tajna", Codec = codec, BitrateKbps = kbps
        };

        protected override async Task HandleAsync(NetworkStream stream, CancellationToken token)
        {
            async Task Send(string text) => await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(text), token);
            LastLogin = await ReadLine(stream, token);
            // Any mismatch gets "invalid password" and the connection closes, before OK2 is ever
            // sent.
            if (LastLogin != expected) { await Send("invalid password\r\n"); return; }
            await Send("OK2\r\nicy-caps:11\r\n\r\n");
            // Only a header line that starts with the exact lowercase prefix "content-type:" is
            // captured, and its value is kept without trimming.
            for (string line; (line = await ReadLine(stream, token)).Length > 0;)
                if (line.StartsWith("content-type:")) LastContentType = line["content-type:".Length..];
            await SourceBodyAsync(stream, token);
        }
    }

    /// SHOUTcast v2 (Ultravox): ključ, prijava (XTEA), mime i ostala podešavanja, pa režim prenosa podataka;
    /// svaka poruka dobija ACK. Tip okvira zavisi od codec-a, metadata XML stiže u toku prenosa.
    private sealed class MockShoutcastV2 : MockServer
    {
        private readonly string expectedUser;
        private readonly string expectedPassword;
        /// <summary>
        /// Sent back in the ACK to the key request; the mock encrypts the expected user and
        /// password with it to check the login.
        /// </summary>
        private const string Key = "0123456789abcdef";

        /// <summary>
        /// Each handshake message type is appended in arrival order. Tests compare the list with
        /// the expected sequence.
        /// </summary>
        public readonly List<ushort> Sequence = new();
        public readonly List<ushort> DataTypes = new();
        public string Mime = "";
        public string MetadataXml = "";
        public long DataBytes;

        /// <summary>
        /// The user and password passed here are what the login must encrypt to. A different
        /// profile password makes the handshake end with NAK.
        /// </summary>
        public MockShoutcastV2(string user, string password) : base()
        {
            expectedUser = user;
            expectedPassword = password;
        }

        public StreamProfile Profile(string codec, int kbps, string id = "t") => new()
        {
            Id = id, Name = "SC2 test " + id, ServerType = StreamServerType.ShoutcastV2, Host = "127.0.0.1", Port = Port,
            StreamId = 1, Username = "korisnik", Password = "tajna", Codec = codec, BitrateKbps = kbps
        };

        /// <summary>
        /// Every handshake message gets an ACK framed with the same message type. The loop keeps
        /// going until the data-mode message hands over to DataLoop, or a failed login returns and
        /// closes the connection.
        /// </summary>
        protected override async Task HandleAsync(NetworkStream stream, CancellationToken token)
        {
            async Task Ack(ushort type, string text) =>
                await stream.WriteAsync(ShoutcastV2Transport.Frame(type,
                    System.Text.Encoding.ASCII.GetBytes(text)), token);
            while (true)
            {
                var (type, payload) = await ShoutcastV2Transport.ReadMessageAsync(stream, token);
                Sequence.Add(type);
                switch (type)
                {
                    case 0x1009:    // ključ za XTEA
                        await Ack(type, "ACK:0123456789abcdef");
                        break;
                    case 0x1001:    // prijava
                        // A valid login has exactly four colon-separated parts: "2.1", "1", the
                        // hex XTEA of the user and the hex XTEA of the password. The password hex
                        // length must be a multiple of 16, that is, whole 8-byte blocks.
                        var parts = payload.Split(':');
                        var ok = parts.Length == 4 && parts[0] == "2.1" && parts[1] == "1" &&
                                 parts[2] == Xtea.EncryptToHex(expectedUser, Key) &&
                                 parts[3] == Xtea.EncryptToHex(expectedPassword, Key) && parts[3].Length % 16 == 0;
                        await Ack(type, ok ? "ACK:2.1:Allow" : "NAK:2.1:Deny");
                        // On NAK the handler returns, so no further messages from this client are
                        // read.
                        if (!ok) return;
                        break;
                    case 0x1040:    // mime tip toka
                        Mime = payload;
                        await Ack(type, "ACK");
                        break;
                    case 0x1008:    // najveća veličina poruke
                        // The ACK advertises 16377 as the largest message size.
                        await Ack(type, "ACK:16377");
                        break;
                    case 0x1004:    // prelazak u prenos podataka
                        await Ack(type, "ACK:Data transfer mode");
                        await DataLoop(stream, token);
                        return;
                    default:
                        await Ack(type, "ACK");
                        break;
                }
            }
        }

        /// <summary>
        /// After the handshake, message type 0x3902 is kept as metadata XML and 0x1005 ends the
        /// session. Every other type counts as audio: its type is recorded and its payload length
        /// is added to DataBytes.
        /// </summary>
        private async Task DataLoop(Stream stream, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var (type, raw) = await ShoutcastV2Transport.ReadRawMessageAsync(stream, token);
                if (type == 0x3902)
                {
                    // The first six bytes of this payload are skipped, and the rest is decoded as
                    // UTF-8; each such message replaces the previous XML.
                    MetadataXml = System.Text.Encoding.UTF8.GetString(raw, 6, raw.Length - 6);
                    continue;
                }
                if (type == 0x1005) return;
                lock (DataTypes) DataTypes.Add(type);
                // Added atomically, because the soak test reads DataBytes from another thread to
                // compute the bitrate.
                Interlocked.Add(ref DataBytes, raw.Length);
            }
        }
    }
}
