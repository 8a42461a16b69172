using System;
using System.IO;
using System.Text.Json;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services
{
    public sealed class SettingsService
    {
        /// <summary>
        /// Serializuje čitav Load→mutate→Save ciklus, da dva update-a ne
        /// učitaju isto stanje i drugi ne pregazi ono što je prvi sačuvao.
        /// </summary>
        private static readonly object Sync = new();

        private readonly string _settingsFile;

        public SettingsService(string settingsFile)
        {
            _settingsFile = settingsFile;
        }

        public AppSettings Load()
        {
            var file = StoragePathHelper.NormalizePath(_settingsFile);
            if (!File.Exists(file))
                return new AppSettings();

            try
            {
                var json = File.ReadAllText(file);
                // A file holding JSON null, or one that cannot be read or parsed, yields default
                // settings; Load never throws for that.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Load takes no lock and may read between another thread's writes; writes themselves are
        /// serialized.
        /// </summary>
        public void Save(AppSettings settings)
        {
            var file = StoragePathHelper.NormalizePath(_settingsFile);
            lock (Sync)
            {
                AtomicFile.WriteAllText(file,
                    JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        /// <summary>
        /// Atomičan Load→modify→Save. Vraća sačuvan rezultat.
        /// </summary>
        public AppSettings Update(Action<AppSettings> mutate)
        {
            lock (Sync)
            {
                // Save takes the same lock again inside; this works because C# lock is re-entrant
                // on one thread.
                // Unlike Load, a file that exists but cannot be read or parsed throws here, so
                // defaults are never saved over stored settings.
                var file = StoragePathHelper.NormalizePath(_settingsFile);
                var settings = File.Exists(file)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? new AppSettings()
                    : new AppSettings();
                mutate(settings);
                Save(settings);
                return settings;
            }
        }
    }
}
