/*
 * Talks to a licensing HTTP API and combines its answers with the signed local cache.
 * CheckLicenseOrDemoAsync routes to ValidateAsync when a key is given and to the demo flow
 * otherwise. Activate, validate and demo requests all go through PostAsync, which derives Ok from
 * the server's status string and the HTTP result; callers then stamp machine hash, server
 * availability and check time and save to the cache. When a validate or demo request throws,
 * cached state is used only under strict conditions, otherwise a failed state is returned.
 * ActivateAsync has no such fallback, so its exceptions reach the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Licensing;

public sealed class LicenseClient
{
    private const string ProductCode = "braritec-studio";

    /// <summary>
    /// Static and shared by every instance; the 8-second timeout bounds each request, and the
    /// resulting exception sends validate and demo into their cache fallbacks.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Each LicenseClient builds its own store, so the writable-path probe runs once per instance.
    /// </summary>
    private readonly LicenseCacheStore _cache = new();

    public string MachineIdHash => MachineIdService.GetMachineIdHash();

    public string ShortMachineId => MachineIdService.GetShortMachineId();

    public string CachePath => _cache.FilePath;

    /// <summary>
    /// Each call rereads and verifies the cache file; a missing or invalid cache yields a fresh
    /// not_configured state rather than null.
    /// </summary>
    public LicenseState GetCachedState() =>
        _cache.Load() ?? new LicenseState
        {
            Ok = false,
            Status = "not_configured",
            Message = "Licenca nije aktivirana.",
            MachineIdHash = MachineIdHash,
            ServerStatus = "Nije provereno"
        };

    public async Task<LicenseState> CheckLicenseOrDemoAsync(string apiUrl, string licenseId, CancellationToken ct = default)
    {
        // Null becomes empty and whitespace is trimmed, so a key made only of spaces goes to the
        // demo flow.
        licenseId = (licenseId ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(licenseId))
            return await ValidateAsync(apiUrl, licenseId, ct).ConfigureAwait(false);

        return await StartOrCheckDemoAsync(apiUrl, ct).ConfigureAwait(false);
    }

    public async Task<LicenseState> StartOrCheckDemoAsync(string apiUrl, CancellationToken ct = default)
    {
        try
        {
            var state = await PostAsync(apiUrl, "/demo/start", BuildDemoPayload(), ct).ConfigureAwait(false);
            state.LicenseId = string.Empty;
            state.MachineIdHash = MachineIdHash;
            state.ServerStatus = "Dostupan";
            state.LastOnlineCheckUtc = DateTime.UtcNow;
            // Only states whose IsDemo or IsDemoExpired is true are cached; any other answer
            // leaves the previous cache file as it was.
            if (state.IsDemo || state.IsDemoExpired)
                _cache.Save(state);
            return state;
        }
        catch (Exception ex)
        {
            // Any exception lands here, including cancellation and timeout.
            var cached = GetCachedState();
            // A cached active demo is reported as Ok with its expiry shown in local time; a cached
            // expired demo stays failed; with no cached demo a trial cannot start offline.
            if (cached.IsDemoActive)
            {
                cached.Ok = true;
                cached.Status = "demo_active";
                cached.ServerStatus = "Nedostupan";
                cached.Message = $"Demo server nije dostupan. Demo period traje do {cached.DemoExpiresAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}.";
                return cached;
            }

            if (cached.IsDemoExpired)
            {
                cached.Ok = false;
                cached.Status = "demo_expired";
                cached.ServerStatus = "Nedostupan";
                cached.Message = "Demo period je istekao.";
                return cached;
            }

            return new LicenseState
            {
                Ok = false,
                Status = "demo_unavailable",
                ServerStatus = "Nedostupan",
                Message = "Demo server nije dostupan. Probni period ne može da se pokrene bez server potvrde: " + ex.Message,
                MachineIdHash = MachineIdHash
            };
        }
    }

    public async Task<LicenseState> ActivateAsync(string apiUrl, string licenseId, CancellationToken ct = default)
    {
        licenseId = (licenseId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return new LicenseState
            {
                Ok = false,
                Status = "missing_key",
                Message = "Unesite license key.",
                MachineIdHash = MachineIdHash
            };
        }

        // No try block here: network errors and timeouts propagate to the caller, and the cache is
        // written only when the server grants the license.
        var payload = BuildPayload(licenseId);
        var state = await PostAsync(apiUrl, "/activate", payload, ct).ConfigureAwait(false);
        if (state.Ok)
        {
            state.LicenseId = licenseId;
            state.MachineIdHash = MachineIdHash;
            state.ServerStatus = "Dostupan";
            state.LastOnlineCheckUtc = DateTime.UtcNow;
            // The grace window is at least one hour: a MaxOfflineHours of 0 or less gives now plus
            // 1 hour, while 72 gives now plus 72 hours.
            state.GraceUntilUtc = DateTime.UtcNow.AddHours(Math.Max(1, state.MaxOfflineHours));
            _cache.Save(state);
        }
        return state;
    }

    public async Task<LicenseState> ValidateAsync(string apiUrl, string licenseId, CancellationToken ct = default)
    {
        licenseId = (licenseId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return new LicenseState
            {
                Ok = false,
                Status = "not_configured",
                Message = "License key nije unet. Server/demo provera je obavezna za novi računar.",
                MachineIdHash = MachineIdHash,
                ServerStatus = "Nije provereno"
            };
        }

        try
        {
            var payload = BuildPayload(licenseId);
            var state = await PostAsync(apiUrl, "/validate", payload, ct).ConfigureAwait(false);
            state.LicenseId = licenseId;
            state.MachineIdHash = MachineIdHash;
            state.ServerStatus = "Dostupan";
            state.LastOnlineCheckUtc = DateTime.UtcNow;

            // Both branches save, so a rejected answer replaces an earlier good cache and a later
            // offline fallback starts from the rejected state.
            if (state.Ok)
            {
                state.GraceUntilUtc = DateTime.UtcNow.AddHours(Math.Max(1, state.MaxOfflineHours));
                _cache.Save(state);
            }
            else
            {
                _cache.Save(state);
            }

            return state;
        }
        catch (Exception ex)
        {
            var cached = GetCachedState();
            // Every condition must hold: the same key (case-insensitive), not blocked, grace not
            // yet past, and active or already in offline_grace. The last clause lets repeated
            // outages keep using the cached window, which is never extended on this path.
            if (!string.IsNullOrWhiteSpace(cached.LicenseId) &&
                string.Equals(cached.LicenseId, licenseId, StringComparison.OrdinalIgnoreCase) &&
                !cached.IsExplicitlyBlocked &&
                cached.GraceUntilUtc > DateTime.UtcNow &&
                (cached.IsActive || cached.NormalizedStatus == "offline_grace"))
            {
                cached.Ok = true;
                cached.Status = "offline_grace";
                cached.ServerStatus = "Nedostupan";
                // Remaining hours are rounded up, so 2.1 hours left is shown as 3h.
                cached.Message = $"Licencni server trenutno nije dostupan. Koristi se ranije server-validirana offline rezerva; preostalo oko {Math.Ceiling(cached.GraceRemaining.TotalHours)}h.";
                AppLogger.Warn("License server unavailable; using existing cached grace only. Radio runtime will not be stopped. " + ex.Message);
                // Re-saving keeps GraceUntilUtc unchanged; any failure is ignored.
                try { _cache.Save(cached); } catch { }
                return cached;
            }

            return new LicenseState
            {
                Ok = false,
                Status = "server_unavailable",
                ServerStatus = "Nedostupan",
                Message = "Licencni server nije dostupan i nema važeće ranije server-validirane offline rezerve: " + ex.Message,
                MachineIdHash = MachineIdHash
            };
        }
    }

    public void ClearLocalCache()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Anonymous object serialized with these snake_case names as JSON keys; version falls back to
    /// a fixed string when the assembly carries no version.
    /// </summary>
    private static object BuildPayload(string licenseId) => new
    {
        license_id = licenseId,
        product = ProductCode,
        machine_hash = MachineIdService.GetMachineIdHash(),
        machine_name = Environment.MachineName,
        version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
        build_id = "OAS-PUBLIC-TEST-2026-001",
        release_channel = "PUBLIC_TEST",
        build_time_utc = BuildInfo.BuildUtc
    };

    /// <summary>
    /// Same fields as BuildPayload except license_id, since a demo is tied only to the machine.
    /// </summary>
    private static object BuildDemoPayload() => new
    {
        product = ProductCode,
        machine_hash = MachineIdService.GetMachineIdHash(),
        machine_name = Environment.MachineName,
        version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
        build_id = "OAS-PUBLIC-TEST-2026-001",
        release_channel = "PUBLIC_TEST",
        build_time_utc = BuildInfo.BuildUtc
    };

    /// <summary>
    /// Non-success HTTP codes do not throw; only transport errors, timeouts and cancellation do,
    /// and the body is read whatever the status code.
    /// </summary>
    private static async Task<LicenseState> PostAsync(string apiUrl, string path, object payload, CancellationToken ct)
    {
        var endpoint = NormalizeApiUrl(apiUrl) + path;
        using var resp = await Http.PostAsJsonAsync(endpoint, payload, ct).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        LicenseState? state = null;
        try
        {
            // Unparsable JSON leaves state null, which is then replaced by an empty state.
            state = JsonSerializer.Deserialize<LicenseState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Keep raw JSON for diagnostics below.
        }

        state ??= new LicenseState();
        // A blank status becomes "unknown" on a 2xx response and "error" otherwise; neither is in
        // the allowed list, so Ok ends up false.
        state.Status = string.IsNullOrWhiteSpace(state.Status) ? (resp.IsSuccessStatusCode ? "unknown" : "error") : state.Status;

        // Only an allowed status sent by the server can make the state active.
        var normalizedStatus = state.Status.Trim().ToLowerInvariant();
        var isAllowedLicenseStatus = normalizedStatus is "active" or "valid" or "demo_active" or "demo_created" or "demo" or "trial";
        // Ok is true only when the trimmed, lowercased status is allowed and the HTTP code is 2xx.
        // For example, "ACTIVE " with 200 gives true, "active" with 403 gives false, and "pending"
        // with 200 gives false.
        if (normalizedStatus is "expired" or "license_expired" or "demo_expired" or "trial_expired" or "suspended" or "license_suspended" or "revoked" or "blocked" or "blacklisted" or "not_found" || !isAllowedLicenseStatus)
        {
            state.Ok = false;
        }
        else
        {
            state.Ok = resp.IsSuccessStatusCode;
        }

        // A message sent by the server is kept; otherwise a default is chosen, and a non-2xx
        // response uses the raw body as the message.
        state.Message = string.IsNullOrWhiteSpace(state.Message)
            ? (resp.IsSuccessStatusCode
                ? (isAllowedLicenseStatus ? "Licenca/demo provereni na serveru." : "Server nije vratio dozvoljen licencni status.")
                : json)
            : state.Message;
        return state;
    }

    private static string NormalizeApiUrl(string apiUrl)
    {
        // A blank URL uses the built-in default; trailing slashes are trimmed so a base ending in
        // "/api/" plus "/validate" gives no double slash.
        var raw = string.IsNullOrWhiteSpace(apiUrl) ? "https://license-api.example/api" : apiUrl.Trim();
        return raw.TrimEnd('/');
    }
}
