using System.Text.RegularExpressions;

namespace CyvoRio;

/// <summary>Text helpers for log lines and user-visible errors.</summary>
public static class Log
{
    private static readonly Regex Secret = new(
        @"(?<key>pass(word)?|pwd|secret|token|auth(orization)?)(?<sep>\s*[=:]\s*|\s+(Basic|Bearer)\s+)(?<value>[^\s&;,""']+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UserInfo = new(@"(?<scheme>[a-z][a-z0-9+.-]*://)[^/@\s]+@", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One line naming the exception type and message, with passwords, tokens and URL credentials
    /// replaced by ***.
    /// </summary>
    public static string SafeException(Exception ex)
    {
        var text = Header(ex.GetType().Name + ": " + ex.Message);
        text = Secret.Replace(text, m => m.Groups["key"].Value + m.Groups["sep"].Value + "***");
        return UserInfo.Replace(text, m => m.Groups["scheme"].Value + "***@");
    }

    /// <summary>A single-line value: CR and LF become spaces, null becomes empty.</summary>
    public static string Header(string value) => TransportIo.Header(value);
}

/// <summary>
/// Passes writes through to the network stream and counts them into the worker's health counters.
/// </summary>
internal sealed class CountingStream(Stream inner, HealthSnapshot health) : Stream
{
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => Interlocked.Read(ref health.BytesSent); set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count)
    {
        // Every byte handed on is encoder output, so both counters grow together.
        Interlocked.Add(ref health.BytesEncoded, count);
        inner.Write(buffer, offset, count);
        Interlocked.Add(ref health.BytesSent, count);
    }
}

/// <summary>A sequence of exactly one item.</summary>
public sealed class SingleItemSource<T>(T item) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() { yield return item; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
