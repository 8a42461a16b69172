/*
 * Shared pieces behind a source connection: a block encryptor for SHOUTcast v2 credentials, an
 * exception carrying a failure kind and a trimmed server reply, the connection returned after a
 * handshake, and a factory that picks a transport by server type. The factory derives the content
 * type from codec and server type and passes it to the chosen transport, which returns a
 * SourceConnection wrapping the audio stream.
 */
namespace CyvoRio;

internal static class Xtea
{
    // TEA: golden=0x9e3779b9, sum počinje 0 i povečava za golden, 32 rounda.
    internal static string EncryptToHex(string text, string key)
    {
        // Text is UTF-8, zero-padded to a multiple of 8 bytes. The key is its first 16 ASCII
        // bytes, zero-filled if shorter, read as four big-endian words. Each 8-byte block becomes
        // 16 lowercase hex characters; e.g. a 5-byte input gives one block and 16 characters.
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        if (data.Length == 0) return string.Empty;
        var padded = new byte[(data.Length + 7) / 8 * 8];
        data.CopyTo(padded, 0);
        var block = new byte[16];
        var sessionKey = System.Text.Encoding.ASCII.GetBytes(key);
        Array.Copy(sessionKey, block, Math.Min(block.Length, sessionKey.Length));
        var k = new uint[4];
        for (var i = 0; i < 4; i++) k[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(i * 4));
        var hex = new System.Text.StringBuilder(padded.Length * 2);
        for (var offset = 0; offset < padded.Length; offset += 8)
        {
            var v0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(padded.AsSpan(offset));
            var v1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(padded.AsSpan(offset + 4));
            uint sum = 0;
            for (var i = 0; i < 32; i++)
            {
                v0 += (v1 << 4 ^ v1 >> 5) + v1 ^ sum + k[sum & 3];
                sum += 0x9e3779b9u;
                v1 += (v0 << 4 ^ v0 >> 5) + v0 ^ sum + k[(int)(sum >> 11) & 3];
            }
            hex.Append(v0.ToString("x8")).Append(v1.ToString("x8"));
        }
        return hex.ToString();
    }
}

/// <summary>Strukturisan transport-failure da UI prikaže razumljivu poruku umesto internal token-a.</summary>
public sealed class StreamConnectException : System.IO.IOException
{
    public StreamConnectException(StreamFailure failure, string userMessage, string serverResponse = "", Exception? inner = null) : base(userMessage, inner)
    {
        Failure = failure;
        ServerResponse = Sanitize(serverResponse);
    }
    public StreamFailure Failure { get; }
    public string ServerResponse { get; }
    internal static string Sanitize(string? text)
    {
        // CR, LF and NUL become spaces, the result is trimmed and cut to 160 characters, and null
        // gives an empty string.
        var value = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\0", " ").Trim();
        return value.Length <= 160 ? value : value[..160];
    }
}

/// <summary>Prihvaćena audio/data konekcija posle uspešnog protocol handshake-a.</summary>
public sealed class SourceConnection : IDisposable
{
    public SourceConnection(System.IO.Stream audio, string serverResponse, string protocol, IInlineMetadata? inlineMetadata = null)
    {
        Audio = audio;
        ServerResponse = StreamConnectException.Sanitize(serverResponse);
        Protocol = protocol;
        InlineMetadata = inlineMetadata;
    }
    public System.IO.Stream Audio { get; }
    public string ServerResponse { get; }
    public string Protocol { get; }
    public IInlineMetadata? InlineMetadata { get; }
    /// <summary>
    /// Exceptions from disposing Audio are swallowed; for the v2 transport, disposing Audio is what
    /// sends the terminate frame.
    /// </summary>
    public void Dispose() { try { Audio.Dispose(); } catch { } }
}

public sealed class StreamingServerConnectionFactory : IStreamingServerConnection
{
    /// <summary>
    /// Any type other than Icecast or ShoutcastV2 falls back to the v1 transport.
    /// </summary>
    public static IStreamingTransport For(StreamServerType type) => type switch
    {
        StreamServerType.Icecast => new IcecastTransport(),
        StreamServerType.ShoutcastV2 => new ShoutcastV2Transport(),
        _ => new ShoutcastV1Transport(),
    };

    public Task<SourceConnection> ConnectAsync(StreamProfile profile, CancellationToken token, Action? onTcpConnected = null) =>
        For(profile.ServerType).ConnectAsync(profile, CodecIds.ContentType(profile.Codec, profile.ServerType), token, onTcpConnected);
}
