/*
 * Collects timing, allocation and sample-count statistics for audio reads into one immutable
 * snapshot, which another thread can copy without a lock. Record works out the elapsed ticks, a
 * real-time budget and the gap since the previous read, then builds the next snapshot from the
 * current one. It swaps that snapshot in between two sequence increments, and TrySnapshot accepts
 * a copy only when the sequence was even and unchanged around the read.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Diagnostics;

public sealed class AudioReadCounters
{
    /// <summary>
    /// The sequence is odd while Record is replacing _snapshot and even otherwise, and readers
    /// compare it before and after copying.
    /// </summary>
    private long _sequence;
    private AudioReadSnapshot _snapshot;
    private long _previousStart;

    public void Record(
        long start,
        long end,
        long bytes,
        int requested,
        int returned,
        int sampleRate,
        int channels,
        int nonfiniteInputSamples = 0)
    {
        long ticks = Math.Max(0, end - start);
        // This is the playback time the requested samples represent, in Stopwatch ticks: 960
        // samples at 48000 Hz stereo give 960 / 96000 = 0.01 s, so the budget is 10 ms of ticks.
        long budget = (long)(requested / (double)(sampleRate * channels)
            * Stopwatch.Frequency);
        long gap = _previousStart == 0 ? 0 : start - _previousStart;
        _previousStart = start;
        AudioReadSnapshot current = _snapshot;
        var next = new AudioReadSnapshot(
            current.Calls + 1,
            current.TotalTicks + ticks,
            Math.Max(current.MaxTicks, ticks),
            current.Over1Ms + (ticks > Stopwatch.Frequency / 1_000 ? 1 : 0),
            current.OverBudget + (budget > 0 && ticks > budget ? 1 : 0),
            Math.Max(current.MaxStartGapTicks, gap),
            current.AllocatedBytes + Math.Max(0, bytes),
            current.Samples + returned,
            current.ShortReads + (returned < requested ? 1 : 0),
            current.ZeroReads + (returned == 0 ? 1 : 0),
            start,
            requested,
            ticks > current.MaxTicks ? start : current.MaximumStartTicks,
            ticks > current.MaxTicks
                ? requested
                : current.MaximumRequestedSamples,
            current.NonfiniteInputSamples + nonfiniteInputSamples);
        Interlocked.Increment(ref _sequence);
        _snapshot = next;
        Interlocked.Increment(ref _sequence);
    }

    public bool TrySnapshot(out AudioReadSnapshot snapshot)
    {
        snapshot = default;
        long first = Interlocked.Read(ref _sequence);
        // An odd value means a write is in progress, so any copy taken now could mix old and new
        // fields.
        if ((first & 1) != 0)
        {
            return false;
        }

        AudioReadSnapshot value = _snapshot;
        Thread.MemoryBarrier();
        if (first != Interlocked.Read(ref _sequence))
        {
            return false;
        }

        snapshot = value;
        return true;
    }
}
