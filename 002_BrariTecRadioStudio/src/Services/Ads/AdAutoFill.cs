/*
 * Fills a commercial break up to its target length with campaigns not already in it, and removes
 * auto-added spots again. Fill clones the block's items, totals them with the caller's duration
 * function, and returns early when there is no positive target. Each campaign not already present
 * by id or by normalized audio path is checked by AdCampaignRules.Evaluate against the slot and
 * play ledger. It is then given a duration and ranked by a fairness score, priority, last play,
 * name and id. The ranked candidates are taken greedily while they fit the remaining time and
 * don't repeat a category. New items are inserted after the last ad item, and every rejection is
 * returned with its reasons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariTecRadioStudio.Services.Ads;

public static class AdAutoFill
{
    /// <summary>
    /// Only unlocked, auto-filled items whose normalized type is REKLAMA are dropped; everything
    /// else is kept as a clone, so callers may change the result without touching the source items.
    /// </summary>
    public static List<AdBlockItem> StripAutoFilled(IEnumerable<AdBlockItem> items)
        => items.Where(i => !i.AutoFilled || i.Locked || AdItemType.Normalize(i.Type) != "REKLAMA")
                .Select(i => i.Clone()).ToList();

    public static AdAutoFillResult Fill(AdAutoFillRequest request)
    {
        var block = request.Block;
        // Clones keep Fill from changing the block's own list or items; everything below works on
        // this copy.
        var items = block.Items.Select(i => i.Clone()).ToList();
        var total = AdBlockComposition.Total(block.IntroPath, items, request.ItemDuration);
        // A null, zero or negative target returns the items unchanged with NoTarget set and empty
        // Added and Rejected lists.
        if (block.Target is null || block.Target <= TimeSpan.Zero)
            return new AdAutoFillResult { Items = items, Total = total, Target = null, NoTarget = true };

        var target = block.Target.Value;
        // Campaign ids must be unique, because ToDictionary throws on a duplicate key.
        var byId = request.Campaigns.ToDictionary(c => c.Id);
        var presentIds = new HashSet<Guid>(items.Where(i => i.CampaignId is not null).Select(i => i.CampaignId!.Value));
        var presentPaths = new HashSet<string>(items.Select(i => AdPath.Normalize(i.Path)), StringComparer.OrdinalIgnoreCase);
        // Categories of campaigns already in the block, looked up only for ids present in the
        // request; empty keys are left out, so uncategorized campaigns never conflict.
        var presentCategories = new HashSet<string>(presentIds.Where(byId.ContainsKey)
            .Select(id => AdCampaignRules.CategoryKey(byId[id].Category)).Where(k => k.Length > 0));

        var rejected = new List<AdAutoFillRejection>();
        var candidates = new List<(AdCampaign campaign, TimeSpan duration, double fairness, DateTime lastPlayed)>();

        foreach (var campaign in request.Campaigns)
        {
            // Presence is checked both by id and by case-insensitive normalized path, so the same
            // audio can't be booked twice under another campaign.
            if (presentIds.Contains(campaign.Id) || presentPaths.Contains(AdPath.Normalize(campaign.AudioPath)))
                continue;

            var context = new AdEligibilityContext
            {
                At = request.SlotAt,
                InsideBlock = true,
                ForAutoFill = true,
                BlockId = block.Id,
                SlotAt = request.SlotAt,
                PlaysInThisBlock = 1,
                FileExists = request.FileExists,
                Ledger = request.Ledger
            };
            var reasons = AdCampaignRules.Evaluate(campaign, context);
            // Any returned reason rejects the campaign, whatever its severity.
            if (reasons.Count > 0)
            {
                rejected.Add(new AdAutoFillRejection { Campaign = campaign, Reasons = reasons });
                continue;
            }

            // A measured duration comes first, and the stored DurationSeconds is used when
            // measuring yields zero or throws.
            var duration = AdBlockComposition.SafeDuration(request.ItemDuration, campaign.AudioPath);
            if (duration <= TimeSpan.Zero && campaign.DurationSeconds > 0)
                duration = TimeSpan.FromSeconds(campaign.DurationSeconds);
            // A campaign with no known length can't be fitted, so it is reported as MISSING_FILE.
            if (duration <= TimeSpan.Zero)
            {
                rejected.Add(new AdAutoFillRejection { Campaign = campaign, Reasons = { new AdIssue
                {
                    Code = "MISSING_FILE", Template = "Trajanje audio fajla nije poznato.",
                    CampaignId = campaign.Id, BlockId = block.Id
                } } });
                continue;
            }

            // Lower is better: 2 ledger plays at priority 4 score 0.5, which ranks ahead of 1 play
            // at priority 1, which scores 1.0.
            var fairness = request.Ledger.OnDate(campaign.Id, request.SlotAt, block.Id, request.SlotAt).Count()
                           / (double)AdCampaignRules.ClampPriority(campaign.Priority);
            // Latest play at or before the slot, ignoring the planned entry for this exact block
            // and slot; with no plays it is DateTime.MinValue, so never-played campaigns win ties.
            var lastPlayed = request.Ledger.All(campaign.Id)
                .Where(r => !(r.At <= request.SlotAt && r.Planned && r.BlockId == block.Id && r.SlotAt == request.SlotAt) && r.At <= request.SlotAt)
                .Select(r => r.At).DefaultIfEmpty(DateTime.MinValue).Max();
            candidates.Add((campaign, duration, fairness, lastPlayed));
        }

        var ordered = candidates
            .OrderBy(x => x.fairness)
            .ThenByDescending(x => AdCampaignRules.ClampPriority(x.campaign.Priority))
            .ThenBy(x => x.lastPlayed)
            .ThenBy(x => x.campaign.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.campaign.Id)
            .ToList();

        var added = new List<AdCampaign>();
        var addedItems = new List<AdBlockItem>();
        // Negative when the block already runs over its target, so then nothing fits. Example:
        // target 60s, total 45s leaves 15s; a 10s spot leaves 5s, a 20s spot is skipped, and a
        // later 5s spot still fits.
        var remaining = target - total;
        foreach (var (campaign, duration, _, _) in ordered)
        {
            var category = AdCampaignRules.CategoryKey(campaign.Category);
            // This check runs while placing spots rather than while ranking them, so a category
            // added earlier in this loop blocks later candidates; the rejection is only a warning.
            if (category.Length > 0 && presentCategories.Contains(category))
            {
                rejected.Add(new AdAutoFillRejection { Campaign = campaign, Reasons = { new AdIssue
                {
                    Code = "CATEGORY_CONFLICT", Severity = AdIssueSeverity.Warning,
                    Template = "Kategorija \"{0}\" već postoji u bloku.", Args = [campaign.Category],
                    CampaignId = campaign.Id, BlockId = block.Id
                } } });
                continue;
            }
            // Spots that are too long are skipped without a rejection entry, and shorter ones
            // further down can still fit.
            if (duration > remaining)
                continue;

            addedItems.Add(new AdBlockItem
            {
                Type = "REKLAMA", Path = campaign.AudioPath, CampaignId = campaign.Id, AutoFilled = true
            });
            added.Add(campaign);
            remaining -= duration;
            if (category.Length > 0)
                presentCategories.Add(category);
        }

        // The added spots go in as one contiguous run at the position InsertionIndex picks.
        if (addedItems.Count > 0)
            items.InsertRange(InsertionIndex(items), addedItems);

        var finalTotal = AdBlockComposition.Total(block.IntroPath, items, request.ItemDuration);
        // NoValidCandidate is set only when the block is still short of its target and nothing was
        // added.
        return new AdAutoFillResult
        {
            Items = items, Added = added, Rejected = rejected, Total = finalTotal, Target = target,
            NoValidCandidate = finalTotal < target && added.Count == 0
        };
    }

    /// <summary>
    /// Returns the position right after the last REKLAMA item. With no ad, it returns the position
    /// before the final item when there are at least two items (3 items give 2), and the end
    /// otherwise.
    /// </summary>
    public static int InsertionIndex(IReadOnlyList<AdBlockItem> items)
    {
        for (var i = items.Count - 1; i >= 0; i--)
            if (AdItemType.Normalize(items[i].Type) == "REKLAMA")
                return i + 1;
        return items.Count >= 2 ? items.Count - 1 : items.Count;
    }
}
