/*
 * Applies a smoothed input gain of up to ±12 dB to float samples in place, with GainMath
 * saturating each result at the float range.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;
/// <summary>Applies a gain to a sample, saturating at the float range.</summary>
internal static class GainMath
{
    public static float ApplyFinite(float sample, double gain)
    {
        double value = sample * gain;
        if (value >= float.MaxValue) return float.MaxValue;
        if (value <= float.MinValue) return float.MinValue;
        return (float)value;
    }
}
public sealed class InputGainProcessor
{
    private readonly double _coefficient; private double _currentGain = 1, _targetGain = 1;
    /// <summary>
    /// Per-sample one-pole smoothing with a 10 ms time constant: at 48000 Hz the coefficient is
    /// about 0.00208, covering about 63% of a step after 480 samples.
    /// </summary>
    public InputGainProcessor(int sampleRate) { _coefficient = 1 - Math.Exp(-1/(Math.Max(1,sampleRate)*0.010)); }
    public void Process(Span<float> samples, double gainDb, bool enabled)
    {
        // +6 dB gives about 1.995; disabling targets unity, so the gain ramps back rather than
        // jumping.
        double target = enabled ? Math.Pow(10,Math.Clamp(gainDb,-12,12)/20) : 1; _targetGain = target;
        // Work is skipped only once the gain has settled at exactly 1, which the snap below
        // guarantees.
        if (_currentGain == 1 && target == 1) return;
        // Non-finite samples are left as they are and do not advance the smoothing.
        for (int index = 0; index < samples.Length; index++) if (float.IsFinite(samples[index])) {
            double difference = _targetGain - _currentGain;
            _currentGain = Math.Abs(difference) < 1e-12 ? _targetGain : _currentGain + difference * _coefficient;
            samples[index] = GainMath.ApplyFinite(samples[index], _currentGain);
        }
    }
}
