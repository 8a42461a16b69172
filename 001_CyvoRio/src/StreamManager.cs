/*
 * Builds one StreamSession per enabled stream profile, starts and stops those sessions, and fans
 * incoming PCM out to them. Each buffer first updates the input router's health. Main audio also
 * goes to the WAV recorder. The buffer then reaches only the sessions whose input, either fixed or
 * chosen by failover, matches the buffer's source. Profile edits replace sessions one at a time
 * under a semaphore. The static validators return a message, or an empty string on success.
 */
using System.Collections.Concurrent;
namespace CyvoRio;
public sealed class StreamManager:IAsyncDisposable
{
    readonly ConcurrentDictionary<string,StreamSession> sessions;
    readonly InputSettings settings;readonly IStreamingServerConnection connection;
    public InputRouter Inputs{get;}
    readonly object inputGate=new();
    readonly SemaphoreSlim profileGate=new(1,1);
    public WavRecorder Recorder{get;}=new();
    /// <summary>
    /// Disabled profiles are dropped. Of several IDs that differ only by case, the first is kept,
    /// while the dictionary itself compares keys case-sensitively. A profile that fails validation
    /// still gets a session, which carries its error so that StartAllAsync skips it.
    /// </summary>
    public StreamManager(IEnumerable<StreamProfile> profiles,IStreamingServerConnection? connection=null,InputSettings? inputSettings=null){var valid=profiles.Where(p=>p.Enabled).GroupBy(p=>p.Id,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToList();var input=inputSettings??new();settings=input;this.connection=connection??new StreamingServerConnectionFactory();Inputs=new(input.MainLostDelay,input.MainReturnDelay);sessions=new(valid.ToDictionary(p=>p.Id,p=>new StreamSession(p,this.connection,input,ValidationError(p))));}
    public IReadOnlyCollection<string> StreamIds=>sessions.Keys.ToArray();
    public Task StartAllAsync(CancellationToken token=default)=>Task.WhenAll(sessions.Values.Where(s=>s.Enabled && !s.HasConfigError).Select(s=>s.StartAsync(token)));
    public Task StopAllAsync()=>Task.WhenAll(sessions.Values.Select(s=>s.StopAsync()));
    public Task StartAsync(string id,CancellationToken token=default)=>Get(id).StartAsync(token);
    public Task StopAsync(string id)=>Get(id).StopAsync();
    public bool Contains(string id)=>sessions.ContainsKey(id);
    public bool IsActive(string id)=>sessions.TryGetValue(id,out var s)&&s.IsRunning;
    /// <summary>
    /// An unknown ID or a disabled profile throws, with a Serbian message.
    /// </summary>
    StreamSession Get(string id){if(!sessions.TryGetValue(id,out var s))throw new InvalidOperationException("Stream profil ne postoji ili je isključen");return s;}
    /// <summary>
    /// The old session is stopped and removed before validation runs. A disabled or invalid update
    /// therefore leaves no session for that ID, and an invalid update also throws. A memberwise
    /// clone is stored, so later edits to the caller's object do not reach the session.
    /// </summary>
    public async Task UpdateProfileAsync(StreamProfile profile){if(string.IsNullOrWhiteSpace(profile.Id))throw new InvalidOperationException("Stream ID is required");await profileGate.WaitAsync().ConfigureAwait(false);try{if(sessions.TryGetValue(profile.Id,out var old)){await old.StopAsync().ConfigureAwait(false);sessions.TryRemove(profile.Id,out _);}if(!profile.Enabled)return;var error=ValidationError(profile);if(error.Length>0)throw new InvalidOperationException(error);sessions[profile.Id]=new StreamSession(profile.Clone(),connection,settings,string.Empty);}finally{profileGate.Release();}}
    public void PublishPcm(ReadOnlySpan<byte> pcm)=>PublishInput(InputMode.Main,pcm);
    /// <summary>
    /// For example, while failed over to AutoDJ, an AutoDJ buffer reaches the AutoFailover sessions
    /// and the sessions fixed to AutoDJ, but not those fixed to Main. The recorder gets Main audio
    /// whichever input is selected.
    /// </summary>
    public void PublishInput(InputMode input,ReadOnlySpan<byte> pcm){lock(inputGate){Inputs.ObservePcm(input,pcm);if(input==InputMode.Main)Recorder.Enqueue(pcm);var selected=Inputs.Resolve(InputMode.AutoFailover);foreach(var s in sessions.Values){var requested=s.InputMode==InputMode.AutoFailover?selected:s.InputMode;if(requested==input)s.Enqueue(pcm,input);}}}
    public IReadOnlyList<StreamHealthSnapshot> Snapshot()=>sessions.Values.Select(s=>s.Snapshot(Inputs)).ToArray();
    /// <summary>
    /// The sessions are stopped before the recorder.
    /// </summary>
    public async ValueTask DisposeAsync(){await StopAllAsync().ConfigureAwait(false);await Recorder.StopAsync().ConfigureAwait(false);}
    public Task SendMetadataAsync(string song,CancellationToken token)=>Task.WhenAll(sessions.Values.Select(s=>s.SendMetadataAsync(song,token)));
    /// <summary>
    /// Endpoint checks run first, and an exception from the encoder check is turned into its
    /// message.
    /// </summary>
    public static string ValidationError(StreamProfile p){
        var endpoint=EndpointError(p);
        if(endpoint.Length>0)return endpoint;
        try{AudioEncoderFactory.Validate(p);}catch(Exception ex){return ex.Message;}
        return string.Empty;
    }
    /// <summary>
    /// Hard validation of streaming server endpoint fields. Returns empty string on success.
    /// </summary>
    public static string EndpointError(StreamProfile p)
    {
        // Checks run in order, and the first failure is returned.
        if(string.IsNullOrWhiteSpace(p.Id))return "Stream ID nije podešen";
        if(string.IsNullOrWhiteSpace(p.Host))return "Host nije podešen";
        if(!EndpointRules.IsPlainHost(p.Host))return "Host mora biti samo ime servera ili IP adresa (bez http://, porta i putanje)";
        if(p.Port is<1 or>65535)return "Port nije ispravan (1–65535)";
        // Icecast needs a mount that starts with a slash; the other server types need a SID from 1
        // to 999 instead.
        if(p.ServerType==StreamServerType.Icecast && (string.IsNullOrWhiteSpace(p.Mount)||!p.Mount.StartsWith('/')))return "Icecast mountpoint mora početi sa / (npr. /stream)";
        if(p.ServerType!=StreamServerType.Icecast && p.StreamId is<1 or>999)return "SID mora biti između 1 i 999";
        // StatsUrl is optional, but if it is set it must parse, after trimming, as an absolute
        // http or https URI.
        if(!string.IsNullOrWhiteSpace(p.StatsUrl) &&!(Uri.TryCreate(p.StatsUrl.Trim(),UriKind.Absolute,out var statsUri)&&(statsUri.Scheme=="http"||statsUri.Scheme=="https")))return "Status URL mora biti http:// ili https:// adresa";
        if(string.IsNullOrWhiteSpace(p.Password))return "Lozinka nije podešena";
        // prevent header/URL injection from operator-supplied fields
        if(new[]{p.Host,p.Mount,p.Username,p.Password,p.StationName,p.Genre}.Any(v=>(v??string.Empty).IndexOfAny(new[]{'\r','\n'})>=0))return "Novi red nije dozvoljen u podacima servera";
        return string.Empty;
    }
    /// <summary>
    /// Duplicate IDs are found case-insensitively, and each profile error is prefixed with the
    /// profile's ID.
    /// </summary>
    public static void ValidateProfiles(IReadOnlyList<StreamProfile> profiles){if(profiles.Count==0)throw new InvalidOperationException("At least one stream profile is required");if(profiles.Select(p=>p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=profiles.Count)throw new InvalidOperationException("Duplicate stream IDs");foreach(var p in profiles){var err=ValidationError(p);if(err.Length>0)throw new InvalidOperationException(p.Id+": "+err);}}
}
/// <summary>
/// Endpoint normalization/validation. The UI "Host" field must contain only a hostname
/// or IP address.
/// </summary>
public static class EndpointRules
{
    /// <summary>
    /// For example, a host with a scheme prefix, port 8000 and path /live, such as
    /// myhost:8000/live, reduces to myhost.
    /// </summary>
    public static string NormalizeHost(string? host)
    {
        var h=(host??string.Empty).Trim();
        var scheme=h.IndexOf("://",StringComparison.Ordinal);
        if(scheme>=0)h=h[(scheme+3)..];
        var path=h.IndexOf('/');
        if(path>=0)h=h[..path];
        // strip a possible ':port' suffix (single colon only, not an IPv6 literal)
        if(h.Count(c=>c==':')==1)h=h[..h.IndexOf(':')];
        return h.Trim();
    }
    /// <summary>
    /// A single colon is rejected as a port, while zero colons or two or more colons are accepted.
    /// </summary>
    public static bool IsPlainHost(string host)
        =>host.Length>0
          &&host.IndexOfAny(new[]{'/',' ','\\','?','#','@'})<0
          &&!host.Contains("://")
          &&host.Count(c=>c==':') is 0 or >=2; // no port; IPv6 literals allowed
}
