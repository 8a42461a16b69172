using System.Runtime.InteropServices;

namespace CyvoRio.Codecs;

/// <summary>
/// CBR AAC through FDK AAC, written as ADTS frames: LC (AOT 2), HE-AAC v1 (AOT 5, SBR) or HE-AAC v2
/// (AOT 29, parametric stereo over a mono core). Dispose flushes the last frames.
/// </summary>
public sealed class FdkAacEncoder : IAudioEncoder
{
    private const int ParamAot = 0x0100, ParamBitrate = 0x0101, ParamBitrateMode = 0x0102, ParamSampleRate = 0x0103,
        ParamChannelMode = 0x0106, ParamChannelOrder = 0x0107, ParamAfterburner = 0x0200, ParamTransmux = 0x0300;
    private const int InAudioData = 0, OutBitstreamData = 3, EncodeEof = 0x80;
    private const int InputBytes = 16384, OutputBytes = 20480;

    private readonly Stream output;
    private readonly int inputChannels;
    private readonly byte[] managedOut = new byte[OutputBytes];
    private byte[] scratch = [];
    private nint encoder;
    // One unmanaged block: the two buffer descriptors with their one-element arrays, the in/out
    // args, the PCM input and the bitstream output.
    private readonly nint block;
    private nint InDesc => block; private nint OutDesc => block + 64; private nint Arrays => block + 128;
    private nint InArgs => block + 192; private nint OutArgs => block + 208; private nint Pcm => block + 256; private nint Bitstream => Pcm + InputBytes;

    public FdkAacEncoder(AacProfile profile, int bitrateKbps, int sampleRate, int channels, Stream output)
    {
        this.output = output;
        Codec = profile switch { AacProfile.HeV1 => CodecIds.HeAacV1, AacProfile.HeV2 => CodecIds.HeAacV2, _ => CodecIds.AacLc };
        BitrateKbps = bitrateKbps; SampleRate = sampleRate; Channels = channels;
        // Parametric stereo is built from a stereo input; the other profiles take what they send.
        inputChannels = profile == AacProfile.HeV2 ? 2 : channels;
        Check(FdkAacNative.aacEncOpen(out encoder, 0, 2), "aacEncOpen");
        block = Marshal.AllocHGlobal(256 + InputBytes + OutputBytes);
        try
        {
            Set(ParamAot, profile switch { AacProfile.HeV1 => 5, AacProfile.HeV2 => 29, _ => 2 });
            Set(ParamSampleRate, sampleRate);
            Set(ParamChannelMode, inputChannels);
            Set(ParamChannelOrder, 1);
            Set(ParamBitrateMode, 0);
            Set(ParamBitrate, bitrateKbps * 1000);
            Set(ParamTransmux, 2); // ADTS
            Set(ParamAfterburner, 1);
            Check(FdkAacNative.aacEncEncode(encoder, 0, 0, 0, 0), "aacEncEncode init");
            Describe(InDesc, Arrays, Pcm, InAudioData, InputBytes, 2);
            Describe(OutDesc, Arrays + 32, Bitstream, OutBitstreamData, OutputBytes, 1);
        }
        catch { Release(); throw; }
    }

    public string Codec { get; }
    public int BitrateKbps { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public long EncodedBytes { get; private set; }

    /// <summary>Input is interleaved 16-bit stereo; a mono profile averages each pair.</summary>
    public void Encode(ReadOnlySpan<byte> pcm16)
    {
        ObjectDisposedException.ThrowIf(encoder == 0, this);
        var data = inputChannels == 1 ? Downmix(pcm16, ref scratch) : pcm16;
        while (data.Length >= 2)
        {
            var chunk = Math.Min(data.Length & ~1, InputBytes);
            Marshal.Copy(data[..chunk].ToArray(), 0, Pcm, chunk);
            var consumed = Run(chunk / 2) * 2;
            data = data[Math.Min(consumed, chunk)..];
        }
    }

    /// <summary>Averages each stereo pair into scratch, which grows as needed; the AAC encoders share it.</summary>
    internal static ReadOnlySpan<byte> Downmix(ReadOnlySpan<byte> pcm16, ref byte[] scratch)
    {
        if (scratch.Length < pcm16.Length / 2) scratch = new byte[pcm16.Length / 2];
        var stereo = MemoryMarshal.Cast<byte, short>(pcm16);
        var mono = MemoryMarshal.Cast<byte, short>(scratch.AsSpan(0, pcm16.Length / 2));
        for (var i = 0; i < mono.Length; i++) mono[i] = (short)((stereo[i * 2] + stereo[i * 2 + 1]) >> 1);
        return scratch.AsSpan(0, pcm16.Length / 2);
    }

    /// <summary>One aacEncEncode call; writes its frames and returns the samples it took.</summary>
    private int Run(int samples)
    {
        Marshal.WriteInt32(Arrays + 8, Math.Max(samples, 0) * 2); // input buffer size in bytes
        Marshal.WriteInt32(InArgs, samples);
        Marshal.WriteInt32(InArgs + 4, 0);
        var result = FdkAacNative.aacEncEncode(encoder, InDesc, OutDesc, InArgs, OutArgs);
        if (result == EncodeEof) return -1;
        Check(result, "aacEncEncode");
        var bytes = Marshal.ReadInt32(OutArgs);
        if (bytes > 0)
        {
            Marshal.Copy(Bitstream, managedOut, 0, bytes);
            output.Write(managedOut, 0, bytes);
            EncodedBytes += bytes;
        }
        return Marshal.ReadInt32(OutArgs + 4);
    }

    public void Dispose()
    {
        if (encoder == 0) return;
        try { while (Run(-1) >= 0) { } output.Flush(); }
        finally { Release(); }
    }

    private void Release()
    {
        if (encoder != 0) FdkAacNative.aacEncClose(ref encoder);
        encoder = 0;
        if (block != 0) Marshal.FreeHGlobal(block);
    }

    private void Set(int param, int value) => Check(FdkAacNative.aacEncoder_SetParam(encoder, param, (uint)value), $"parametar 0x{param:X4}={value}");

    private static void Check(int result, string step)
    {
        if (result != 0) throw new InvalidOperationException($"FDK AAC {step}: greška 0x{result:X}");
    }

    /// <summary>Fills an AACENC_BufDesc with one buffer whose pointer, id, size and element size live at arrays.</summary>
    private static void Describe(nint desc, nint arrays, nint buffer, int id, int size, int elementSize)
    {
        Marshal.WriteIntPtr(arrays, buffer);
        Marshal.WriteInt32(arrays + 12, id);
        Marshal.WriteInt32(arrays + 8, size);
        Marshal.WriteInt32(arrays + 16, elementSize);
        // The pointer fields follow the int count at pointer-size steps (x86 and x64).
        var p = IntPtr.Size;
        Marshal.WriteInt32(desc, 1);
        Marshal.WriteIntPtr(desc + p, arrays);
        Marshal.WriteIntPtr(desc + 2 * p, arrays + 12);
        Marshal.WriteIntPtr(desc + 3 * p, arrays + 8);
        Marshal.WriteIntPtr(desc + 4 * p, arrays + 16);
    }
}
