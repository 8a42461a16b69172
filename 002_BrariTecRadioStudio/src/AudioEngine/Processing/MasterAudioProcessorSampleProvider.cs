/*
 * Runs each block read from a stereo 32-bit float source through an AudioProcessorChain sized to
 * the source's sample rate, processing in place in the caller's buffer. If diagnostics are enabled
 * at construction, Read switches to a measured path. That path records timing, bytes allocated on
 * the thread and non-finite sample counts into two counter sets: one covers the whole read, the
 * other only the chain's processing.
 */
using System;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Processing;

public sealed class MasterAudioProcessorSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public MasterAudioProcessorSampleProvider(
        ISampleProvider source,
        bool diagnosticsEnabled = false)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        WaveFormat = source.WaveFormat;

        // Any other layout throws here, before the chain is created.
        if (WaveFormat.Channels != 2 ||
            WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat ||
            WaveFormat.BitsPerSample != 32)
        {
            throw new ArgumentException("Master processor requires stereo IEEE float32.", nameof(source));
        }

        Chain = new AudioEngine.Processing.Core.AudioProcessorChain(WaveFormat.SampleRate);
        // Both counter sets exist only together, which is why ReadMeasured can dereference
        // ProcessingCounters once ReadCounters is non-null.
        if (diagnosticsEnabled)
        {
            ReadCounters = new AudioEngine.Diagnostics.AudioReadCounters();
            ProcessingCounters = new AudioEngine.Diagnostics.AudioReadCounters();
        }
    }

    public AudioEngine.Processing.Core.AudioProcessorChain Chain { get; }
    public WaveFormat WaveFormat { get; }
    public AudioEngine.Diagnostics.AudioReadCounters? ReadCounters { get; }
    public AudioEngine.Diagnostics.AudioReadCounters? ProcessingCounters { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        if (ReadCounters != null)
        {
            return ReadMeasured(buffer, offset, count);
        }

        var read = _source.Read(buffer, offset, count);
        // Only the samples actually returned are processed. A read of 0 gives an empty span.
        Chain.Process(buffer.AsSpan(offset, read));
        return read;
    }

    private int ReadMeasured(float[] buffer, int offset, int count)
    {
        var start = GC.GetAllocatedBytesForCurrentThread();
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        var read = _source.Read(buffer, offset, count);
        // Allocations and time are sampled again after the source read so source cost and chain
        // cost can be separated. ProcessingCounters gets the interval from afterSourceTime to end,
        // and ReadCounters gets the interval from timestamp to end.
        var afterSource = GC.GetAllocatedBytesForCurrentThread();
        var afterSourceTime = System.Diagnostics.Stopwatch.GetTimestamp();
        Chain.Process(buffer.AsSpan(offset, read));
        var end = System.Diagnostics.Stopwatch.GetTimestamp();
        var afterProcess = GC.GetAllocatedBytesForCurrentThread();
        // The non-finite count is taken from the chain's meter snapshot. It is 0 when nothing was
        // read or no snapshot is available.
        var nonFinite = read > 0 && Chain.TryGetMeterSnapshot(out var meters)
            ? meters.NonFiniteSampleCount
            : 0;
        ProcessingCounters!.Record(
            afterSourceTime,
            end,
            afterProcess - afterSource,
            read,
            read,
            WaveFormat.SampleRate,
            WaveFormat.Channels,
            nonFinite);
        // Receives the requested count as well as the samples read, so short reads show up here.
        // ProcessingCounters is given read for both values.
        ReadCounters!.Record(
            timestamp,
            end,
            afterProcess - start,
            count,
            read,
            WaveFormat.SampleRate,
            WaveFormat.Channels,
            nonFinite);
        return read;
    }
}
