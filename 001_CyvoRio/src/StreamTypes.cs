namespace CyvoRio;

/// <summary>Which Studio input a stream plays. Main is the default before any failover.</summary>
public enum InputMode { Main = 0, AutoDj, AutoFailover }

/// <summary>Icecast is the default server type; the Studio compares the names as text.</summary>
public enum StreamServerType { Icecast = 0, Shoutcast, ShoutcastV2 }

public enum FailoverState { UsingMain, MainLostWaiting, UsingAutoDj, MainReturnWaiting, ReturningToMain }

/// <summary>State of the single-stream worker, printed as STATE|name.</summary>
public enum EncoderState { Stopped, Connecting, Connected, Reconnecting, Faulted }

/// <summary>State of one stream session; the Studio reads the numbers.</summary>
public enum StreamSessionState { Stopped = 0, Connecting = 1, Connected = 2, Reconnecting = 3, Faulted = 4 }

/// <summary>Operator-facing stream status; the snapshot carries the name.</summary>
public enum StreamStatus
{
    Offline, Connecting, Authenticating, Online, ConnectionLost, Reconnecting,
    AuthFailed, ServerUnavailable, ConnectionRejected, UnsupportedFormat, Error
}

/// <summary>Why a server connection or login failed.</summary>
public enum StreamFailure
{
    Dns, Timeout, PortRefused, Network, Disconnected, WrongServerType, AuthFailed,
    SourceInUse, MountInvalid, SidInvalid, FormatRejected, ServerFull, ProtocolError
}

public enum CompatibilityStatus { Unvalidated, Supported, Unsupported }

/// <summary>One streaming server protocol: connects and logs in a source.</summary>
public interface IStreamingTransport
{
    string Protocol { get; }
    Task<SourceConnection> ConnectAsync(StreamProfile profile, string contentType, CancellationToken token, Action? onTcpConnected = null);
}

/// <summary>Opens the accepted source connection for a profile.</summary>
public interface IStreamingServerConnection
{
    Task<SourceConnection> ConnectAsync(StreamProfile profile, CancellationToken token, Action? onTcpConnected = null);
}

/// <summary>A connection that carries titles inside the audio stream.</summary>
public interface IInlineMetadata
{
    void QueueMetadata(string song);
}

/// <summary>
/// Encodes interleaved 16-bit stereo PCM at 44100 Hz into the output stream given at creation.
/// Mono encoders downmix themselves.
/// </summary>
public interface IAudioEncoder : IDisposable
{
    string Codec { get; }
    int BitrateKbps { get; }
    int SampleRate { get; }
    int Channels { get; }
    long EncodedBytes { get; }
    void Encode(ReadOnlySpan<byte> pcm16);
}
