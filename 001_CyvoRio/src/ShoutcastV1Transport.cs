/*
 * Connects a source to a SHOUTcast 1.x server by trying the entered port and the port after it,
 * and remembers which one last worked. ConnectAsync builds the port order and decides which
 * failures move on to the next port. ConnectOnPortAsync does one TCP connect plus the login and
 * header exchange under TransportIo's 8-second deadline. Classify turns a reply other than OK2
 * into a StreamFailure, and Login builds the credential line that is sent first.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace CyvoRio;

/// <summary>
/// SHOUTcast 1.x source protocol: password (optionally "user:pass", or "user:pass:#SID")
/// terminated by newline; OK2 on success; key:value headers; then raw audio until close.
/// </summary>
public sealed class ShoutcastV1Transport : IStreamingTransport
{
    /// <summary>
    /// Keyed by "host:entered port", compared case-insensitively, and holds the port that last
    /// accepted a source; it is shared by every instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> AcceptedPorts =
        new(StringComparer.OrdinalIgnoreCase);

    public string Protocol => "SHOUTcast v1 (ICY)";

    /// <summary>
    /// The user part is left out when blank or "source" in any case, and ":#SID" is added only for
    /// stream IDs above 1. For example, user "dj", password "x", StreamId 2 gives "dj:x:#2", and
    /// user "source", password "x", StreamId 1 gives "x".
    /// </summary>
    internal static string Login(StreamProfile p)
    {
        var user = (p.Username ?? string.Empty).Trim();
        return (user.Length == 0 || user.Equals("source", StringComparison.OrdinalIgnoreCase)
                   ? string.Empty
                   : user + ":") +
               p.Password +
               (p.StreamId > 1 ? $":#{p.StreamId}" : string.Empty);
    }

    public async Task<SourceConnection> ConnectAsync(
        StreamProfile profile,
        string contentType,
        CancellationToken token,
        Action? onTcpConnected = null)
    {
        var key = $"{profile.Host}:{profile.Port}";
        var ports = new List<int>();
        // The order is the remembered port, then the entered port, then entered + 1, skipping
        // duplicates and anything above 65535. With port 8000 and 8001 remembered the list is
        // 8001, 8000; with nothing remembered it is 8000, 8001.
        if (AcceptedPorts.TryGetValue(key, out var learned)) ports.Add(learned);
        foreach (var port in new[] { profile.Port, profile.Port + 1 })
            if (port <= 65535 && !ports.Contains(port)) ports.Add(port);

        StreamConnectException? first = null;
        foreach (var port in ports)
        {
            try
            {
                var connection = await ConnectOnPortAsync(profile, port, contentType, token, onTcpConnected)
                    .ConfigureAwait(false);
                AcceptedPorts[key] = port;
                return connection;
            }
            catch (StreamConnectException ex) when ((ex.Failure == StreamFailure.Timeout ||
                                                     ex.Failure == StreamFailure.PortRefused ||
                                                     ex.Failure == StreamFailure.Disconnected ||
                                                     ex.Failure == StreamFailure.WrongServerType) &&
                                                     !token.IsCancellationRequested)
            {
                // Timeouts, refusals, dropped connections and wrong-server replies move on to the
                // next port unless the caller cancelled. The first such failure is kept for the
                // final error, and a remembered port that fails this way is forgotten.
                first ??= ex;
                if (port == learned) AcceptedPorts.TryRemove(key, out _);
            }
            catch (StreamConnectException ex) when (port != profile.Port && first != null)
            {
                // Any other failure on a port other than the entered one, after an earlier port
                // already failed, is rethrown with the port added to the message. Other failures,
                // such as a rejected password on the first port tried, propagate unchanged.
                throw new StreamConnectException(ex.Failure,
                    $"{ex.Message} (port {port} — SHOUTcast 1.x izvor)", ex.ServerResponse, ex);
            }
        }
        // Reached when every listed port failed with a retryable error; the first of those errors
        // is reported, or a generic Network failure if the list was empty.
        throw first ?? new StreamConnectException(StreamFailure.Network, "SHOUTcast prijava nije uspela");
    }

    private async Task<SourceConnection> ConnectOnPortAsync(
        StreamProfile profile,
        int port,
        string contentType,
        CancellationToken token,
        Action? onTcpConnected)
    {
        var client = await TransportIo.OpenAsync(profile.Host, port, token).ConfigureAwait(false);
        onTcpConnected?.Invoke();
        try
        {
            var network = client.GetStream();
            network.WriteTimeout = 5000;
            var first = await TransportIo.WithHandshakeTimeoutAsync(async t =>
            {
                await TransportIo.WriteAsync(network, Login(profile) + "\n", t).ConfigureAwait(false);

                var line = await TransportIo.ReadLineAsync(network, t).ConfigureAwait(false);
                var status = line ?? throw new StreamConnectException(StreamFailure.Disconnected,
                    "Server je zatvorio vezu bez odgovora na lozinku (proverite port i tip servera)");
                // The trimmed line must be exactly "OK2", so even "ok2" is treated as a rejection.
                if (status != "OK2")
                    throw Classify(status);

                var headers =
                    $"icy-name:{TransportIo.Header(profile.StationName)}\n" +
                    $"icy-genre:{TransportIo.Header(profile.Genre)}\n" +
                    $"icy-pub:{(profile.IsPublic != false ? 1 : 0)}\n" +
                    $"icy-br:{profile.BitrateKbps}\n" +
                    $"content-type:{contentType}\n\n";
                await TransportIo.WriteAsync(network, headers, t).ConfigureAwait(false);
                // When entered + 1 was used, the returned status says so.
                return port == profile.Port ? status : $"{status} (port {port} = uneti port + 1, SHOUTcast 1.x izvor)";
            }, profile.Host, port, token).ConfigureAwait(false);

            return new SourceConnection(new OwnedNetworkStream(network, client),
                first, Protocol);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal static StreamConnectException Classify(string status)
    {
        var low = status.ToLowerInvariant();
        // Order matters here. An HTTP reply or one starting with 'Z' is WrongServerType, which
        // ConnectAsync retries on the next port. "stream id" is tested before "invalid", so
        // "Invalid Stream ID" gives SidInvalid rather than AuthFailed.
        if (low.StartsWith("http/"))
            return new StreamConnectException(StreamFailure.WrongServerType,
                "Server na ovom portu govori HTTP (Icecast ili SHOUTcast v2 port) — proverite tip servera i port",
                status);
        if (status.Length > 0 && status[0] == 'Z')
            return new StreamConnectException(StreamFailure.WrongServerType,
                "Server na ovom portu govori SHOUTcast v2 protokol — izaberite SHOUTcast v2", status);
        if (low.Contains("in use"))
            return new StreamConnectException(StreamFailure.SourceInUse,
                "Izvor je već povezan na ovaj stream (zauzeto)", status);
        if (low.Contains("stream id") || low.Contains("sid"))
            return new StreamConnectException(StreamFailure.SidInvalid,
                "Server ne prepoznaje SID (Stream ID)", status);
        if (low.Contains("invalid") || low.Contains("denied") || low.Contains("deny") ||
            low.Contains("password"))
            return new StreamConnectException(StreamFailure.AuthFailed,
                "Server je odbio lozinku", status);
        if (low.Contains("full") || low.Contains("limit"))
            return new StreamConnectException(StreamFailure.ServerFull,
                "Server je dostigao ograničenje", status);
        return new StreamConnectException(StreamFailure.ProtocolError,
            "Neočekivan odgovor servera na SHOUTcast prijavu", status);
    }
}
