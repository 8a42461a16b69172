using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Obaveštenje preko besplatne i instant mobilne aplikacije ntfy.
///
/// ntfy ne zahteva nikakav nalog niti token: dovoljno je izdati poruku na
/// kanal (topic). Svako čiji je telefon pretplaćen na kanal prima obaveštenje
/// čim stigne, tako da operator ostaje u toku čak i kada nije u blizini režije.
///
/// Zbog toga su prava zaštite isključivo na kanalu (ime mora biti teško pogoditi),
/// dok server sam po sebi ne zna ništa o stanici.
/// </summary>
public static class NtfyNotifier
{
    public const string DefaultServer = "https://ntfy.sh";

    /// <summary>
    /// One shared client for all sends, avoiding socket exhaustion from a client per message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static bool IsValidTopic(string? topic)
    {
        // Null, blank or longer than 64 characters is rejected before the character check.
        if (string.IsNullOrWhiteSpace(topic) || topic.Length > 64) return false;

        // Samo URL siguran skup: ovo sprečava da naziv kanala upadne u putanju zahteva.
        foreach (char c in topic)
        {
            bool safe = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
                        or '-' or '_';
            if (!safe) return false;
        }
        return true;
    }

    /// <summary>
    /// Predloženi naziv kanala za nove stanice. Isključivo sigurni znaci, dovoljno
    /// dugačak da pogoditi tuđi kanal bude neostvarivo: kanalom bez zaštite štiti
    /// se isključivo svojom nepoznatošću.
    /// </summary>
    public static string GenerateTopic(string? stationName)
    {
        var sb = new StringBuilder();
        string source = (stationName ?? string.Empty).ToLowerInvariant();
        foreach (char raw in source)
        {
            // Only these Serbian lowercase letters are folded; other non-ASCII letters become
            // separators.
            char c = raw switch { 'ć' or 'č' => 'c', 'š' => 's', 'ž' => 'z', 'đ' => 'd', _ => raw };
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            // The readable part stops at 16 characters so the topic stays within IsValidTopic's
            // 64.
            if (sb.Length >= 16) break;
        }

        // The alphabet leaves out look-alike characters such as l, o, 0 and 1; 32 symbols over 10
        // positions gives 32^10 combinations.
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        char[] suffix = new char[10];
        for (int i = 0; i < suffix.Length; i++)
            suffix[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];

        string prefix = sb.ToString().Trim('-');
        return prefix.Length > 0
            ? "oas-" + prefix + "-" + new string(suffix)
            : "oas-" + new string(suffix);
    }

    /// <summary>Prazno polje znači javni ntfy.sh; unet host dobija šemu ako je nema.</summary>
    public static string NormalizeServer(string? server)
    {
        // Trailing slashes are removed so the POST goes to the server root.
        string value = string.IsNullOrWhiteSpace(server) ? DefaultServer : server.Trim().TrimEnd('/');
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = "https://" + value;
        }
        return value;
    }

    /// <summary>
    /// JSON payload (ne sam topic u URL-u) nosi UTF-8 tekst korektno, pa ovde ne
    /// treba dodatno kodiranje naziva stanice i znački koji nisu ASCII.
    /// </summary>
    public static string BuildPayload(string topic, string title, string message, int priority,
                                      string tag)
    {
        return JsonSerializer.Serialize(new
        {
            topic,
            title,
            message,
            // ntfy ocekuje 1..5; van opsega server odbija poruku (HTTP 400),
            // pa se vrednost steže ovde a ne kod svakog događaja posebno.
            priority = Math.Clamp(priority, 1, 5),
            tags = string.IsNullOrWhiteSpace(tag) ? Array.Empty<string>() : new[] { tag },
        });
    }

    public static async Task<NotifyResult> SendAsync(
        string server, string topic, string title, string message, int priority = 3,
        string tag = "")
    {
        if (!IsValidTopic(topic))
            return new NotifyResult(false, "Naziv kanala nije ispravan (dozvoljena su slova, brojevi, - i _).");

        try
        {
            using var content = new StringContent(
                BuildPayload(topic, title, message, priority, tag), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.PostAsync(NormalizeServer(server), content)
                .ConfigureAwait(false);
            return ParseResult(await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                               response.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            return new NotifyResult(false, ex.Message);
        }
    }

    public static NotifyResult ParseResult(string body, bool httpOk)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // The non-short-circuit & still requires both a success status and an "id" field.
            if (doc.RootElement.TryGetProperty("id", out _) & httpOk) return new NotifyResult(true, "OK");

            string? error = doc.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() : null;
            return new NotifyResult(false, string.IsNullOrWhiteSpace(error) ? "ntfy server je odbio poruku." : error);
        }
        catch
        {
            // A body that is not JSON falls back to the HTTP status alone.
            return new NotifyResult(httpOk, httpOk ? "OK" : "Neočekivan odgovor ntfy servera.");
        }
    }
}
