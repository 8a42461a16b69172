/*
 * Copies the audio passing through AutoDjStreamTapSampleProvider into a process-wide ring buffer
 * that another consumer drains with AutoDjStreamTap.Read. All state is static and guarded by one
 * lock, so the producer and the reader may run on different threads. When the producer outruns the
 * reader, the oldest buffered samples are discarded and counted in DroppedSamples rather than new
 * audio being refused.
 */
using System;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Streaming;

public static class AutoDjStreamTap
{
    /// <summary>
    /// Capacity is counted in floats, not frames. At 48 kHz stereo, 768,000 floats hold 8 seconds.
    /// </summary>
    private const int BufferSamples = 768_000;
    private static readonly object Sync = new();
    private static readonly float[] Ring = new float[BufferSamples];
    private static int writeIndex;
    private static int readIndex;
    private static int available;
    /// <summary>
    /// Only the format from the latest Publish is kept.
    /// </summary>
    private static WaveFormat? format;
    private static long dropped;

    public static WaveFormat? CurrentWaveFormat { get { lock (Sync) return format; } }
    public static int AvailableSamples { get { lock (Sync) return available; } }
    public static long DroppedSamples { get { lock (Sync) return dropped; } }

    public static void Reset()
    {
        lock (Sync)
        {
            writeIndex = readIndex = available = 0;
            format = null;
            dropped = 0;
        }
    }

    internal static void Publish(WaveFormat waveFormat, float[] source, int offset, int count)
    {
        if (count <= 0)
        {
            return;
        }

        lock (Sync)
        {
            format = waveFormat;
            var free = BufferSamples - available;
            // Overflow is resolved on the read side. For example, with 767,000 samples buffered
            // and 2,000 incoming, free is 1,000, so the 1,000 oldest samples are skipped and
            // counted as dropped.
            if (count > free)
            {
                var discard = Math.Min(count - free, available);
                readIndex = (readIndex + discard) % BufferSamples;
                available -= discard;
                dropped += discard;
            }

            for (var index = 0; index < count; index++)
            {
                Ring[writeIndex] = source[offset + index];
                writeIndex = (writeIndex + 1) % BufferSamples;
            }

            // The clamp keeps available at or below capacity when one block is larger than the
            // whole ring.
            available = Math.Min(BufferSamples, available + count);
        }
    }

    public static int Read(float[] destination, int offset, int maxSamples, out WaveFormat? waveFormat)
    {
        ArgumentNullException.ThrowIfNull(destination);
        lock (Sync)
        {
            waveFormat = format;
            // Returns fewer than maxSamples, possibly 0, when less is buffered. The format is
            // reported even when nothing is returned.
            var count = Math.Min(maxSamples, available);
            for (var index = 0; index < count; index++)
            {
                destination[offset + index] = Ring[readIndex];
                readIndex = (readIndex + 1) % BufferSamples;
            }

            available -= count;
            return count;
        }
    }

}

/// <summary>
/// Pass-through provider that publishes each non-empty block to AutoDjStreamTap after reading it,
/// leaving the caller's buffer as read.
/// </summary>
public sealed class AutoDjStreamTapSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public AutoDjStreamTapSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);

        if (read > 0)
        {
            AutoDjStreamTap.Publish(WaveFormat, buffer, offset, read);
        }

        return read;
    }
}
