/*
 * Socket helpers shared by the source transports. They resolve a host and connect with a
 * per-address 10-second limit, write ASCII text, read one reply line without consuming bytes past
 * it, drain a short error body, clean header values, and wrap a handshake in an 8-second deadline.
 * Socket, DNS, timeout and disconnect errors are turned into a StreamConnectException carrying a
 * StreamFailure kind and a message.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CyvoRio;

internal static class TransportIo
{
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(8);

    internal static async Task<TcpClient> OpenAsync(string host, int port, CancellationToken token)
    {
        IPAddress[] addresses;
        try
        {
            // A literal IP address skips DNS. Only host-not-found, try-again and no-data resolver
            // errors become a Dns failure; other errors propagate as they are.
            addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound
                                                              or SocketError.TryAgain
                                                              or SocketError.NoData)
        {
            throw new StreamConnectException(StreamFailure.Dns,
                $"Server „{host}“ nije pronađen (DNS)", "", ex);
        }

        if (addresses.Length == 0)
            throw new StreamConnectException(StreamFailure.Dns,
                $"Server „{host}“ nije pronađen (DNS)");

        Exception? lastFailure = null;
        // IPv4 addresses are tried before IPv6, each with its own 10-second deadline linked to the
        // caller's token. The first address that connects is returned; if all fail, the error from
        // the last one tried is thrown.
        foreach (var address in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            var client = new TcpClient(address.AddressFamily) { NoDelay = true };
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(ConnectTimeout);
            try
            {
                await client.ConnectAsync(address, port, deadline.Token).ConfigureAwait(false);
                return client;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A cancellation caused by the per-address deadline, not by the caller, becomes
                // Timeout. A caller cancellation falls to the final catch and ends the loop.
                client.Dispose();
                lastFailure = new StreamConnectException(StreamFailure.Timeout,
                    $"Server ne odgovara na {host}:{port} (isteklo {ConnectTimeout.TotalSeconds:0} s)");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                client.Dispose();
                lastFailure = new StreamConnectException(StreamFailure.PortRefused,
                    $"Port {port} odbija konekciju (server ne sluša na tom portu)", "", ex);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                client.Dispose();
                lastFailure = new StreamConnectException(StreamFailure.Timeout,
                    $"Server ne odgovara na {host}:{port}", "", ex);
            }
            catch (SocketException ex)
            {
                client.Dispose();
                lastFailure = new StreamConnectException(StreamFailure.Network,
                    $"Mrežna greška prema {host}:{port} ({ex.SocketErrorCode})", "", ex);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        throw lastFailure ?? new StreamConnectException(StreamFailure.Network,
            $"Konekcija prema {host}:{port} nije uspela");
    }

    internal static Task WriteAsync(Stream stream, string text, CancellationToken token)
    {
        // Encoding.ASCII turns any non-ASCII character, for example in a station name or password,
        // into '?'.
        var bytes = Encoding.ASCII.GetBytes(text);
        return stream.WriteAsync(bytes, token).AsTask();
    }

    internal static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token)
    {
        // Reads one byte at a time so that nothing after the newline is taken from the stream.
        // Each byte maps straight to a char and the result is trimmed, so "HTTP/1.0 200 OK\r\n"
        // returns "HTTP/1.0 200 OK". A line stops at 4096 characters, and end of stream gives null
        // if nothing was read, otherwise the partial line untrimmed.
        var one = new byte[1];
        var line = new StringBuilder();
        while (line.Length < 4096)
        {
            if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0)
                return line.Length == 0 ? null : line.ToString();
            if (one[0] == (byte)'\n') break;
            line.Append((char)one[0]);
        }
        return line.ToString().Trim();
    }

    internal static async Task<string> ReadRestAsync(Stream stream, CancellationToken token)
    {
        // Reads until 2048 bytes, end of stream or 700 ms. Any exception, including that cutoff,
        // just ends reading, and the bytes gathered so far are decoded as UTF-8.
        using var shortWait = CancellationTokenSource.CreateLinkedTokenSource(token);
        shortWait.CancelAfter(700);
        var buffer = new byte[2048];
        var total = 0;
        try
        {
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), shortWait.Token).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
        }
        catch { }
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// Null becomes empty, and CR and LF become spaces so that a value cannot end its header line
    /// early.
    /// </summary>
    internal static string Header(string value) =>
        (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();

    internal static async Task<T> WithHandshakeTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> action,
        string host, int port, CancellationToken token)
    {
        // One 8-second deadline covers the whole handshake, and its expiry becomes Timeout while
        // an IOException becomes Disconnected. A caller cancellation and any
        // StreamConnectException thrown by the action propagate unchanged.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(HandshakeTimeout);
        try
        {
            return await action(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new StreamConnectException(StreamFailure.Timeout,
                $"Server {host}:{port} nije odgovorio na prijavu izvora (proverite port i tip servera)");
        }
        catch (IOException ex) when (ex is not StreamConnectException)
        {
            throw new StreamConnectException(StreamFailure.Disconnected,
                "Server je prekinuo vezu tokom prijave izvora — proverite tip servera, port i podatke za prijavu",
                "", ex);
        }
    }
}
