/*
 * Describes one outgoing stream: its endpoint, credentials, encoding, metadata options and input
 * mode, plus a display label and a clone. ServerTypes maps each server type to a display name, and
 * any value other than Icecast or ShoutcastV2 shows as SHOUTcast v1.
 */
namespace CyvoRio;
public sealed class StreamProfile
{
    public string Id{get;set;}=string.Empty;
    public string Name{get;set;}=string.Empty;
    public bool Enabled{get;set;}=true;
    public InputMode InputMode{get;set;}
    public StreamServerType ServerType{get;set;}
    public string Codec{get;set;}="mp3";
    public int BitrateKbps{get;set;}=128;
    public int SampleRate{get;set;}=44100;
    public int Channels{get;set;}=2;
    public string Host{get;set;}=string.Empty;
    public int Port{get;set;}
    public string Mount{get;set;}="/stream";
    public int StreamId{get;set;}=1;
    public string Username{get;set;}="source";
    public string Password{get;set;}=string.Empty;
    public string StationName{get;set;}="BrariTec Studio";
    public string Genre{get;set;}=string.Empty;
    public bool SendMetadata{get;set;}=true;
    public bool IsPublic{get;set;}=false;
    // Optional status/stats URL.
    public string StatsUrl { get; set; } = string.Empty;
    /// <summary>
    /// For example, Icecast with host h, port 8000 and mount /stream gives h:8000/stream; the other
    /// server types give h:8000 · SID 1.
    /// </summary>
    public string Endpoint=>ServerType==StreamServerType.Icecast?$"{Host}:{Port}{Mount}":$"{Host}:{Port} · SID {StreamId}";
    /// <summary>
    /// A shallow copy is enough here, since every property is a string or a value type.
    /// </summary>
    public StreamProfile Clone()=>(StreamProfile)MemberwiseClone();
}
public static class ServerTypes
{
    public static string DisplayName(StreamServerType type)=>type switch{StreamServerType.Icecast=>"Icecast",StreamServerType.ShoutcastV2=>"SHOUTcast v2",_=>"SHOUTcast v1"};
}
