/*
 * Internal three-level alert scale: Info is 0, Warning 1, Critical 2.
 */
namespace BrariTecRadioStudio.UI;

internal enum OperatorAlertLevel
{
    Info,
    Warning,
    Critical
}
