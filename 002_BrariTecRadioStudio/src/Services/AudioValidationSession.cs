/*
 * When the OAS_AUDIO_DIAGNOSTICS_DIR environment variable is not blank, a session opens a
 * timestamped .jsonl file in that directory, and a timer appends one JSON object every five
 * seconds. Each line holds counter snapshots from the processor, the stream tap and the timed
 * output, along with GC and allocation figures since the session began. It also holds the output
 * stop and error counts fed by OutputStopped, and the state of the registered StreamingService if
 * one is still alive. The first error while writing stops all further reports, and Dispose closes
 * the timer and the file in the background.
 */
using NAudio.Wave;
using BrariTecRadioStudio.AudioEngine.Diagnostics;
using BrariTecRadioStudio.AudioEngine.Processing;
using BrariTecRadioStudio.AudioEngine.Streaming;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Writes periodic audio path diagnostics to a JSON lines file when the diagnostics
/// directory environment variable is set.
/// </summary>
internal sealed class AudioValidationSession : IDisposable
{
    /// <summary>
    /// The service is held weakly and statically, so reports can include it without keeping it
    /// alive. The reference is read on every report, so registering before or after a session
    /// starts both work.
    /// </summary>
    private static WeakReference<global::BrariTecRadioStudio.Services.StreamingService>? _stream;
    private readonly MasterAudioProcessorSampleProvider _processor;
    private readonly PlayerStreamTapSampleProvider _tap;
    private readonly TimedSampleProvider _output;
    private readonly StreamWriter _writer;
    private readonly Timer _timer;
    private readonly long _start = Stopwatch.GetTimestamp();
    /// <summary>
    /// These values are baselines taken at construction. Each report subtracts them, so the GC
    /// counts and allocated bytes cover only this session.
    /// </summary>
    private readonly int _gc0 = GC.CollectionCount(0);
    private readonly int _gc1 = GC.CollectionCount(1);
    private readonly int _gc2 = GC.CollectionCount(2);
    private readonly long _allocated = GC.GetTotalAllocatedBytes();
    private long _stops;
    private long _errors;
    /// <summary>
    /// These are 0/1 flags changed through Interlocked or Volatile calls. _writing prevents
    /// overlapping timer callbacks, _disposed lets Dispose run once, and _failed stops reporting
    /// after the first error.
    /// </summary>
    private int _writing;
    private int _disposed;
    private int _failed;

    internal static bool Requested =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OAS_AUDIO_DIAGNOSTICS_DIR"));

    internal static void RegisterStream(global::BrariTecRadioStudio.Services.StreamingService stream) =>
        Volatile.Write(ref _stream, new(stream));

    /// <summary>
    /// Any exception from creating the directory, the file or the timer is logged and turned into
    /// null, so the caller carries on without diagnostics.
    /// </summary>
    internal static AudioValidationSession? TryStart(
        MasterAudioProcessorSampleProvider processor,
        PlayerStreamTapSampleProvider tap,
        TimedSampleProvider output)
    {
        try
        {
            return new(processor, tap, output);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Audio validation report could not start: " + ex.Message);
            return null;
        }
    }

    private AudioValidationSession(
        MasterAudioProcessorSampleProvider processor,
        PlayerStreamTapSampleProvider tap,
        TimedSampleProvider output)
    {
        _processor = processor;
        _tap = tap;
        _output = output;
        var directory = Path.GetFullPath(Environment.GetEnvironmentVariable("OAS_AUDIO_DIAGNOSTICS_DIR")!);
        Directory.CreateDirectory(directory);
        _writer = new StreamWriter(Path.Combine(
            directory,
            $"audio-validation-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.jsonl"));
        // The first report comes after five seconds and then every five seconds, on a thread-pool
        // thread.
        _timer = new Timer(_ => WriteReport(), null, 5000, 5000);
    }

    /// <summary>
    /// This handles the output's Stopped event. Every stop is counted, and a stop that carries an
    /// exception is also counted as an error.
    /// </summary>
    internal void OutputStopped(object? sender, StoppedEventArgs e)
    {
        Interlocked.Increment(ref _stops);
        if (e.Exception is not null) Interlocked.Increment(ref _errors);
    }

    private void WriteReport()
    {
        // CompareExchange claims _writing. If an earlier callback is still writing, this tick is
        // skipped rather than queued.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _failed) != 0 ||
            Interlocked.CompareExchange(ref _writing, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // If any counter snapshot is unavailable, this tick writes nothing, and the next tick
            // tries again.
            if (Volatile.Read(ref _disposed) != 0 ||
                !_processor.ReadCounters.TrySnapshot(out var read) ||
                !_processor.ProcessingCounters.TrySnapshot(out var process) ||
                !_tap.PublishCounters.TrySnapshot(out var publish) ||
                !_output.Counters.TrySnapshot(out var output))
            {
                return;
            }

            var hasMeters = _processor.Chain.TryGetMeterSnapshot(out var meters);
            global::BrariTecRadioStudio.Services.StreamingService? stream = null;
            // When no stream was registered or it has been collected, streamInstance is false and
            // the stream fields are serialized as null.
            Volatile.Read(ref _stream)?.TryGetTarget(out stream);
            // lastOutputInterval is the number of milliseconds since the output's last recorded
            // start, or null while LastStartTicks is zero.
            _writer.WriteLine(JsonSerializer.Serialize(new
            {
                utc = DateTime.UtcNow,
                uptime = Stopwatch.GetElapsedTime(_start).TotalSeconds,
                frequency = Stopwatch.Frequency,
                read,
                process,
                publish,
                output,
                lastOutputInterval = output.LastStartTicks == 0 ? (double?)null :
                    Stopwatch.GetElapsedTime(output.LastStartTicks).TotalMilliseconds,
                gc0 = GC.CollectionCount(0) - _gc0,
                gc1 = GC.CollectionCount(1) - _gc1,
                gc2 = GC.CollectionCount(2) - _gc2,
                allocated = GC.GetTotalAllocatedBytes() - _allocated,
                pcmAvailable = PlayerStreamTap.AvailableSamples,
                pcmDropped = PlayerStreamTap.DroppedSamples,
                outputStops = Interlocked.Read(ref _stops),
                outputErrors = Interlocked.Read(ref _errors),
                hasMeters,
                meters,
                streamInstance = stream is not null,
                streaming = stream?.IsStreaming,
                reconnects = stream?.ReconnectCount,
                bytes = stream?.TotalBytesSent,
                lastWrite = stream?.LastSuccessfulWriteUtc,
                connected = stream?.StreamConnectedUtc
            }));
            // Each report is flushed on its own, so every finished line reaches the file even if
            // Dispose never runs.
            _writer.Flush();
        }
        catch
        {
            // Diagnostics are observational; never affect broadcast audio.
            Volatile.Write(ref _failed, 1);
        }
        finally
        {
            // _writing is released in finally, so an early return from the snapshot checks still
            // lets the next tick write.
            Volatile.Write(ref _writing, 0);
        }
    }

    /// <summary>
    /// Only the first call goes on to close anything. Closing starts without being awaited, so
    /// Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _ = CloseAsync();
    }

    private async Task CloseAsync()
    {
        try
        {
            // Disposing the timer asynchronously waits for any running callback to finish, and
            // only then is the writer closed.
            await _timer.DisposeAsync().ConfigureAwait(false);
            _writer.Dispose();
        }
        catch
        {
            // Nowhere safe to report this after the station audio path is already closed.
        }
    }
}
