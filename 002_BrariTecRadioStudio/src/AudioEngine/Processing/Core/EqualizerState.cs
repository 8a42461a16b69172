/*
 * Holds the settings of a three-band equaliser with an optional low cut as an immutable record,
 * with fixed ranges for each frequency, gain and Q. IsUnity tells whether the settings would leave
 * audio unchanged. Normalize brings any out-of-range or non-finite value back into range before
 * use.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

/// <summary>Simple professional three-band equaliser with an optional low cut and switchable bands.
/// Normalize clamps out-of-range values and replaces non-finite ones with the defaults.</summary>
public sealed record EqualizerState(
    bool Enabled = false,
    bool LowCutEnabled = false, double LowCutHz = 60,
    bool LowShelfEnabled = true, double LowShelfHz = 120, double LowShelfGainDb = 0,
    bool MidEnabled = true, double MidHz = 1000, double MidGainDb = 0, double MidQ = 1,
    bool HighShelfEnabled = true, double HighShelfHz = 8000, double HighShelfGainDb = 0)
{
    /// <summary>
    /// Bounds that Normalize clamps to; each pair is inclusive, so a value exactly at a bound is
    /// kept.
    /// </summary>
    public const double MinLowCutHz = 20, MaxLowCutHz = 200;
    public const double MinLowShelfHz = 60, MaxLowShelfHz = 400;
    public const double MinMidHz = 200, MaxMidHz = 8000;
    public const double MinHighShelfHz = 2000, MaxHighShelfHz = 16000;
    public const double MinGainDb = -12, MaxGainDb = 12;
    public const double MinQ = 0.3, MaxQ = 5;

    public static readonly EqualizerState Default = new();

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the equaliser is off, or when the low
    /// cut is off and every band is either switched off or at exactly 0 dB; a disabled band with a
    /// non-zero gain still counts as unity.
    /// </summary>
    public bool IsUnity => !Enabled
        || !LowCutEnabled && (!LowShelfEnabled || LowShelfGainDb == 0)
            && (!MidEnabled || MidGainDb == 0) && (!HighShelfEnabled || HighShelfGainDb == 0);

    internal EqualizerState Normalize()
    {
        // Finite values are clamped, while NaN and both infinities take the fallback: MidQ = NaN
        // becomes 1, but MidQ = 9 becomes 5.
        static double F(double v, double min, double max, double fallback)
            => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
        double lowCut = F(LowCutHz, MinLowCutHz, MaxLowCutHz, 60);
        double lowShelf = F(LowShelfHz, MinLowShelfHz, MaxLowShelfHz, 120);
        double mid = F(MidHz, MinMidHz, MaxMidHz, 1000);
        double high = F(HighShelfHz, MinHighShelfHz, MaxHighShelfHz, 8000);
        double lowGain = F(LowShelfGainDb, MinGainDb, MaxGainDb, 0);
        double midGain = F(MidGainDb, MinGainDb, MaxGainDb, 0);
        double highGain = F(HighShelfGainDb, MinGainDb, MaxGainDb, 0);
        double q = F(MidQ, MinQ, MaxQ, 1);
        // Returns the same instance when no value changed, so an already valid state keeps its
        // identity; otherwise it returns a copy with only the numeric fields replaced and every
        // enabled flag left as it was.
        return lowCut != LowCutHz || lowShelf != LowShelfHz || mid != MidHz || high != HighShelfHz
            || lowGain != LowShelfGainDb || midGain != MidGainDb || highGain != HighShelfGainDb || q != MidQ
            ? this with { LowCutHz = lowCut, LowShelfHz = lowShelf, MidHz = mid, HighShelfHz = high,
                          LowShelfGainDb = lowGain, MidGainDb = midGain, HighShelfGainDb = highGain, MidQ = q }
            : this;
    }
}
