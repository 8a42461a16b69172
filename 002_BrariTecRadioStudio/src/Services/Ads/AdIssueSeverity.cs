/*
 * Three ordered severity levels: Info is 0, Warning 1, Error 2.
 */
namespace BrariTecRadioStudio.Services.Ads;

public enum AdIssueSeverity
{
    Info,
    Warning,
    Error
}
