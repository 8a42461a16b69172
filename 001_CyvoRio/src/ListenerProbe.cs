/*
 * Asks a streaming server how many listeners are connected and returns either a count or a reason
 * text for display. QueryAsync picks the route. A configured stats URL goes through QueryUrlAsync.
 * An Icecast profile reads /status-json.xsl on the stream host and port. SHOUTcast profiles try
 * /stats on the stream port and the port one below it. Every route ends in TryParseIcecast or
 * TryParseShoutcast, and one shared HttpClient with a five-second timeout serves all requests.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvoRio;

internal static class ListenerProbe
{
    /// <summary>
    /// Shared across calls so probes reuse connections. The five-second timeout arrives as
    /// TaskCanceledException while the caller's token is still live, and the catch filters treat
    /// that as an unreachable server rather than a cancellation.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public static async Task<(int? Listeners, string Reason)> QueryAsync(StreamProfile p, CancellationToken token)
    {
        // The outer filter turns any failure into a (null, reason) result, including a
        // JsonException thrown by TryParseIcecast on a non-JSON body. Only a cancelled caller
        // token lets the exception escape.
        try
        {
            if (!string.IsNullOrWhiteSpace(p.StatsUrl))
                return await QueryUrlAsync(p, token).ConfigureAwait(false);

            if (p.ServerType == StreamServerType.Icecast)
            {
                var uri = new UriBuilder("http", p.Host, p.Port) { Path = "/status-json.xsl" }.Uri;
                var jsonText = await http.GetStringAsync(uri, token).ConfigureAwait(false);
                return TryParseIcecast(jsonText, p.Mount, out var count)
                    ? (count, "Icecast status-json")
                    : (null, "Mount nije u statusu servera");
            }

            // For ShoutcastV2 the stream port is tried first and port - 1 second, and other types
            // use the reverse order. Ports outside 1..65535, such as 0 when Port is 1, are dropped
            // by the Where filter.
            var ports = p.ServerType == StreamServerType.ShoutcastV2 ? new[] { p.Port, p.Port - 1 } : new[] { p.Port - 1, p.Port };
            var lastReason = "Server ne daje /stats";
            foreach (var port in ports.Where(x => x is > 0 and <= 65535))
                try
                {
                    // A StreamId below 1 is sent as sid=1.
                    var statsUri = new UriBuilder("http", p.Host, port) { Path = "/stats", Query = $"sid={Math.Max(1, p.StreamId)}&json=1" }.Uri;
                    var text = await http.GetStringAsync(statsUri, token).ConfigureAwait(false);
                    if (TryParseShoutcast(text, out var listeners))
                        return (listeners, $"SHOUTcast /stats (port {port})");
                    // Reached only when the body holds neither a JSON nor an XML listener count. A
                    // later port may still succeed; otherwise the last recorded reason is
                    // returned.
                    lastReason = "Odgovor /stats nije prepoznat";
                }
                catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !token.IsCancellationRequested)
                {
                    lastReason = "Status servera nedostupan";
                }
            return (null, lastReason);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            return (null, "Status servera nedostupan (" + ex.GetType().Name + ")");
        }
    }

    private static async Task<(int? Listeners, string Reason)> QueryUrlAsync(StreamProfile p, CancellationToken token)
    {
        // new Uri throws on a malformed or relative StatsUrl, and QueryAsync's outer catch turns
        // that into a reason naming the exception type.
        var configured = new Uri(p.StatsUrl.Trim());
        var query = System.Web.HttpUtility.ParseQueryString(configured.Query);
        // A positive sid in the configured query wins over the profile. For example, "?sid=3" with
        // StreamId 1 gives 3, while a missing or "0" sid falls back to max(1, StreamId).
        var sid = int.TryParse(query["sid"], out var parsedSid) && parsedSid > 0 ? parsedSid : Math.Max(1, p.StreamId);
        var candidates = new List<Uri>();
        // A URL already ending in status-json.xsl is used as is. Any other URL keeps only its
        // scheme, host and port, and is tried first as SHOUTcast /stats and then as Icecast
        // status-json.
        if (configured.AbsolutePath.EndsWith("status-json.xsl", StringComparison.OrdinalIgnoreCase))
            candidates.Add(configured);
        else
        {
            candidates.Add(new UriBuilder(configured) { Path = "/stats", Query = $"sid={sid}&json=1" }.Uri);
            candidates.Add(new UriBuilder(configured) { Path = "/status-json.xsl", Query = string.Empty }.Uri);
        }

        string reason = "Status URL ne daje broj slušalaca";
        foreach (var candidate in candidates)
        {
            try
            {
                var payload = await http.GetStringAsync(candidate, token).ConfigureAwait(false);
                // The body is routed by content: any payload containing "icestats" goes to the
                // Icecast parser, and everything else goes to the SHOUTcast parser.
                var ok = payload.Contains("icestats", StringComparison.Ordinal)
                    ? TryParseIcecast(payload, p.Mount, out var count)
                    : TryParseShoutcast(payload, out count);
                if (ok)
                    return (count, $"{candidate.Scheme}://{candidate.Host}:{candidate.Port}{candidate.AbsolutePath}");
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException) && !token.IsCancellationRequested)
            {
                // A parse that fails without an exception leaves the previous reason unchanged.
                reason = "Status URL nedostupan (" + ex.GetType().Name + ")";
            }
        }
        return (null, reason);
    }

    /// <summary>
    /// Tries JSON first. If the body is not JSON or lacks an integer currentlisteners, a
    /// case-insensitive regex looks for the XML element instead; e.g. "&lt;CURRENTLISTENERS&gt; 12
    /// &lt;/CURRENTLISTENERS&gt;" yields 12.
    /// </summary>
    internal static bool TryParseShoutcast(string payload, out int count)
    {
        count = 0;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("currentlisteners", out var value) && value.TryGetInt32(out count))
                return true;
        }
        catch (JsonException)
        {
        }

        var match = Regex.Match(payload, @"<currentlisteners>\s*(\d+)\s*</currentlisteners>", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out count);
    }

    internal static bool TryParseIcecast(string payload, string mount, out int count)
    {
        count = 0;
        using var doc = JsonDocument.Parse(payload);
        if (!doc.RootElement.TryGetProperty("icestats", out var stats) || !stats.TryGetProperty("source", out var sourceElement))
            return false;
        // Both shapes of source, a lone object or an array, are normalized to one list.
        var sources = sourceElement.ValueKind == JsonValueKind.Array
            ? sourceElement.EnumerateArray().ToList()
            : new List<JsonElement> { sourceElement };
        foreach (var source in sources)
        {
            if (source.TryGetProperty("listenurl", out var url) && (url.GetString() ?? string.Empty).EndsWith(mount, StringComparison.OrdinalIgnoreCase) &&
                source.TryGetProperty("listeners", out var value) && value.TryGetInt32(out count))
                return true;
        }
        return sources.Count == 1 && sources[0].TryGetProperty("listeners", out var fallback) && fallback.TryGetInt32(out count);
    }
}
