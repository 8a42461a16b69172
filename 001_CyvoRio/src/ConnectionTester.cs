namespace CyvoRio;

/// <summary>Outcome of a connection test: the mapped status and the steps that were taken.</summary>
public sealed record ConnectionTestResult(bool Success, StreamStatus Status, string Summary, string ServerResponse, IReadOnlyList<string> Steps);

/// <summary>Logs a source in to the server as a stream would and closes again; every caller passes sendAudio false, and no audio is sent.</summary>
public static class ConnectionTester
{
    public static async Task<ConnectionTestResult> TestAsync(StreamProfile profile, bool sendAudio, CancellationToken token)
    {
        var steps = new List<string>();
        var endpointError = StreamManager.EndpointError(profile);
        if (endpointError.Length > 0) return new(false, StreamStatus.Error, endpointError, string.Empty, ["Profil: " + endpointError]);
        steps.Add("Profil ispravan: " + profile.Endpoint);
        try
        {
            using var connection = await new StreamingServerConnectionFactory()
                .ConnectAsync(profile, token, () => steps.Add($"TCP veza sa {profile.Host}:{profile.Port}")).ConfigureAwait(false);
            steps.Add($"Prijava prihvaćena ({connection.Protocol})");
            steps.Add("Veza zatvorena bez slanja zvuka");
            return new(true, StreamStatus.Online, $"Prijava uspela: {connection.Protocol}", connection.ServerResponse, steps);
        }
        catch (StreamConnectException ex)
        {
            steps.Add("Odbijeno: " + ex.Message);
            return new(false, StreamSession.StatusFor(ex.Failure), ex.Message, ex.ServerResponse, steps);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            steps.Add("Greška: " + Log.SafeException(ex));
            return new(false, StreamStatus.Error, Log.SafeException(ex), string.Empty, steps);
        }
    }
}
