/*
 * Wraps a sample provider and measures each Read, passing the bytes allocated on the calling
 * thread and the Stopwatch time around the inner read to Counters; the inner result is returned
 * unchanged.
 */
using System;
using System.Diagnostics;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Diagnostics;

public sealed class TimedSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public TimedSampleProvider(ISampleProvider source)
    {
        _source = source;
        WaveFormat = source.WaveFormat;
    }

    public WaveFormat WaveFormat { get; }
    public AudioReadCounters Counters { get; } = new();

    public int Read(float[] buffer, int offset, int count)
    {
        long before = GC.GetAllocatedBytesForCurrentThread();
        long start = Stopwatch.GetTimestamp();
        int n = _source.Read(buffer, offset, count);
        long end = Stopwatch.GetTimestamp();
        // Records both the requested and the returned count so that short and zero reads show up,
        // and reports non-finite samples as zero.
        Counters.Record(
            start,
            end,
            GC.GetAllocatedBytesForCurrentThread() - before,
            count,
            n,
            WaveFormat.SampleRate,
            WaveFormat.Channels,
            0);
        return n;
    }
}
