/*
 * Holds the processor settings as an immutable record and repairs out-of-range values. Normalize
 * clamps each numeric setting to the limits declared below and replaces NaN or infinite values
 * with that setting's default. It also normalizes the nested multiband, equalizer and limiter
 * states, and copies the bypass and enable flags as they are. When nothing changes it returns the
 * same instance, otherwise a copy made with a with-expression.
 */
using System;

namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public sealed record ProcessorState(
    bool GlobalBypass = true,
    double InputGainDb = 0,
    bool InputGainEnabled = true,
    bool AgcEnabled = false,
    double TargetLevelDb = -18,
    double MaxGainDb = 6,
    double MaxAttenuationDb = 6,
    double AttackMs = 500,
    double ReleaseMs = 1500,
    double GateLevelDb = -60,
    MultibandState? Multiband = null,
    EqualizerState? Equalizer = null,
    LimiterState? Limiter = null)
{
    public const double MinInputGainDb = -12;
    public const double MaxInputGainDb = 12;
    public const double MinTargetLevelDb = -60;
    public const double MaxTargetLevelDb = 0;
    public const double MinLimitDb = 0;
    public const double MaxLimitDb = 24;
    public const double MinResponseMs = 20;
    public const double MaxResponseMs = 10_000;
    public const double MinGateLevelDb = -100;
    public const double MaxGateLevelDb = -1;

    /// <summary>
    /// For example, AttackMs 5 becomes 20, ReleaseMs NaN becomes 1500, and GateLevelDb 0 becomes
    /// -1.
    /// </summary>
    public static ProcessorState Normalize(ProcessorState state)
    {
        double inputGainDb = ClampFinite(
            state.InputGainDb,
            MinInputGainDb,
            MaxInputGainDb,
            0);
        double targetLevelDb = ClampFinite(
            state.TargetLevelDb,
            MinTargetLevelDb,
            MaxTargetLevelDb,
            -18);
        double maxGainDb = ClampFinite(
            state.MaxGainDb,
            MinLimitDb,
            MaxLimitDb,
            6);
        double maxAttenuationDb = ClampFinite(
            state.MaxAttenuationDb,
            MinLimitDb,
            MaxLimitDb,
            6);
        double attackMs = ClampFinite(
            state.AttackMs,
            MinResponseMs,
            MaxResponseMs,
            500);
        double releaseMs = ClampFinite(
            state.ReleaseMs,
            MinResponseMs,
            MaxResponseMs,
            1500);
        // A non-finite gate value falls back to MinTargetLevelDb, which is -60, the same as the
        // record's default gate level.
        double gateLevelDb = ClampFinite(
            state.GateLevelDb,
            MinGateLevelDb,
            MaxGateLevelDb,
            MinTargetLevelDb);

        MultibandState? multiband = state.Multiband?.Normalize();
        EqualizerState? equalizer = state.Equalizer?.Normalize();
        LimiterState? limiter = state.Limiter?.Normalize();

        // Nested states count as unchanged only when their Normalize returns the identical
        // instance. A NaN input never matches its replacement value, so it always leads to a new
        // copy.
        if (inputGainDb == state.InputGainDb &&
            targetLevelDb == state.TargetLevelDb &&
            maxGainDb == state.MaxGainDb &&
            maxAttenuationDb == state.MaxAttenuationDb &&
            attackMs == state.AttackMs &&
            releaseMs == state.ReleaseMs &&
            gateLevelDb == state.GateLevelDb &&
            ReferenceEquals(multiband, state.Multiband) &&
            ReferenceEquals(equalizer, state.Equalizer) &&
            ReferenceEquals(limiter, state.Limiter))
        {
            return state;
        }

        return state with
        {
            InputGainDb = inputGainDb,
            TargetLevelDb = targetLevelDb,
            MaxGainDb = maxGainDb,
            MaxAttenuationDb = maxAttenuationDb,
            AttackMs = attackMs,
            ReleaseMs = releaseMs,
            GateLevelDb = gateLevelDb,
            Multiband = multiband,
            Equalizer = equalizer,
            Limiter = limiter
        };
    }

    /// <summary>
    /// Non-finite values skip clamping entirely, and finite ones are bounded to the range min to
    /// max.
    /// </summary>
    private static double ClampFinite(
        double value,
        double min,
        double max,
        double fallback)
    {
        return double.IsFinite(value)
            ? Math.Clamp(value, min, max)
            : fallback;
    }
}
