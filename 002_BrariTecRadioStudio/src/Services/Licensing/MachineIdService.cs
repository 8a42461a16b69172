/*
 * Builds a machine fingerprint from the registry MachineGuid, machine name, user name and OS
 * version string, joined with pipes behind a fixed prefix. The result is SHA-256 hashed and
 * written as lowercase hex. A change to any part, such as another Windows user or a new OS version
 * string, changes the hash. The short form takes the first 16 hex characters as four upper-case
 * groups of four.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrariTecRadioStudio.Services.Licensing
{
    public static class MachineIdService
    {
        public static string GetMachineIdHash()
        {
            var raw = BuildRawMachineId();

            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));

            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public static string GetShortMachineId()
        {
            var hash = GetMachineIdHash();

            // A SHA-256 hex string always has 64 characters, so the grouped form is always the one
            // returned.
            return hash.Length > 19
                ? $"{hash.Substring(0, 4)}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}".ToUpperInvariant()
                : hash.ToUpperInvariant();
        }

        private static string BuildRawMachineId()
        {
            var machineGuid = string.Empty;

            // A failed registry read leaves the GUID part empty, and a hash is still built from
            // the other parts.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            catch
            {
            }

            var userName = Environment.UserName ?? string.Empty;
            var machineName = Environment.MachineName ?? string.Empty;

            var osVersion = Environment.OSVersion.VersionString ?? string.Empty;

            return $"BrariTecStudio|{machineGuid}|{machineName}|{userName}|{osVersion}";
        }
    }
}
