/*
 * Tracks the health of the main and AutoDJ PCM inputs and decides which one feeds the streams.
 * InputRouter measures peak and RMS levels for each incoming 16-bit buffer under one lock, then
 * hands copies of both health records to InputFailoverController. Its state machine switches to
 * AutoDJ only after main has stayed dead for the lost delay while AutoDJ is live. It switches back
 * only after main has stayed live for the return delay. An input counts as live only when it is
 * connected, its signal is above a small threshold and its data is at most 500 ms old.
 */
namespace CyvoRio;
/// <summary>
/// The setters are internal, so code outside the assembly sees only copies that InputRouter hands
/// out.
/// </summary>
public sealed class InputHealthSnapshot
{
    public string Name{get;init;}=string.Empty;
    public bool Connected{get;internal set;}
    public bool SignalPresent{get;internal set;}
    public DateTime? LastDataUtc{get;internal set;}
    public int BufferFill{get;internal set;}
    public long OverflowCount{get;internal set;}
    public long UnderflowCount{get;internal set;}
    public double Peak{get;internal set;}
    public double PeakLeft{get;internal set;}
    public double PeakRight{get;internal set;}
    public double Rms{get;internal set;}
}
public sealed class InputFailoverController
{
    /// <summary>
    /// The two delays are the thresholds; the two timestamps mark when the current wait for loss or
    /// return began.
    /// </summary>
    TimeSpan lostDelay,returnDelay;
    DateTime? mainLostAt,mainReturnedAt;
    /// <summary>
    /// These defaults of 3 s and 15 s match the InputSettings defaults.
    /// </summary>
    public InputFailoverController(TimeSpan? mainLostDelay=null,TimeSpan? mainReturnDelay=null){lostDelay=mainLostDelay??TimeSpan.FromSeconds(3);returnDelay=mainReturnDelay??TimeSpan.FromSeconds(15);State=FailoverState.UsingMain;}
    public void Configure(TimeSpan lost,TimeSpan returning){lostDelay=lost;returnDelay=returning;}
    public FailoverState State{get;private set;}
    public int FailoverCount{get;private set;}
    public int MainLossCount{get;private set;}
    public int MainReturnCount{get;private set;}
    public DateTime? LastFailoverUtc{get;private set;}
    public InputMode CurrentInput{get;private set;}
    /// <summary>
    /// Each call makes at most one state step. For example, if main goes silent at t=0, a call at
    /// t=0 enters MainLostWaiting, and a call at t=3 s with AutoDJ live switches to AutoDJ. If
    /// AutoDJ is not live, the state keeps waiting and the previous CurrentInput is returned.
    /// </summary>
    public InputMode Evaluate(InputHealthSnapshot main,InputHealthSnapshot autoDj,DateTime nowUtc)
    {
        var mainLive=IsLive(main,nowUtc);
        var autoLive=IsLive(autoDj,nowUtc);
        switch(State)
        {
            case FailoverState.UsingMain:
                // The loss is counted at once, even if main recovers before any failover happens.
                if(!mainLive){MainLossCount++;mainLostAt??=nowUtc;State=FailoverState.MainLostWaiting;}
                break;
            case FailoverState.MainLostWaiting:
                // If main recovers inside the lost delay, the pending switch is cancelled and
                // FailoverCount is not incremented.
                if(mainLive){mainLostAt=null;State=FailoverState.UsingMain;}
                else if(autoLive&&mainLostAt.HasValue&&nowUtc-mainLostAt.Value>=lostDelay)
                {State=FailoverState.UsingAutoDj;CurrentInput=InputMode.AutoDj;FailoverCount++;LastFailoverUtc=nowUtc;}
                break;
            case FailoverState.UsingAutoDj:
                if(mainLive){mainReturnedAt??=nowUtc;State=FailoverState.MainReturnWaiting;}
                break;
            case FailoverState.MainReturnWaiting:
                if(!mainLive){mainReturnedAt=null;State=FailoverState.UsingAutoDj;}
                else if(mainReturnedAt.HasValue&&nowUtc-mainReturnedAt.Value>=returnDelay)
                {State=FailoverState.ReturningToMain;CurrentInput=InputMode.Main;MainReturnCount++;mainReturnedAt=null;mainLostAt=null;State=FailoverState.UsingMain;}
                break;
        }
        return CurrentInput;
    }
    /// <summary>
    /// For example, data that is 600 ms old makes an input dead even while it is still connected.
    /// </summary>
    static bool IsLive(InputHealthSnapshot input,DateTime nowUtc)=>input.Connected&&input.SignalPresent&&input.LastDataUtc is{}&&nowUtc-input.LastDataUtc.Value<=TimeSpan.FromMilliseconds(500);
}
public sealed class InputRouter
{
    public InputFailoverController Failover{get;}
    readonly object gate=new();
    /// <summary>
    /// Both records are changed in place, and only while gate is held.
    /// </summary>
    readonly InputHealthSnapshot main=new(){Name="MAIN"},autoDj=new(){Name="AUTODJ"};
    public InputRouter(TimeSpan? mainLostDelay=null,TimeSpan? mainReturnDelay=null)=>Failover=new InputFailoverController(mainLostDelay,mainReturnDelay);
    /// <summary>
    /// A copy is returned so that callers never see a record while it is half updated.
    /// </summary>
    public InputHealthSnapshot Main{get{lock(gate)return Copy(main);}}
    public InputHealthSnapshot AutoDj{get{lock(gate)return Copy(autoDj);}}
    public void Configure(InputSettings settings){lock(gate)Failover.Configure(settings.MainLostDelay,settings.MainReturnDelay);}
    /// <summary>
    /// A disconnect also zeroes the meters, so stale levels are not shown.
    /// </summary>
    public void MarkConnection(InputMode mode,bool connected)
    {lock(gate){var i=mode==InputMode.AutoDj?autoDj:main;i.Connected=connected;if(!connected){i.SignalPresent=false;i.Peak=i.PeakLeft=i.PeakRight=i.Rms=0;}}}
    public void ObservePcm(InputMode mode,ReadOnlySpan<byte> pcm16,int sampleRate=44100,DateTime? now=null)
    {
        lock(gate)
        {
            var i=mode==InputMode.AutoDj?autoDj:main;
            double peak=0,squares=0;int samples=0;
            // Each 2-byte sample is read in machine byte order and scaled by 32768, so -32768
            // gives 1.0. A trailing odd byte is ignored.
            for(int at=0;at+1<pcm16.Length;at+=2){var v=Math.Abs(BitConverter.ToInt16(pcm16.Slice(at,2))/32768.0);peak=Math.Max(peak,v);squares+=v*v;samples++;}
            // The threshold sits between 26/32768 (about 0.00079, which counts as silence) and
            // 27/32768 (about 0.00082, which counts as signal).
            i.Connected=true;i.LastDataUtc=now??DateTime.UtcNow;i.Peak=peak;i.Rms=samples==0?0:Math.Sqrt(squares/samples);i.SignalPresent=peak>=.0008;
            // Each 4-byte frame is split into a left sample and a right sample; a partial trailing
            // frame is skipped.
            double left=0,right=0;for(int at=0;at+3<pcm16.Length;at+=4){left=Math.Max(left,Math.Abs(BitConverter.ToInt16(pcm16.Slice(at,2))/32768.0));right=Math.Max(right,Math.Abs(BitConverter.ToInt16(pcm16.Slice(at+2,2))/32768.0));}i.PeakLeft=left;i.PeakRight=right;
            // The buffer's own timestamp serves as now. The Main and AutoDj getters take gate
            // again, which the reentrant lock allows.
            Failover.Evaluate(Main,AutoDj,i.LastDataUtc.Value);
        }
    }
    /// <summary>
    /// Other requested modes bypass the state machine. Each AutoFailover request advances the
    /// timers, even when no new PCM has arrived.
    /// </summary>
    public InputMode Resolve(InputMode requested,DateTime? now=null)
    {if(requested!=InputMode.AutoFailover)return requested;lock(gate)return Failover.Evaluate(Main,AutoDj,now??DateTime.UtcNow);}
    /// <summary>
    /// SignalPresent is recomputed against the wall clock, so it reads false when the input is
    /// disconnected, has never sent data, or sent its last data 500 ms or more ago.
    /// </summary>
    static InputHealthSnapshot Copy(InputHealthSnapshot source)=>new()
    {Name=source.Name,Connected=source.Connected,SignalPresent=source.SignalPresent&&source.Connected&&DateTime.UtcNow-source.LastDataUtc<TimeSpan.FromMilliseconds(500),LastDataUtc=source.LastDataUtc,BufferFill=source.BufferFill,OverflowCount=source.OverflowCount,UnderflowCount=source.UnderflowCount,Peak=source.Peak,PeakLeft=source.PeakLeft,PeakRight=source.PeakRight,Rms=source.Rms};
}
