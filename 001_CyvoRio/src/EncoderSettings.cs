/*
 * Loads and saves encoder configuration as indented JSON in a per-user file. The folder comes from
 * the OAS_ENCODER_CONFIG_DIR environment variable, or else a subfolder of the roaming application
 * data folder. InputSettings holds the input pipe names, failover delays, reconnect limits and PCM
 * format used by the input and stream code.
 */
namespace CyvoRio;
public sealed class EncoderSettings
{
    public InputSettings Input{get;set;}=new();
    public List<StreamProfile> Streams{get;set;}=new();
    /// <summary>Kept beside the encoder logs: OAS_ENCODER_CONFIG_DIR, else %AppData%\BrariTecStudio.</summary>
    static string FilePath=>Path.Combine(Environment.GetEnvironmentVariable("OAS_ENCODER_CONFIG_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"BrariTecStudio"),"encoder-settings.json");
    /// <summary>
    /// A missing file or a JSON body of literal null yields a fresh default instance; malformed
    /// JSON makes the deserializer throw rather than fall back.
    /// </summary>
    public static EncoderSettings Load()=>File.Exists(FilePath)?System.Text.Json.JsonSerializer.Deserialize<EncoderSettings>(File.ReadAllText(FilePath))??new():new();
    /// <summary>
    /// The directory is created first so that the first save on a new machine succeeds; each save
    /// rewrites the whole file.
    /// </summary>
    public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath,System.Text.Json.JsonSerializer.Serialize(this,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));}
}
public sealed class InputSettings
{
    /// <summary>
    /// These bounds drive EffectiveReconnectSeconds: a stored 1 becomes 2, 600 becomes 300, and 0
    /// or a negative value gives 5.
    /// </summary>
    public const int DefaultReconnectSeconds=5;
    public const int MinReconnectSeconds=2;
    public const int MaxReconnectSeconds=300;
    /// <summary>Auto-connect enabled streams when the application starts. Default off.</summary>
    public bool AutoStartEnabledStreams{get;set;}=false;
    /// <summary>Streaming-server reconnect interval in seconds. Zero or less uses the default of 5 s.</summary>
    public int ReconnectIntervalSeconds{get;set;}
    /// <summary>Clamped effective reconnect interval.</summary>
    public int EffectiveReconnectSeconds=>ReconnectIntervalSeconds>0?Math.Clamp(ReconnectIntervalSeconds,MinReconnectSeconds,MaxReconnectSeconds):DefaultReconnectSeconds;
    public bool AutoReconnect{get;set;}=true;
    public int ReconnectInitialSeconds{get;set;}=1;
    public int ReconnectMaxSeconds{get;set;}=30;
    public string MainPipe{get;set;}="BrariTecStudio.Main";
    public string AutoDjPipe{get;set;}="BrariTecStudio.AutoDJ";
    /// <summary>
    /// StreamManager passes these two delays to InputRouter at construction, and
    /// InputRouter.Configure can change them later on the failover controller.
    /// </summary>
    public TimeSpan MainLostDelay{get;set;}=TimeSpan.FromSeconds(3);
    public TimeSpan MainReturnDelay{get;set;}=TimeSpan.FromSeconds(15);
    public int SwitchFadeMs{get;set;}=100;
    /// <summary>
    /// The format fields describe interleaved PCM; InputRouter.ObservePcm reads buffers as 16-bit
    /// samples, with left and right alternating for stereo.
    /// </summary>
    public int SampleRate{get;set;}=44100;
    public int Channels{get;set;}=2;
    public int BitsPerSample{get;set;}=16;
}
