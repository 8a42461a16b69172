/*
 * AdBlockInfo holds a break's items, intro and target, and ItemsForSlot hides auto-filled spots
 * unless they were materialized for that exact slot. AdBlockComposition rebuilds an item list from
 * a flat list of track paths, keeping existing item data where paths match and classifying new
 * paths through a campaign lookup. It also totals a block's duration. Duration and lookup
 * callbacks are wrapped so that a throw counts as zero or as no campaign.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariTecRadioStudio.Services.Ads
{
    // Strukturni prikaz jednog reklamnog bloka.
    public sealed class AdBlockInfo
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public List<AdBlockItem> Items { get; init; } = new();
        public string IntroPath { get; init; } = string.Empty;
        public TimeSpan? Target { get; init; }
        public bool AutoFillBeforeAir { get; init; }

        // Slot u čijem je kontekstu Items već popunjen (AutoFillBeforeAir).
        public DateTime? MaterializedFor { get; init; }

        // Sadržaj bloka za dati slot: automatski dodati komadi važe samo za slot
        // za koji su materijalizovani, inače se izbacuju.
        public List<AdBlockItem> ItemsForSlot(DateTime? slotAt)
        {
            // Slot times must be exactly equal. This branch returns the live Items list, while the
            // stripped branch returns clones.
            if (AutoFillBeforeAir && slotAt is DateTime slot && MaterializedFor == slot)
                return Items;

            return AdAutoFill.StripAutoFilled(Items);
        }
    }

    // Operacije nad sadržajem reklamnog bloka.
    public static class AdBlockComposition
    {
        public static List<AdBlockItem> Reconcile(IReadOnlyList<string> trackPaths,
            IReadOnlyList<AdBlockItem> items, Func<string, AdCampaign?> campaignByPath)
        {
            var paths = (trackPaths ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            var sourceItems = (items ?? Array.Empty<AdBlockItem>()).Where(i => i != null && !string.IsNullOrWhiteSpace(i.Path)).ToList();

            List<AdBlockItem> result;
            // Fast path: when counts match and paths match in order (ignoring case), the items are
            // simply cloned.
            if (sourceItems.Count == paths.Count && sourceItems.Zip(paths).All(z => string.Equals(z.First.Path, z.Second, StringComparison.OrdinalIgnoreCase)))
            {
                result = sourceItems.Select(i => i.Clone()).ToList();
            }
            else
            {
                var source = sourceItems.Select(i => i.Clone()).ToList();
                result = new List<AdBlockItem>();
                foreach (var path in paths)
                {
                    // Each path takes the first unused item that AdPath.Same considers equal. The
                    // match is removed, so duplicate paths pair one to one, and it takes the
                    // track's spelling of the path.
                    var match = source.FirstOrDefault(i => AdPath.Same(i.Path, path));
                    if (match != null)
                    {
                        source.Remove(match);
                        match.Path = path;
                        result.Add(match);
                    }
                    else
                    {
                        var campaign = SafeLookup(campaignByPath, path);
                        // Paths with no matching item become REKLAMA when the lookup finds a
                        // campaign, and DZINGL otherwise.
                        result.Add(new AdBlockItem { Path = path, Type = campaign != null ? "REKLAMA" : "DZINGL", CampaignId = campaign?.Id });
                    }
                }
            }

            // Types are normalized on every item. REKLAMA and SPONZOR items are relinked to the
            // campaign found by path, and an existing CampaignId is kept when the lookup finds
            // none.
            foreach (var item in result)
            {
                item.Type = AdItemType.Normalize(item.Type);
                if (item.Type is "REKLAMA" or "SPONZOR")
                {
                    var campaign = SafeLookup(campaignByPath, item.Path);
                    if (campaign != null) item.CampaignId = campaign.Id;
                }
            }

            return result;
        }

        public static List<string> ToTrackPaths(IEnumerable<AdBlockItem> items)
            => items.Where(i => !string.IsNullOrWhiteSpace(i.Path)).Select(i => i.Path).ToList();

        // Ukupno trajanje bloka – intro + komadi. Fajl čije se trajanje ne može
        // odrediti računa se kao 0, nikad kao greška.
        public static TimeSpan Total(string introPath, IEnumerable<AdBlockItem> items,
            Func<string, TimeSpan> duration)
        {
            var total = TimeSpan.Zero;
            // A blank intro path adds nothing and is never passed to the duration function.
            if (!string.IsNullOrWhiteSpace(introPath))
                total += SafeDuration(duration, introPath);
            foreach (var item in items)
                total += SafeDuration(duration, item.Path);
            return total;
        }

        internal static TimeSpan SafeDuration(Func<string, TimeSpan> duration, string path)
        {
            try
            {
                var value = duration(path);
                // Negative results are clamped to zero along with thrown exceptions, so a total
                // can never shrink.
                return value > TimeSpan.Zero ? value : TimeSpan.Zero;
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        private static AdCampaign? SafeLookup(Func<string, AdCampaign?> lookup, string path)
        {
            try { return lookup(path); }
            catch { return null; }
        }
    }
}
