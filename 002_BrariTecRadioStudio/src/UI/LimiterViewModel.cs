/*
 * Connects the limiter settings and meters in an AudioProcessorChain to a UI through
 * property-change events. Each LimiterParameter reads one numeric field of the chain's limiter
 * state and writes it back by swapping in a modified copy, using LimiterState.Default when the
 * state holds none. LimiterViewModel owns the ceiling and release parameters plus the enabled
 * flag. Its Refresh raises events only for values that changed since the last call, and it polls
 * the limiter's meters to rebuild the gain-reduction and status text.
 */
using System;
using System.ComponentModel;
using BrariTecRadioStudio.AudioEngine.Processing.Core;

namespace BrariTecRadioStudio.UI;

public sealed class LimiterParameter : INotifyPropertyChanged
{
    private readonly AudioProcessorChain _chain;
    private readonly Func<LimiterState,double> _get;
    private readonly Func<LimiterState,double,LimiterState> _set;
    /// <summary>
    /// NaN never equals any value, so the first Refresh always raises both events.
    /// </summary>
    private double _last = double.NaN;
    public string Name {get;} public string Unit {get;} public double Minimum {get;} public double Maximum {get;} public double Step {get;}
    public LimiterParameter(AudioProcessorChain c,string n,string u,double min,double max,double step,Func<LimiterState,double> g,Func<LimiterState,double,LimiterState> s)
    {_chain=c;Name=LanguageManager.T(n);Unit=u;Minimum=min;Maximum=max;Step=step;_get=g;_set=s;}
    /// <summary>
    /// The setter replaces the whole chain state with a copy that carries the new limiter record,
    /// then refreshes so bound views update.
    /// </summary>
    public double Value{get=>_get(_chain.State.Limiter??LimiterState.Default);set{var st=_chain.State;_chain.State=st with{Limiter=_set(st.Limiter??LimiterState.Default,value)};Refresh();}}
    /// <summary>
    /// Milliseconds show as whole numbers; other values show as signed decibels, so -0.3 becomes
    /// "-0.3 dB" and 0 becomes "0.0 dB".
    /// </summary>
    public string Display=>Unit=="ms"?$"{Value:0} ms":$"{Value:+0.0;-0.0;0.0} dB";
    public void Refresh(){if(_last==Value)return;_last=Value;PropertyChanged?.Invoke(this,new(nameof(Value)));PropertyChanged?.Invoke(this,new(nameof(Display)));}
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class LimiterViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// _last starts null, so the first Refresh always reports Enabled.
    /// </summary>
    private readonly AudioProcessorChain _chain; private bool? _last; private string _gr=LanguageManager.T("GR — bypass"), _status=LanguageManager.T("Sample Peak Limiter");
    public bool Enabled{get=>(_chain.State.Limiter??LimiterState.Default).Enabled;set{var s=_chain.State;_chain.State=s with{Limiter=(s.Limiter??LimiterState.Default) with{Enabled=value}};Refresh();}}
    public LimiterParameter Ceiling{get;} public LimiterParameter Release{get;}
    public string GainReduction=>_gr; public string Status=>_status;
    /// <summary>
    /// Ceiling ranges from -6 to 0 dB in steps of 0.1, and release from 20 to 1000 ms in steps of
    /// 10.
    /// </summary>
    public LimiterViewModel(AudioProcessorChain c){_chain=c;Ceiling=new LimiterParameter(c,"CEILING","dB",-6,0,.1,e=>e.CeilingDb,(e,v)=>e with{CeilingDb=v});Release=new LimiterParameter(c,"RELEASE","ms",20,1000,10,e=>e.ReleaseMs,(e,v)=>e with{ReleaseMs=v});}
    /// <summary>
    /// When no meters are available, Refresh returns early and leaves the gain-reduction and status
    /// text as they were. The recovering status appears only while the limiter is both processing
    /// and transitioning.
    /// </summary>
    public void Refresh()
    {if(_last!=Enabled){_last=Enabled;PropertyChanged?.Invoke(this,new(nameof(Enabled)));}Ceiling.Refresh();Release.Refresh();if(!_chain.Limiter.TryGetMeters(out var m))return;var g=m.Processing?$"GR  {m.GainReductionDb:0.0} dB · gain {m.GainLinear:0.000}":LanguageManager.T("GR — bypass");if(g!=_gr){_gr=g;PropertyChanged?.Invoke(this,new(nameof(GainReduction)));}var s=m.Processing&&m.Transitioning?LanguageManager.T("Sample Peak Limiter · recovering"):LanguageManager.T("Sample Peak Limiter");if(s!=_status){_status=s;PropertyChanged?.Invoke(this,new(nameof(Status)));}}
    public event PropertyChangedEventHandler? PropertyChanged;
}
