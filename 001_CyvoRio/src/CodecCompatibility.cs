/*
 * Rates each codec against each server type from the probed capabilities. It also builds a table
 * of every pairing, keyed "codec x server" and matched without regard to case.
 */
namespace CyvoRio;
public static class CodecCompatibility {
    public static CompatibilityStatus Get(string codec, StreamServerType server) {
        var entry = AudioEncoderFactory.Find(codec);
        if (entry is null || !entry.Available) return CompatibilityStatus.Unsupported;
        // Only the enum's default server type is reported as Unvalidated, and every other type
        // counts as Supported once the codec is available.
        return server != default
            ? CompatibilityStatus.Supported
            : CompatibilityStatus.Unvalidated;
    }

    public static IReadOnlyDictionary<string, CompatibilityStatus> Snapshot() {
        var result = new Dictionary<string, CompatibilityStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var codec in AudioEncoderFactory.Capabilities.Select(c => c.Codec))
            foreach (var server in Enum.GetValues<StreamServerType>()) result[$"{codec} x {server}"] = Get(codec, server);
        return result;
    }
}
