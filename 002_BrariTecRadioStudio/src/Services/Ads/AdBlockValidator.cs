/*
 * Validates one ad block and returns its issues plus its total and target durations. The request
 * supplies the clock, the play ledger and delegates for campaign lookup, file checks and item
 * durations. Validate checks for an empty block and missing files, then resolves ad and sponsor
 * items to campaigns. Each distinct campaign is evaluated once by AdCampaignRules, and repeats and
 * shared categories become warnings. Last, the summed duration is compared with the block's
 * target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrariTecRadioStudio.Services.Ads;

public sealed class AdBlockValidationRequest
{
    public AdBlockInfo Block { get; init; } = new();
    public DateTime? SlotAt { get; init; }
    public DateTime Now { get; init; } = DateTime.Now;
    /// <summary>
    /// With the default lookup every campaign is null, so each REKLAMA item gets INVALID_REFERENCE
    /// and no campaign rules run.
    /// </summary>
    public Func<Guid?, string, AdCampaign?> FindCampaign { get; init; } = (_, _) => null;
    public AdPlayLedger Ledger { get; init; } = AdPlayLedger.Empty;
    public Func<string, bool> FileExists { get; init; } = File.Exists;
    public Func<string, TimeSpan> ItemDuration { get; init; } = _ => TimeSpan.Zero;
}

public sealed class AdBlockValidation
{
    public List<AdIssue> Issues { get; init; } = new();
    public TimeSpan Total { get; init; }
    public int Count { get; init; }
    public TimeSpan? Target { get; init; }
    /// <summary>
    /// Remaining and Over never both have a value: with a 60s target, a 45s total gives Remaining
    /// 15s, and a 70s total gives Over 10s.
    /// </summary>
    public TimeSpan? Remaining => Target is { } target && target >= Total ? target - Total : null;
    public TimeSpan? Over => Target is { } target && Total > target ? Total - target : null;
    public bool HasErrors => Issues.Any(i => i.Severity == AdIssueSeverity.Error);
    public bool HasWarnings => Issues.Any(i => i.Severity == AdIssueSeverity.Warning);
    public IEnumerable<AdIssue> ForItem(int index) => Issues.Where(i => i.ItemIndex == index);
}

public static class AdBlockValidator
{
    public static AdBlockValidation Validate(AdBlockValidationRequest request)
    {
        var block = request.Block;
        var issues = new List<AdIssue>();
        // Rules are judged at the slot time when one is given, otherwise at the current time.
        var now = request.SlotAt ?? request.Now;
        var items = block.Items;

        if (items.Count == 0 && string.IsNullOrWhiteSpace(block.IntroPath))
            issues.Add(new AdIssue { Code = "EMPTY_BLOCK", Template = "Blok nema nijednu stavku.",
                BlockId = block.Id, At = request.SlotAt });

        if (!string.IsNullOrWhiteSpace(block.IntroPath) && !AdCampaignRules.SafeExists(request.FileExists, block.IntroPath))
            issues.Add(new AdIssue { Code = "MISSING_FILE", Template = "Nedostaje intro bloka: {0}",
                Args = [AdPath.FileName(block.IntroPath)], BlockId = block.Id, At = request.SlotAt, ItemIndex = -1 });

        var resolved = new List<(int index, AdCampaign campaign)>();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var type = AdItemType.Normalize(item.Type);

            if (!AdCampaignRules.SafeExists(request.FileExists, item.Path))
                issues.Add(new AdIssue { Code = "MISSING_FILE", Template = "Nedostaje audio fajl: {0}",
                    Args = [AdPath.FileName(item.Path)], BlockId = block.Id, ItemIndex = index, At = request.SlotAt,
                    CampaignId = item.CampaignId });

            // Only ad and sponsor items are matched to campaigns; other item types get just the
            // file check.
            if (type != "REKLAMA" && type != "SPONZOR")
                continue;

            var campaign = request.FindCampaign(item.CampaignId, item.Path);
            if (campaign is null)
            {
                // An unmatched sponsor item is skipped silently; only an unmatched ad is an error.
                if (type == "REKLAMA")
                    issues.Add(new AdIssue { Code = "INVALID_REFERENCE", Template = "Reklama \"{0}\" nije u listi reklama.",
                        Args = [AdPath.FileName(item.Path)], BlockId = block.Id, ItemIndex = index, At = request.SlotAt });
                continue;
            }
            resolved.Add((index, campaign));
        }

        foreach (var group in resolved.GroupBy(x => x.campaign.Id))
        {
            var placements = group.ToList();
            var first = placements[0];
            // The ledger is only used when the block has a slot time; without one, an empty ledger
            // is passed.
            var context = new AdEligibilityContext
            {
                At = now, InsideBlock = true, BlockId = block.Id, SlotAt = request.SlotAt,
                PlaysInThisBlock = placements.Count,
                FileExists = request.FileExists,
                Ledger = request.SlotAt.HasValue ? request.Ledger : AdPlayLedger.Empty
            };
            foreach (var issue in AdCampaignRules.Evaluate(first.campaign, context))
            {
                // Missing item files are already reported by the per-item check, so MISSING_FILE
                // results from the campaign rules are dropped here.
                if (issue.Code == "MISSING_FILE") continue;
                // Rule issues are attached to the campaign's first placement in the block.
                issues.Add(WithItem(issue, first.index, request.SlotAt));
            }
            if (placements.Count > 1)
            {
                // Every placement after the first gets its own duplicate warning: a campaign
                // placed three times gives two warnings.
                foreach (var rest in placements.Skip(1))
                    issues.Add(new AdIssue
                    {
                        Code = "DUPLICATE_IN_BLOCK", Severity = AdIssueSeverity.Warning,
                        Template = "Reklama \"{0}\" je više puta u istom bloku.",
                        Args = [rest.campaign.DisplayName], CampaignId = rest.campaign.Id, BlockId = block.Id,
                        ItemIndex = rest.index, At = request.SlotAt
                    });
            }
        }

        // Deduplicating by campaign first keeps a repeated campaign from conflicting with itself,
        // and an empty category key never conflicts. With A, B and C sharing a category, B and C
        // are warned and each message lists "A, B, C".
        foreach (var group in resolved.GroupBy(x => x.campaign.Id)
                     .Select(g => g.First())
                     .GroupBy(x => AdCampaignRules.CategoryKey(x.campaign.Category))
                     .Where(g => g.Key.Length > 0 && g.Count() > 1))
        {
            var names = string.Join(", ", group.Select(x => x.campaign.DisplayName));
            foreach (var rest in group.Skip(1))
                issues.Add(new AdIssue
                {
                    Code = "CATEGORY_CONFLICT", Severity = AdIssueSeverity.Warning,
                    Template = "KONFLIKT KATEGORIJE \"{0}\": {1}", Args = [rest.campaign.Category, names],
                    CampaignId = rest.campaign.Id, BlockId = block.Id, ItemIndex = rest.index, At = request.SlotAt
                });
        }

        var total = AdBlockComposition.Total(block.IntroPath, items, request.ItemDuration);
        // A missing or non-positive target means no limit, and the same rule decides whether
        // Target is set in the result.
        if (block.Target is { } target && target > TimeSpan.Zero && total > target)
            issues.Add(new AdIssue
            {
                Code = "OVER_TARGET", Severity = AdIssueSeverity.Warning,
                Template = "PREKORAČENJE ciljnog trajanja: {0}", Args = [AdText.Duration(total - target)],
                BlockId = block.Id, At = request.SlotAt
            });

        return new AdBlockValidation
        {
            Issues = issues, Total = total, Count = items.Count + (string.IsNullOrWhiteSpace(block.IntroPath) ? 0 : 1),
            Target = block.Target is { } t && t > TimeSpan.Zero ? t : null
        };
    }

    /// <summary>
    /// Copies the issue, replacing its item index and time with the placement's index and the slot
    /// time.
    /// </summary>
    private static AdIssue WithItem(AdIssue issue, int index, DateTime? slotAt) => new()
    {
        Code = issue.Code, Severity = issue.Severity, Template = issue.Template, Args = issue.Args,
        CampaignId = issue.CampaignId, BlockId = issue.BlockId, ItemIndex = index, At = slotAt
    };
}
