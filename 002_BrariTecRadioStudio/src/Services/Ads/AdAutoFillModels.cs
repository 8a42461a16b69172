/*
 * Input and output shapes for AdAutoFill.Fill. The request defaults to an empty block and campaign
 * list, an empty ledger, File.Exists and a duration function that returns zero. With that default
 * every total is zero and each campaign's length falls back to DurationSeconds.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrariTecRadioStudio.Services.Ads
{
    public sealed class AdAutoFillRequest
    {
        public DateTime SlotAt { get; init; }
        public AdBlockInfo Block { get; init; } = new AdBlockInfo();
        public IReadOnlyList<AdCampaign> Campaigns { get; init; } = Array.Empty<AdCampaign>();
        public AdPlayLedger Ledger { get; init; } = AdPlayLedger.Empty;
        public Func<string, bool> FileExists { get; init; } = File.Exists;

        public Func<string, TimeSpan> ItemDuration { get; init; } = _ => TimeSpan.Zero;
    }

    public sealed class AdAutoFillRejection
    {
        public AdCampaign Campaign { get; init; } = new AdCampaign();
        public List<AdIssue> Reasons { get; init; } = new();
    }

    public sealed class AdAutoFillResult
    {
        public List<AdBlockItem> Items { get; init; } = new();
        public List<AdCampaign> Added { get; init; } = new();
        public List<AdAutoFillRejection> Rejected { get; init; } = new();
        public TimeSpan Total { get; init; }
        public TimeSpan? Target { get; init; }

        /// <summary>
        /// Zero when there is no target or the total has reached it; a 60s target with a 52s total
        /// gives 8s.
        /// </summary>
        public TimeSpan Remaining => Target is TimeSpan target && target > Total ? target - Total : TimeSpan.Zero;
        public bool NoTarget { get; init; }
        public bool NoValidCandidate { get; init; }
    }
}
