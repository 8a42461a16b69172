/*
 * Sets up a SHOUTcast v2 source connection using the Ultravox framing described in the summary.
 * ConnectAsync opens TCP and then, under a handshake timeout, sends a fixed sequence of request
 * frames: cipher, authenticate, MIME, setup, buffer, max payload, name, genre, public flag and
 * standby. Each request gets exactly one reply, and Ack must accept it before the next request
 * goes out. The cipher reply becomes the key for encrypting the credentials, and the max-payload
 * reply sets the audio chunk size. The socket is then wrapped in UltravoxStream, which frames
 * every audio write, injects queued song titles as XML metadata frames and sends a terminate frame
 * on dispose.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace CyvoRio;

/// <summary>
/// SHOUTcast v2 (Ultravox 2.1) izvorni protokol.
/// Paket: 0x5A, 0x00, tip (big-endian u16), dužina podataka (big-endian u16), podaci, 0x00.
/// </summary>
public sealed class ShoutcastV2Transport : IStreamingTransport
{
    public string Protocol => "SHOUTcast v2 (Ultravox 2.1)";

    /// <summary>
    /// Largest frame payload offered in the handshake. The XML metadata body is capped at this
    /// value minus its 6-byte prefix.
    /// </summary>
    internal const int MaxPayload = 16377;
    internal const ushort MsgAuthenticate = 0x1001;
    internal const ushort MsgSetup        = 0x1002;
    internal const ushort MsgBuffer       = 0x1003;
    internal const ushort MsgStandby      = 0x1004;
    internal const ushort MsgTerminate    = 0x1005;
    internal const ushort MsgMaxPayload   = 0x1008;
    internal const ushort MsgCipher       = 0x1009;
    internal const ushort MsgMime         = 0x1040;
    internal const ushort MsgIcyName      = 0x1100;
    internal const ushort MsgIcyGenre     = 0x1101;
    internal const ushort MsgIcyUrl       = 0x1102;
    internal const ushort MsgIcyPub       = 0x1103;
    internal const ushort MsgXmlMetadata  = 0x3902;
    internal const ushort MsgMp3Data      = 0x7000;
    internal const ushort MsgAacpData     = 0x8003;

    /// <summary>
    /// onTcpConnected runs after the TCP connect succeeds and before the first handshake frame is
    /// sent.
    /// </summary>
    public async Task<SourceConnection> ConnectAsync(StreamProfile profile, string contentType, CancellationToken token, Action? onTcpConnected = null)
    {
        var client = await TransportIo.OpenAsync(profile.Host, profile.Port, token).ConfigureAwait(false);
        onTcpConnected?.Invoke();
        try
        {
            var stream = client.GetStream();
            stream.WriteTimeout = 5000;
            var negotiated = await TransportIo.WithHandshakeTimeoutAsync(async t =>
            {
                // Ack returns the reply text after "ACK:", and here that text is the key used to
                // encrypt both the username and the password.
                var cipher = Ack(await RequestAsync(stream, MsgCipher, "2.1", t).ConfigureAwait(false), "cipher");
                // The payload has the form "2.1:sid:user:pass", with each credential as hex
                // ciphertext. A StreamId below 1 is sent as 1, and a null username is encrypted as
                // empty text.
                var auth = $"2.1:{Math.Max(1, profile.StreamId)}:{Xtea.EncryptToHex(profile.Username ?? string.Empty, cipher)}:{Xtea.EncryptToHex(profile.Password, cipher)}";
                var allow = Ack(await RequestAsync(stream, MsgAuthenticate, auth, t).ConfigureAwait(false), "auth");
                Ack(await RequestAsync(stream, MsgMime, contentType, t).ConfigureAwait(false), "mime");
                // The same value is sent twice; e.g. 128 kbps becomes "128000:128000".
                var bitrateBps = profile.BitrateKbps * 1000;
                Ack(await RequestAsync(stream, MsgSetup, $"{bitrateBps}:{bitrateBps}", t).ConfigureAwait(false), "setup");
                Ack(await RequestAsync(stream, MsgBuffer, "0:0", t).ConfigureAwait(false), "buffer");
                // Offers MaxPayload as the maximum and 4096 as the preference. The last colon
                // field of the reply is used if it lies in 512..MaxPayload, otherwise 4096; e.g.
                // "16377:8192" gives 8192 and "16377:100" gives 4096.
                var payload = Ack(await RequestAsync(stream, MsgMaxPayload, $"{MaxPayload}:{4096}", t).ConfigureAwait(false), "payload");
                var size = int.TryParse(payload.Split(':').LastOrDefault(), out var preferred) && preferred is >= 512 and <= MaxPayload ? preferred : 4096;
                Ack(await RequestAsync(stream, MsgIcyName, TransportIo.Header(profile.StationName), t).ConfigureAwait(false), "icy-name");
                Ack(await RequestAsync(stream, MsgIcyGenre, TransportIo.Header(profile.Genre), t).ConfigureAwait(false), "icy-genre");
                Ack(await RequestAsync(stream, MsgIcyPub, profile.IsPublic ? "1" : "0", t).ConfigureAwait(false), "icy-pub");
                Ack(await RequestAsync(stream, MsgStandby, string.Empty, t).ConfigureAwait(false), "standby");
                // The first element becomes the connection's server response text; the second is
                // the audio chunk size.
                return ("ACK:" + allow, size);
            }, profile.Host, profile.Port, token).ConfigureAwait(false);
            // AAC codecs use the AAC data type, and every other codec uses the MP3 data type.
            var dataType = CodecIds.IsAac(profile.Codec) ? MsgAacpData : MsgMp3Data;
            // From here the client is handed to OwnedNetworkStream. Until then, the catch below
            // disposes the client on any failure, including a handshake rejection or timeout.
            var inline = new UltravoxStream(new OwnedNetworkStream(stream, client), dataType, negotiated.Item2);
            return new SourceConnection(inline, negotiated.Item1, Protocol, inline);
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// Packet layout is 0x5A, 0x00, big-endian type, big-endian length, payload, trailing zero, so
    /// every frame adds 7 bytes; an empty terminate payload gives a 7-byte packet. The length is
    /// cast to ushort, so callers keep payloads within MaxPayload.
    /// </summary>
    internal static byte[] Frame(ushort type, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[6 + payload.Length + 1];
        packet[0] = 0x5A;
        packet[1] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), type);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)payload.Length);
        payload.CopyTo(packet.AsSpan(6));
        packet[^1] = 0;
        return packet;
    }

    private static async Task<(ushort Type, string Payload)> RequestAsync(Stream stream, ushort type, string payload, CancellationToken token)
    {
        await stream.WriteAsync(Frame(type, Encoding.UTF8.GetBytes(payload)), token).ConfigureAwait(false);
        return await ReadMessageAsync(stream, token).ConfigureAwait(false);
    }

    internal static async Task<(ushort Type, string Payload)> ReadMessageAsync(Stream stream, CancellationToken token)
    {
        var (type, payload) = await ReadRawMessageAsync(stream, token).ConfigureAwait(false);
        // Trailing NULs are trimmed so that zero-padded replies compare cleanly in Ack.
        return (type, Encoding.UTF8.GetString(payload).TrimEnd('\0'));
    }

    internal static async Task<(ushort Type, byte[] Payload)> ReadRawMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[6];
        // Only the sync byte is read first, so a reply that is not Ultravox is read as a text line
        // instead of being parsed as a header.
        await ReadExactAsync(stream, header.AsMemory(0, 1), token).ConfigureAwait(false);
        if (header[0] != 0x5A)
        {
            var line = new StringBuilder().Append((char)header[0]);
            var b = new byte[1];
            // Reads up to a newline, end of stream or 200 characters. The text decides whether the
            // message blames an HTTP server or a non-v2 server, and it is attached as the
            // technical response.
            while (line.Length < 200)
            {
                if (await stream.ReadAsync(b, token).ConfigureAwait(false) == 0 || b[0] == '\n') break;
                line.Append((char)b[0]);
            }
            var responseText = line.ToString().Trim();
            throw new StreamConnectException(
                StreamFailure.WrongServerType,
                responseText.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase)
                    ? "Server na ovom portu govori HTTP (Icecast?), a ne SHOUTcast v2 — proverite tip servera i port"
                    : "Server na ovom portu ne govori SHOUTcast v2 protokol — probajte SHOUTcast v1",
                responseText);
        }
        await ReadExactAsync(stream, header.AsMemory(1, 5), token).ConfigureAwait(false);
        var type = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
        var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
        // The trailing zero after the payload is read as well, which keeps the stream aligned on
        // the next frame; it is then dropped from the result.
        var payload = new byte[length + 1];
        await ReadExactAsync(stream, payload, token).ConfigureAwait(false);
        return (type, payload[..length]);
    }

    /// <summary>
    /// A zero-byte read means the peer closed, and it is reported as Disconnected instead of
    /// returning a short buffer.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken token)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer[offset..], token).ConfigureAwait(false);
            if (n == 0) throw new StreamConnectException(StreamFailure.Disconnected, "Server je zatvorio vezu tokom SHOUTcast v2 prijave");
            offset += n;
        }
    }

    /// <summary>
    /// A reply starting with "ACK" returns the text after "ACK:", or empty for a bare "ACK". Any
    /// other reply throws. The message is field 2 when field 1 is "2.1", otherwise field 1; e.g.
    /// "NAK:2.1:Deny" gives "Deny", which maps to AuthFailed. Keywords are checked in order: deny,
    /// stream id or moved, in use, bit rate, then the mime step, then version, with ProtocolError
    /// as the fallback.
    /// </summary>
    internal static string Ack(( ushort Type, string Payload) message, string step)
    {
        var raw = message.Payload;
        if (raw.StartsWith("ACK", StringComparison.Ordinal))
            return raw.Length <= 4 ? string.Empty : raw[4..];

        var fields = raw.Split(':');
        var response = fields.Length >= 3 && fields[1] == "2.1" ? fields[2] : fields.Length >= 2 ? fields[1] : raw;
        var technical = raw + " (korak: " + step + ")";
        var lower = response.ToLowerInvariant();
        throw new StreamConnectException(
            lower.Contains("deny") ? StreamFailure.AuthFailed :
            lower.Contains("stream id") || lower.Contains("moved") ? StreamFailure.SidInvalid :
            lower.Contains("in use") ? StreamFailure.SourceInUse :
            lower.Contains("bit rate") ? StreamFailure.FormatRejected :
            step == "mime" ? StreamFailure.FormatRejected :
            lower.Contains("version") ? StreamFailure.ProtocolError :
            StreamFailure.ProtocolError,
            lower.Contains("deny") ? "Server je odbio korisnika/lozinku (SHOUTcast v2)" :
            lower.Contains("stream id") || lower.Contains("moved") ? "Server ne prepoznaje SID (Stream ID)" :
            lower.Contains("in use") ? "Izvor je već povezan na ovaj stream (zauzeto)" :
            lower.Contains("bit rate") ? "Server ne prihvata ovaj bitrate" :
            step == "mime" ? "Server ne prihvata ovaj format zvuka" :
            lower.Contains("version") ? "Server ne podržava SHOUTcast v2 (Ultravox 2.1) verziju" :
            "Server je odbio SHOUTcast v2 korak „" + step + "“",
            technical);
    }

    /// <summary>
    /// Splits "Artist - Title" at the first " - " into TPE1 and TIT2; e.g. "A - B - C" gives artist
    /// "A" and title "B - C". With no separator, or one at index 0, the whole text becomes the
    /// title and TPE1 is omitted. Both parts are XML-escaped.
    /// </summary>
    internal static byte[] BuildXmlMetadata(string song)
    {
        var separator = song.IndexOf(" - ", StringComparison.Ordinal);
        var artist = separator > 0 ? song[..separator].Trim() : string.Empty;
        var title = separator > 0 ? song[(separator + 3)..].Trim() : song.Trim();
        var sent = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><metadata>" +
            "<TIT2>" + SecurityElement.Escape(title) + "</TIT2>" + (artist.Length > 0 ? "<TPE1>" + SecurityElement.Escape(artist) + "</TPE1>" : string.Empty) +
            "<TENC>BrariTec Studio</TENC></metadata>";
        var bytes = Encoding.UTF8.GetBytes(sent);
        // The cap keeps the 6-byte prefix plus the body within MaxPayload.
        if (bytes.Length > MaxPayload - 6) bytes = bytes[..(MaxPayload - 6)];
        var payload = new byte[6 + bytes.Length];
        // The prefix uses fixed values, with only bytes 1, 3 and 5 set to 1, and the XML starts at
        // offset 6.
        payload[1] = 1; payload[3] = 1; payload[5] = 1;
        bytes.CopyTo(payload, 6);
        return payload;
    }

    /// <summary>
    /// Write-only wrapper: every Write becomes one or more Ultravox data frames, preceded by a
    /// metadata frame when a title is pending.
    /// </summary>
    private sealed class UltravoxStream : Stream, IInlineMetadata
    {
        private Stream inner;
        private ushort dataType;
        private int payloadSize;
        /// <summary>
        /// Holds the newest title not yet sent. Interlocked access lets any thread set it, and a
        /// title queued before the next write replaces any older one.
        /// </summary>
        private string? pendingMetadata;
        private readonly byte[] frame;

        public UltravoxStream(Stream inner, ushort dataType, int payloadSize)
        {
            this.inner = inner;
            this.dataType = dataType;
            this.payloadSize = payloadSize;
            // Sized to fit the largest frame: 6 header bytes, 16377 payload bytes and 1 trailer
            // byte make 16384.
            frame = new byte[16384];
        }

        public void QueueMetadata(string song) => Interlocked.Exchange(ref pendingMetadata, song);

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Taking and clearing the title in one atomic step sends each queued title at most
            // once, ahead of this write's audio.
            var metadata = Interlocked.Exchange(ref pendingMetadata, null);
            if (metadata is not null)
            {
                var packet = Frame(MsgXmlMetadata, BuildXmlMetadata(metadata));
                inner.Write(packet, 0, packet.Length);
            }
            // Audio is split into frames of at most payloadSize bytes; e.g. 10000 bytes with size
            // 4096 go out as 4096, 4096 and 1808. A count of zero sends no frame.
            while (count > 0)
            {
                var sent = Math.Min(count, payloadSize);
                frame[0] = 0x5A; frame[1] = 0;
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), dataType);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)sent);
                Buffer.BlockCopy(buffer, offset, frame, 6, sent);
                frame[6 + sent] = 0;
                inner.Write(frame, 0, sent + 7);
                offset += sent;
                count -= sent;
            }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        /// <summary>
        /// A terminate frame is attempted before the inner stream closes. Errors are swallowed so
        /// that dispose still completes when the connection is already gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { var packet = Frame(MsgTerminate, ReadOnlySpan<byte>.Empty); inner.Write(packet, 0, packet.Length); }
                catch { }
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
