/*
 * Binds the multiband compressor settings of an AudioProcessorChain to WPF and supplies a rotary
 * knob control for editing them. The chain holds an immutable State record; every setter here
 * reads the current State, rebuilds it with `with`, and assigns the whole record back, using
 * MultibandState.Default whenever Multiband is null. Nothing is pushed from the chain:
 * MultibandViewModel.Refresh must be called to poll it, cascading to the crossover and band models
 * and pulling meter readings, and each level raises PropertyChanged only for values that differ
 * from what it last reported. ProcessorKnob is a self-drawn RangeBase that turns drag, wheel and
 * key input into snapped, clamped values.
 */
using System;
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace BrariTecRadioStudio.UI
{
/// <summary>
/// One numeric setting, reached through a getter and setter pair over MultibandState, so the same
/// class serves crossovers and per-band controls alike.
/// </summary>
public sealed class MultibandParameter:INotifyPropertyChanged {
    private readonly AudioProcessorChain _chain;
    private readonly Func<MultibandState,double> _get;
    private readonly Func<MultibandState,double,MultibandState> _set;
    public string Name{get;}
    public string Unit{get;}
    public double Minimum{get;}
    public double Maximum{get;}
    public double Step{get;}
    public MultibandParameter(AudioProcessorChain chain,string name,string unit,double min,double max,double step,Func<MultibandState,double> get,Func<MultibandState,double,MultibandState> set) {
        // Name is translated once here; Unit stays untranslated because Display switches on its
        // exact text.
        _chain=chain;Name=LanguageManager.T(name);Unit=unit;Minimum=min;Maximum=max;Step=step;_get=get;_set=set;
    }
    public double Value {
        get=>_get(_chain.State.Multiband??MultibandState.Default);
        // Rebuilds State from the current snapshot and assigns it back, then refreshes so bound
        // views are notified right away.
        set {
            var s=_chain.State;
            _chain.State=s with{Multiband=_set(s.Multiband??MultibandState.Default,value)};
            Refresh();
        }
    }
    /// <summary>
    /// Formats by unit: ratio 4 gives "4.0:1", dB 3 gives "+3.0 dB" and -1.5 gives "-1.5 dB",
    /// anything else rounds to whole units, e.g. 120 with ms gives "120 ms".
    /// </summary>
    public string Display=>Unit=="ratio"?$"{Value:0.0}:1":Unit=="dB"?$"{Value:+0.0;-0.0;0.0} dB":$"{Value:0} {Unit}";
    /// <summary>
    /// Starts as NaN, which equals no value, so the first Refresh always raises both notifications.
    /// </summary>
    private double _last=double.NaN;
    public void Refresh() { if(_last==Value)return;_last=Value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Value)));PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Display)));}
    public event PropertyChangedEventHandler? PropertyChanged;
}
public sealed class MultibandBandViewModel:INotifyPropertyChanged {
    private readonly AudioProcessorChain _chain;
    private readonly int _index;
    private bool? _lastEnabled;
    public string Name{get;}
    public MultibandBandViewModel(AudioProcessorChain chain,int index,string name) {
        _chain=chain;_index=index;Name=LanguageManager.T(name);
        // Ranges per band: threshold -60–0 dB, ratio 1–10, attack 1–500 ms, release 20–3000 ms,
        // makeup ±12 dB.
        Parameters=new[]{
            P("THRESHOLD","dB",-60,0,.1,b=>b.ThresholdDb,(b,v)=>b with{ThresholdDb=v}),
            P("RATIO","ratio",1,10,.1,b=>b.Ratio,(b,v)=>b with{Ratio=v}),
            P("ATTACK","ms",1,500,1,b=>b.AttackMs,(b,v)=>b with{AttackMs=v}),
            P("RELEASE","ms",20,3000,10,b=>b.ReleaseMs,(b,v)=>b with{ReleaseMs=v}),
            P("MAKEUP","dB",-12,12,.1,b=>b.MakeupGainDb,(b,v)=>b with{MakeupGainDb=v})
        };
    }
    public bool Enabled {
        get=>(_chain.State.Multiband??MultibandState.Default).Band(_index).Enabled;
        // Replaces only this band through WithBand, keeping the other bands and the crossovers as
        // they were.
        set {var s=_chain.State;var m=s.Multiband??MultibandState.Default;_chain.State=s with{Multiband=m.WithBand(_index,m.Band(_index) with{Enabled=value})};Refresh();}
    }
    public MultibandParameter[] Parameters{get;}
    private string _gainReductionText=LanguageManager.T("GR — bypass");
    /// <summary>
    /// Global bypass or a disabled band forces the bypass text whatever the last meter reading was.
    /// </summary>
    public string GainReduction=>_chain.State.GlobalBypass||!Enabled?LanguageManager.T("GR — bypass"):_gainReductionText;
    /// <summary>
    /// Lifts a band-level getter and setter to the MultibandState level through Band and WithBand
    /// on this index, so MultibandParameter never deals with band indices.
    /// </summary>
    private MultibandParameter P(string label,string unit,double min,double max,double step,Func<CompressorBandState,double> get,Func<CompressorBandState,double,CompressorBandState> set)=>new(_chain,label,unit,min,max,step,m=>get(m.Band(_index)),(m,v)=>m.WithBand(_index,set(m.Band(_index),v)));
    /// <summary>
    /// _lastEnabled starts null, so the first call always raises Enabled.
    /// </summary>
    public void Refresh(){if(_lastEnabled!=Enabled){_lastEnabled=Enabled;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Enabled)));}foreach(var p in Parameters)p.Refresh();}
    /// <summary>
    /// Only a change in the formatted text raises GainReduction, e.g. 4.27 dB becomes "GR  4.3 dB",
    /// so repeated polls at a steady level do not churn bindings.
    /// </summary>
    public void SetMeter(double reduction,bool processing){var s=processing?$"GR  {reduction:0.0} dB":LanguageManager.T("GR — bypass");if(_gainReductionText==s)return;_gainReductionText=s;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(GainReduction)));}
    public event PropertyChangedEventHandler? PropertyChanged;
}
public sealed class MultibandViewModel:INotifyPropertyChanged {
    private readonly AudioProcessorChain _chain;
    /// <summary>
    /// Band indices 0, 1 and 2 are passed straight to Band and WithBand; crossovers span 60–500 Hz
    /// in 1 Hz steps and 1000–10000 Hz in 10 Hz steps.
    /// </summary>
    public MultibandViewModel(AudioProcessorChain chain){_chain=chain;Bands=new[]{new MultibandBandViewModel(chain,0,"LOW"),new MultibandBandViewModel(chain,1,"MID"),new MultibandBandViewModel(chain,2,"HIGH")};
        Crossovers=new[]{new MultibandParameter(chain,"LOW / MID","Hz",60,500,1,m=>m.LowMidHz,(m,v)=>m with{LowMidHz=v}),new MultibandParameter(chain,"MID / HIGH","Hz",1000,10000,10,m=>m.MidHighHz,(m,v)=>m with{MidHighHz=v})};}
    public MultibandBandViewModel[] Bands{get;}
    public MultibandParameter[] Crossovers{get;}
    public bool Enabled{get=>(_chain.State.Multiband??MultibandState.Default).Enabled;set{var s=_chain.State;_chain.State=s with{Multiband=(s.Multiband??MultibandState.Default) with{Enabled=value}};Refresh();}}
    private string _status=LanguageManager.T("Linked stereo · RMS");
    public string Status=>_status;
    private bool? _lastEnabled;
    public void Refresh(){if(_lastEnabled!=Enabled){_lastEnabled=Enabled;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Enabled)));}
        foreach(var p in Crossovers)p.Refresh();
        foreach(var b in Bands)b.Refresh();
        // When no meter reading is available, the band texts and status keep their previous
        // values.
        if(!_chain.Multiband.TryGetMeters(out var m))return;
        Bands[0].SetMeter(m.LowReductionDb,m.Processing);
        Bands[1].SetMeter(m.MidReductionDb,m.Processing);
        Bands[2].SetMeter(m.HighReductionDb,m.Processing);
        var status=m.Transitioning?LanguageManager.T("Transitioning · 50 ms fade"):LanguageManager.T("Linked stereo · RMS");
        if(status!=_status){_status=status;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Status)));}
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
/// <summary>Industrial scalar rotary control with exact RangeBase behavior.</summary>
public sealed class ProcessorKnob:RangeBase {
    /// <summary>
    /// Frozen brushes can be shared by every knob instance as statics.
    /// </summary>
    private static readonly Brush Shadow=Frozen("#070C14"),Body=Frozen("#1D2B40"),Face=Frozen("#0D1624"),Rim=Frozen("#8494AA"),Highlight=Frozen("#E8EEF7"),Accent=Frozen("#6FB1FF");
    private Point _origin;
    private double _originValue;
    private static Brush Frozen(string color){var b=(SolidColorBrush)new BrushConverter().ConvertFromString(color)!;b.Freeze();return b;}
    /// <summary>
    /// Fixed 68×68 size with a vertical-resize cursor to hint that dragging up or down changes the
    /// value.
    /// </summary>
    public ProcessorKnob(){Focusable=true;Cursor=Cursors.SizeNS;Width=68;Height=68;}
    protected override void OnValueChanged(double oldValue,double newValue){base.OnValueChanged(oldValue,newValue);InvalidateVisual();}
    protected override void OnRender(DrawingContext dc){
        // Radius is half the smaller side less 6 and never below 1, so a 68×68 knob gets 28.
        double r=Math.Max(1,Math.Min(ActualWidth,ActualHeight)/2-6);var c=new Point(ActualWidth/2,ActualHeight/2);
        dc.DrawEllipse(Shadow,null,new Point(c.X+1.5,c.Y+2),r+2,r+2);dc.DrawEllipse(Body,new Pen(IsKeyboardFocused?Accent:Rim,IsKeyboardFocused?2:1.5),c,r,r);
        dc.DrawEllipse(Face,new Pen(Frozen("#3A4A60"),1),c,r-5,r-5);
        dc.DrawEllipse(null,new Pen(Frozen("#C5D0E0"),1),new Point(c.X-1,c.Y-1),r-8,r-8);
        // Maps the value onto a 270° sweep starting at -225°; with y pointing down, 0 is lower
        // left, 0.5 is straight up and 1 is lower right, and an empty or inverted range pins it at
        // the start.
        double normalized=Maximum<=Minimum?0:(Value-Minimum)/(Maximum-Minimum),angle=(-225+normalized*270)*Math.PI/180;
        // End ticks at -225° and 45° mark the two limits of that sweep.
        double a0=(-90-135)*Math.PI/180;dc.DrawLine(new Pen(Frozen("#5A6A80"),1),new Point(c.X+Math.Cos(a0)*(r+1),c.Y+Math.Sin(a0)*(r+1)),new Point(c.X+Math.Cos(a0)*(r-3),c.Y+Math.Sin(a0)*(r-3)));
        a0=(-90+135)*Math.PI/180;dc.DrawLine(new Pen(Frozen("#5A6A80"),1),new Point(c.X+Math.Cos(a0)*(r+1),c.Y+Math.Sin(a0)*(r+1)),new Point(c.X+Math.Cos(a0)*(r-3),c.Y+Math.Sin(a0)*(r-3)));
        // The pointer runs from 35 % to 85 % of the radius, in the accent colour only while
        // enabled.
        dc.DrawLine(new Pen(IsEnabled?Accent:Rim,3),new Point(c.X+Math.Cos(angle)*r*.35,c.Y+Math.Sin(angle)*r*.35),new Point(c.X+Math.Cos(angle)*r*.85,c.Y+Math.Sin(angle)*r*.85));
        dc.DrawEllipse(Highlight,null,c,2.3,2.3);
    }
    /// <summary>
    /// Snaps to multiples of SmallChange counted from zero, then clamps, so with step 0.1 a value
    /// of 3.27 becomes 3.3; SetCurrentValue keeps any binding on Value in place.
    /// </summary>
    private void Change(double value)=>SetCurrentValue(ValueProperty,Math.Clamp(SmallChange>0?Math.Round(value/SmallChange)*SmallChange:value,Minimum,Maximum));
    /// <summary>
    /// Stores the press point and starting value, and captures the mouse so movement outside the
    /// control still arrives.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e){base.OnMouseLeftButtonDown(e);Focus();_origin=e.GetPosition(this);_originValue=Value;CaptureMouse();e.Handled=true;}
    /// <summary>
    /// Measured from the press point rather than step by step: 160 pixels upward covers the full
    /// range and Shift divides that by ten, so on -60–0 dB 16 pixels adds 6 dB, or 0.6 dB with
    /// Shift.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!IsMouseCaptured)return;double fine=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?.1:1;Change(_originValue+(_origin.Y-e.GetPosition(this).Y)*(Maximum-Minimum)/160*fine);}
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e){ReleaseMouseCapture();e.Handled=true;base.OnMouseLeftButtonUp(e);}
    /// <summary>
    /// Each wheel event moves one SmallChange, whatever the size of its delta.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e){Change(Value+Math.Sign(e.Delta)*SmallChange);e.Handled=true;}
    /// <summary>
    /// Keys not listed go to the base handler and are left unhandled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e){switch(e.Key){case Key.Right or Key.Up:Change(Value+SmallChange);break;case Key.Left or Key.Down:Change(Value-SmallChange);break;case Key.PageUp:Change(Value+LargeChange);break;case Key.PageDown:Change(Value-LargeChange);break;case Key.Home:Change(Minimum);break;case Key.End:Change(Maximum);break;default:base.OnKeyDown(e);return;}e.Handled=true;}
    /// <summary>
    /// Redraws so the rim switches between the focus accent and the normal rim pen.
    /// </summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e){base.OnGotKeyboardFocus(e);InvalidateVisual();}
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e){base.OnLostKeyboardFocus(e);InvalidateVisual();}
}
}
