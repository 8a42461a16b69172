/*
 * Finds out which codec, bitrate and channel combinations actually work by encoding a short
 * synthetic tone with each candidate and checking the output, and returns five capability records:
 * MP3, three AAC variants and Opus. Run drives everything: MP3 is always probed; then either FDK
 * is probed for LC, HE-AAC and HE-AAC v2, or, if the FDK library fails to load, Media Foundation
 * AAC-LC is probed and both HE variants are reported unavailable. Every FDK candidate passes
 * through VerifyFdk, which checks the ADTS headers, measures the bitrate and decodes the stream
 * back with Decode. Each probe adds a pipe-separated line to a shared report list, which Run
 * publishes through Report when it finishes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CyvoRio.Codecs;

namespace CyvoRio;

/// <summary>Empirijski popisuje koje bitrate/kanal kombinacije svaki kodek zaista može proizvesti,
/// probnim encode-om kratkog tona. AAC parametri se potvrđuju i ponovnim dekodovanjem probnog izlaza,
/// jer FDK zna *prihvatiti* SBR u profilu a da AudioObjectType ostane 2 (LC).</summary>
public static class CodecProbe
{
    /// <summary>
    /// Every probe encodes and checks at this one rate, and it is the only rate advertised in the
    /// capability records.
    /// </summary>
    private const int SampleRate = 44100;

    /// <summary>
    /// Candidate bitrates in kbps; each probe tries every value once per channel count and keeps
    /// the ones that pass.
    /// </summary>
    private static readonly int[] Mp3Candidates = [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] LcCandidates = [48, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] HeV1Candidates = [24, 32, 40, 48, 56, 64, 80, 96];
    /// <summary>
    /// Only stereo is tried for HE-AAC v2, so these values only ever reach the stereo list.
    /// </summary>
    private static readonly int[] HeV2Candidates = [16, 20, 24, 32, 40, 48, 56, 64];
    private static readonly int[] MfLcCandidates = [96, 128, 160, 192];

    public static IReadOnlyList<string> Report { get; private set; } = [];

    /// <summary>
    /// Report is replaced only at the end, so a caller reading it during a run still sees the
    /// previous report.
    /// </summary>
    internal static IReadOnlyList<CodecCapability> Run()
    {
        var report = new List<string>();
        var sw = Stopwatch.StartNew();
        var result = new List<CodecCapability>
        {
            ProbeMp3(report),
        };

        // loadError is reused in the report line and in the reasons of every fallback or
        // unavailable record.
        if (FdkAacNative.TryLoad(out var loadError))
        {
            result.Add(ProbeFdk(AacProfile.Lc, LcCandidates, report));
            result.Add(ProbeFdk(AacProfile.HeV1, HeV1Candidates, report));
            result.Add(ProbeFdk(AacProfile.HeV2, HeV2Candidates, report));
        }
        else
        {
            report.Add($"FDK|unavailable|{loadError}");
            // Bez FDK-a ostaje Windowsov AAC-LC encoder.
            result.Add(ProbeMediaFoundationLc(report, loadError));
            // SBR/PS se ne rade u čistom C#-u; nema FDK-a, nema HE-AAC.
            var reason = $"{loadError}; Windows AAC encoder daje samo AAC-LC, pa HE-AAC nije podržan " +
                         "trenutnim backendom";
            result.Add(Unavailable("he-aac", reason));
            result.Add(Unavailable("he-aac-v2", reason));
        }

        result.Add(Unavailable("opus", "Opus backend (libopus + Ogg) nije deo encodera"));

        report.Add($"PROBE|done|ms={sw.ElapsedMilliseconds}");
        Report = report;
        return result;
    }

    /// <summary>
    /// The reason fills both text slots, and the bitrate, channel and rate lists are empty, so the
    /// record is marked unsupported.
    /// </summary>
    private static CodecCapability Unavailable(string codec, string reason) => new(
        codec, CodecIds.DisplayName(codec), CodecIds.TechnicalName(codec), false, Array.Empty<int>(),
        Array.Empty<int>(), Array.Empty<int>(), "—", "—", "—", reason, reason);

    private static CodecCapability ProbeMp3(List<string> report)
    {
        var stereo = new List<int>();
        var mono = new List<int>();
        var error = string.Empty;
        // Stereo is tried first; error keeps only the most recent failure, which is what reaches
        // the report and the unavailable reason.
        foreach (var channels in new[] { 2, 1 })
        {
            foreach (var kbps in Mp3Candidates)
            {
                try
                {
                    using var ms = new MemoryStream();
                    // The encoder writes through NonClosingStream, so ms is still open when its
                    // length and buffer are read after the encoder is disposed.
                    using (var encoder = new Mp3Encoder(
                               new StreamProfile { Codec = "mp3", BitrateKbps = kbps, SampleRate = SampleRate, Channels = channels },
                               new NonClosingStream(ms)))
                    {
                        encoder.Encode(Tone(0.5));
                    }
                    // A valid MPEG audio stream begins with the frame sync: a 0xFF byte followed
                    // by a byte whose top three bits are set.
                    if (ms.Length > 0 && ms.GetBuffer()[0] == 0xFF && (ms.GetBuffer()[1] & 0xE0) == 0xE0)
                        (channels == 2 ? stereo : mono).Add(kbps);
                    else error = "LAME nije dao MP3 okvire";
                }
                catch (Exception ex)
                {
                    error = Log.SafeException(ex);
                }
            }
        }
        // The error is appended only when no stereo bitrate succeeded, even if some mono bitrates
        // failed.
        report.Add($"CODEC|mp3|stereo={string.Join(',', stereo)}|mono={string.Join(',', mono)}" +
                   (stereo.Count == 0 ? "|error=" + error : string.Empty));
        if (stereo.Count + mono.Count == 0)
            return Unavailable("mp3", "libmp3lame.dll: " + error);
        return new CodecCapability(
            "mp3", "MP3", CodecIds.TechnicalName("mp3"), true, stereo, mono, [SampleRate],
            "LAME (libmp3lame.dll)", "x86", "MPEG audio okviri", "CBR");
    }

    private static CodecCapability ProbeFdk(AacProfile profile, int[] candidates, List<string> report)
    {
        var codec = profile switch
        {
            AacProfile.HeV1 => "he-aac",
            AacProfile.HeV2 => "he-aac-v2",
            _ => "aac-lc",
        };
        var stereo = new List<int>();
        var mono = new List<int>();
        var rejected = new List<string>();

        // HE-AAC v2 relies on parametric stereo, which needs a stereo input, so mono is not probed
        // for that profile.
        foreach (var channels in profile == AacProfile.HeV2 ? new[] { 2 } : new[] { 2, 1 })
        {
            foreach (var kbps in candidates)
            {
                var verified = VerifyFdk(profile, kbps, channels);
                // An empty string from VerifyFdk means success; any other value is recorded as,
                // for example, "64s:reason" or "48m:reason".
                if (verified.Length == 0) (channels == 2 ? stereo : mono).Add(kbps);
                else rejected.Add($"{kbps}{(channels == 1 ? "m" : "s")}:{verified}");
            }
        }

        report.Add($"CODEC|{codec}|backend=FDK|stereo={string.Join(',', stereo)}|mono={string.Join(',', mono)}" +
                   $"|rejected={string.Join(" ; ", rejected)}");
        if (stereo.Count + mono.Count == 0)
            return Unavailable(codec, "Probni encode nije potvrdio profil: " + (rejected.FirstOrDefault() ?? "nepoznato"));

        return new CodecCapability(
            codec, CodecIds.DisplayName(codec), CodecIds.TechnicalName(codec), true, stereo, mono, [SampleRate],
            "FDK AAC 2.0.3 (libfdk-aac-2.dll)", "x86", "ADTS",
            "CBR, profil potvrđen dekodovanjem probnog izlaza");
    }

    /// <summary>Vraća razlog neuspeha ili prazan string.</summary>
    internal static string VerifyFdk(AacProfile profile, int kbps, int channels)
    {
        byte[] aac;
        try
        {
            using var ms = new MemoryStream();
            // Encode failures are caught below and reported with an "init:" prefix, even when the
            // failure happens during encoding and not during setup.
            using (var encoder = new FdkAacEncoder(profile, kbps, SampleRate, channels, ms))
            {
                var ton = Tone(1.5);
                // The 1.5 s tone is 264,600 bytes; it is fed in 16,384-byte slices, and the last
                // slice is shorter.
                for (var offset = 0; offset < ton.Length; offset += 16384)
                    encoder.Encode(ton.AsSpan(offset, Math.Min(16384, ton.Length - offset)));
            }
            aac = ms.ToArray();
        }
        catch (Exception ex) { return "init:" + Log.SafeException(ex); }

        var headers = new List<AdtsHeader>();
        if (!AdtsHeader.TryReadAll(aac, headers)) return "ADTS tok nije ispravan";
        // HE-AAC se u ADTS-u oglašava kao LC (profile=1) sa core (upola manjim) sample rate-om.
        var expectedRate = profile == AacProfile.Lc ? SampleRate : SampleRate / 2;
        // With HE-AAC v2 the core stream is mono, so ADTS must show one channel even though the
        // encoder was given two.
        var expectedChannels = profile == AacProfile.HeV2 ? 1 : channels;
        // Every header must match, but only the first header's values appear in the failure
        // message.
        if (headers.Any(h => h.Profile != 1 || h.SampleRate != expectedRate || h.ChannelConfig != expectedChannels))
            return $"ADTS ne odgovara profilu (profile={headers[0].Profile}, {headers[0].SampleRate} Hz, ch={headers[0].ChannelConfig})";

        // The tone lasts 1.5 s, so byte count times 8 divided by 1.5 gives bits per second. For
        // example, a 128 kbps target expects about 24,000 bytes and is accepted between 57.6 and
        // 172.8 kbps.
        var bitrate = aac.Length * 8 / 1.5 / 1000;
        if (bitrate > kbps * 1.35 || bitrate < kbps * 0.45) return $"stvarni bitrate {bitrate:0} kbps";

        var decoded = Decode(aac, out var decodeError);
        if (decoded is not { } stream) return "dekodovanje:" + decodeError;

        // The decoder's extended object type 5 or 29 counts as SBR, 29 also counts as PS, and the
        // flag bits are a second way to detect each.
        var extended = stream.ExtAot is 5 or 29;
        var sbr = extended || (stream.Flags & 0x8000) != 0;
        var ps = stream.ExtAot == 29 || (stream.Flags & 0x20000) != 0;
        // Each profile must decode back to the full 44.1 kHz rate. LC must have no SBR or PS and
        // an object type of 2, while HE-AAC v2 must have both and expand one coded channel into
        // two output channels.
        var accepted = profile switch
        {
            AacProfile.Lc => !sbr && !ps && stream.Aot == 2 && stream.SampleRate == SampleRate && stream.AacNumChannels == channels,
            AacProfile.HeV1 => sbr && !ps && stream.SampleRate == SampleRate && stream.AacNumChannels == channels,
            _ => sbr && ps && stream.SampleRate == SampleRate && stream.NumChannels == 2 && stream.AacNumChannels == 1,
        };
        return accepted ? string.Empty :
            $"dekoder: aot={stream.Aot} ext={stream.ExtAot} flags=0x{stream.Flags:X} {stream.SampleRate} Hz ch={stream.NumChannels}/{stream.AacNumChannels}";
    }

    /// <summary>Dekodira ADTS u memoriji, bez WAV fajla. Vraća podatke o toku iz poslednjeg dekodovanog okvira.</summary>
    internal static FdkAacNative.DecodedInfo? Decode(byte[] adts, out string error)
    {
        error = string.Empty;
        // If the decoder cannot be opened, the method returns before pinning, so the finally block
        // never sees an unopened handle.
        var decoder = FdkAacNative.aacDecoder_Open(2, 1);
        if (decoder == nint.Zero) { error = "aacDecoder_Open"; return null; }
        // The array is pinned so that the native decoder can read from a fixed address while
        // position advances through it.
        var pin = GCHandle.Alloc(adts, GCHandleType.Pinned);
        try
        {
            var output = new short[16384];
            FdkAacNative.DecodedInfo? last = null;
            var position = 0;
            var peak = 0;
            while (position < adts.Length)
            {
                var current = pin.AddrOfPinnedObject() + position;
                var valid = (uint)(adts.Length - position);
                var available = valid;
                // On return, available holds how many of the valid bytes the decoder did not take,
                // so valid minus available is how far position moves.
                if (FdkAacNative.aacDecoder_Fill(decoder, ref current, ref valid, ref available) != 0)
                { error = "fill"; return null; }
                position += (int)(valid - available);

                // Frames are drained until the decoder asks for more input; any other nonzero
                // result aborts the whole decode.
                while (true)
                {
                    var result = FdkAacNative.aacDecoder_DecodeFrame(decoder, output, output.Length, 0);
                    if (result == 0x1002) break; // potrebno je još ulaznih bajtova
                    if (result != 0) { error = $"decode 0x{result:X}"; return null; }
                    var info = FdkAacNative.ReadStreamInfo(FdkAacNative.aacDecoder_GetStreamInfo(decoder));
                    last = info;
                    // Only the first frame of samples per channel (1,024 × NumChannels, capped at
                    // the buffer size) is scanned when tracking the peak amplitude.
                    for (var i = 0; i < info.NumChannels * 1024 && i < output.Length; i++)
                        peak = Math.Max(peak, Math.Abs((int)output[i]));
                }

                // If Fill consumed nothing while input remains, the loop stops so it cannot spin
                // forever on bytes the decoder will not accept.
                if (available == valid && valid > 0 && position < adts.Length) break;
            }
            if (last is null) { error = "nijedan okvir"; return null; }
            // The probe tone peaks near 8,000, so a peak below 500 means the decoder produced
            // frames but no audible signal.
            if (peak < 500) { error = "dekodovan zvuk je tišina"; return null; }
            return last;
        }
        finally { pin.Free(); FdkAacNative.aacDecoder_Close(decoder); }
    }

    private static CodecCapability ProbeMediaFoundationLc(List<string> report, string fdkError)
    {
        var stereo = new List<int>();
        var mono = new List<int>();
        var error = string.Empty;
        foreach (var channels in new[] { 2, 1 })
        {
            foreach (var kbps in MfLcCandidates)
            {
                try
                {
                    using var ms = new MemoryStream();
                    using (var encoder = new MediaFoundationAacLcEncoder(kbps, SampleRate, channels, ms))
                    {
                        encoder.Encode(Tone(1.0));
                    }
                    var headers = new List<AdtsHeader>();
                    // Unlike the FDK path, this check uses only the ADTS headers: profile 1 at the
                    // full 44.1 kHz and the requested channel count, with no bitrate check and no
                    // decoding.
                    if (AdtsHeader.TryReadAll(ms.ToArray(), headers) &&
                        headers.All(h => h.Profile == 1 && h.SampleRate == SampleRate && h.ChannelConfig == channels))
                        (channels == 2 ? stereo : mono).Add(kbps);
                    else error = "izlaz nije AAC-LC ADTS";
                }
                catch (Exception ex) { error = Log.SafeException(ex); }
            }
        }
        // Here the last error is reported whenever any candidate failed, not only when all stereo
        // candidates failed.
        report.Add($"CODEC|aac-lc|backend=MediaFoundation|stereo={string.Join(',', stereo)}|mono={string.Join(',', mono)}" +
                   (error.Length > 0 ? "|error=" + error : string.Empty));
        if (stereo.Count + mono.Count == 0)
            return Unavailable("aac-lc", fdkError + "; Windows AAC encoder: " + error);
        return new CodecCapability(
            "aac-lc", "AAC", "AAC-LC", true, stereo, mono, [SampleRate], "Windows Media Foundation (rezerva)",
            "x86", "ADTS", "Rezervni AAC-LC jer FDK DLL nedostaje");
    }

    private static byte[] Tone(double seconds)
    {
        // Builds interleaved 16-bit little-endian stereo PCM, with a 1,000 Hz tone on the left and
        // 1,500 Hz on the right, each at amplitude 8,000. For example, 0.5 s gives 22,050 frames,
        // which is 88,200 bytes.
        var frames = (int)(SampleRate * seconds);
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            var l = (short)(Math.Sin(2.0 * Math.PI * 1000.0 * i / SampleRate) * 8000);
            var r = (short)(Math.Sin(2.0 * Math.PI * 1500.0 * i / SampleRate) * 8000);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), l);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), r);
        }
        return pcm;
    }

    /// <summary>Prosleđuje upise u unutrašnji stream, a pri Dispose ga ne zatvara.</summary>
    private sealed class NonClosingStream(Stream inner) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
