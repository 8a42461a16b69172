/*
 * Encodes 16-bit PCM to MP3 through a LAME writer that writes into the caller's stream. For a mono
 * profile, the input is read as interleaved stereo, and each left/right pair is averaged into one
 * sample before writing.
 */
using NAudio.Lame;
using NAudio.Wave;

namespace CyvoRio;

public sealed class Mp3Encoder : IAudioEncoder, IDisposable {
    private readonly LameMP3FileWriter writer;
    private bool disposed; private byte[] scratch = [];
    public Mp3Encoder(StreamProfile profile, Stream output) {
        Codec = CodecIds.Mp3; BitrateKbps = profile.BitrateKbps; SampleRate = profile.SampleRate; Channels = profile.Channels;
        writer = new LameMP3FileWriter(output, new WaveFormat(profile.SampleRate, 16, profile.Channels), profile.BitrateKbps);
    }
    public string Codec { get; } public int BitrateKbps { get; } public int SampleRate { get; } public int Channels { get; }
    public long EncodedBytes { get; private set; }
    public void Encode(ReadOnlySpan<byte> pcm16) {
        if (disposed) throw new ObjectDisposedException(nameof(Mp3Encoder));
        // Mono needs half the bytes, so 8 input bytes holding two stereo frames become 4 bytes, or
        // two samples. The scratch buffer only grows and is reused across calls.
        var required = Channels == 2 ? pcm16.Length : pcm16.Length / 2;
        if (scratch.Length < required) scratch = new byte[required];
        if (Channels == 2) pcm16.CopyTo(scratch);
        else {
            var input = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm16);
            var output = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(scratch.AsSpan(0, required));
            // The sum is computed as int, so it cannot overflow before the shift; for example,
            // 1000 and 3000 give 2000.
            for (var i = 0; i < output.Length; i++) output[i] = (short)((input[i * 2] + input[i * 2 + 1]) >> 1);
        }
        writer.Write(scratch, 0, required);
    }
    /// <summary>
    /// EncodedBytes is set only here, from the writer's position after it is disposed, and repeated
    /// calls return early.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; writer.Dispose(); EncodedBytes = writer.Position; }
}
