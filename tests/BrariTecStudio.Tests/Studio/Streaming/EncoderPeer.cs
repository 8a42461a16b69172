/*
 * Answers the encoder's control protocol for streaming tests. A background loop takes one
 * connection at a time on the fixed control pipe, reads one JSON request line, records it in
 * Requests and writes one reply line. The replies keep a small state. Metadata stores the song,
 * config replaces the stream list after checking the endpoint, and stop commands mark streams
 * stopped. Getstatus then serializes that state together with Main. Disposing cancels the loop and
 * waits for it to end.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CyvoRio;
using CyvoRio.Protocol;

namespace BrariTecStudio.Tests.Studio.Streaming;

/// <summary>The control pipe and the PCM pipes have fixed names, so these tests run alone.</summary>
[CollectionDefinition(nameof(StreamingPipes), DisableParallelization = true)]
public sealed class StreamingPipes;

/// <summary>
/// Answers on CyvoRio.Control as EncoderControlServer.HandleAsync does: one JSON line per
/// connection, one reply line, getstatus serialized from CyvoRio's own snapshot types.
/// </summary>
internal sealed class EncoderPeer : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    /// <summary>
    /// Reassigned as a whole when a config arrives on the loop thread; stop commands change the
    /// snapshots inside it.
    /// </summary>
    private volatile StreamHealthSnapshot[] _streams = [];
    private string _metadata = string.Empty;

    public EncoderPeer(params StreamHealthSnapshot[] streams)
    {
        _streams = streams;
        // The loop starts at construction, so the pipe is listening before the service under test
        // connects.
        _loop = Task.Run(LoopAsync);
    }

    public ConcurrentQueue<JsonElement> Requests { get; } = new();
    public InputHealthSnapshot Main { get; } = new() { Name = "MAIN" };

    /// <summary>
    /// The command is compared exactly here, while Reply lowercases it before matching.
    /// </summary>
    public JsonElement[] Sent(string command) =>
        Requests.Where(r => r.GetProperty("command").GetString() == command).ToArray();

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // A new single-instance server per pass carries one request; disposing it at the end
            // of the pass closes that connection.
            await using var pipe = new NamedPipeServerStream(EncoderControlContract.ControlPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                // leaveOpen keeps the pipe for its own using, and the writer's UTF-8 encoding
                // without a byte order mark keeps the reply line pure JSON.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(_stop.Token);
                // An empty request gets no reply; the loop moves on to the next connection.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Clone detaches the element from its JsonDocument so it stays readable in
                // Requests.
                var request = JsonDocument.Parse(line).RootElement.Clone();
                Requests.Enqueue(request);
                await writer.WriteLineAsync(Reply(request));
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { }
        }
    }

    private string Reply(JsonElement request)
    {
        // Commands are matched case-insensitively; anything unlisted gets the plain ok reply.
        switch (request.GetProperty("command").GetString()!.ToLowerInvariant())
        {
            case "metadata":
                _metadata = request.GetProperty("song").GetString() ?? string.Empty;
                break;
            case "config":
                // The encoder reads these five with GetProperty, validates the endpoint and starts the profile.
                var source = request.GetProperty("profile");
                var profile = new StreamProfile
                {
                    Id = source.GetProperty("id").GetString()!, Name = source.GetProperty("name").GetString()!,
                    Host = source.GetProperty("host").GetString()!, Port = source.GetProperty("port").GetInt32(),
                    Password = source.GetProperty("password").GetString()!, StreamId = source.GetProperty("streamId").GetInt32(),
                    ServerType = StreamServerType.ShoutcastV2, BitrateKbps = source.GetProperty("bitrate").GetInt32()
                };
                // An empty string means the endpoint is valid; any other text is returned as the
                // error, and the stream list stays unchanged.
                var error = StreamManager.EndpointError(profile);
                if (error.Length > 0) return JsonSerializer.Serialize(new { ok = false, error });
                // The configured profile becomes the only stream, Connected from this moment.
                _streams = [new StreamHealthSnapshot
                {
                    Id = profile.Id, Name = profile.Name, Host = profile.Host, Port = profile.Port, StreamId = profile.StreamId,
                    BitrateKbps = profile.BitrateKbps, State = StreamSessionState.Connected, Status = "Online",
                    StatusText = "ONLINE · SHOUTcast v2", ConnectedSinceUtc = DateTime.UtcNow
                }];
                break;
            case "stopstream":
            case "stopall":
                // stopall carries no id, so every stream stops; stopstream stops only the stream
                // whose Id matches.
                var id = request.TryGetProperty("id", out var value) ? value.GetString() : null;
                foreach (var stream in _streams.Where(s => id is null || s.Id == id))
                    (stream.State, stream.Status, stream.ConnectedSinceUtc) = (StreamSessionState.Stopped, "Offline", null);
                break;
            case "getstatus":
                // Only getstatus returns a payload: the process id, last metadata, the stream
                // snapshots and the Main input.
                return JsonSerializer.Serialize(new
                {
                    ok = true,
                    result = new { pid = Environment.ProcessId, metadata = _metadata, metadataStatus = string.Empty, streams = _streams, main = Main }
                });
        }

        return "{\"ok\":true}";
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Cancelling aborts WaitForConnectionAsync with OperationCanceledException, which breaks
        // the loop so this await completes.
        await _loop;
    }
}
