/*
 * Builds spoken time announcements from numbered audio clips and refreshes the library, mask, ad
 * and scheduler lists, and opens a diagnostics window. For an announcement, a time is turned into
 * an ordered list of existing files (optional intro, hour, minute, optional seconds slot). The
 * list is then merged into one generated float WAV, with optional silence trimming and resampling
 * to the first clip's format. The list-refresh methods re-run the service filters against the
 * search boxes and rebind the list controls. The ad list combines each track with its scheduler
 * entry, next-run preview and a cached duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Materialises the sequence once with ToList so the files are checked a single time. An empty
    /// result reports the missing files and the base folder instead of previewing.
    /// </summary>
    internal void PreviewTimeAnnouncement() => SafeUiAction(() =>
    {
        var seq = BuildTimeAnnouncementSequence(DateTime.Now).ToList();
        if (seq.Count == 0) { AppendStatus(T("Nedostaju audio fajlovi za emitovanje tačnog vremena.") + " " + TimeAnnouncementBasePath); return; }
        PreviewToCue(CreateMergedTimeAnnouncement(seq), T("Tačno vreme") + " " + DateTime.Now.ToString("HH:mm"));
    }, "Greška pri preslušavanju tačnog vremena");

    internal static string DefaultTimeFolder => DefaultTimeAnnouncementFolder;

    /// <summary>
    /// Counts how many clips resolve in each subfolder, so a complete folder yields (24, 60, 6,
    /// true). Beep is true if any one of the three intro candidates exists, not only the beep file
    /// itself.
    /// </summary>
    internal static (int Hours, int Minutes, int Seconds, bool Beep) CheckTimeFolder(string folder)
    {
        int H = Enumerable.Range(0, 24).Count(h => ResolveNumberAudio(Path.Combine(folder, "Sati"), h) != null);
        int M = Enumerable.Range(0, 60).Count(m => ResolveNumberAudio(Path.Combine(folder, "Minuti"), m) != null);
        int S = new[] { 0, 10, 20, 30, 40, 50 }.Count(s => ResolveNumberAudio(Path.Combine(folder, "Sekunde"), s) != null);
        bool B = ResolveTimeAudioFile(Path.Combine(folder, "Sati", "Vreme.Mp3"),
            Path.Combine(folder, "Sati", "Beeps", "Vreme.Mp3"),
            Path.Combine(folder, "Sati", "Beeps", "Beep Osnovni Pre Tacnog Vremena.Mp3")) != null;
        return (H, M, S, B);
    }

    /// <summary>
    /// Intro order is the beep clip first, then the "Vreme" clip from either Sati or Sati/Beeps.
    /// Each is skipped on its own when no candidate exists.
    /// </summary>
    private IEnumerable<string> BuildIntroFiles()
    {
        var list = new List<string>();
        AppendIfExists(list, ResolveTimeAudioFile(Path.Combine(TimeAnnouncementBasePath, "Sati", "Beeps", "Beep Osnovni Pre Tacnog Vremena.Mp3")));
        AppendIfExists(list, ResolveTimeAudioFile(
            Path.Combine(TimeAnnouncementBasePath, "Sati", "Vreme.Mp3"),
            Path.Combine(TimeAnnouncementBasePath, "Sati", "Beeps", "Vreme.Mp3")));
        return list;
    }

    /// <summary>
    /// Example for 14:37:28 with intro and seconds on: beep, Vreme, Sati/14, Minuti/37, Sekunde/30.
    /// </summary>
    private IEnumerable<string> BuildTimeAnnouncementSequence(DateTime time)
    {
        var list = new List<string>();
        if (_settings.TimeAnnouncementIntro) list.AddRange(BuildIntroFiles());
        AppendIfExists(list, ResolveHourAudio(time.Hour));
        AppendIfExists(list, ResolveMinuteAudio(time.Minute));
        if (_settings.TimeAnnouncementSeconds) AppendIfExists(list, ResolveSecondAudio(time.Second));
        // Where is lazy, so existence is checked again each time the result is enumerated.
        return list.Where(File.Exists);
    }

    private string ResolveHourAudio(int hour)
    {
        return ResolveNumberAudio(Path.Combine(TimeAnnouncementBasePath, "Sati"), hour);
    }

    private string ResolveMinuteAudio(int minute)
    {
        return ResolveNumberAudio(Path.Combine(TimeAnnouncementBasePath, "Minuti"), minute);
    }

    /// <summary>
    /// Rounds the second to the nearest ten-second clip, with 55–59 mapped to 50 rather than
    /// wrapping to 0. Example: 28 → 30, 4 → 0, 57 → 50.
    /// </summary>
    private string ResolveSecondAudio(int second)
    {
        var folder = Path.Combine(TimeAnnouncementBasePath, "Sekunde");
        return ResolveNumberAudio(folder, second switch
        {
            < 5 => 0,
            < 15 => 10,
            < 25 => 20,
            < 35 => 30,
            < 45 => 40,
            _ => 50
        });
    }

    /// <summary>
    /// Callers must pass at least one path, since paths[0] is read unconditionally.
    /// </summary>
    private string CreateMergedTimeAnnouncement(IReadOnlyList<string> paths)
    {
        var trim = _settings.EnableSilenceTrim;
        // A lone clip with trimming off is played directly, with no copy and no trailing silence
        // added.
        if (paths.Count == 1 && !trim)
            return paths[0];

        var folder = Path.Combine(AppPaths.DataDirectory, "TacnoVreme", "Generated");
        Directory.CreateDirectory(folder);
        // The millisecond timestamp keeps rapid successive previews from colliding on one file
        // name.
        var outputPath = Path.Combine(folder, $"tacno-vreme-{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
        // Runs before the new file is written, so up to six older files remain beside the new one.
        CleanupOldTimeAnnouncements(folder, 6);
        WaveFormat format;
        using (var firstReader = new AudioFileReader(paths[0]))
        {
            // The output takes its sample rate and channel count from the first clip. Every later
            // clip is either appended as is or resampled to match.
            format = WaveFormat.CreateIeeeFloatWaveFormat(firstReader.WaveFormat.SampleRate, firstReader.WaveFormat.Channels);
        }

        using var writer = new WaveFileWriter(outputPath, format);
        foreach (var path in paths)
        {
            using var reader = new AudioFileReader(path);
            // Trimming wraps the reader, but the format check below still reads the reader's own
            // format, which the offset provider does not change.
            ISampleProvider part = trim ? TrimTimePart(reader, path) : reader;
            if (reader.WaveFormat.SampleRate == format.SampleRate && reader.WaveFormat.Channels == format.Channels)
            {
                AppendSampleProviderToWriter(part, writer);
                continue;
            }

            // Only clips whose rate or channel count differ from the first clip reach this path. A
            // quality of 60 is the resampler's highest setting.
            using var resampler = new MediaFoundationResampler(part.ToWaveProvider(), format)
            {
                ResamplerQuality = 60
            };
            var source = resampler.ToSampleProvider();
            AppendSampleProviderToWriter(source, writer);
        }

        // Trimmed output gets a short 250 ms tail; untrimmed output gets 850 ms.
        AppendTrailingSilence(writer, format, trim ? 250 : 850);

        return outputPath;
    }

    /// <summary>
    /// Example: total 1.20 s, lead 0.15 s, trail 0.30 s gives duration 0.75 s, so 0.15 s is skipped
    /// and 0.75 s taken. The untrimmed reader is returned when the analysis has no length, would
    /// keep under 0.10 s, or finds no silence at either end. It is also returned if the analysis
    /// throws.
    /// </summary>
    private static ISampleProvider TrimTimePart(AudioFileReader reader, string path)
    {
        try
        {
            var silence = SilenceTrimService.AnalyzeNow(path, 30);
            var duration = silence.TotalSeconds - silence.LeadSeconds - silence.TrailSeconds;
            if (silence.TotalSeconds <= 0 || duration < 0.10 || (silence.LeadSeconds <= 0 && silence.TrailSeconds <= 0))
                return reader;
            return new OffsetSampleProvider(reader)
            {
                SkipOver = TimeSpan.FromSeconds(silence.LeadSeconds),
                Take = TimeSpan.FromSeconds(duration)
            };
        }
        catch
        {
            return reader;
        }
    }

    /// <summary>
    /// Keeps the newest `keep` files by creation time and deletes the rest. Any file that cannot be
    /// deleted, and any folder error, is ignored.
    /// </summary>
    private static void CleanupOldTimeAnnouncements(string folder, int keep)
    {
        try
        {
            var files = new DirectoryInfo(folder).GetFiles("tacno-vreme-*.wav")
                .OrderByDescending(f => f.CreationTimeUtc)
                .Skip(keep);
            foreach (var file in files)
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    private static void AppendReaderToWriter(AudioFileReader reader, WaveFileWriter writer)
    {
        AppendSampleProviderToWriter(reader, writer);
    }

    /// <summary>
    /// Copies until Read returns 0, in blocks of up to 16384 floats.
    /// </summary>
    private static void AppendSampleProviderToWriter(ISampleProvider sampleProvider, WaveFileWriter writer)
    {
        var buffer = new float[16384];
        int read;
        while ((read = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            writer.WriteSamples(buffer, 0, read);
        }
    }

    private static void AppendTrailingSilence(WaveFileWriter writer, WaveFormat format, int milliseconds)
    {
        // Counts interleaved samples, so channels multiply the rate. Example: 44100 Hz stereo for
        // 250 ms gives 44100 × 2 × 0.25 = 22050 samples.
        var sampleCount = (int)(format.SampleRate * format.Channels * (milliseconds / 1000.0));
        if (sampleCount <= 0) return;
        // A new float array is all zeros, which is digital silence.
        var buffer = new float[sampleCount];
        writer.WriteSamples(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Pads the number to two digits, so 7 looks for "07". Three spellings of the extension are
    /// tried, first in the main folder and then in each non-blank fallback folder.
    /// </summary>
    private static string ResolveNumberAudio(string folderPath, int value, params string[] fallbackFolders)
    {
        var stem = value.ToString("00");
        var candidates = new List<string>
        {
            Path.Combine(folderPath, stem + ".Mp3"),
            Path.Combine(folderPath, stem + ".mp3"),
            Path.Combine(folderPath, stem + ".MP3")
        };

        foreach (var fallback in fallbackFolders)
        {
            if (string.IsNullOrWhiteSpace(fallback)) continue;
            candidates.Add(Path.Combine(fallback, stem + ".Mp3"));
            candidates.Add(Path.Combine(fallback, stem + ".mp3"));
            candidates.Add(Path.Combine(fallback, stem + ".MP3"));
        }

        return ResolveTimeAudioFile(candidates.ToArray());
    }

    /// <summary>
    /// Returns the first candidate that exists, in argument order, or null when none does; blank
    /// entries are skipped.
    /// </summary>
    private static string? ResolveTimeAudioFile(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    private static void AppendIfExists(ICollection<string> target, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            target.Add(path);
    }

    /// <summary>
    /// The count text shows the service's total, not the number left after filtering.
    /// </summary>
    private void RefreshLibrary()
    {
        _libraryView = _libraryService.Filter(LibrarySearchBox?.Text);
        LibraryList.ItemsSource = _libraryView;
        LibraryCountText.Text = LanguageManager.F("{0} fajlova", _libraryService.Count);
    }

    private void RefreshMasks()
    {
        _maskView = _maskService.Filter(MaskSearchBox?.Text);
        MaskList.ItemsSource = _maskView.Select(t => t.DisplayName).ToList();
        MaskCountText.Text = LanguageManager.F("{0} stavki", _maskService.Count);
    }

    private void RefreshAds()
    {
        // Brings campaigns in line with the current ad files before the list is built; force is
        // false.
        _adCampaignService.SyncWithAdList(_adsService.Tracks.Select(t => t.FilePath), force: false);
        _adsView = _adsService.Filter(AdsSearchBox?.Text);
        var now = DateTime.Now;
        var items = _adsView
            .Select(t =>
            {
                // Each ad is matched to a scheduler item by its file path with the source "Fajl".
                // The preview is then built for the same `now` used for every row.
                var scheduled = _schedulerService.FindBySource(t.FilePath, "Fajl");
                return new { Track = t, Scheduled = scheduled, Preview = SchedulerPreviewHelper.Build(scheduled, now) };
            })
            .ToList();

        // The ad whose preview has the earliest next run becomes the highlighted next item. It is
        // null when no ad has a next run.
        var nextItem = items.Where(x => x.Preview.NextRunAt.HasValue).OrderBy(x => x.Preview.NextRunAt!.Value).FirstOrDefault()?.Scheduled;
        var rows = new List<AdListRow>(items.Count);
        // Index is one-based and follows the filtered order.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            rows.Add(new AdListRow
            {
                Index = i + 1,
                DisplayName = item.Track.DisplayName,
                DurationText = GetAdDurationText(item.Track.FilePath),
                StatusText = ResolveScheduledStatusText(item.Preview, item.Scheduled, nextItem),
                NextPlayText = FormatNextPlayText(item.Preview.NextRunAt),
                CountdownText = FormatCountdownText(item.Preview.NextRunAt, now),
                StatusBrush = ResolveScheduledStatusBrush(item.Preview, item.Scheduled, nextItem),
                StatusTextBrush = ResolveScheduledStatusTextBrush(item.Preview, item.Scheduled, nextItem),
                CountdownBrush = ResolveCountdownBrush(item.Preview.NextRunAt, now)
            });
        }

        AdsList.ItemsSource = rows;
        AdsCountText.Text = LanguageManager.F("{0} stavki", _adsService.Count);
    }

    private string GetAdDurationText(string filePath)
    {
        // The cache is keyed by file path. Failed reads are not cached, so a broken file is
        // retried on every refresh.
        if (_adsDurationCache.TryGetValue(filePath, out var cached))
        {
            return FormatDuration(cached);
        }

        try
        {
            using var reader = new AudioFileReader(filePath);
            var duration = reader.TotalTime;
            _adsDurationCache[filePath] = duration;
            return FormatDuration(duration);
        }
        catch
        {
            return "--:--";
        }
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Example: 95 s gives "1:35" and 3725 s gives "1:02:05".
        return duration.TotalHours >= 1
            ? duration.ToString(@"h\:mm\:ss")
            : duration.ToString(@"m\:ss");
    }

    /// <summary>
    /// Checks run in a fixed order: no schedule, disabled, suspended, next in line, and otherwise
    /// active. A disabled item therefore never shows as next.
    /// </summary>
    private static string ResolveAdStatusText(PlaylistTrack track, ScheduledItem? scheduled, ScheduledItem? nextItem)
    {
        if (scheduled is null) return LanguageManager.T("Bez tajmera");
        if (!scheduled.Enabled) return LanguageManager.T("Isključena");
        if (scheduled.Suspended) return LanguageManager.T("Suspendovana");
        if (nextItem is not null && string.Equals(nextItem.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            // A "Jednom" item shows its RunAt clock time. Every other mode shows its TimeOfDay.
            var next = nextItem.Mode == "Jednom" ? nextItem.RunAt.ToString("HH:mm") : nextItem.TimeOfDay.ToString(@"hh\:mm");
            return LanguageManager.T("Sledeća") + " " + next;
        }

        return LanguageManager.T("Aktivna");
    }

    /// <summary>
    /// Brush precedence mirrors the status text: no schedule, then disabled, then suspended, then
    /// active. The track argument does not affect the result.
    /// </summary>
    private static System.Windows.Media.Brush ResolveAdStatusBrush(PlaylistTrack track, ScheduledItem? scheduled)
    {
        if (scheduled is null) return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7E90BE"));
        if (!scheduled.Enabled) return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9098AE"));
        if (scheduled.Suspended) return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3C84B"));
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7ED957"));
    }

    /// <summary>
    /// The next-in-line highlight takes priority over the suspended colour; all other cases share
    /// the default text brush.
    /// </summary>
    private static System.Windows.Media.Brush ResolveAdStatusTextBrush(PlaylistTrack track, ScheduledItem? scheduled, ScheduledItem? nextItem)
    {
        if (scheduled is not null && nextItem is not null && string.Equals(nextItem.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF0A0"));
        }
        if (scheduled is not null && scheduled.Suspended)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE186"));
        }
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F3FF"));
    }

    private void RefreshScheduler()
    {
        // Sorts by the Mode string and then by RunAt. A non-suspended item leaves an empty slot,
        // so its line has two spaces after the ON/OFF tag.
        SchedulerList.ItemsSource = _schedulerService.Items
            .OrderBy(x => x.Mode)
            .ThenBy(x => x.RunAt)
            .Select(x => $"{(x.Enabled ? "[ON]" : "[OFF]")} {(x.Suspended ? "[SUSP]" : string.Empty)} {LanguageManager.T(x.Mode)} | {LanguageManager.T(x.Action)} | {x.Name} | {x.StatusText}")
            .ToList();
        SchedulerCountText.Text = LanguageManager.F("{0} zakazanih stavki", _schedulerService.Items.Count);
    }

    private void OpenDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // An already open diagnostics window is brought forward rather than built a second time.
        if (_diagnosticsWindow is { IsLoaded: true } && _diagnosticsWindow is not null)
        {
            _diagnosticsWindow.Activate();
            return;
        }

        var summary = CreateReadOnlyBox();
        var log = CreateReadOnlyBox();
        // Shared by the first fill and the refresh button. A failure reading the log is shown in
        // the log box instead of being thrown.
        var refresh = () =>
        {
            summary.Text = DiagnosticsService.BuildReport(_settings);
            try
            {
                log.Text = File.Exists(AppLogger.CurrentLogFile) ? File.ReadAllText(AppLogger.CurrentLogFile) : T("Log za danas nije kreiran.");
            }
            catch (Exception ex)
            {
                log.Text = ex.Message;
            }
        };

        var tabs = new TabControl();
        tabs.SetResourceReference(BackgroundProperty, "Surface");
        tabs.SetResourceReference(BorderBrushProperty, "Border");
        tabs.Items.Add(new TabItem { Header = T("Sistem"), Content = summary });
        tabs.Items.Add(new TabItem { Header = T("Log (danas)"), Content = log });

        var toolbar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        toolbar.Children.Add(MakeButton(T("Osveži"), (_, __) => refresh()));
        // Copies both panes joined by a blank line.
        toolbar.Children.Add(MakeButton(T("Kopiraj"), (_, __) => Clipboard.SetText(summary.Text + Environment.NewLine + Environment.NewLine + log.Text)));
        toolbar.Children.Add(MakeButton(T("Otvori folder logova"), (_, __) =>
        {
            try
            {
                // Starts Explorer on the logs folder quoted for paths with spaces; a failure to
                // start it is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppLogger.LogsDirectory + "\"") { UseShellExecute = true });
            }
            catch { }
        }));

        var host = new DockPanel { Margin = new Thickness(14) };
        // The toolbar must be docked and added before the tabs, so that the tabs, as the last
        // child, fill the remaining space.
        DockPanel.SetDock(toolbar, Dock.Bottom);
        host.Children.Add(toolbar);
        host.Children.Add(tabs);

        _diagnosticsWindow = new Window
        {
            Owner = this,
            Title = T("Dijagnostika i logovi"),
            Width = 960,
            Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = host,
        };
        OasWindow.Apply(_diagnosticsWindow, false);
        _diagnosticsWindow.SetResourceReference(BackgroundProperty, "Bg");
        _diagnosticsWindow.SetResourceReference(ForegroundProperty, "Text");
        // Registers the shared ScrollBar and Button styles under their type keys, so controls in
        // this window pick them up implicitly. FindResource throws if a key cannot be found.
        _diagnosticsWindow.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), _diagnosticsWindow.FindResource("Ui.ScrollBar"));
        _diagnosticsWindow.Resources.Add(typeof(System.Windows.Controls.Button), _diagnosticsWindow.FindResource("Ui.Button"));
        // Filled before Show, so the window opens with content already loaded.
        refresh();
        _diagnosticsWindow.Show();
    }

    private System.Windows.Controls.Button MakeButton(string text, RoutedEventHandler click)
    {
        // The left margin spaces buttons apart in the right-aligned toolbar.
        var b = new System.Windows.Controls.Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Height = 32 };
        b.Click += click;
        return b;
    }

    private System.Windows.Controls.TextBox CreateReadOnlyBox()
    {
        // Read-only monospace text with no wrapping and both scroll bars on demand. AcceptsReturn
        // keeps multi-line report and log text intact.
        var tb = new System.Windows.Controls.TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            FontFamily = (FontFamily)FindResource("Font.Mono"),
            FontSize = 12,
            Padding = new Thickness(10),
            AcceptsReturn = true
        };
        tb.SetResourceReference(BackgroundProperty, "Input");
        tb.SetResourceReference(ForegroundProperty, "Text");
        return tb;
    }
}
