/*
 * Wraps the Media Foundation AAC encoder transform as an IAudioEncoder. The constructor starts
 * Media Foundation once per process, creates the transform from its COM class id, sets a 16-bit
 * PCM input type and then an AAC output type with an ADTS payload, and sends the begin-streaming
 * and start-of-stream messages. Each Encode call wraps one block in a timestamped sample, feeds it
 * to the transform, and calls Drain to move every ready frame into the output stream. Dispose
 * signals end of stream, drains what remains and releases the transform.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

// Media Foundation exists only on Windows; elsewhere the constructor throws and the codec probe
// reports the Windows AAC-LC encoder unavailable.
#pragma warning disable CA1416

namespace CyvoRio.Codecs;

/// <summary>
/// AAC-LC through the Windows Media Foundation AAC encoder transform, written as ADTS frames. It
/// takes 96, 128, 160 or 192 kbps at 44100 Hz; elsewhere than Windows creating it throws.
/// </summary>
public sealed class MediaFoundationAacLcEncoder : IAudioEncoder
{
    private static readonly Guid AacEncoderClsid = new("93AF0C51-2275-45d2-A35B-F2BA21CAED00");
    /// <summary>
    /// Lazy runs Startup only once for the whole process, on the first encoder built, and is
    /// thread-safe by default.
    /// </summary>
    private static readonly Lazy<bool> started = new(() => { MediaFoundationApi.Startup(); return true; });

    private readonly Stream output;
    private readonly IMFTransform transform;
    private readonly int outputBufferSize;
    private byte[] scratch = [];
    private byte[] copy = [];
    /// <summary>
    /// This is the running presentation time in 100 ns units: the sum of every sample duration
    /// given so far.
    /// </summary>
    private long sampleTime;
    private bool disposed;

    public MediaFoundationAacLcEncoder(int bitrateKbps, int sampleRate, int channels, Stream output)
    {
        this.output = output;
        BitrateKbps = bitrateKbps; SampleRate = sampleRate; Channels = channels;
        // The check comes before any Media Foundation call.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Media Foundation postoji samo na Windowsu");
        _ = started.Value;
        var type = Type.GetTypeFromCLSID(AacEncoderClsid, throwOnError: true)!;
        transform = (IMFTransform)Activator.CreateInstance(type)!;

        var input = new MediaType { MajorType = MediaTypes.MFMediaType_Audio, SubType = AudioSubtypes.MFAudioFormat_PCM,
            SampleRate = sampleRate, ChannelCount = channels, BitsPerSample = 16 };
        // The input type is set before the output type, and the AAC type repeats the same rate and
        // channel count.
        transform.SetInputType(0, input.MediaFoundationObject, _MFT_SET_TYPE_FLAGS.None);
        var aac = new MediaType { MajorType = MediaTypes.MFMediaType_Audio, SubType = AudioSubtypes.MFAudioFormat_AAC,
            SampleRate = sampleRate, ChannelCount = channels, BitsPerSample = 16 };
        // The bitrate becomes bytes per second: for example, 128 kbps gives 128000 / 8 = 16000.
        aac.SetUInt32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bitrateKbps * 1000 / 8);
        aac.SetUInt32(MediaFoundationAttributes.MF_MT_AAC_PAYLOAD_TYPE, 1); // ADTS
        transform.SetOutputType(0, aac.MediaFoundationObject, _MFT_SET_TYPE_FLAGS.None);
        transform.GetOutputStreamInfo(0, out var info);
        // The transform's own buffer size is raised to at least 8192 bytes for each output sample.
        outputBufferSize = Math.Max(info.cbSize, 8192);
        transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
    }

    public string Codec => CodecIds.AacLc;
    public int BitrateKbps { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public long EncodedBytes { get; private set; }

    /// <summary>Input is interleaved 16-bit stereo; mono averages each pair.</summary>
    public void Encode(ReadOnlySpan<byte> pcm16)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // For mono the downmix halves the byte count, and the duration below then divides by a
        // Channels value of 1.
        var data = Channels == 1 ? FdkAacEncoder.Downmix(pcm16, ref scratch) : pcm16;
        // An empty block produces no sample and no timestamp step.
        if (data.IsEmpty) return;
        var buffer = MediaFoundationApi.CreateMemoryBuffer(data.Length);
        buffer.Lock(out var pointer, out _, out _);
        Marshal.Copy(data.ToArray(), 0, pointer, data.Length);
        buffer.Unlock();
        buffer.SetCurrentLength(data.Length);
        var sample = MediaFoundationApi.CreateSample();
        sample.AddBuffer(buffer);
        // Times are in 100 ns units.
        var duration = 10_000_000L * data.Length / (2 * Channels) / SampleRate;
        sample.SetSampleTime(sampleTime);
        sample.SetSampleDuration(duration);
        sampleTime += duration;
        transform.ProcessInput(0, sample, 0);
        // The managed references are released at once; the transform holds its own COM references
        // if it still needs the sample.
        Marshal.ReleaseComObject(sample);
        Marshal.ReleaseComObject(buffer);
        // Draining after every input keeps the transform's finished frames from piling up between
        // calls.
        Drain();
    }

    /// <summary>Writes every frame the transform has ready.</summary>
    private void Drain()
    {
        while (true)
        {
            // Each pass builds a fresh buffer and sample, and both are released in finally whether
            // the pass returns, writes or throws.
            var buffer = MediaFoundationApi.CreateMemoryBuffer(outputBufferSize);
            var sample = MediaFoundationApi.CreateSample();
            sample.AddBuffer(buffer);
            var outputs = new[] { new MFT_OUTPUT_DATA_BUFFER { pSample = sample } };
            // ProcessOutput returns its HRESULT here instead of throwing. NEED_MORE_INPUT is the
            // normal end of the loop.
            var result = transform.ProcessOutput(_MFT_PROCESS_OUTPUT_FLAGS.None, 1, outputs, out _);
            try
            {
                if (result == MediaFoundationErrors.MF_E_TRANSFORM_NEED_MORE_INPUT) return;
                Marshal.ThrowExceptionForHR(result);
                buffer.GetCurrentLength(out var length);
                // A successful call with an empty buffer also ends the loop.
                if (length == 0) return;
                // The copy array only grows and is reused across frames.
                if (copy.Length < length) copy = new byte[length];
                buffer.Lock(out var pointer, out _, out _);
                Marshal.Copy(pointer, copy, 0, length);
                buffer.Unlock();
                output.Write(copy, 0, length);
                EncodedBytes += length;
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
                Marshal.ReleaseComObject(buffer);
            }
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before any work, so a second Dispose call does nothing even if this one
        // throws; the transform is still released in finally.
        disposed = true;
        try
        {
            // The end-of-stream and drain messages go first so the transform releases its buffered
            // tail before the last Drain.
            transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
            transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_DRAIN, IntPtr.Zero);
            Drain();
            output.Flush();
        }
        finally { Marshal.ReleaseComObject(transform); }
    }
}
