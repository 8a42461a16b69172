using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Models
{
    // Reklamni blok: stavke, putanje numera, uvodni fajl i podešavanja punjenja.
    public sealed class AdBlock
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = string.Empty;

        /// <summary>Stavke bloka.</summary>
        public List<AdBlockItem>? Items { get; set; }

        /// <summary>Putanje numera u bloku.</summary>
        public List<string> TrackPaths { get; set; } = new();

        /// <summary>Uvodni fajl bloka.</summary>
        public string IntroFilePath { get; set; } = string.Empty;

        /// <summary>Ciljano trajanje bloka u sekundama.</summary>
        public int TargetDurationSeconds { get; set; }

        public bool AutoFillBeforeAir { get; set; }

        public DateTime? MaterializedFor { get; set; }

        /// <summary>
        /// An empty or whitespace name shows a translated default label.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? LanguageManager.T("Novi blok") : Name;

        /// <summary>
        /// Count reflects track paths only, not Items.
        /// </summary>
        public int Count => TrackPaths?.Count ?? 0;

        public override string ToString() => $"{DisplayName} ({Count})";

        /// <summary>
        /// Paths whose file is missing on disk are skipped; a null list yields nothing.
        /// </summary>
        public IEnumerable<string> ExistingTrackPaths() => (TrackPaths ?? new List<string>()).Where(File.Exists);
    }
}
