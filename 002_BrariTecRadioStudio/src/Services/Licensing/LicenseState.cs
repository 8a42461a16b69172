/*
 * Holds licence and demo status exchanged as snake_case JSON, together with derived flags ignored
 * by serialization that decide whether the app may be used. Status is trimmed and lower-cased
 * before every comparison. Blocking statuses (expired, suspended, revoked, blocked, blacklisted,
 * or an expired demo) override every other flag. Otherwise use is allowed for an active licence, a
 * demo before its expiry, or an offline grace period. Time-based flags read DateTime.UtcNow on
 * each access, so two reads can differ, and the properties without JsonPropertyName are serialized
 * under their C# names.
 */
using System;
using System.Text.Json.Serialization;

namespace BrariTecRadioStudio.Services.Licensing
{
    public sealed class LicenseState
    {
        /// <summary>A fresh state before any check: not configured, not Ok (a new instance, as the type is mutable).</summary>
        public static LicenseState Unconfigured => new();

        [JsonPropertyName("status")]
        public string Status { get; set; } = "not_configured";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "Licenca nije aktivirana.";

        [JsonPropertyName("license_id")]
        public string LicenseId { get; set; } = string.Empty;

        [JsonPropertyName("product")]
        public string Product { get; set; } = "braritec-studio";

        [JsonPropertyName("license_type")]
        public string LicenseType { get; set; } = string.Empty;

        [JsonPropertyName("valid_until")]
        public string ValidUntil { get; set; } = string.Empty;

        [JsonPropertyName("updates_until")]
        public string UpdatesUntil { get; set; } = string.Empty;

        [JsonPropertyName("machine_id_hash")]
        public string MachineIdHash { get; set; } = string.Empty;




        [JsonPropertyName("demo_started_at")]
        public string DemoStartedAt { get; set; } = string.Empty;

        [JsonPropertyName("demo_expires_at")]
        public string DemoExpiresAt { get; set; } = string.Empty;

        [JsonPropertyName("demo_hours")]
        public int DemoHours { get; set; } = 72;


        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("remaining_seconds")]
        public long RemainingSeconds { get; set; }

        [JsonPropertyName("max_offline_hours")]
        public int MaxOfflineHours { get; set; } = 72;

        [JsonPropertyName("next_check_hours")]
        public int NextCheckHours { get; set; } = 6;

        public DateTime LastOnlineCheckUtc { get; set; }
        public DateTime GraceUntilUtc { get; set; }

        public string ServerStatus { get; set; } = "Nije provereno";




        [JsonIgnore]
        public string NormalizedStatus
            => (Status ?? string.Empty).Trim().ToLowerInvariant();

        [JsonIgnore]
        public bool IsActive
            => Ok && (NormalizedStatus == "active"
                || NormalizedStatus == "valid"
                || string.IsNullOrWhiteSpace(NormalizedStatus));

        [JsonIgnore]
        public bool IsDemo
            => NormalizedStatus == "demo_active"
                || NormalizedStatus == "demo_created"
                || NormalizedStatus == "demo"
                || NormalizedStatus == "trial";

        [JsonIgnore]
        public bool IsDemoExpired
            => NormalizedStatus == "demo_expired"
                || NormalizedStatus == "trial_expired"
                || (IsDemo && DemoExpiresAtUtc <= DateTime.UtcNow);

        [JsonIgnore]
        public bool IsExpired
            => NormalizedStatus == "expired"
                || NormalizedStatus == "license_expired"
                || IsDemoExpired;

        [JsonIgnore]
        public bool IsSuspended
            => NormalizedStatus == "suspended"
                || NormalizedStatus == "license_suspended";

        [JsonIgnore]
        public bool IsRevoked
            => NormalizedStatus == "revoked";

        [JsonIgnore]
        public bool IsExplicitlyBlocked
            => IsExpired
                || IsSuspended
                || IsRevoked
                || NormalizedStatus == "blocked"
                || NormalizedStatus == "blacklisted";

        [JsonIgnore]
        public bool IsGraceActive
        {
            get
            {
                // Grace needs no blocking status, a time before GraceUntilUtc and a licence id,
                // and also either Ok unset or the status offline_grace.
                return !IsExplicitlyBlocked
                    && DateTime.UtcNow <= GraceUntilUtc
                    && !string.IsNullOrWhiteSpace(LicenseId)
                    && (!Ok || NormalizedStatus == "offline_grace");
            }
        }

        [JsonIgnore]
        public bool IsDemoActive
        {
            get
            {
                return !IsExplicitlyBlocked
                    && IsDemo
                    && DemoExpiresAtUtc > DateTime.UtcNow;
            }
        }

        [JsonIgnore]
        public bool IsUsageAllowed
            => !IsExplicitlyBlocked
                && (IsActive || IsDemoActive || IsGraceActive);

        [JsonIgnore]
        public bool IsUsageBlocked
            => !IsUsageAllowed;

        [JsonIgnore]
        public TimeSpan GraceRemaining
        {
            get
            {
                // DateTime.UtcNow is read twice, so the result reflects the second read.
                return GraceUntilUtc > DateTime.UtcNow
                    ? GraceUntilUtc - DateTime.UtcNow
                    : TimeSpan.Zero;
            }
        }

        [JsonIgnore]
        public DateTime DemoExpiresAtUtc
            => ParseServerDateUtc(DemoExpiresAt);

        [JsonIgnore]
        public DateTime DemoStartedAtUtc
            => ParseServerDateUtc(DemoStartedAt);

        [JsonIgnore]
        public TimeSpan DemoRemaining
        {
            get
            {
                return DemoExpiresAtUtc > DateTime.UtcNow
                    ? DemoExpiresAtUtc - DateTime.UtcNow
                    : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Turns a space into 'T' and appends Z when it is missing, so values without a zone are
        /// read as UTC. Empty or unparseable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseServerDateUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DateTime.MinValue;

            var normalized = value.Trim().Replace(' ', 'T');

            if (!normalized.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                normalized += "Z";

            return DateTime.TryParse(
                normalized,
                null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed.ToUniversalTime()
                : DateTime.MinValue;
        }
    }
}
