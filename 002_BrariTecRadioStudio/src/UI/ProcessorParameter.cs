/*
 * Presents each of seven audio processor settings as a bindable slider value. Value reads or
 * writes one field of the chain's live State, chosen by the numeric id, and a write replaces State
 * with a modified copy. Refresh raises change notifications for Value and Display only when the
 * value differs from the last one reported, so callers can invoke it repeatedly.
 * ProcessorParameterId names the ids in switch order.
 */
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using System.ComponentModel;

namespace BrariTecRadioStudio.UI;

/// <summary>A slider bound to one engine parameter, reading/writing the live ProcessorState.</summary>
public sealed class ProcessorParameter : INotifyPropertyChanged
{
    private readonly AudioProcessorChain _chain;
    private readonly int _id;
    /// <summary>
    /// Starting at NaN makes the first Refresh always notify, because NaN compares unequal to every
    /// value.
    /// </summary>
    private double _last = double.NaN;

    public ProcessorParameter(AudioProcessorChain chain, int id, string name, string unit, double min, double max, double step)
    {
        _chain = chain; _id = id; Name = LanguageManager.T(name);
        Unit = unit; Minimum = min; Maximum = max; Step = step;
    }

    public string Name { get; }
    public string Unit { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }

    public double Value
    {
        get
        {
            var st = _chain.State;
            // Any id outside 0–5, including 6, maps to the gate level.
            return _id switch
            {
                0 => st.InputGainDb,
                1 => st.TargetLevelDb,
                2 => st.MaxGainDb,
                3 => st.MaxAttenuationDb,
                4 => st.AttackMs,
                5 => st.ReleaseMs,
                _ => st.GateLevelDb
            };
        }
        set
        {
            var st = _chain.State;
            // The `with` copy leaves every other field of the state unchanged.
            _chain.State = _id switch
            {
                0 => st with { InputGainDb = value },
                1 => st with { TargetLevelDb = value },
                2 => st with { MaxGainDb = value },
                3 => st with { MaxAttenuationDb = value },
                4 => st with { AttackMs = value },
                5 => st with { ReleaseMs = value },
                _ => st with { GateLevelDb = value }
            };
            Refresh();
        }
    }

    /// <summary>
    /// For example, 3 shows "+3.0 dB", -2.5 shows "-2.5 dB", and 0 shows "0.0 dB"; millisecond
    /// values are rounded to whole numbers.
    /// </summary>
    public string Display => Unit == "ms" ? $"{Value:0} ms" : $"{Value:+0.0;-0.0;0.0} dB";

    public void Refresh()
    {
        if (_last == Value) return;
        _last = Value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Ids of the ProcessorParameter sliders, in the order of its Value switch.</summary>
public static class ProcessorParameterId
{
    public const int InputGain = 0, AgcTarget = 1, AgcMaxGain = 2, AgcMaxAttenuation = 3, AgcAttack = 4, AgcRelease = 5, AgcGate = 6;
}
