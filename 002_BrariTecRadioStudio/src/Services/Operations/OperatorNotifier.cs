using System.Net.Http;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Operations;

public sealed record NotifyResult(bool Ok, string Message);

/// <summary>
/// Šalje operateru obaveštenja o problemima u emisiji preko Telegram bota i ntfy kanala.
///
/// Bot API se poziva direktno, bez SDK-a ili sopstvenog servera; poruke idu
/// samo u chat čiji je Chat ID operater uneo.
/// </summary>
public sealed class OperatorNotifier : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly NotificationThrottle _throttle = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public bool Enabled { get; set; }
    public string Token { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
    public bool NtfyEnabled { get; set; }
    public string NtfyServer { get; set; } = "https://ntfy.sh";
    public string NtfyTopic { get; set; } = string.Empty;
    public string StationName { get; set; } = string.Empty;
    public string LastError { get; private set; } = string.Empty;

    public event Action<string>? Log;

    public bool IsTelegramConfigured =>
        Enabled && !string.IsNullOrWhiteSpace(Token) && !string.IsNullOrWhiteSpace(ChatId);

    public bool IsNtfyConfigured => NtfyEnabled && NtfyNotifier.IsValidTopic(NtfyTopic);

    /// <summary>
    /// Bar jedan kanal obaveštenja je podešen.
    /// </summary>
    public bool IsConfigured => IsTelegramConfigured || IsNtfyConfigured;

    /// <summary>
    /// Prioritet i ikona po vrsti događaja. Tišina, gubitak zvučne kartice i pad
    /// strima idu kao hitno upozorenje, restart i nastavak kao upozorenje višeg
    /// prioriteta, ostali normalnim prioritetom.
    /// </summary>
    public static (int Priority, string Tag) Importance(string key)
    {
        // Any key ending in "-ok" is a recovery message and gets normal priority before the switch
        // is consulted.
        if (key.EndsWith("-ok", StringComparison.Ordinal)) return (3, "white_check_mark");

        return key switch
        {
            "silence" or "device" or "stream" => (5, "rotating_light"),
            "restart" or "resume" => (4, "warning"),
            _ => (3, "warning"),
        };
    }

    public void Notify(string key, string text)
    {
        // The throttle is consulted only when some channel is configured, so an unconfigured
        // notifier uses no windows.
        if (!IsConfigured || !_throttle.TryAcquire(key, DateTime.UtcNow)) return;

        // Slanje mreže nikad ne sme da blokira niti motora ni UI niti.
        bool telegram = IsTelegramConfigured;
        bool ntfy = IsNtfyConfigured;
        // Settings are copied before the background task so a change mid-send cannot mix old and
        // new values.
        string token = Token;
        string chat = ChatId;
        string server = NtfyServer;
        string topic = NtfyTopic;
        string title = StationTitle;
        (int priority, string tag) = Importance(key);
        string message = Compose(text);
        _ = Task.Run(async () =>
        {
            if (ntfy)
            {
                // ntfy gets the station as title, so its body carries only the time and text;
                // Telegram gets the Compose form with the station in the text.
                NotifyResult r = await NtfyNotifier.SendAsync(
                    server, topic, title, $"{DateTime.Now:dd.MM. HH:mm:ss}\n{text}", priority, tag)
                    .ConfigureAwait(false);
                if (!r.Ok) Log?.Invoke("NTFY | slanje nije uspelo (" + key + "): " + r.Message);
            }
            // Telegram is tried whether or not ntfy succeeded; failures only go to the Log event.
            if (telegram)
            {
                NotifyResult r = await SendAsync(token, chat, message).ConfigureAwait(false);
                if (!r.Ok) Log?.Invoke("TELEGRAM | slanje nije uspelo (" + key + "): " + r.Message);
            }
        });
    }

    public string StationTitle =>
        string.IsNullOrWhiteSpace(StationName) ? "BrariTec Studio" : StationName.Trim();

    /// <summary>
    /// Potvrda da je problem nestao: otključava sledeće obaveštenje za isti ključ.
    /// </summary>
    public void ResetThrottle(string key) => _throttle.Reset(key);

    public string Compose(string text)
    {
        string station = string.IsNullOrWhiteSpace(StationName) ? "BrariTec Studio" : StationName.Trim();
        return $"{station} · {DateTime.Now:dd.MM. HH:mm:ss}\n{text}";
    }

    public async Task<NotifyResult> SendAsync(string token, string chatId, string text)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
            return new NotifyResult(false, "Nedostaje token bota ili Chat ID.");

        // Telegram sends are serialized through this lock, one request at a time per notifier.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["chat_id"] = chatId.Trim(),
                ["text"] = text,
                // Bez ovoga Telegram preview linka menja visinu poruke u zavisnosti od URL-a.
                ["disable_web_page_preview"] = "true",
            });

            using HttpResponseMessage response =
                await Http.PostAsync(ApiUrl(token, "sendMessage"), content).ConfigureAwait(false);
            NotifyResult result = ParseResult(await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                                              response.IsSuccessStatusCode);
            // LastError reflects only the most recent Telegram attempt.
            LastError = result.Ok ? string.Empty : result.Message;
            return result;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return new NotifyResult(false, ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Čita poslednji chat koji je bot dobio. Operater mora prvo sam da pošalje
    /// botu bilo koju poruku, bez toga Bot API vraća praznu listu.
    /// </summary>
    public static async Task<NotifyResult> FindChatIdAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new NotifyResult(false, "Nedostaje token bota.");

        try
        {
            string json = await Http.GetStringAsync(ApiUrl(token, "getUpdates")).ConfigureAwait(false);
            string? chatId = ParseLastChatId(json);
            return chatId is null
                ? new NotifyResult(false, "Bot još nije dobio nijednu poruku. Pošalji botu poruku u Telegramu, pa pokušaj ponovo.")
                : new NotifyResult(true, chatId);
        }
        catch (Exception ex)
        {
            return new NotifyResult(false, ex.Message);
        }
    }

    /// <summary>
    /// The token is part of the URL path, so it appears wherever this URL is logged.
    /// </summary>
    public static string ApiUrl(string token, string method) =>
        "https://api.telegram.org/bot" + token.Trim() + "/" + method;

    /// <summary>
    /// Telegram uvek vraća JSON sa poljem "ok"; gde nije, u poruci je uzrok
    /// (pogrešan Chat ID, neispravan token). Upravo ta poruka ide operateru.
    /// </summary>
    public static NotifyResult ParseResult(string body, bool httpOk)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ok", out JsonElement ok) &&
                ok.ValueKind == JsonValueKind.True)
            {
                return new NotifyResult(true, "OK");
            }

            string? reason = doc.RootElement.TryGetProperty("description", out var e)
                ? e.GetString() : null;
            return new NotifyResult(false,
                string.IsNullOrWhiteSpace(reason) ? "Telegram je odbio poruku." : reason);
        }
        catch
        {
            // A body that is not JSON falls back to the HTTP status alone.
            return new NotifyResult(httpOk, httpOk ? "OK" : "Neočekivan odgovor Telegram servera.");
        }
    }

    public static string? ParseLastChatId(string body)
    {
        using JsonDocument doc = JsonDocument.Parse(body);

        if (!doc.RootElement.TryGetProperty("result", out JsonElement updates) ||
            updates.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        string? chatId = null;
        foreach (JsonElement update in updates.EnumerateArray())
        {
            // Poruka, objava u kanalu, bot dodat u grupu/kanal ili izmenjena poruka.
            foreach (string holder in new[] { "message", "channel_post", "my_chat_member", "edited_message" })
            {
                if (update.TryGetProperty(holder, out JsonElement h) &&
                    h.TryGetProperty("chat", out JsonElement chat) &&
                    chat.TryGetProperty("id", out JsonElement id))
                {
                    // The loop keeps overwriting, so the last update with a chat wins; ids are
                    // numeric and come back as decimal strings.
                    chatId = id.ValueKind == JsonValueKind.Number
                        ? id.GetInt64().ToString() : id.GetString();
                    // Only the first matching holder in each update is used.
                    break;
                }
            }
        }
        return chatId;
    }

    public void Dispose() => _sendLock.Dispose();
}
