/*
 * Levels stereo audio toward a target RMS: a smoothed power envelope sets one gain, which is eased
 * toward target divided by envelope RMS and clamped between max attenuation and max gain. The
 * envelope, the gain and the priming count persist across Process calls, so one instance should
 * see one continuous stream. The first 0.3 s of above-gate frames uses a running mean and a fixed
 * 20 ms gain ramp.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public sealed class AgcLeveler
{
    private const double MinimumEnvelopePower = 1e-20;
    private readonly int _sampleRate;
    private double _envelopePower;
    private const double PrimeSeconds = 0.3;
    private const double PrimeGainMs = 20.0;
    private long _primeFrames;
    private double _primePowerSum;
    private double _currentGain = 1.0;

    public AgcLeveler(int sampleRate) { _sampleRate = Math.Max(1, sampleRate); }

    public void Process(Span<float> samples, ProcessorState state)
    {
        if (!state.AgcEnabled || samples.IsEmpty) return;
        var target = DbToLinear(state.TargetLevelDb);
        var maxGain = DbToLinear(state.MaxGainDb);
        var minGain = DbToLinear(-state.MaxAttenuationDb);
        // The gate compares against mean-square power, so dB is divided by 10: -60 dB gives 1e-6.
        var gate = Math.Pow(10, state.GateLevelDb / 10.0);
        var attack = ResponseCoefficient(state.AttackMs);
        var release = ResponseCoefficient(state.ReleaseMs);
        var primeFrames = (long)(_sampleRate * PrimeSeconds);
        var primeCoefficient = 1 - Math.Exp(-1 / (_sampleRate * (PrimeGainMs / 1000.0)));
        // Walks interleaved L/R pairs. An odd trailing sample is left untouched, and a pair
        // holding a non-finite value is skipped without gain.
        for (var i = 0; i + 1 < samples.Length; i += 2)
        {
            var left = samples[i]; var right = samples[i + 1];
            if (!float.IsFinite(left) || !float.IsFinite(right)) continue;
            var power = ((double)left * left + (double)right * right) * 0.5;
            // Tihi blok: gejt je ukljucen, prosek se ne napaja, pojacanje zamrzava.
            if (power >= gate && double.IsFinite(power) && _primeFrames < primeFrames)
            {
                _primePowerSum += power; _primeFrames++;
                _envelopePower = Math.Max(MinimumEnvelopePower, _primePowerSum / _primeFrames);
                var desired = Math.Clamp(target / Math.Sqrt(_envelopePower), minGain, maxGain);
                _currentGain = Math.Clamp(_currentGain + (desired - _currentGain) * primeCoefficient, minGain, maxGain);
            }
            else if (power >= gate && double.IsFinite(power))
            {
                // The envelope rises on the attack coefficient and decays on the release
                // coefficient.
                var response = power > _envelopePower ? attack : release;
                _envelopePower += (power - _envelopePower) * response;
                if (_envelopePower < MinimumEnvelopePower) _envelopePower = MinimumEnvelopePower;
                // Example: target -18 dB ≈ 0.126 and envelope RMS 0.0316 give 3.98, which is
                // clamped to 6 dB ≈ 2.0.
                var desired = Math.Clamp(target / Math.Sqrt(_envelopePower), minGain, maxGain);
                // Gain falls on attack and rises on release.
                var ramp = desired < _currentGain ? attack : release;
                _currentGain = Math.Clamp(_currentGain + (desired - _currentGain) * ramp, minGain, maxGain);
            }
            samples[i] = GainMath.ApplyFinite(left, _currentGain);
            samples[i + 1] = GainMath.ApplyFinite(right, _currentGain);
        }
    }

    /// <summary>
    /// One-pole coefficient 1 - exp(-1/(fs·τ)) with τ of at least 20 ms; at 48 kHz, 500 ms gives
    /// about 4.2e-5 per frame.
    /// </summary>
    private double ResponseCoefficient(double milliseconds)
    { var seconds = Math.Max(PrimeGainMs, milliseconds) / 1000.0; return 1 - Math.Exp(-1 / (_sampleRate * seconds)); }

    /// <summary>
    /// Divides by PrimeGainMs, which is 20, so dB maps to an amplitude ratio: -18 dB ≈ 0.126.
    /// </summary>
    private static double DbToLinear(double db) { return Math.Pow(10, db / PrimeGainMs); }
    public double CurrentGainLinear => _currentGain;
    public double EnvelopeRms => Math.Sqrt(Math.Max(0, _envelopePower));
}
