/*
 * Computes a per-frame gain for one compressor band. Observe feeds each frame's left and right
 * samples into a 20 ms mean-square detector, and BeginFrame turns that level into attack or
 * release smoothed gain reduction above the threshold, plus makeup, as a linear factor. Configure
 * only sets targets, which threshold, slope and makeup glide toward over 10 ms.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public sealed class CompressorBand
{
    private readonly double _detectorCoefficient;
    private readonly double _smoothing;
    private readonly int _rate;
    private CompressorBandState _state = CompressorBandState.Default;
    private double _threshold = -18;
    private double _slope = 0.5;
    private double _targetSlope = 0.5;
    private double _power;
    private double _makeup;
    private double _targetMakeup;
    private double _reduction;
    private double _attack;
    private double _release;
    public double GainReductionDb => _reduction;

    public CompressorBand(int sampleRate)
    {
        _rate = sampleRate;
        // One-pole coefficient for a 20 ms time constant, about 0.00113 at 44.1 kHz.
        _detectorCoefficient = 1 - Math.Exp(-1d / (sampleRate * 0.02));
        _smoothing = 1 - Math.Exp(-1d / (sampleRate * 0.01));
        Configure(CompressorBandState.Default);
    }

    public void Configure(CompressorBandState state)
    {
        _state = state;
        // Slope is 1 - 1/ratio: ratio 4 gives 0.75, so 8 dB over threshold asks for 6 dB of
        // reduction.
        _targetSlope = 1 - (1d / state.Ratio);
        _targetMakeup = state.MakeupGainDb;
        _attack = 1 - Math.Exp(-1d / (_rate * state.AttackMs / 1000));
        _release = 1 - Math.Exp(-1d / (_rate * state.ReleaseMs / 1000));
    }

    public double BeginFrame()
    {
        // A disabled band keeps running until reduction and makeup have faded to zero, then passes
        // unity.
        if (!_state.Enabled && _reduction == 0 && _makeup == 0)
        {
            return 1;
        }

        _threshold += (_state.ThresholdDb - _threshold) * _smoothing;
        _slope += (_targetSlope - _slope) * _smoothing;
        var targetMakeup = _state.Enabled ? _targetMakeup : 0;
        _makeup += (targetMakeup - _makeup) * _smoothing;
        // _power is mean square, hence 10·log10; the floor keeps silence at -300 dB.
        var levelDb = 10 * Math.Log10(Math.Max(1e-30, _power));
        var target = _state.Enabled ? Math.Max(0, levelDb - _threshold) * _slope : 0;
        // Attack applies while reduction must grow, release while it shrinks; a disabled band
        // fades at the 10 ms rate.
        var coefficient = !_state.Enabled ? _smoothing : target > _reduction ? _attack : _release;
        _reduction += (target - _reduction) * coefficient;
        // Snapping to the target lets the values reach exactly zero, which the early return needs.
        if (Math.Abs(_makeup - targetMakeup) < 1e-10) _makeup = targetMakeup;
        if (Math.Abs(_reduction - target) < 1e-10) _reduction = target;
        return Math.Pow(10, (_makeup - _reduction) / 20);
    }

    public void Observe(double left, double right)
    {
        if (!_state.Enabled)
        {
            return;
        }

        var power = ((left * left) + (right * right)) * 0.5;
        _power += (power - _power) * _detectorCoefficient;
        // Tiny detector values are flushed to zero to avoid denormal arithmetic.
        if (_power < 1e-100)
        {
            _power = 0;
        }
    }

    public void Reset()
    {
        _power = 0;
        _reduction = 0;
        _makeup = 0;
    }
}
