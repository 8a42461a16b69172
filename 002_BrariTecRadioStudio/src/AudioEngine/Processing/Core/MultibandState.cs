/*
 * Holds immutable settings for the multiband processor and its three compressor bands, with ranges
 * and defaults. Normalize clamps every numeric field into range and replaces NaN or infinity with
 * the default. It returns the same instance when nothing changed, so reference comparisons keep
 * working.
 */
using System;

namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public sealed record CompressorBandState(bool Enabled = true, double ThresholdDb = -18, double Ratio = 2, double AttackMs = 30, double ReleaseMs = 250, double MakeupGainDb = 0)
{
    public static readonly CompressorBandState Default = new();
    public const double MinThresholdDb = -60, MaxThresholdDb = 0, MinRatio = 1, MaxRatio = 10, MinAttackMs = 1, MaxAttackMs = 500, MinReleaseMs = 20, MaxReleaseMs = 3000, MinMakeupDb = -12, MaxMakeupDb = 12;
    internal CompressorBandState Normalize()
    {
        double t = MultibandState.Clamp(ThresholdDb, MinThresholdDb, MaxThresholdDb, -18), r = MultibandState.Clamp(Ratio, MinRatio, MaxRatio, 2), a = MultibandState.Clamp(AttackMs, MinAttackMs, MaxAttackMs, 30), rel = MultibandState.Clamp(ReleaseMs, MinReleaseMs, MaxReleaseMs, 250), m = MultibandState.Clamp(MakeupGainDb, MinMakeupDb, MaxMakeupDb, 0);
        // For example, a ThresholdDb of -80 becomes -60, and a NaN Ratio becomes 2, which also
        // forces a new instance because NaN never equals itself.
        return t == ThresholdDb && r == Ratio && a == AttackMs && rel == ReleaseMs && m == MakeupGainDb ? this : this with { ThresholdDb = t, Ratio = r, AttackMs = a, ReleaseMs = rel, MakeupGainDb = m };
    }
}

public sealed record MultibandState(bool Enabled = false, double LowMidHz = 120, double MidHighHz = 3500, CompressorBandState? Low = null, CompressorBandState? Mid = null, CompressorBandState? High = null)
{
    public static readonly MultibandState Default = new();
    /// <summary>
    /// The two crossover ranges don't overlap, so after normalization LowMidHz is always below
    /// MidHighHz.
    /// </summary>
    public const double MinLowMidHz = 60, MaxLowMidHz = 500, MinMidHighHz = 1000, MaxMidHighHz = 10000;
    /// <summary>
    /// Index 0 is low, 1 is mid, and any other index is high; a null band reads as the default.
    /// </summary>
    public CompressorBandState Band(int index) => (index switch { 0 => Low, 1 => Mid, _ => High }) ?? CompressorBandState.Default;
    public MultibandState WithBand(int index, CompressorBandState band) => index switch { 0 => this with { Low = band }, 1 => this with { Mid = band }, _ => this with { High = band } };
    internal MultibandState Normalize()
    {
        double low = Clamp(LowMidHz, MinLowMidHz, MaxLowMidHz, 120), high = Clamp(MidHighHz, MinMidHighHz, MaxMidHighHz, 3500);
        // Null bands stay null here, and Band supplies the default when they are read.
        var nl = Low?.Normalize(); var nm = Mid?.Normalize(); var nh = High?.Normalize();
        return low == LowMidHz && high == MidHighHz && ReferenceEquals(nl, Low) && ReferenceEquals(nm, Mid) && ReferenceEquals(nh, High) ? this : this with { LowMidHz = low, MidHighHz = high, Low = nl, Mid = nm, High = nh };
    }
    /// <summary>
    /// Infinities count as non-finite, so +∞ takes the fallback rather than the maximum.
    /// </summary>
    internal static double Clamp(double v, double min, double max, double fallback) => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
}
