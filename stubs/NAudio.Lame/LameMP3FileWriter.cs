// Stand-in for the NAudio.Lame package, which the package registry does not serve. It holds only
// the members CyvoRio calls and does the real MP3 encoding through the LAME library: Debian's
// libmp3lame0 (libmp3lame.so.0) on Linux, libmp3lame.dll beside the program on Windows.
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

/// <summary>
/// Encodes 16-bit PCM to constant-bitrate MP3 frames written to the output stream. Dispose writes
/// the last frames and leaves the output stream open.
/// </summary>
public sealed class LameMP3FileWriter : IDisposable
{
    private readonly Stream output;
    private readonly int channels;
    private readonly int blockAlign;
    private nint lame;
    private byte[] mp3 = new byte[16384];
    private readonly byte[] carry;
    private int carried;

    public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
    {
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels is not (1 or 2))
            throw new ArgumentException("LAME expects 16-bit PCM, mono or stereo", nameof(format));
        output = outStream;
        channels = format.Channels;
        blockAlign = 2 * channels;
        carry = new byte[blockAlign];
        lame = Native.lame_init();
        if (lame == 0) throw new InvalidOperationException("lame_init failed");
        // The output keeps the input rate, so the stream carries exactly the requested CBR bitrate.
        Native.lame_set_in_samplerate(lame, format.SampleRate);
        Native.lame_set_out_samplerate(lame, format.SampleRate);
        Native.lame_set_num_channels(lame, channels);
        Native.lame_set_mode(lame, channels == 1 ? 3 : 1); // MONO : JOINT_STEREO
        Native.lame_set_VBR(lame, 0);
        Native.lame_set_brate(lame, bitRate);
        // No Xing/Info frame: the output is a live stream that is never rewound to fill it in.
        Native.lame_set_bWriteVbrTag(lame, 0);
        if (Native.lame_init_params(lame) < 0)
        {
            Native.lame_close(lame);
            lame = 0;
            throw new ArgumentException($"LAME rejected {format.SampleRate} Hz, {channels} ch, {bitRate} kbps");
        }
    }

    /// <summary>Bytes of MP3 written to the output stream.</summary>
    public long Position { get; private set; }

    public void Write(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(lame == 0, this);
        // A partial sample frame left by the previous call is completed first.
        while (carried > 0 && count > 0)
        {
            carry[carried++] = buffer[offset++];
            count--;
            if (carried == blockAlign) { Encode(carry, 0, 1); carried = 0; }
        }
        var frames = count / blockAlign;
        if (frames > 0) Encode(buffer, offset, frames);
        var rest = count - frames * blockAlign;
        Array.Copy(buffer, offset + frames * blockAlign, carry, 0, rest);
        carried = rest;
    }

    private unsafe void Encode(byte[] pcm, int offset, int frames)
    {
        // LAME's documented worst case is 1.25 × samples + 7200 bytes.
        var needed = frames * 5 / 4 + 7200;
        if (mp3.Length < needed) mp3 = new byte[needed];
        int written;
        fixed (byte* input = &pcm[offset])
        fixed (byte* encoded = mp3)
        {
            written = channels == 2
                ? Native.lame_encode_buffer_interleaved(lame, (short*)input, frames, encoded, mp3.Length)
                : Native.lame_encode_buffer(lame, (short*)input, (short*)input, frames, encoded, mp3.Length);
        }
        if (written < 0) throw new IOException($"lame_encode_buffer failed ({written})");
        Emit(written);
    }

    private void Emit(int count)
    {
        if (count <= 0) return;
        output.Write(mp3, 0, count);
        Position += count;
    }

    public unsafe void Dispose()
    {
        if (lame == 0) return;
        var handle = lame;
        lame = 0;
        try
        {
            int written;
            fixed (byte* encoded = mp3) written = Native.lame_encode_flush(handle, encoded, mp3.Length);
            Emit(written);
            output.Flush();
        }
        finally { Native.lame_close(handle); }
    }

    private static unsafe class Native
    {
        private const string Library = "libmp3lame";

        // Debian installs only the versioned name libmp3lame.so.0, which the default probing
        // (libmp3lame.so) does not find.
        static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);

        private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            if (name != Library) return 0;
            if (NativeLibrary.TryLoad(name, assembly, path, out var handle)) return handle;
            return NativeLibrary.TryLoad("libmp3lame.so.0", out handle) ? handle : 0;
        }

        [DllImport(Library)] public static extern nint lame_init();
        [DllImport(Library)] public static extern int lame_set_in_samplerate(nint gfp, int value);
        [DllImport(Library)] public static extern int lame_set_out_samplerate(nint gfp, int value);
        [DllImport(Library)] public static extern int lame_set_num_channels(nint gfp, int value);
        [DllImport(Library)] public static extern int lame_set_mode(nint gfp, int mode);
        [DllImport(Library)] public static extern int lame_set_VBR(nint gfp, int mode);
        [DllImport(Library)] public static extern int lame_set_brate(nint gfp, int kbps);
        [DllImport(Library)] public static extern int lame_set_bWriteVbrTag(nint gfp, int value);
        [DllImport(Library)] public static extern int lame_init_params(nint gfp);
        [DllImport(Library)] public static extern int lame_encode_buffer_interleaved(nint gfp, short* pcm, int samplesPerChannel, byte* mp3, int mp3Size);
        [DllImport(Library)] public static extern int lame_encode_buffer(nint gfp, short* left, short* right, int samples, byte* mp3, int mp3Size);
        [DllImport(Library)] public static extern int lame_encode_flush(nint gfp, byte* mp3, int mp3Size);
        [DllImport(Library)] public static extern int lame_close(nint gfp);
    }
}
