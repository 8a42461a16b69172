/*
 * Maps free-form codec names onto a few fixed ids and derives display names, technical names and
 * content types from them. Every lookup normalizes first, so aliases behave like their canonical
 * id. Content type is audio/mpeg for MP3, audio/aac for AAC-LC on the default server type, and
 * audio/aacp otherwise.
 */
namespace CyvoRio;

/// Stabilni ID-jevi audio codeca, sa posebnom labelom (MP3, AAC+, AAC++...)
/// i posebnom Codec tehnologijom.
public static class CodecIds {
    public const string Mp3 = "mp3";
    public const string AacLc = "aac-lc";
    public const string HeAacV1 = "he-aac";
    public const string HeAacV2 = "he-aac-v2";
    public const string Opus = "opus";

    /// <summary>
    /// Anything that is not an AAC variant or Opus, including unrecognized input, is shown as MP3.
    /// </summary>
    public static string DisplayName(string codec) => Normalize(codec) switch {
        AacLc => "AAC", HeAacV1 => "AAC+", HeAacV2 => "AAC++", Opus => "Opus", _ => "MP3"
    };

    public static string TechnicalName(string codec) => Normalize(codec) switch {
        AacLc => "AAC-LC", HeAacV1 => "HE-AAC v1", HeAacV2 => "HE-AAC v2", Opus => "Opus", _ => "MPEG-1 Layer III"
    };

    public static bool IsAac(string codec) => Normalize(codec) is AacLc or HeAacV1 or HeAacV2;

    /// <summary>
    /// Input is trimmed and lower-cased, so " AAC+ " becomes he-aac. Null and any unrecognized name
    /// fall back to mp3.
    /// </summary>
    public static string Normalize(string codec) => (codec ?? Mp3).Trim().ToLowerInvariant() switch {
        "aac" or AacLc or "aaclc" => AacLc,
        HeAacV1 or "heaac" or "aac+" or "he-aac-v1" => HeAacV1,
        "aac++" or HeAacV2 or "heaacv2" => HeAacV2,
        Opus => Opus,
        _ => Mp3
    };

    /// AAC+/AAC++ imaju tačne MIME tipove; MP3 ostaje audio/mpeg.
    public static string ContentType(string codec, StreamServerType server) => Normalize(codec) switch {
        Mp3 => "audio/mpeg",
        AacLc when server == default => "audio/aac",
        _ => "audio/aacp"
    };
}
