/*
 * Holds the data and settings the ads workspace window works from, including a nested WsData class
 * that gathers campaigns, blocks, timers, as-run stats and day plans into one object. WsData
 * caches item durations as they are asked for and looks up a campaign by id or audio path. Static
 * sets and palettes here are shared by every window instance, and two dependency properties hold
 * the client and category column widths.
 */
using System.Windows;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI;

public partial class AdsWorkspaceWindow : Window
{
    // ---- Snapshot -----------------------------------------------------------

    private sealed class WsData
    {
        public DateTime ComputedAt { get; init; }
        public List<AdCampaign> Campaigns { get; init; } = new();
        public List<AdBlock> Blocks { get; init; } = new();
        public IReadOnlyList<AdTimerSource> Timers { get; init; } = Array.Empty<AdTimerSource>();
        public Dictionary<string, TimeSpan> Durations { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public AdAsRunStats Stats { get; init; } = new();
        public AdRuntimeBlockState BrariTec { get; init; }
        public int AsRunTodayCount { get; init; }
        public AdDayPlan TodayPlan { get; init; } = new();
        public AdDayPlan DatePlan { get; init; } = new();
        public List<AdDayPlan> Upcoming { get; init; } = new();
        public Dictionary<string, string> AdTimerText { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public DateTime Date { get; init; }

        // Duration + campaign lookups.
        public TimeSpan Duration(string path)
        {
            // Blank or whitespace paths count as zero length and are never cached.
            if (string.IsNullOrWhiteSpace(path)) return TimeSpan.Zero;
            // The cache ignores case, so paths that differ only in case share one entry.
            if (Durations.TryGetValue(path, out var known)) return known;
            var computed = MainWindow.AdItemDuration(path);
            // A duration computed on a miss is written back, so each path is computed once per
            // snapshot.
            Durations[path] = computed;
            return computed;
        }

        public AdCampaign FindCampaign(Guid? id, string path)
        {
            // The id match wins, and the path is tried only when no campaign has that id.
            if (id.HasValue)
            {
                var byId = Campaigns.FirstOrDefault(c => c.Id == id.Value);
                if (byId != null) return byId;
            }
            // False sorts before true, so a campaign without RemovedAt is picked first when
            // several share the path.
            return string.IsNullOrWhiteSpace(path)
                ? null
                : Campaigns.Where(c => AdPathEquals(c.AudioPath, path)).OrderBy(c => c.RemovedAt.HasValue).FirstOrDefault();
        }
    }

    /// <summary>
    /// These are static, so their contents are shared by all windows and persist across snapshots.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> LoggedStatusKeys = new();
    private static System.Collections.Generic.HashSet<string> _lastConflictKeys = new();

    private static readonly string[] CategoryPalette = new[] { "Info2", "Ready", "Time", "Type.Ad", "Text2" };
    private static readonly string[] DayShort = new[] { "Pon", "Uto", "Sre", "Čet", "Pet", "Sub", "Ned" };

    /// <summary>
    /// The default is a 110-pixel fixed width; the category column below defaults to 156.
    /// </summary>
    public static readonly DependencyProperty ClientColumnWidthProperty =
        DependencyProperty.Register(nameof(ClientColumnWidth), typeof(GridLength), typeof(AdsWorkspaceWindow),
            new PropertyMetadata(new GridLength(110)));

    public static readonly DependencyProperty CategoryColumnWidthProperty =
        DependencyProperty.Register(nameof(CategoryColumnWidth), typeof(GridLength), typeof(AdsWorkspaceWindow),
            new PropertyMetadata(new GridLength(156)));
}
