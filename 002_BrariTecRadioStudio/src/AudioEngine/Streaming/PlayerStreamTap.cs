/*
 * Copies the player's output into a process-wide ring buffer so another consumer can pull it with
 * PlayerStreamTap.Read, independently of the playback pipeline. A single lock guards every static
 * field, so Publish on the audio thread and Read elsewhere see consistent indices and counts. When
 * the reader falls behind, Publish advances the read position past the oldest samples and adds
 * them to DroppedSamples, keeping the newest audio. Reset clears indices, counts and format
 * together; afterwards Read returns nothing until the next Publish.
 */
using System;
using NAudio.Wave;
using BrariTecRadioStudio.AudioEngine;

namespace BrariTecRadioStudio.AudioEngine.Streaming;

public static class PlayerStreamTap
{
    /// <summary>
    /// Counted in floats, not frames: 48,000 × 2 × 12 = 1,152,000, which is 12 seconds of 48 kHz
    /// stereo.
    /// </summary>
    private const int BufferSamples = 48000 * 2 * 12;
    private static readonly object Sync = new();
    private static readonly float[] Ring = new float[BufferSamples];
    /// <summary>
    /// _writeIndex and _readIndex move only forward and wrap at BufferSamples. _availableSamples is
    /// the distance between them.
    /// </summary>
    private static int _writeIndex;
    private static int _readIndex;
    private static int _availableSamples;
    private static WaveFormat? _currentWaveFormat;
    /// <summary>
    /// Running total since the last Reset. It is never decreased by Read.
    /// </summary>
    private static long _droppedSamples;

    public static WaveFormat? CurrentWaveFormat
    {
        get
        {
            lock (Sync)
            {
                return _currentWaveFormat;
            }
        }
    }

    public static long DroppedSamples
    {
        get
        {
            lock (Sync)
            {
                return _droppedSamples;
            }
        }
    }

    public static int AvailableSamples
    {
        get
        {
            lock (Sync)
            {
                return _availableSamples;
            }
        }
    }

    public static void Reset()
    {
        lock (Sync)
        {
            _writeIndex = 0;
            _readIndex = 0;
            _availableSamples = 0;
            _droppedSamples = 0;
            _currentWaveFormat = null;
        }
    }

    internal static void Publish(WaveFormat waveFormat, float[] buffer, int offset, int count)
    {
        if (count <= 0)
        {
            return;
        }

        lock (Sync)
        {
            // Overwritten on every publish, so Read always reports the newest format even for
            // samples buffered under an earlier one.
            _currentWaveFormat = waveFormat;
            var free = BufferSamples - _availableSamples;

            // For example, with 1,151,000 samples buffered and 3,000 incoming, free is 1,000, so
            // the 2,000 oldest are skipped. The discard is capped at what is buffered.
            if (count > free)
            {
                var discard = Math.Min(count - free, _availableSamples);
                _readIndex = (_readIndex + discard) % BufferSamples;
                _availableSamples -= discard;
                _droppedSamples += discard;
            }

            for (var i = 0; i < count; i++)
            {
                Ring[_writeIndex] = buffer[offset + i];
                _writeIndex++;
                // Wraps by comparison instead of modulo, with the same result for a single-step
                // increment.
                if (_writeIndex >= BufferSamples)
                {
                    _writeIndex = 0;
                }
            }

            // Stays within capacity even when one block is larger than the ring.
            _availableSamples = Math.Min(BufferSamples, _availableSamples + count);
        }
    }

    public static int Read(float[] destination, int offset, int maxSamples, out WaveFormat? waveFormat)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Non-positive requests return before taking the lock and report a null format rather than
        // the current one.
        if (maxSamples <= 0)
        {
            waveFormat = null;
            return 0;
        }

        lock (Sync)
        {
            waveFormat = _currentWaveFormat;
            var count = Math.Min(maxSamples, _availableSamples);

            // An empty ring still reports the current format through the out parameter, since it
            // was assigned above.
            if (count <= 0)
            {
                return 0;
            }

            for (var i = 0; i < count; i++)
            {
                destination[offset + i] = Ring[_readIndex];
                _readIndex++;
                if (_readIndex >= BufferSamples)
                {
                    _readIndex = 0;
                }
            }

            // The samples copied are consumed and will not be returned again.
            _availableSamples -= count;
            return count;
        }
    }

}

/// <summary>
/// Carries a block of samples with its format. SampleCount is stored separately from the array and
/// is not checked against its length.
/// </summary>
public sealed class PlayerStreamSamplesEventArgs : EventArgs
{
    public PlayerStreamSamplesEventArgs(WaveFormat waveFormat, float[] samples, int sampleCount)
    {
        WaveFormat = waveFormat;
        Samples = samples;
        SampleCount = sampleCount;
    }

    public WaveFormat WaveFormat { get; }
    public float[] Samples { get; }
    public int SampleCount { get; }
}

/// <summary>
/// Pass-through provider that publishes each non-empty block to PlayerStreamTap. It optionally
/// times only the publish step.
/// </summary>
public sealed class PlayerStreamTapSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    public AudioEngine.Diagnostics.AudioReadCounters? PublishCounters { get; }

    public PlayerStreamTapSampleProvider(
        ISampleProvider source,
        bool diagnosticsEnabled = false)
    {
        _source = source;
        if (diagnosticsEnabled)
        {
            PublishCounters = new AudioEngine.Diagnostics.AudioReadCounters();
        }
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);

        if (read > 0)
        {
            // The measurement covers Publish alone, including any wait for the tap's lock, and not
            // the source read.
            if (PublishCounters != null)
            {
                var start = GC.GetAllocatedBytesForCurrentThread();
                var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                PlayerStreamTap.Publish(WaveFormat, buffer, offset, read);
                var end = System.Diagnostics.Stopwatch.GetTimestamp();
                // Unlike the master processor's counters, no non-finite count is passed here.
                PublishCounters.Record(
                    timestamp,
                    end,
                    GC.GetAllocatedBytesForCurrentThread() - start,
                    read,
                    read,
                    WaveFormat.SampleRate,
                    WaveFormat.Channels);
            }
            else
            {
                PlayerStreamTap.Publish(WaveFormat, buffer, offset, read);
            }
        }

        return read;
    }
}
