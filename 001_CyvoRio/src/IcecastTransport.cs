/*
 * Opens a TCP connection to an Icecast server and performs the HTTP/1.0 SOURCE handshake for one
 * mount, returning the socket wrapped in a SourceConnection once the server answers 200.
 * TransportIo supplies the connect, the line reading and one 8-second deadline that covers both
 * the request and the status check. Any other reply is passed to Classify together with whatever
 * text follows it, and Classify maps it to a StreamFailure and a message.
 */
using System.Net.Sockets;
using System.Text;

namespace CyvoRio;

public sealed class IcecastTransport : IStreamingTransport
{
    public string Protocol => "Icecast SOURCE";

    public async Task<SourceConnection> ConnectAsync(
        StreamProfile profile,
        string contentType,
        CancellationToken token,
        Action? onTcpConnected = null)
    {
        var client = await TransportIo.OpenAsync(profile.Host, profile.Port, token).ConfigureAwait(false);
        // Runs once the TCP connect succeeds, before any handshake byte is written.
        onTcpConnected?.Invoke();
        try
        {
            var network = client.GetStream();
            network.WriteTimeout = 5000;
            var status = await TransportIo.WithHandshakeTimeoutAsync(async t =>
            {
                var credentials = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes($"{profile.Username}:{profile.Password}"));
                // Ice-Public is 1 unless IsPublic is explicitly false, so null counts as public.
                // Header strips line breaks from the name and genre so they cannot split the
                // header block, which ends with an empty line.
                var request =
                    $"SOURCE {profile.Mount} HTTP/1.0\r\n" +
                    $"Authorization: Basic {credentials}\r\n" +
                    $"Content-Type: {contentType}\r\n" +
                    $"Ice-Public: {(profile.IsPublic != false ? 1 : 0)}\r\n" +
                    $"Ice-Name: {TransportIo.Header(profile.StationName)}\r\n" +
                    $"Ice-Genre: {TransportIo.Header(profile.Genre)}\r\n\r\n";
                await TransportIo.WriteAsync(network, request, t).ConfigureAwait(false);

                var status = await TransportIo.ReadLineAsync(network, t).ConfigureAwait(false)
                    ?? throw new StreamConnectException(StreamFailure.Disconnected,
                        "Server je zatvorio vezu bez odgovora na prijavu (proverite port i tip servera)");

                // Success needs an HTTP/ token followed by exactly "200". "HTTP/1.0 200 OK" is
                // returned as the status, while "HTTP/1.0 401 Unauthorized" or a bare "OK2" goes
                // to Classify.
                var statusParts = status.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (statusParts.Length >= 2 &&
                    statusParts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) &&
                    statusParts[1] == "200")
                    return status;

                // Reads up to 2048 more bytes for at most 700 ms so that Classify can also match
                // error text in the body.
                var rest = await TransportIo.ReadRestAsync(network, t).ConfigureAwait(false);
                throw Classify(status, rest, contentType);
            }, profile.Host, profile.Port, token).ConfigureAwait(false);

            return new SourceConnection(new OwnedNetworkStream(network, client),
                status, Protocol);
        }
        catch
        {
            // Any failure, including the exception built by Classify, closes the socket before
            // rethrowing; on success the client's lifetime passes to OwnedNetworkStream instead.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The status line and body are lowercased together, and the text tests are ordered so that
    /// they can override the numeric code. A reply that is not an HTTP status line gets code 0, and
    /// "Invalid Password" then hits the SHOUTcast branch before the plain "invalid" test.
    /// </summary>
    internal static StreamConnectException Classify(string status, string rest, string contentType)
    {
        var heard = (status + " " + rest).ToLowerInvariant();
        var parts = status.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var code = parts.Length >= 2 && parts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase)
                   && int.TryParse(parts[1], out var value)
            ? value
            : 0;

        if (code == 0)
        {
            if (heard.StartsWith("ok2") || heard.Contains("invalid password") || heard.StartsWith("icy"))
                return new StreamConnectException(StreamFailure.WrongServerType,
                    "Server na ovom portu se javlja kao SHOUTcast, a ne Icecast — proverite tip servera",
                    status);
            if (heard.Contains("invalid"))
                return new StreamConnectException(StreamFailure.AuthFailed,
                    "Server je odbio korisničko ime ili lozinku", status);
            return new StreamConnectException(StreamFailure.ProtocolError,
                "Server nije odgovorio Icecast protokolom", status);
        }

        // Checked before any code, so "HTTP/1.0 403 Mountpoint in use" gives SourceInUse, not
        // MountInvalid.
        if (heard.Contains("in use"))
            return new StreamConnectException(StreamFailure.SourceInUse,
                "Mountpoint je zauzet — na njemu je već povezan drugi izvor", status);
        if (code == 401)
            return new StreamConnectException(StreamFailure.AuthFailed,
                "Server je odbio korisničko ime ili lozinku (401)", status);
        if (code == 404)
            return new StreamConnectException(StreamFailure.MountInvalid,
                "Mountpoint ne postoji na serveru (404)", status);
        if (code == 415 || ((code == 400 || code == 403) &&
                            (heard.Contains("content-type") || heard.Contains("content type")
                             || heard.Contains("not supported") || heard.Contains("unsupported"))))
            return new StreamConnectException(StreamFailure.FormatRejected,
                $"Server ne prihvata format {contentType}", status);
        // Comes before the 403 test, so a 403 whose body mentions "limit" becomes ServerFull.
        if (heard.Contains("too many") || heard.Contains("limit") || heard.Contains("full"))
            return new StreamConnectException(StreamFailure.ServerFull,
                "Server je dostigao ograničenje broja izvora", status);
        if (code == 403)
            return new StreamConnectException(StreamFailure.MountInvalid,
                "Server je odbio izvor za ovaj mountpoint (403)", status);
        return new StreamConnectException(StreamFailure.ProtocolError,
            $"Server je odbio Icecast prijavu (HTTP {code})", status);
    }
}
