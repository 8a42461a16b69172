/*
 * Persists a license state to disk as a signed envelope: the state is serialized to JSON,
 * Base64-encoded into Payload, and signed with an HMAC keyed from the machine ID hash, so the file
 * verifies only where that hash matches. Up to three candidate locations (common app data, local
 * app data, temp) are kept in priority order. The constructor picks the first writable one, Load
 * adopts the first that yields a verified state, and Save tries the current path before the others
 * and remembers where it succeeded. Read, write and delete errors are logged or ignored rather
 * than thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Licensing;

public sealed class LicenseCacheStore
{
    /// <summary>
    /// Shared by envelope and state serialization; case-insensitive reading accepts property names
    /// in the file in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fixed at construction in priority order; holds fewer than three entries when a system folder
    /// path comes back blank.
    /// </summary>
    private readonly List<string> _candidatePaths;
    /// <summary>
    /// Starts as the writable path chosen at construction; Load and Save overwrite it with the path
    /// they actually used, so FilePath reports the last successful read or write.
    /// </summary>
    private string _filePath;

    public LicenseCacheStore()
    {
        _candidatePaths = BuildCandidatePaths();
        _filePath = SelectWritablePath(_candidatePaths);
    }

    public string FilePath => _filePath;

    public LicenseState? Load()
    {
        // The earliest verified candidate wins: if both the common and the local file verify, the
        // common one is returned even when the local one is newer.
        foreach (var path in _candidatePaths)
        {
            var loaded = TryLoadFrom(path);
            if (loaded is not null)
            {
                _filePath = path;
                return loaded;
            }
        }

        return null;
    }

    public void Save(LicenseState state)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        var envelope = JsonSerializer.Serialize(new Envelope
        {
            Payload = payload,
            Signature = Sign(payload)
        }, JsonOptions);

        Exception? lastEx = null;
        // If _filePath is the local path, the write order becomes local, common, temp.
        foreach (var path in Prioritize(_filePath, _candidatePaths))
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // Writing to a sibling .tmp file first means a failed write leaves the existing
                // cache file untouched.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, envelope);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tmp, path);
                // Failing to set the hidden attribute does not count as a failed save.
                try
                {
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
                }
                catch
                {
                    // best effort
                }

                // Logged only when the write landed somewhere other than the previously selected
                // path.
                if (!string.Equals(_filePath, path, StringComparison.OrdinalIgnoreCase))
                    AppLogger.Info("License cache fallback active: " + path);

                _filePath = path;
                return;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                AppLogger.Warn("License cache save failed at '" + path + "': " + ex.Message);
            }
        }

        // Reached only when every candidate failed; the caller gets no exception and _filePath
        // keeps its old value.
        AppLogger.Warn("License cache save failed on all paths: " + (lastEx?.Message ?? "unknown error"));
    }

    public void Clear()
    {
        // Deletes at every candidate, not just FilePath, so a later Load cannot pick up a stale
        // copy from another location.
        foreach (var path in _candidatePaths)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>
    /// All candidates share the same subfolder and file name; a blank system folder is skipped.
    /// </summary>
    private static List<string> BuildCandidatePaths()
    {
        var paths = new List<string>();
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(common))
            paths.Add(Path.Combine(common, "BrariTecRadioStudio", "runtime.cache"));

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
            paths.Add(Path.Combine(local, "BrariTecRadioStudio", "runtime.cache"));

        var temp = Path.GetTempPath();
        if (!string.IsNullOrWhiteSpace(temp))
            paths.Add(Path.Combine(temp, "BrariTecRadioStudio", "runtime.cache"));

        return paths;
    }

    /// <summary>
    /// Probes each directory by creating it and writing and deleting a test file. If none is
    /// writable, it still returns the first candidate, or a temp path when the list is empty, so
    /// Save always has a starting path.
    /// </summary>
    private static string SelectWritablePath(List<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dir))
                    continue;

                Directory.CreateDirectory(dir);
                var testFile = Path.Combine(dir, ".license-cache-write-test.tmp");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
                return path;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("License cache path not writable '" + path + "': " + ex.Message);
            }
        }

        return paths.Count > 0
            ? paths[0]
            : Path.Combine(Path.GetTempPath(), "BrariTecRadioStudio", "runtime.cache");
    }

    /// <summary>
    /// Returns null on a missing file, an unparsable or empty envelope, a signature mismatch, or
    /// any exception such as bad hex, bad Base64 or bad JSON.
    /// </summary>
    private LicenseState? TryLoadFrom(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var envelopeJson = File.ReadAllText(path);
            var envelope = JsonSerializer.Deserialize<Envelope>(envelopeJson, JsonOptions);
            if (envelope is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
                return null;
            var expectedSignature = Sign(envelope.Payload);
            // FromHexString throws on a non-hex or odd-length signature, which the catch turns
            // into null; FixedTimeEquals returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedSignature), Convert.FromHexString(envelope.Signature)))
            {
                AppLogger.Warn("License cache signature mismatch at '" + path + "'. Ignored.");
                return null;
            }

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload));
            return JsonSerializer.Deserialize<LicenseState>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("License cache load failed at '" + path + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Yields firstPath, then the remaining candidates in order, skipping case-insensitive
    /// duplicates of firstPath; a blank firstPath yields just the list.
    /// </summary>
    private static IEnumerable<string> Prioritize(string firstPath, List<string> paths)
    {
        if (!string.IsNullOrWhiteSpace(firstPath))
            yield return firstPath;

        foreach (var path in paths)
        {
            if (!string.Equals(path, firstPath, StringComparison.OrdinalIgnoreCase))
                yield return path;
        }
    }

    /// <summary>
    /// The key is the SHA-256 of a fixed prefix joined with the machine hash, so every instance on
    /// the same machine derives the same 32-byte key; the result is 64 lowercase hex characters.
    /// </summary>
    private static string Sign(string payload)
    {
        var machineHash = MachineIdService.GetMachineIdHash();
        using var hmac = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes(
            "BrariTecStudio-LicenseCache-v1|" + machineHash)));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Both fields default to empty, which TryLoadFrom rejects as invalid.
    /// </summary>
    private sealed class Envelope
    {
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }
}
