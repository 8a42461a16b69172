/*
 * Five campaign states, with Active as the zero default.
 */
namespace BrariTecRadioStudio.Services.Ads;

public enum AdCampaignStatus { Active, Paused, Inactive, Expiring, Expired }
