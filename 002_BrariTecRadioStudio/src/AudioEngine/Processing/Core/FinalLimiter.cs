/*
 * Limits interleaved stereo float audio to a configurable ceiling and publishes a meter snapshot
 * after every block. LimiterState carries the ceiling and release settings and can normalize them.
 * FinalLimiter reconfigures itself whenever the passed state differs by value from the last one,
 * then runs a per-frame gain follower whose gain persists across blocks. Meters are written by the
 * processing thread through Publish and read from any thread through TryGetMeters; both share a
 * sequence counter, so a reader never returns a half-written snapshot.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

/// <summary>Settings for the final safety limiter: ceiling in dB and release time in milliseconds.</summary>
public sealed record LimiterState(bool Enabled = false, double CeilingDb = -1, double ReleaseMs = 150)
{
    public const double MinCeilingDb = -6, MaxCeilingDb = 0;
    public const double MinReleaseMs = 20, MaxReleaseMs = 1000;
    public static readonly LimiterState Default = new();

    internal LimiterState Normalize()
    {
        // Non-finite values fall back to the defaults of -1 dB and 150 ms; finite ones are
        // clamped, so a ceiling of +3 dB becomes 0 dB.
        double ceiling = double.IsFinite(CeilingDb) ? Math.Clamp(CeilingDb, MinCeilingDb, MaxCeilingDb) : -1;
        double release = double.IsFinite(ReleaseMs) ? Math.Clamp(ReleaseMs, MinReleaseMs, MaxReleaseMs) : 150;
        return ceiling != CeilingDb || release != ReleaseMs ? this with { CeilingDb = ceiling, ReleaseMs = release } : this;
    }
}

/// <summary>Immutable snapshot of the limiter's live gain-reduction meter.</summary>
public readonly record struct LimiterMeterSnapshot(double GainReductionDb, double GainLinear,
    double PeakBefore, double PeakAfter, bool Processing, bool Transitioning, long Blocks);

/// <summary>Final safety limiter for interleaved stereo float samples: a whole-frame peak follower
/// with immediate attack, smooth release and zero latency, plus a hard clamp at the ceiling.</summary>
public sealed class FinalLimiter
{
    private readonly int _rate;
    /// <summary>
    /// Gain carries over between blocks so release continues smoothly; the initial ceiling
    /// 10^(-0.05), about 0.891, equals the default -1 dB and is set again by Configure in the
    /// constructor.
    /// </summary>
    private double _gain = 1, _ceiling = Math.Pow(10, -0.05);
    private double _releaseCoefficient;
    private LimiterState? _configured;
    private bool _running;
    /// <summary>
    /// _sequence is odd while a snapshot is being written; _blocks counts every Publish call.
    /// </summary>
    private long _sequence, _blocks;
    private LimiterMeterSnapshot _meters;

    /// <summary>The limiter adds no latency.</summary>
    public int LatencySamples => 0;

    public FinalLimiter(int sampleRate)
    {
        if (sampleRate < 8000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _rate = sampleRate;
        Configure(LimiterState.Default);
    }

    /// <summary>Returns the limiter to unity gain and forgets the configured state.</summary>
    public void GlobalBypass(int count)
    {
        _gain = 1; _running = false; _configured = null;
        Publish(false, 0, 0);
    }

    public void Process(Span<float> samples, LimiterState state)
    {
        if (samples.IsEmpty) return;
        // While disabled and not already running, nothing is configured, so the state is not
        // remembered until processing starts.
        if (!state.Enabled && !_running)
        {
            // Blocks pass through unchanged.
            Publish(false, 0, 0);
            return;
        }
        // Record value equality applies, so a new instance with identical values does not trigger
        // Configure; switching to a disabled state here clears _running, sending later disabled
        // blocks down the early pass-through path.
        if (_configured != state)
        {
            Configure(state);
            _configured = state;
            _running = state.Enabled;
        }
        if (!state.Enabled) { Publish(false, 0, 0); return; }

        double beforeMax = 0;
        double afterMax = 0;
        for (int index = 0; index < samples.Length; index += 2)
        {
            float leftInput = samples[index];
            // An odd-length span leaves a lone last sample, which is treated as both channels for
            // detection.
            float rightInput = index + 1 < samples.Length ? samples[index + 1] : leftInput;
            bool leftFinite = float.IsFinite(leftInput);
            bool rightFinite = float.IsFinite(rightInput);

            // The louder channel of the frame drives one shared gain, so both channels are reduced
            // equally; NaN or infinite samples count as silence.
            double current = Math.Max(leftFinite ? Math.Abs(leftInput) : 0.0,
                                      rightFinite ? Math.Abs(rightInput) : 0.0);
            beforeMax = Math.Max(beforeMax, current);

            // Example: a peak of 1.2 against a -1 dB ceiling (0.891) gives a target of about
            // 0.743.
            double target = current > _ceiling && current > 0
                ? _ceiling / current : 1.0;

            // Attack is immediate; release is smoothed.
            if (target < _gain) _gain = target;
            else _gain += (1.0 - _gain) * _releaseCoefficient;

            // The clamp catches any overshoot while release is raising the gain; non-finite
            // samples are written back untouched.
            samples[index] = leftFinite ? (float)Math.Clamp(leftInput * _gain, -_ceiling, _ceiling) : leftInput;
            if (index + 1 < samples.Length)
            {
                samples[index + 1] = rightFinite ? (float)Math.Clamp(rightInput * _gain, -_ceiling, _ceiling) : rightInput;
            }
            afterMax = Math.Max(afterMax, Math.Max(
                leftFinite ? Math.Abs(samples[index]) : 0.0,
                index + 1 < samples.Length && rightFinite ? Math.Abs(samples[index + 1]) : 0.0));
        }
        Publish(_running, beforeMax, afterMax);
    }

    /// <summary>Reconfigures the ceiling and release from state.</summary>
    private void Configure(LimiterState state)
    {
        _ceiling = Math.Pow(10, state.CeilingDb / 20);
        // One-pole coefficient whose time constant is ReleaseMs counted in frames, because it is
        // applied once per frame: at 48000 Hz and 150 ms that is 7200 frames, giving about
        // 0.000139.
        _releaseCoefficient = 1 - Math.Exp(-1 / (_rate * state.ReleaseMs / 1000.0));
    }

    private void Publish(bool processing, double before, double after)
    {
        // A gain of 0.5 reports about 6.02 dB of reduction; the guard keeps Log10 off a zero gain.
        double reductionDb = _gain > 0 ? -20 * Math.Log10(_gain) : 0;
        var snapshot = new LimiterMeterSnapshot(reductionDb, _gain, before, after, processing,
            processing && _gain < 0.999999, ++_blocks);
        // The two increments bracket the write and make the counter odd during it, which is what
        // TryGetMeters checks for.
        System.Threading.Interlocked.Increment(ref _sequence);
        _meters = snapshot;
        System.Threading.Interlocked.Increment(ref _sequence);
    }

    public bool TryGetMeters(out LimiterMeterSnapshot snapshot)
    {
        snapshot = default;
        long first = System.Threading.Interlocked.Read(in _sequence);
        // An odd count means a write is under way, and a changed count after copying means one
        // happened meanwhile; either way the caller gets false with a default snapshot and can
        // simply try again.
        if ((first & 1) != 0) return false;
        var value = _meters;
        System.Threading.Thread.MemoryBarrier();
        if (first != System.Threading.Interlocked.Read(in _sequence)) return false;
        snapshot = value;
        return true;
    }
}
