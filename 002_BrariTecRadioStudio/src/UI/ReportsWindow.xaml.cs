/*
 * Builds advertising and music play reports from the broadcast log for a chosen date range, and
 * shows them in lists. It can also export them to CSV, print them as a FlowDocument, and open the
 * log folder. The constructor sets the period and fills the client and campaign filters.
 * Show_Click loads the log on a background thread and stores the result in _adReport or
 * _musicReport. RenderCurrent then draws whichever of the two belongs to the checked tab. Export
 * and print read that same stored report, so they only work after a successful Show, and the
 * _loading flag keeps the client box from rebuilding the campaign list while it is being refilled.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using BrariTecRadioStudio.Services.Reports;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Izveštaji iz evidencije emitovanja: po klijentu/reklami (koliko je puta koja reklama
/// emitovana) i muzički spisak. Izbor perioda, pregled u tabeli, izvoz u CSV
/// (Excel), štampa i otvaranje foldera s evidencijom.
/// </summary>
public partial class ReportsWindow : Window
{
    /// <summary>
    /// Sentinel filter value meaning "campaigns with a blank client", kept apart from null, which
    /// means all clients.
    /// </summary>
    private const string NoClient = "\0bez-klijenta";

    /// <summary>
    /// Owner window that supplies the campaign list, the reports directory and the station name.
    /// </summary>
    private readonly MainWindow _host;
    /// <summary>
    /// Last ad report built by Show. It stays null until the first successful build, and it
    /// survives tab switches so the ads tab can be redrawn without reloading.
    /// </summary>
    private AdClientReport? _adReport;
    private MusicReport? _musicReport;
    /// <summary>
    /// True while FillClients swaps the client list, so ClientBox_SelectionChanged does not rebuild
    /// campaigns for an intermediate selection; FillClients rebuilds them once at its end.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// music opens the music tab first; client preselects that client in the ad filters when it
    /// matches a listed value.
    /// </summary>
    public ReportsWindow(MainWindow host, bool music = false, string? client = null)
    {
        _host = host;
        InitializeComponent();
        BrariTecStudio.Ui.OasWindow.Apply(this);
        BrariTecStudio.Ui.OasWindow.KeepFrameOnMaximize(this);

        // Podrazumevani period: tekući mesec.
        var today = DateTime.Today;
        // For example, on 17 March the period becomes 1 March to 17 March.
        FromDate.SelectedDate = new DateTime(today.Year, today.Month, 1);
        ToDate.SelectedDate = today;

        // Filters are filled before UpdateTabUi; with no report built yet, the render only shows
        // the "choose a period" prompt.
        FillClients(client);
        // Checking the tab here raises Tab_Checked, but IsLoaded is still false, so the explicit
        // UpdateTabUi call below sets the panels.
        if (music) TabMusic.IsChecked = true;
        UpdateTabUi();
        // Zaglavlja tabela se ispisuju velikim slovima.
        Loaded += (_, _) => UppercaseHeaders();
    }

    /// <summary>
    /// Bira "Emitovanja reklama" sa izabranim klijentom.
    /// </summary>
    public void ShowAdsFor(string client)
    {
        // The client list is rebuilt with this client selected, but no new report is built; the
        // panel still shows the last ads report until Show is clicked.
        TabAds.IsChecked = true;
        FillClients(client);
        UpdateTabUi();
    }

    /// <summary>Ponovo primenjuje izabrani jezik.</summary>
    public void ApplyLanguage()
    {
        LanguageManager.ApplyTo(this);
        // Uppercasing runs after LanguageManager.ApplyTo so it acts on whatever header text the
        // language pass leaves behind.
        UppercaseHeaders();
    }

    private void UppercaseHeaders()
    {
        // Header TextBlocks are found by reference identity with the Rp.Head style resource, not
        // by name.
        var headerStyle = TryFindResource("Rp.Head");
        foreach (var text in FindVisualChildren<TextBlock>(this))
        {
            if (ReferenceEquals(text.Style, headerStyle) && !string.IsNullOrEmpty(text.Text))
                text.Text = text.Text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Lazy depth-first walk: each child is yielded before its own descendants, recursing through
    /// every nested level.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Short forms for translated text and translated format strings.
    /// </summary>
    private static string T(string key) => LanguageManager.T(key);
    private static string F(string key, params object[] args) => LanguageManager.F(key, args);

    private bool IsMusic => TabMusic.IsChecked == true;

    // ---------- filteri ----------

    private void FillClients(string? select)
    {
        // Client names are trimmed, blanks are dropped, and duplicates are merged
        // case-insensitively, keeping the first spelling. For example, " Acme" and "ACME" give the
        // single entry "Acme", whose label and value are the same.
        var campaigns = _host.AdCampaigns.Snapshot();
        var clients = campaigns
            .Select(c => (c.Client ?? string.Empty).Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new ClientOption(c, c))
            .ToList();
        // "All clients" always sits at index 0 with a null value; the "(no client)" entry is
        // appended last, and only if some campaign has a blank client.
        clients.Insert(0, new ClientOption(T("Svi klijenti"), null));
        if (campaigns.Any(c => string.IsNullOrWhiteSpace(c.Client)))
            clients.Add(new ClientOption(T("(bez klijenta)"), NoClient));

        _loading = true;
        ClientBox.ItemsSource = clients;
        ClientBox.DisplayMemberPath = nameof(ClientOption.Label);
        // FindIndex returns -1 for an unknown client; Math.Max turns that into 0, which selects
        // all clients.
        var index = string.IsNullOrWhiteSpace(select) ? 0
                  : clients.FindIndex(c => string.Equals(c.Value, select, StringComparison.CurrentCultureIgnoreCase));
        ClientBox.SelectedIndex = Math.Max(0, index);
        _loading = false;

        FillCampaigns();
    }

    /// <summary>
    /// Lists only the campaigns of the selected client. A null value shows every campaign, NoClient
    /// shows blank clients, and any other value is compared trimmed and case-insensitively. The
    /// selection then resets to "All ads", whose Id is null.
    /// </summary>
    private void FillCampaigns()
    {
        var client = (ClientBox.SelectedItem as ClientOption)?.Value;
        var campaigns = _host.AdCampaigns.Snapshot()
            .Where(c => client == null || (client == NoClient
                ? string.IsNullOrWhiteSpace(c.Client)
                : string.Equals((c.Client ?? string.Empty).Trim(), client, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new CampaignOption(c.DisplayName, c.Id))
            .ToList();
        campaigns.Insert(0, new CampaignOption(T("Sve reklame"), null));
        CampaignBox.ItemsSource = campaigns;
        CampaignBox.DisplayMemberPath = nameof(CampaignOption.Label);
        CampaignBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Skipped during FillClients, which rebuilds the campaigns itself when it finishes.
    /// </summary>
    private void ClientBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) FillCampaigns();
    }

    /// <summary>
    /// During construction the window is not loaded yet, and the constructor calls UpdateTabUi on
    /// its own.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) UpdateTabUi();
    }

    /// <summary>
    /// Switching tabs redraws from the stored report for that tab; it does not load data.
    /// </summary>
    private void UpdateTabUi()
    {
        AdFilters.Visibility = IsMusic ? Visibility.Collapsed : Visibility.Visible;
        AdsPanel.Visibility = IsMusic ? Visibility.Collapsed : Visibility.Visible;
        MusicPanel.Visibility = IsMusic ? Visibility.Visible : Visibility.Collapsed;
        RenderCurrent();
    }

    private void ThisMonth_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        FromDate.SelectedDate = new DateTime(today.Year, today.Month, 1);
        ToDate.SelectedDate = today;
    }

    /// <summary>
    /// For example, on 15 March 2024 the first day is 1 February and the last is 1 March minus one
    /// day, which is 29 February.
    /// </summary>
    private void LastMonth_Click(object sender, RoutedEventArgs e)
    {
        var firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var first = firstOfThisMonth.AddMonths(-1);
        FromDate.SelectedDate = first;
        ToDate.SelectedDate = first.AddMonths(1).AddDays(-1);
    }

    // ---------- prikaz ----------

    private async void Show_Click(object sender, RoutedEventArgs e)
    {
        // Missing dates default to today, and reversed dates are swapped. Exactly 400 days passes
        // the check: 1 Jan 2024 to 4 Feb 2025 is allowed, while 5 Feb 2025 is rejected.
        var from = (FromDate.SelectedDate ?? DateTime.Today).Date;
        var to = (ToDate.SelectedDate ?? DateTime.Today).Date;
        if (to < from) (from, to) = (to, from);
        if ((to - from).TotalDays > 400)
        {
            BrariTecStudio.Ui.OasDialog.Show(this, T("Period može biti najviše 400 dana."), Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Disabled for the whole run, so a second click cannot start an overlapping load; finally
        // turns it back on.
        ShowButton.IsEnabled = false;
        SummaryText.Text = T("Čitam evidenciju emitovanja...");
        try
        {
            // Every control value and the campaign snapshot are read here on the UI thread,
            // because WPF controls cannot be read from inside Task.Run.
            var directory = _host.ReportsDirectory;
            var music = IsMusic;
            var client = (ClientBox.SelectedItem as ClientOption)?.Value;
            var campaignId = (CampaignBox.SelectedItem as CampaignOption)?.Id;
            var campaigns = _host.AdCampaigns.Snapshot().ToList();
            // Ceo obračun ide van UI niti, da se prozor ne zamrzne dok računa.
            await Task.Run(() =>
            {
                // Only the field for the chosen report type is replaced; the other tab keeps its
                // earlier report.
                var (entries, missingDays) = ReportData.LoadPeriod(directory, from, to);
                if (music)
                    _musicReport = MusicReportBuilder.Build(entries, from, to, daysWithoutData: missingDays);
                else
                    _adReport = AdClientReportBuilder.Build(campaigns, entries, from, to, client, campaignId, missingDays);
            });

            // After the await, execution resumes on the UI thread. RenderCurrent uses the tab
            // checked now, which may differ from the one captured before loading.
            RenderCurrent();
        }
        catch (Exception ex)
        {
            // Greška se prikazuje korisniku i upisuje u evidenciju.
            AppLogger.Warn("REPORTS | izveštaj nije napravljen: " + ex.Message);
            // If loading or building throws, the previous report for the tab is left in place;
            // only the summary shows the error.
            SummaryText.Text = T("Izveštaj nije napravljen:") + " " + ex.Message;
        }
        finally
        {
            ShowButton.IsEnabled = true;
        }
    }

    private void RenderCurrent()
    {
        if (IsMusic) RenderMusic();
        else RenderAds();
    }

    /// <summary>
    /// A missing time shows as an em dash.
    /// </summary>
    private static string Stamp(DateTime? value) => value?.ToString("dd.MM.yyyy HH:mm") ?? "—";

    /// <summary>
    /// Without a report, the tables are cleared and export and print are disabled through SetEmpty.
    /// </summary>
    private void RenderAds()
    {
        var report = _adReport;
        if (report == null)
        {
            SummaryText.Text = T("Izaberi period i klikni Prikaži.");
            WarningText.Visibility = Visibility.Collapsed;
            SetEmpty(null, false);
            TotalsList.ItemsSource = null;
            PlaysList.ItemsSource = null;
            return;
        }

        // Report records are mapped to display rows whose durations and times are already
        // formatted strings.
        TotalsList.ItemsSource = report.Totals.Select(t => new TotalRow(
            t.Campaign, t.Client, t.Plays, ReportData.Duration(t.Total), Stamp(t.First), Stamp(t.Last))).ToList();
        PlaysList.ItemsSource = report.Rows.Select(r => new PlayRow(
            r.Start.ToString("dd.MM.yyyy"), r.Start.ToString("HH:mm:ss"), r.Campaign, r.Client,
            ReportData.Duration(r.Duration), r.Block)).ToList();

        SummaryText.Text = F("{0} – {1} · {2} · emitovanja: {3} · ukupno trajanje: {4}",
            ReportData.Date(report.From), ReportData.Date(report.To), ClientLabel(report.Client),
            report.TotalPlays, ReportData.Duration(report.TotalDuration));
        ShowWarnings(report.DaysWithoutData, report.UnmatchedAdRows);
        // Export and print are enabled only when individual play rows exist; otherwise the empty
        // message is shown.
        SetEmpty(report.Rows.Count == 0 ? T("Nema emitovanja reklama za izabrani period.") : null, report.Rows.Count > 0);
    }

    private void RenderMusic()
    {
        var report = _musicReport;
        if (report == null)
        {
            SummaryText.Text = T("Izaberi period i klikni Prikaži.");
            WarningText.Visibility = Visibility.Collapsed;
            SetEmpty(null, false);
            MusicList.ItemsSource = null;
            return;
        }

        MusicList.ItemsSource = report.Rows.Select(r => new MusicRow(
            r.Artist, r.Title, r.Plays, ReportData.Duration(r.Total),
            Stamp(r.First), Stamp(r.Last))).ToList();
        SummaryText.Text = F("{0} – {1} · različitih pesama: {2} · emitovanja: {3} · ukupno trajanje: {4}",
            ReportData.Date(report.From), ReportData.Date(report.To), report.Rows.Count, report.TotalPlays,
            ReportData.Duration(report.TotalDuration));
        // Music reports have no unmatched ad rows, so only the missing-day warning can appear.
        ShowWarnings(report.DaysWithoutData, 0);
        SetEmpty(report.Rows.Count == 0 ? T("Nema emitovane muzike za izabrani period.") : null, report.Rows.Count > 0);
    }

    /// <summary>
    /// Blank means all clients, NoClient means no client, and any other value is shown as it is.
    /// </summary>
    private string ClientLabel(string client) =>
        string.IsNullOrWhiteSpace(client) ? T("svi klijenti")
            : client == NoClient ? T("(bez klijenta)")
            : client;

    /// <summary>
    /// Missing days are listed only up to the first six, with an ellipsis after them. For example,
    /// 9 missing days gives the count 9, six dates and " …".
    /// </summary>
    private void ShowWarnings(IReadOnlyCollection<DateTime> missing, int unmatched)
    {
        var lines = new List<string>();
        if (missing.Count > 0)
        {
            var days = string.Join(", ", missing.Take(6).Select(d => d.ToString("dd.MM.")));
            lines.Add(F("Nema evidencije za {0} dana (program nije radio ili je fajl obrisan): {1}{2}",
                missing.Count, days, missing.Count > 6 ? " …" : string.Empty));
        }
        if (unmatched > 0)
        {
            lines.Add(F("{0} emitovanja tipa REKLAMA nije povezano ni sa jednom reklamom (džinglovi i intro blokova, obrisane reklame ili isti naziv fajla u dve reklame) i nisu uračunata.",
                unmatched));
        }
        WarningText.Text = string.Join("\n", lines);
        // The warning area is hidden when neither condition applies.
        WarningText.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A null message hides the empty-state text; hasData drives both the export and print buttons.
    /// </summary>
    private void SetEmpty(string? message, bool hasData)
    {
        EmptyText.Text = message ?? string.Empty;
        EmptyText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.IsEnabled = hasData;
        PrintButton.IsEnabled = hasData;
    }

    // ---------- izvoz i štampa ----------

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var music = IsMusic;
        // The default name is built from the stored report. For ads it includes the client label
        // passed through SafeFilePart, for example "Foo Bar/Inc" becomes "Foo_Bar_Inc".
        var defaultName = music
            ? $"muzika_{_musicReport?.From:yyyy-MM-dd}_{_musicReport?.To:yyyy-MM-dd}"
            : $"reklame_{SafeFilePart(ClientLabel(_adReport?.Client ?? string.Empty))}_{_adReport?.From:yyyy-MM-dd}_{_adReport?.To:yyyy-MM-dd}";
        var dialog = new SaveFileDialog
        {
            Title = T("Sačuvaj izveštaj"),
            Filter = LanguageManager.FileFilter("CSV za Excel (*.csv)|*.csv"),
            FileName = defaultName + ".csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // AdsCsv and MusicCsv are lazy iterators, so their lines are produced while WriteCsv
            // consumes them, inside this try block.
            ReportData.WriteCsv(dialog.FileName, music ? MusicCsv() : AdsCsv());
            AppLogger.Info("REPORTS | izveštaj sačuvan: " + dialog.FileName);
            HintText.Text = F("Sačuvano: {0}", Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            BrariTecStudio.Ui.OasDialog.Show(this, T("Izveštaj nije sačuvan:") + " " + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Invalid file-name characters and spaces become underscores, and leading or trailing
    /// underscores are trimmed. If nothing is left, the result is "svi".
    /// </summary>
    private static string SafeFilePart(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(text.Select(ch => invalid.Contains(ch) || ch == ' ' ? '_' : ch).ToArray()).Trim('_');
        return cleaned.Length == 0 ? "svi" : cleaned;
    }

    /// <summary>
    /// Falls back to a fixed name when the host has no station name.
    /// </summary>
    private string Station => string.IsNullOrWhiteSpace(_host.StationName) ? "BrariTec Studio" : _host.StationName;

    /// <summary>
    /// Layout is a summary block, a blank line, a per-campaign totals table, a blank line, then one
    /// line per play. The null-forgiving operator relies on export being enabled only after a
    /// report with rows was rendered.
    /// </summary>
    private IEnumerable<string> AdsCsv()
    {
        var report = _adReport!;
        yield return ReportData.CsvLine(T("Izveštaj o emitovanju reklama"), Station);
        yield return ReportData.CsvLine(T("Period"), ReportData.Date(report.From) + " – " + ReportData.Date(report.To));
        yield return ReportData.CsvLine(T("Klijent"), ClientLabel(report.Client));
        yield return ReportData.CsvLine(T("Ukupno emitovanja"), report.TotalPlays.ToString());
        yield return ReportData.CsvLine(T("Ukupno trajanje"), ReportData.Duration(report.TotalDuration));
        yield return string.Empty;
        yield return ReportData.CsvLine(T("Reklama"), T("Klijent"), T("Emitovanja"), T("Ukupno trajanje"), T("Prvo"), T("Poslednje"));
        foreach (var t in report.Totals)
            yield return ReportData.CsvLine(t.Campaign, t.Client, t.Plays.ToString(), ReportData.Duration(t.Total), Stamp(t.First), Stamp(t.Last));
        yield return string.Empty;
        yield return ReportData.CsvLine(T("Datum"), T("Vreme"), T("Reklama"), T("Klijent"), T("Trajanje"), T("Blok"));
        foreach (var r in report.Rows)
            yield return ReportData.CsvLine(r.Start.ToString("dd.MM.yyyy"), r.Start.ToString("HH:mm:ss"), r.Campaign, r.Client,
                ReportData.Duration(r.Duration), r.Block);
    }

    /// <summary>
    /// Unlike the on-screen list and the printout, the CSV also carries each song's file.
    /// </summary>
    private IEnumerable<string> MusicCsv()
    {
        var report = _musicReport!;
        yield return ReportData.CsvLine(T("Spisak emitovane muzike"), Station);
        yield return ReportData.CsvLine(T("Period"), ReportData.Date(report.From) + " – " + ReportData.Date(report.To));
        yield return ReportData.CsvLine(T("Ukupno emitovanja"), report.TotalPlays.ToString());
        yield return ReportData.CsvLine(T("Ukupno trajanje"), ReportData.Duration(report.TotalDuration));
        yield return string.Empty;
        yield return ReportData.CsvLine(T("Izvođač"), T("Naslov"), T("Emitovanja"), T("Ukupno trajanje"), T("Prvo"), T("Poslednje"), T("Fajl"));
        foreach (var r in report.Rows)
            yield return ReportData.CsvLine(r.Artist, r.Title, r.Plays.ToString(), ReportData.Duration(r.Total),
                Stamp(r.First), Stamp(r.Last), r.File);
    }

    /// <summary>
    /// The page size comes from the chosen printer's printable area. A padding of 48
    /// device-independent units is half an inch.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var document = IsMusic ? BuildMusicDocument() : BuildAdsDocument();
            document.PageWidth = dialog.PrintableAreaWidth;
            document.PageHeight = dialog.PrintableAreaHeight;
            document.PagePadding = new Thickness(48);
            // An infinite column width keeps the FlowDocument in a single column instead of
            // splitting the page into several.
            document.ColumnWidth = double.PositiveInfinity;
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, Title);
            AppLogger.Info("REPORTS | izveštaj poslat na štampu.");
        }
        catch (Exception ex)
        {
            BrariTecStudio.Ui.OasDialog.Show(this, T("Štampa nije uspela:") + " " + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Starts every printout with a title, the station name and one paragraph per meta line, in
    /// black on white.
    /// </summary>
    private FlowDocument NewDocument(string title, IEnumerable<string> meta)
    {
        var doc = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11,
            Background = System.Windows.Media.Brushes.White,
            Foreground = System.Windows.Media.Brushes.Black
        };
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        doc.Blocks.Add(new Paragraph(new Run(Station)) { FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var line in meta)
            doc.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 2) });
        return doc;
    }

    /// <summary>
    /// A width greater than zero is a fixed size; zero gives a star column that takes the remaining
    /// width. The header row goes into the only row group, which AddRow later appends to.
    /// </summary>
    private static Table NewTable(IReadOnlyList<(string Title, double Width)> columns)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var column in columns)
            table.Columns.Add(new TableColumn { Width = column.Width > 0 ? new GridLength(column.Width) : new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        var header = new TableRow { Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(230, 234, 240)) };
        foreach (var column in columns)
            header.Cells.Add(Cell(column.Title, bold: true));
        group.Rows.Add(header);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Null text becomes empty. Each cell gets a thin bottom border as a row separator.
    /// </summary>
    private static TableCell Cell(string text, bool bold = false, bool right = false)
    {
        return new TableCell(new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness(0),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left })
        {
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Padding = new Thickness(4, 2, 4, 2),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(208, 213, 221)),
            BorderThickness = new Thickness(0, 0, 0, 0.5)
        };
    }

    /// <summary>
    /// Each tuple is one cell; Right aligns numbers and durations to the right.
    /// </summary>
    private static void AddRow(Table table, params (string Text, bool Right)[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells) row.Cells.Add(Cell(c.Text, right: c.Right));
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// The printed totals leave out the first and last play times, and the play table leaves out
    /// the client column that the CSV includes.
    /// </summary>
    private FlowDocument BuildAdsDocument()
    {
        var report = _adReport!;
        var doc = NewDocument(T("Izveštaj o emitovanju reklama"),
        [
            $"{T("Period")}: {ReportData.Date(report.From)} – {ReportData.Date(report.To)}",
            T("Klijent") + ": " + ClientLabel(report.Client),
            $"{T("Ukupno emitovanja")}: {report.TotalPlays} · {T("Ukupno trajanje")}: {ReportData.Duration(report.TotalDuration)}"
        ]);
        var totals = NewTable([(T("Reklama"), 0), (T("Klijent"), 150), (T("Emitovanja"), 80), (T("Ukupno"), 80)]);
        foreach (var t in report.Totals)
            AddRow(totals, (t.Campaign, false), (t.Client, false), (t.Plays.ToString(), true), (ReportData.Duration(t.Total), true));
        doc.Blocks.Add(totals);

        doc.Blocks.Add(new Paragraph(new Run(T("Pojedinačna emitovanja")))
            { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 0) });
        var plays = NewTable([(T("Datum"), 80), (T("Vreme"), 65), (T("Reklama"), 0), (T("Trajanje"), 60), (T("Blok"), 130)]);
        foreach (var r in report.Rows)
            AddRow(plays, (r.Start.ToString("dd.MM.yyyy"), false), (r.Start.ToString("HH:mm:ss"), false), (r.Campaign, false),
                (ReportData.Duration(r.Duration), true), (r.Block, false));
        doc.Blocks.Add(plays);
        // The footer records when the document was generated, not the period it covers.
        doc.Blocks.Add(new Paragraph(new Run(F("Izvor: evidencija emitovanja programa BrariTec Studio. Napravljeno {0}.", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))))
            { FontSize = 9, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 16, 0, 0) });
        return doc;
    }

    private FlowDocument BuildMusicDocument()
    {
        var report = _musicReport!;
        var doc = NewDocument(T("Spisak emitovane muzike"),
        [
            $"{T("Period")}: {ReportData.Date(report.From)} – {ReportData.Date(report.To)}",
            $"{T("Različitih pesama")}: {report.Rows.Count} · {T("Ukupno emitovanja")}: {report.TotalPlays} · {T("Ukupno trajanje")}: {ReportData.Duration(report.TotalDuration)}"
        ]);
        // Only the title column stretches; the artist, play count and total columns have fixed
        // widths.
        var table = NewTable([(T("Izvođač"), 170), (T("Naslov"), 0), (T("Emitovanja"), 75), (T("Ukupno"), 70)]);
        foreach (var r in report.Rows)
            AddRow(table, (r.Artist, false), (r.Title, false), (r.Plays.ToString(), true), (ReportData.Duration(r.Total), true));
        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Run(F("Izvor: evidencija emitovanja programa BrariTec Studio. Napravljeno {0}.", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))))
            { FontSize = 9, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 16, 0, 0) });
        return doc;
    }

    private void OpenReportsFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so Explorer opens an existing path; the quotes keep
            // paths with spaces as a single argument.
            Directory.CreateDirectory(_host.ReportsDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _host.ReportsDirectory + "\"") { UseShellExecute = true });
        }
        catch { /* otvaranje foldera je pogodnost */ }
    }

    /// <summary>
    /// A null Value means all clients; NoClient means campaigns without a client.
    /// </summary>
    private sealed record ClientOption(string Label, string? Value);
    /// <summary>
    /// A null Id means all ads of the selected client.
    /// </summary>
    private sealed record CampaignOption(string Label, Guid? Id);
    /// <summary>
    /// Display rows hold values already formatted for binding, so the lists need no converters.
    /// </summary>
    private sealed record TotalRow(string Campaign, string Client, int Plays, string Total, string First, string Last);
    private sealed record PlayRow(string Date, string Time, string Campaign, string Client, string Duration, string Block);
    private sealed record MusicRow(string Artist, string Title, int Plays, string Total, string First, string Last);
}
