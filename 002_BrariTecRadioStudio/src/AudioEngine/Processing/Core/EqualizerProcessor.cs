/*
 * Applies a stereo equalizer of low cut, low shelf, mid peak and high shelf to interleaved
 * samples, and changes settings without clicks by keeping a second filter bank. On a new state the
 * second bank first runs alongside for rate/10 frames so its filters settle, then crossfades in
 * over rate/20 frames, after which the two banks swap roles. Channel parity is carried across
 * calls, including through GlobalBypass, so each channel's filter memory stays with that channel.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

/// <summary>
/// Two channels by four biquad stages; a stage left at default is inactive and passes input
/// through.
/// </summary>
internal sealed class EqualizerFilterBank
{
    private readonly Biquad[,] _filters = new Biquad[2, 4];
    public bool IsUnity { get; private set; } = true;

    public void Configure(int rate, EqualizerState state)
    {
        IsUnity = state.IsUnity;
        for (var c = 0; c < 2; c++)
        {
            // The low cut uses Q = √0.5; shelf and mid stages at 0 dB gain stay inactive.
            _filters[c, 0] = IsUnity || !state.LowCutEnabled ? default : Biquad.Create(rate, 0, state.LowCutHz, 0, Math.Sqrt(0.5));
            _filters[c, 1] = IsUnity || !state.LowShelfEnabled || state.LowShelfGainDb == 0 ? default : Biquad.Create(rate, 1, state.LowShelfHz, state.LowShelfGainDb, 1);
            _filters[c, 2] = IsUnity || !state.MidEnabled || state.MidGainDb == 0 ? default : Biquad.Create(rate, 2, state.MidHz, state.MidGainDb, state.MidQ);
            _filters[c, 3] = IsUnity || !state.HighShelfEnabled || state.HighShelfGainDb == 0 ? default : Biquad.Create(rate, 3, state.HighShelfHz, state.HighShelfGainDb, 1);
        }
    }

    public double Tick(double input, int channel)
    {
        if (IsUnity)
        {
            return input;
        }

        for (var i = 0; i < 4; i++)
        {
            input = _filters[channel, i].Tick(input);
        }

        return input;
    }

    private struct Biquad
    {
        private bool active;
        private double b0, b1, b2, a1, a2, z1, z2;
        public static Biquad Create(int rate, int kind, double frequency, double gain, double q)
        {
            // Frequency is capped at 0.45 × rate, for example 19,845 Hz at 44.1 kHz.
            var omega = 2 * Math.PI * Math.Min(frequency, rate * 0.45) / rate;
            var cos = Math.Cos(omega);
            var sin = Math.Sin(omega);
            // Kind 0 is a high-pass, 1 a low shelf, 2 a peak and 3 a high shelf; a uses gain/40,
            // so +6 dB gives about 1.41.
            var a = Math.Pow(10, gain / 40);
            var alpha = sin / (2 * q);
            double b0, b1, b2, aa0, aa1, aa2;
            if (kind == 0)
            {
                b0 = (1 + cos) / 2; b1 = -(1 + cos); b2 = b0;
                aa0 = 1 + alpha; aa1 = -2 * cos; aa2 = 1 - alpha;
            }
            else if (kind == 2)
            {
                b0 = 1 + (alpha * a); b1 = -2 * cos; b2 = 1 - (alpha * a);
                aa0 = 1 + (alpha / a); aa1 = -2 * cos; aa2 = 1 - (alpha / a);
            }
            else
            {
                var beta = Math.Sqrt(2 * a) * sin;
                if (kind == 1)
                {
                    b0 = a * (a + 1 - (a - 1) * cos + beta);
                    b1 = 2 * a * (a - 1 - (a + 1) * cos);
                    b2 = a * (a + 1 - (a - 1) * cos - beta);
                    aa0 = a + 1 + (a - 1) * cos + beta;
                    aa1 = -2 * (a - 1 + (a + 1) * cos);
                    aa2 = a + 1 + (a - 1) * cos - beta;
                }
                else
                {
                    b0 = a * (a + 1 + (a - 1) * cos + beta);
                    b1 = -2 * a * (a - 1 + (a + 1) * cos);
                    b2 = a * (a + 1 + (a - 1) * cos - beta);
                    aa0 = a + 1 - (a - 1) * cos + beta;
                    aa1 = 2 * (a - 1 - (a + 1) * cos);
                    aa2 = a + 1 - (a - 1) * cos - beta;
                }
            }

            // All coefficients are divided by aa0 so the recursion needs no leading denominator
            // term.
            return new() { active = true, b0 = b0 / aa0, b1 = b1 / aa0, b2 = b2 / aa0, a1 = aa1 / aa0, a2 = aa2 / aa0 };
        }

        public double Tick(double input)
        {
            if (!active)
            {
                return input;
            }

            // Transposed direct form: the output uses z1, then both state terms are updated from
            // input and output.
            var y = (b0 * input) + z1;
            z1 = (b1 * input) - (a1 * y) + z2;
            z2 = (b2 * input) - (a2 * y);
            // Tiny state values are flushed to zero to avoid denormal arithmetic.
            if (Math.Abs(z1) < 1e-100)
            {
                z1 = 0;
            }

            if (Math.Abs(z2) < 1e-100)
            {
                z2 = 0;
            }

            return y;
        }
    }
}

public sealed class EqualizerProcessor
{
    private readonly int _rate;
    /// <summary>
    /// At 44.1 kHz this gives 4,410 warm-up frames (100 ms) and 2,205 fade frames (50 ms).
    /// </summary>
    private readonly int _warmFrames;
    private readonly int _fadeFrames;
    private readonly EqualizerState _defaultState = EqualizerState.Default;
    private EqualizerFilterBank _active = new();
    private EqualizerFilterBank _next = new();
    private EqualizerState? _activeState;
    private EqualizerState? _targetState;
    private int _warm;
    private int _fade;
    private int _channel;
    private bool _transitioning;
    public bool IsTransitioning => Volatile.Read(ref _transitioning);
    public int LatencySamples => 0;

    public EqualizerProcessor(int sampleRate)
    {
        if (sampleRate < 8_000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        _rate = sampleRate;
        _warmFrames = sampleRate / 10;
        _fadeFrames = sampleRate / 20;
    }

    /// <summary>
    /// Keeps channel parity, and if any state was active or pending, resets the active bank to the
    /// default settings and cancels any transition.
    /// </summary>
    public void GlobalBypass(int count)
    {
        _channel = (_channel + count) & 1;
        if (_activeState != null || _targetState != null)
        {
            _active.Configure(_rate, _defaultState);
            _activeState = _targetState = null;
            _warm = _fade = 0;
        }

        Volatile.Write(ref _transitioning, false);
    }

    public void Process(Span<float> samples, EqualizerState state)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        // A new state is taken only when no transition is running; a change that arrives
        // mid-transition is picked up by a later call.
        if (_warm == 0 && _fade == 0 && state != _activeState)
        {
            if (_active.IsUnity && state.IsUnity)
            {
                _activeState = state;
            }
            else
            {
                _next.Configure(_rate, state);
                _targetState = state;
                // A unity bank passes input unchanged, so it needs no warm-up and goes straight to
                // the fade.
                _warm = _next.IsUnity ? 0 : _warmFrames;
                _fade = _warm == 0 ? _fadeFrames : 0;
            }
        }

        // With a unity bank and nothing in progress the buffer is left untouched and only parity
        // advances.
        if (_active.IsUnity && _warm == 0 && _fade == 0)
        {
            _channel = (_channel + samples.Length) & 1;
            Volatile.Write(ref _transitioning, false);
            return;
        }

        for (var i = 0; i < samples.Length; i++)
        {
            var sample = samples[i];
            var finite = float.IsFinite(sample);
            // Non-finite samples enter the filters as zero and are left as they were in the
            // buffer.
            var input = finite ? sample : 0f;
            var output = _active.Tick(input, _channel);
            var unity = _active.IsUnity;
            if (_warm > 0 || _fade > 0)
            {
                var other = _next.Tick(input, _channel);
                if (_fade > 0)
                {
                    // amount rises from 0 at the start of the fade toward 1 at its end (about
                    // 0.9995 when fade is 1 with 2,205 frames); during warm-up the new bank is run
                    // but not heard.
                    var amount = 1d - ((double)_fade / _fadeFrames);
                    output += (other - output) * amount;
                    // A sample stays untouched only when the active bank is unity and the new bank
                    // adds nothing yet.
                    unity &= amount == 0d;
                }

                // Counters step on the right channel only, so warm-up and fade lengths are counted
                // in frames.
                if (_channel == 1)
                {
                    if (_warm > 0)
                    {
                        if (--_warm == 0)
                        {
                            _fade = _fadeFrames;
                        }
                    }
                    else if (--_fade == 0)
                    {
                        (_active, _next) = (_next, _active);
                        // After the swap the previous bank waits as _next until the next change
                        // configures it.
                        _activeState = _targetState;
                        _targetState = null;
                    }
                }
            }

            if (finite && !unity)
            {
                // Clamping keeps an overflowing filter output from becoming infinity when cast to
                // float.
                samples[i] = (float)Math.Clamp(output, -float.MaxValue, float.MaxValue);
            }

            _channel ^= 1;
        }

        Volatile.Write(ref _transitioning, _warm > 0 || _fade > 0);
    }
}
