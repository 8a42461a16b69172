using System.Globalization;
using System.IO;
using System.Text;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Services.Reports;

/// <summary>
/// Pomoćne funkcije za reportažu: čitanje višednevnog izvještaja i CSV izvoz.
/// </summary>
public static class ReportData
{
    /// <summary>
    /// Učitava sve log-datoteke u zadatom periodu. Vraća i datume dana koji nemaju
    /// izvještaj, kako bi se u reportaži znalo šta je nestalo.
    /// </summary>
    public static (List<AsRunEntry> entries, List<DateTime> missingDays) LoadPeriod(
        string reportsDirectory, DateTime from, DateTime to)
    {
        var entries = new List<AsRunEntry>();
        var missing = new List<DateTime>();

        // Both ends are inclusive and compared by date only, so a range of 3 to 5 March visits
        // three days; if from is after to, both lists come back empty.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            var path = Path.Combine(reportsDirectory, AsRunReader.FileNameFor(day));
            // A day with no file is recorded as missing rather than failing the whole period.
            if (!File.Exists(path)) { missing.Add(day); continue; }
            entries.AddRange(AsRunReader.ReadFile(path, day).Entries);
        }
        return (entries, missing);
    }

    /// <summary>Trajanje u obliku mm:ss, ili h:mm:ss za dugačke stavke.</summary>
    public static string Duration(TimeSpan span) =>
        span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes:00}:{span.Seconds:00}";

    /// <summary>Polja su razdvojena tačka-zarezom.</summary>
    public static string Csv(string? value)
    {
        var text = value ?? string.Empty;
        // A field is quoted only when it holds the separator, a quote or a line break; inner
        // quotes are doubled, so a"b becomes "a""b".
        return text.IndexOfAny([';', '"', '\n', '\r']) < 0
            ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    public static string CsvLine(params string[] values) =>
        string.Join(";", values.Select(Csv));

    /// <summary>
    /// The UTF-8 byte order mark is written so that spreadsheet programs detect the encoding.
    /// </summary>
    public static void WriteCsv(string path, IEnumerable<string> lines) =>
        File.WriteAllLines(path, lines, new UTF8Encoding(true));

    /// <summary>Datum u zapisu s tačkama koji se koristi u izvještaju i nazivima datoteka.</summary>
    public static string Date(DateTime value) =>
        value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
