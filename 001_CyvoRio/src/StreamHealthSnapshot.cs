/*
 * A mutable record of one stream's state at a moment: server endpoint, session status, codec and
 * format, retry timing, input failover, encoder counters and listener statistics.
 * StreamManager.Snapshot returns one of these per session through the session's Snapshot method,
 * which also receives the shared InputRouter. The type has no behaviour of its own, and every
 * property has a public setter.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyvoRio;

public sealed class StreamHealthSnapshot
{
    // ── Core fields ───────────────────────────────────────────────────────
    public string  Id               {get;set;}=string.Empty;
    public string  Name             {get;set;}=string.Empty;
    public bool    Enabled          {get;set;}
    public string  ServerType       {get;set;}=string.Empty;
    public string  ServerTypeDisplay{get;set;}=string.Empty;
    public string  Host             {get;set;}=string.Empty;
    public int     Port             {get;set;}
    public string  Mount            {get;set;}=string.Empty;
    /// <summary>
    /// The default SID of 1 matches the StreamProfile default.
    /// </summary>
    public int     StreamId         {get;set;}=1;
    public StreamSessionState State  {get;set;}
    /// <summary>
    /// A newly created instance reads as Offline until its fields are filled.
    /// </summary>
    public string  Status           {get;set;}="Offline";
    public string  StatusText       {get;set;}=string.Empty;
    public string  ServerResponse   {get;set;}=string.Empty;
    public string  Protocol         {get;set;}=string.Empty;
    /// <summary>
    /// These codec defaults match the mp3 default of StreamProfile.
    /// </summary>
    public string  Codec            {get;set;}="mp3";
    public string  CodecDisplay     {get;set;}="MP3";
    public string  CodecDetail      {get;set;}=string.Empty;
    public string  ContentType      {get;set;}=string.Empty;
    /// <summary>
    /// The format defaults of stereo at 44100 Hz match StreamProfile and InputSettings.
    /// </summary>
    public int     Channels         {get;set;}=2;
    public int     SampleRate       {get;set;}=44100;
    public DateTime? NextRetryUtc   {get;set;}
    public DateTime? LastAttemptUtc {get;set;}
    public string  LastError        {get;set;}=string.Empty;

    // ── Input / failover ──────────────────────────────────────────────────
    public InputMode      ConfiguredInputMode{get;set;}
    public InputMode      CurrentInputSource {get;set;}
    /// <summary>
    /// This uses the same FailoverState type that InputFailoverController exposes.
    /// </summary>
    public FailoverState  FailoverState      {get;set;}
    public int            FailoverCount      {get;set;}
    public DateTime?      LastFailoverUtc    {get;set;}
    public bool           MainHealthy        {get;set;}
    public bool           AutoDjHealthy      {get;set;}

    // ── Encoder health ────────────────────────────────────────────────────
    public string  MetadataStatus   {get;set;}=string.Empty;
    public int     BitrateKbps      {get;set;}
    public int     BufferFill       {get;set;}
    public long    BytesSent        {get;set;}
    public long    BytesEncoded     {get;set;}
    public long    OverflowCount    {get;set;}
    public long    SilenceFillMs    {get;set;}
    public int     ReconnectCount   {get;set;}
    public DateTime? ConnectedSinceUtc{get;set;}
    public bool    SendMetadata     {get;set;}

    // ── Listener tracking ─────────────────────────────────────────────────
    public int?    Listeners           {get;set;}
    public string  ListenerStatus      {get;set;}=string.Empty;
    public DateTime? ListenersUpdatedUtc{get;set;}
    /// <summary>
    /// This mirrors StreamProfile.StatsUrl, which validation requires to be empty or an absolute
    /// http or https address.
    /// </summary>
    public string  StatsUrl            {get;set;}=string.Empty;
}
