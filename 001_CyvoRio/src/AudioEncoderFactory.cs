/*
 * Describes what each codec supports and turns a stream profile into a working encoder.
 * Capabilities come from one probe run on first use, and every lookup shares that result. Find
 * normalizes the requested id and matches it against those capabilities. Create always calls
 * Validate first, so an unknown, unavailable or misconfigured codec throws before any encoder is
 * built.
 */
using System.Linq;
using CyvoRio.Codecs;

namespace CyvoRio;

public sealed record CodecCapability(
    string Codec,
    string DisplayName,
    string TechnicalName,
    bool Available,
    IReadOnlyList<int> StereoBitratesKbps,
    IReadOnlyList<int> MonoBitratesKbps,
    IReadOnlyList<int> SampleRates,
    string Backend,
    string Architecture,
    string ContainerTransport,
    string Notes,
    string? UnavailableReason = null) {
    /// <summary>
    /// Union drops duplicates and the result is sorted ascending, so stereo [128, 192] with mono
    /// [64, 128] gives [64, 128, 192].
    /// </summary>
    public IReadOnlyList<int> BitratesKbps => StereoBitratesKbps.Union(MonoBitratesKbps).OrderBy(x => x).ToArray();
    /// <summary>
    /// Lists 2 before 1, each only when its bitrate list is non-empty, so a codec with only mono
    /// bitrates yields [1].
    /// </summary>
    public IReadOnlyList<int> Channels => [.. (StereoBitratesKbps.Count > 0 ? new[] { 2 } : Array.Empty<int>()),
                                           .. (MonoBitratesKbps.Count > 0 ? new[] { 1 } : Array.Empty<int>())];
    /// <summary>
    /// Any channel count other than 1 reads the stereo list, so callers must reject other counts
    /// themselves, as Validate does.
    /// </summary>
    public IReadOnlyList<int> BitratesFor(int channels) => channels == 1 ? MonoBitratesKbps : StereoBitratesKbps;
}
public static class AudioEncoderFactory {
    // Native AAC backends se probaju svesno: pogrešna DLL arhitektura padne
    // ovde, ne tokom streaming connect-a.
    private static readonly Lazy<IReadOnlyList<CodecCapability>> probed = new(CodecProbe.Run, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    public static IReadOnlyList<CodecCapability> Capabilities => probed.Value;
    public static CodecCapability? Find(string codec) => Capabilities.FirstOrDefault(c => c.Codec == CodecIds.Normalize(codec));

    public static IAudioEncoder Create(StreamProfile profile, Stream output) {
        Validate(profile);
        return CodecIds.Normalize(profile.Codec) switch {
            CodecIds.Mp3 => new Mp3Encoder(profile, output),
            CodecIds.AacLc when Find(profile.Codec)!.Backend.StartsWith("Windows", StringComparison.Ordinal) => new MediaFoundationAacLcEncoder(profile.BitrateKbps, profile.SampleRate, profile.Channels, output),
            CodecIds.AacLc => new FdkAacEncoder(AacProfile.Lc, profile.BitrateKbps, profile.SampleRate, profile.Channels, output),
            CodecIds.HeAacV1 => new FdkAacEncoder(AacProfile.HeV1, profile.BitrateKbps, profile.SampleRate, profile.Channels, output),
            CodecIds.HeAacV2 => new FdkAacEncoder(AacProfile.HeV2, profile.BitrateKbps, profile.SampleRate, profile.Channels, output),
            _ => throw new NotSupportedException($"Codec '{profile.Codec}' nije dostupan")
        };
    }

    public static void Validate(StreamProfile profile) {
        var capability = Find(profile.Codec) ?? throw new InvalidOperationException($"Nepoznat codec '{profile.Codec}'");
        if (!capability.Available)
            throw new InvalidOperationException($"{capability.DisplayName} nije dostupan: {capability.UnavailableReason}");
        if (!capability.SampleRates.Contains(profile.SampleRate))
            throw new InvalidOperationException($"{capability.DisplayName}: sample rate {profile.SampleRate} Hz nije podržan");
        if (profile.Channels is not (1 or 2)
            || !capability.BitratesFor(profile.Channels).Contains(profile.BitrateKbps))
            throw new InvalidOperationException($"{capability.DisplayName}: {profile.BitrateKbps} kbps {(profile.Channels == 1 ? "mono" : "stereo")} nije podržan (proverom encodera)");
    }
}
