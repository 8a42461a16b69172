/*
 * Holds a client-filter sentinel string whose first character is the null character.
 */
namespace BrariTecRadioStudio.Services.Reports;

public static class ReportFilters
{
    public const string NoClient = "\0bez-klijenta";
}
