/*
 * Wraps a socket stream so that disposing it also disposes the TcpClient it came from, letting a
 * live connection be passed around as a single Stream. Reads, writes and flushes go straight to
 * the inner stream, while seeking, length and setting a position are refused.
 */
using System.IO;
using System.Net.Sockets;

namespace CyvoRio;

/// <summary>A network stream that also owns its TcpClient.</summary>
internal sealed class OwnedNetworkStream : Stream
{
    private readonly Stream _inner;
    private readonly TcpClient _owner;

    public OwnedNetworkStream(Stream inner, TcpClient owner)
    {
        _inner = inner;
        _owner = owner;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => 0;
        set => throw new NotSupportedException();
    }

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken t) => _inner.FlushAsync(t);
    public override int Read(byte[] b, int o, int c) => _inner.Read(b, o, c);
    public override void Write(byte[] b, int o, int c) => _inner.Write(b, o, c);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> b, CancellationToken t = default) =>
        _inner.WriteAsync(b, t);
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();

    /// <summary>
    /// Only the disposing path releases anything: the inner stream first, then the TcpClient, so
    /// one Dispose call closes the whole connection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
            _owner.Dispose();
        }
        base.Dispose(disposing);
    }
}
