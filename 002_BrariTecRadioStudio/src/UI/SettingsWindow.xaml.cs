/*
 * Shows a modal editor for the program's AppSettings and hands back an edited copy. The
 * constructor fills the controls from the settings it is given and from the locally cached license
 * state. The Loaded handler then attaches the actions that need the owning MainWindow, such as the
 * audio devices, notifications, backups and the time announcement preview. SaveButton_Click reads
 * every control back into a JSON clone, applying bounds and fallbacks. It publishes that clone as
 * Settings and sets DialogResult to true, and Closing then commits the audio device selections.
 * The license buttons go through one LicenseClient and rebuild the license panel, and a language
 * change re-applies translations while the window stays open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Licensing;
using BrariTecRadioStudio.Services.Operations;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The single client behind every license button. It also supplies the cached state and the
        /// machine ids that the license panel shows.
        /// </summary>
        private readonly LicenseClient _licenseClient = new LicenseClient();
        /// <summary>
        /// True only while the constructor fills the controls. LanguageBox_SelectionChanged returns
        /// early while it is set, so selecting the saved language during setup does not trigger a
        /// second translation pass.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// The last license state shown on the panel. It is kept so a language switch can rebuild
        /// the panel texts without contacting the server again, and the constructor sets it before
        /// the window can be used.
        /// </summary>
        private LicenseState? _cachedLicenseState;

        /// <summary>
        /// Holds the object passed to the constructor until Save succeeds, and the edited copy
        /// afterwards. On Cancel it is still the original object, so callers should read it only
        /// after a true dialog result.
        /// </summary>
        public AppSettings Settings { get; private set; } = null!;

        public SettingsWindow(AppSettings settings, string inputDeviceName, string outputDeviceName)
        {
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.KeepFrameOnMaximize(this);

            // Jezik se primenjuje odmah, da se pokažu prevodi svih natpisa na prozoru.
            LanguageManager.LoadByLanguage(settings.Language);
            LanguageManager.ApplyTo(this);

            Settings = settings;

            // Numbers are shown as plain ToString text, and SafeInt parses them back on save.
            TrackGapBox.Text = settings.TrackGapMilliseconds.ToString();
            CrossfadeBox.Text = settings.CrossfadeMilliseconds.ToString();
            EnableTrackFadeBox.IsChecked = settings.EnableTrackFade;
            EnableSilenceTrimBox.IsChecked = settings.EnableSilenceTrim;
            SilenceTrimStartBox.Text = settings.SilenceTrimStartMaxMs.ToString();
            SilenceTrimEndBox.Text = settings.SilenceTrimEndMaxMs.ToString();
            // A stored threshold of zero or less is shown as 30, which is the same default
            // SaveButton_Click falls back to.
            SilenceThresholdBox.Text = (settings.SilenceTrimRelativeDb > 0
                ? settings.SilenceTrimRelativeDb
                : 30).ToString();
            MaskVolumeBox.Text = settings.MusicVolumeDuringMaskPercent.ToString();
            MicVolumeBox.Text = settings.MusicVolumeDuringMicPercent.ToString();
            DuckingFadeBox.Text = settings.DuckingFadeMilliseconds.ToString();
            NetworkOnlyMicBox.IsChecked = settings.NetworkOnlyMicSend;
            OutputBufferBox.Text = settings.OutputBufferMilliseconds.ToString();
            AllowPttBox.IsChecked = settings.AllowMicPtt;
            RadioNameBox.Text = settings.RadioName;
            SelectComboByText(LanguageBox, settings.Language);
            WebsiteBox.Text = settings.WebsiteUrl;
            AirSwitchAfterCurrentBox.IsChecked = settings.AirSwitchAfterCurrent;
            // Each air-switch radio pair is set from one bool and its negation, so exactly one box
            // of each pair starts checked.
            AirSwitchNowBox.IsChecked = !settings.AirSwitchAfterCurrent;
            AirSwitchFadeBox.IsChecked = settings.AirSwitchFade;
            AirSwitchCutBox.IsChecked = !settings.AirSwitchFade;
            ShuffleABox.IsChecked = settings.ShuffleAEnabled;
            ShuffleACooldownBox.Text = settings.ShuffleArtistCooldownTracks.ToString();
            ShuffleBBox.IsChecked = settings.ShuffleBEnabled;
            ShuffleBCooldownBox.Text = settings.ShuffleBArtistCooldownTracks.ToString();
            AutoTimeBox.IsChecked = settings.AutoTimeAnnouncementEnabled;
            ArtworkWebLookupBox.IsChecked = settings.ArtworkWebLookup;
            // Any mode other than the three named values, including null or "Odmah", checks the
            // first box. Save writes "Odmah" back when none of the other three boxes is checked.
            TimeModeNowBox.IsChecked = !(settings.TimeAnnouncementMode == "PoslePesme" || settings.TimeAnnouncementMode == "PrekoMuzike" || settings.TimeAnnouncementMode == "PoslePesmePrekoMuzike");
            TimeModeAfterBox.IsChecked = settings.TimeAnnouncementMode == "PoslePesme";
            TimeModeOverBox.IsChecked = settings.TimeAnnouncementMode == "PrekoMuzike";
            TimeModeAfterOverBox.IsChecked = settings.TimeAnnouncementMode == "PoslePesmePrekoMuzike";
            TimeSchedule00Box.IsChecked = settings.TimeAnnouncementSchedule == "00";
            TimeSchedule15Box.IsChecked = settings.TimeAnnouncementSchedule == "15";
            // Any schedule other than "00" or "15", including null, lands on the third box and is
            // saved as "00_30".
            TimeSchedule0030Box.IsChecked = !(settings.TimeAnnouncementSchedule == "00" || settings.TimeAnnouncementSchedule == "15");
            TimeIntroBox.IsChecked = settings.TimeAnnouncementIntro;
            TimeSecondsBox.IsChecked = settings.TimeAnnouncementSeconds;
            TimeFolderBox.Text = settings.TimeAnnouncementFolder ?? string.Empty;
            // Reads TimeFolderBox, so it must run after that box has been filled.
            UpdateTimeFilesStatus();
            LoadAirSafetyFields(settings);
            StreamSourceText.Text = DescribeStreamSource(settings);

            // A blank stored API address shows the built-in default address instead.
            LicenseApiUrlBox.Text = string.IsNullOrWhiteSpace(settings.LicenseApiUrl) ? "https://radio-studio.example/api" : settings.LicenseApiUrl;
            _cachedLicenseState = _licenseClient.GetCachedState();
            // When no key is stored, the license id from the local cache fills the box, so a key
            // from an earlier activation reappears.
            LicenseKeyBox.Text = string.IsNullOrWhiteSpace(settings.LicenseKey) ? _cachedLicenseState.LicenseId : settings.LicenseKey;
            LicenseMachineIdBox.Text = _licenseClient.ShortMachineId;
            // Builds the license texts from the local cache only. Opening the window never
            // contacts the license server.
            RefreshLicensePanel(_cachedLicenseState);
            // Cleared only after SelectComboByText has run, so from now on the user's language
            // choices are applied live.
            _isInitializing = false;
        }

        /// <summary>
        /// Owner is read here rather than in the constructor because it is available only once the
        /// caller has assigned it.
        /// </summary>
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateMicDuckingText();
            // The label is filled once before the handler is attached, so the dB text is correct
            // even if the slider never moves.
            MicDuckingSlider.ValueChanged += (_, _) => UpdateMicDuckingText();
            AboutVersionText.Text = MainWindow.DisplayVersionText;

            // Opens the log folder in Explorer. A failed start is swallowed so the settings dialog
            // stays usable.
            SettingsOpenLogsButton.Click += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppLogger.LogsDirectory + "\"") { UseShellExecute = true });
                }
                catch
                {
                }
            };

            // Without a MainWindow owner, the controls that call into it are disabled and wiring
            // stops here. In that case only the handlers attached above this check are active, and
            // the encoder profile list shows its empty note.
            if (Owner is not MainWindow main)
            {
                SettingsMainOutBox.IsEnabled = false;
                SettingsCueOutBox.IsEnabled = false;
                SettingsMicInBox.IsEnabled = false;
                SettingsRefreshDevicesButton.IsEnabled = false;
                SettingsOpenEncoderButton.IsEnabled = false;
                SettingsOpenAdsButton.IsEnabled = false;
                SettingsOpenBlocksButton.IsEnabled = false;
                SettingsOpenDiagnosticsButton.IsEnabled = false;
                TimePreviewButton.IsEnabled = false;
                ClockCheckNowButton.IsEnabled = false;
                TelegramFindChatButton.IsEnabled = false;
                TelegramTestButton.IsEnabled = false;
                NtfyTestButton.IsEnabled = false;
                BackupNowButton.IsEnabled = false;
                BackupRestoreButton.IsEnabled = false;
                EncoderProfilesEmptyText.Visibility = Visibility.Visible;
                return;
            }

            // main binds the three device combo boxes. The selections are committed back only in
            // SettingsWindow_Closing after Save.
            main.BindAudioDeviceMirrors(SettingsMainOutBox, SettingsCueOutBox, SettingsMicInBox);
            SettingsRefreshDevicesButton.Click += (_, _) => main.RefreshDevicesFromSettings();
            SettingsOpenEncoderButton.Click += (_, _) => main.OpenEncoderFromSettings();
            SettingsOpenAdsButton.Click += (_, _) => main.OpenAdsBlocksFromSettings(false);
            SettingsOpenBlocksButton.Click += (_, _) => main.OpenAdsBlocksFromSettings(true);
            SettingsOpenDiagnosticsButton.Click += (_, _) => main.OpenDiagnosticsFromSettings();
            TimePreviewButton.Click += (_, _) => main.PreviewTimeAnnouncement();
            // Fills the clock and backup status texts and attaches the clock, ntfy, Telegram and
            // backup buttons, all of which call into main.
            WireAirSafetyButtons(main);

            // Opens whatever folder EffectiveTimeFolder picks, so a blank or missing custom path
            // opens the default time folder.
            TimeOpenFolderButton.Click += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + EffectiveTimeFolder() + "\"") { UseShellExecute = true });
                }
                catch
                {
                }
            };

            (int analyzed, int queued) = main.SilenceTrimProgress;
            // Example: 120 analyzed and 5 queued gives both parts joined by a dot. With 0 queued,
            // the queue part is left out.
            SilenceTrimStatusText.Text = $"{T("Analizirano pesama:")} {analyzed}"
                + (queued > 0 ? $" · {T("u redu za analizu:")} {queued}" : string.Empty);

            IReadOnlyList<MainWindow.EncoderProfileRow> profiles = main.GetEncoderProfilesForSettings();
            EncoderProfilesList.ItemsSource = profiles;
            // The empty note is visible only when main returns no profiles.
            EncoderProfilesEmptyText.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SettingsWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Save sets DialogResult to true. Cancel and closing from the title bar leave it false
            // or unset, so device changes are then not committed.
            if (DialogResult == true)
            {
                MainWindow.CommitAudioDeviceMirrors(new ComboBox[] { SettingsMainOutBox, SettingsCueOutBox, SettingsMicInBox });
            }
        }

        private void UpdateMicDuckingText()
        {
            // The slider value is rounded to a whole number before formatting; for example, -12.6
            // becomes -13.
            MicDuckingDbText.Text = MainWindow.FormatDuckingDb((int)Math.Round(MicDuckingSlider.Value));
        }

        /// <summary>
        /// Writes the edited values into a clone of the previous settings. Fields this window does
        /// not show keep their values, and the original object is not modified.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The constructor always sets Settings, so the new AppSettings only guards against a
            // null value.
            AppSettings previous = Settings ?? new AppSettings();
            AppSettings next = Clone(previous);

            // SafeString trims the text and returns the fallback when it is blank, so an emptied
            // name box saves the default name.
            next.RadioName = SafeString(RadioNameBox.Text, "BrariTec Studio");
            next.WebsiteUrl = SafeString(WebsiteBox.Text, "https://radio-studio.example");
            // Takes the selected item's Tag, else its Content, else "Serbian Latin".
            next.Language = SelectedComboText(LanguageBox, "Serbian Latin");
            // SafeInt keeps the previous value for text that is not numeric or does not fit an
            // int, and then the bound applies. Example: "-50" saves 0.
            next.TrackGapMilliseconds = Math.Max(0, SafeInt(TrackGapBox.Text, previous.TrackGapMilliseconds));
            // Crossfade has a floor of 200: "50" saves 200, and "abc" keeps the previous value but
            // raised to at least 200.
            next.CrossfadeMilliseconds = Math.Max(200, SafeInt(CrossfadeBox.Text, previous.CrossfadeMilliseconds));
            next.EnableTrackFade = EnableTrackFadeBox.IsChecked == true;
            next.EnableSilenceTrim = EnableSilenceTrimBox.IsChecked == true;
            next.SilenceTrimStartMaxMs = Math.Max(0, SafeInt(SilenceTrimStartBox.Text, previous.SilenceTrimStartMaxMs));
            next.SilenceTrimEndMaxMs = Math.Max(0, SafeInt(SilenceTrimEndBox.Text, previous.SilenceTrimEndMaxMs));
            // Clamped to 10..50, so "5" saves 10 and "80" saves 50. Unparsable text falls back to
            // the previous value, or to 30 when that is not positive.
            next.SilenceTrimRelativeDb = Math.Clamp(SafeInt(SilenceThresholdBox.Text,
                previous.SilenceTrimRelativeDb > 0 ? previous.SilenceTrimRelativeDb : 30), 10, 50);
            // Both music volume percentages are clamped to 0..100, so "130" saves 100.
            next.MusicVolumeDuringMaskPercent = Math.Clamp(SafeInt(MaskVolumeBox.Text, previous.MusicVolumeDuringMaskPercent), 0, 100);
            next.MusicVolumeDuringMicPercent = Math.Clamp(SafeInt(MicVolumeBox.Text, previous.MusicVolumeDuringMicPercent), 0, 100);
            next.DuckingFadeMilliseconds = Math.Max(0, SafeInt(DuckingFadeBox.Text, previous.DuckingFadeMilliseconds));
            next.NetworkOnlyMicSend = NetworkOnlyMicBox.IsChecked == true;
            // Output buffer has a floor of 20, so "10" saves 20.
            next.OutputBufferMilliseconds = Math.Max(20, SafeInt(OutputBufferBox.Text, previous.OutputBufferMilliseconds));
            next.AllowMicPtt = AllowPttBox.IsChecked == true;
            next.AirSwitchAfterCurrent = AirSwitchAfterCurrentBox.IsChecked == true;
            next.AirSwitchFade = AirSwitchFadeBox.IsChecked == true;
            next.ShuffleAEnabled = ShuffleABox.IsChecked == true;
            // Artist cooldowns for both shuffle lists are clamped to 0..50 tracks.
            next.ShuffleArtistCooldownTracks = Math.Clamp(SafeInt(ShuffleACooldownBox.Text, previous.ShuffleArtistCooldownTracks), 0, 50);
            next.ShuffleBEnabled = ShuffleBBox.IsChecked == true;
            next.ShuffleBArtistCooldownTracks = Math.Clamp(SafeInt(ShuffleBCooldownBox.Text, previous.ShuffleBArtistCooldownTracks), 0, 50);
            next.AutoTimeAnnouncementEnabled = AutoTimeBox.IsChecked == true;
            next.ArtworkWebLookup = ArtworkWebLookupBox.IsChecked == true;
            // The first checked box wins, in the order after, over, after-over. When none of these
            // is checked the mode is "Odmah", which also covers the first box.
            next.TimeAnnouncementMode = TimeModeAfterBox.IsChecked == true
                ? "PoslePesme"
                : TimeModeOverBox.IsChecked == true
                    ? "PrekoMuzike"
                    : TimeModeAfterOverBox.IsChecked == true
                        ? "PoslePesmePrekoMuzike"
                        : "Odmah";
            // "00" and "15" come from their boxes, and any other state saves "00_30".
            next.TimeAnnouncementSchedule = TimeSchedule00Box.IsChecked == true
                ? "00"
                : TimeSchedule15Box.IsChecked == true
                    ? "15"
                    : "00_30";
            next.TimeAnnouncementIntro = TimeIntroBox.IsChecked == true;
            next.TimeAnnouncementSeconds = TimeSecondsBox.IsChecked == true;
            // Pun put je njihov (OneDrive/Dokumenti) — sačuvaj folder koga je korisnik stvarno izabrao.
            next.TimeAnnouncementFolder = (TimeFolderBox.Text ?? string.Empty).Trim();
            // A blank box saves the default API address.
            next.LicenseApiUrl = SafeString(LicenseApiUrlBox.Text, "https://radio-studio.example/api");
            // A blank key box keeps the previously stored key, so clearing the box does not erase
            // it.
            next.LicenseKey = SafeString(LicenseKeyBox.Text, previous.LicenseKey ?? string.Empty);

            // Needs both objects: previous supplies the fallbacks for unparsable numbers, and next
            // receives the values.
            SaveAirSafetyFields(previous, next);

            // Settings is replaced only here, just before DialogResult. Setting DialogResult to
            // true closes the dialog and runs SettingsWindow_Closing.
            Settings = next;
            DialogResult = true;
        }

        // ---- Stabilnost emitovanja: braritec bezbednost ----

        private void LoadAirSafetyFields(AppSettings settings)
        {
            // Stored values are clamped for display with the same bounds Save uses, so a stored
            // 500 shows 240.
            SchedulerMaxLateBox.Text = Math.Clamp(settings.SchedulerMaxLateMinutes, 0, 240)
                .ToString();
            SilenceAlarmBox.IsChecked = settings.SilenceAlarmEnabled;
            SilenceAlarmSecondsBox.Text = Math.Clamp(settings.SilenceAlarmSeconds, 5, 300)
                .ToString();
            // Only "Nastavi", in any letter case, selects the resume box. Any other value,
            // including null, selects the warn box and is saved back as "Upozori".
            bool resume = string.Equals(settings.SilenceAlarmAction, "Nastavi",
                StringComparison.OrdinalIgnoreCase);
            SilenceActionResumeBox.IsChecked = resume;
            SilenceActionWarnBox.IsChecked = !resume;
            AutoStartBox.IsChecked = settings.AutoStartWithWindows;
            ResumeAirBox.IsChecked = settings.ResumeAirAfterRestart;
            ClockCheckBox.IsChecked = settings.ClockCheckEnabled;
            NtfyBox.IsChecked = settings.NtfyEnabled;
            // An invalid stored topic is replaced in the box by one generated from the radio name.
            // It reaches the settings only if the user saves.
            NtfyTopicBox.Text = NtfyNotifier.IsValidTopic(settings.NtfyTopic)
                ? settings.NtfyTopic
                : NtfyNotifier.GenerateTopic(settings.RadioName);
            // A blank server shows the public ntfy server address as the default.
            NtfyServerBox.Text = string.IsNullOrWhiteSpace(settings.NtfyServer)
                ? "https://ntfy.sh"
                : settings.NtfyServer;
            TelegramBox.IsChecked = settings.TelegramEnabled;
            // Token se ne prikazuje: prazno = ostaje sačuvan.
            TelegramTokenHint.Visibility = string.IsNullOrWhiteSpace(settings.TelegramBotToken)
                ? Visibility.Collapsed
                : Visibility.Visible;
            TelegramChatIdBox.Text = settings.TelegramChatId ?? string.Empty;
            // Clamped for display with the same bounds as on save: 1..60 minutes and 1..365 days.
            StreamDownMinutesBox.Text = Math.Clamp(settings.StreamDownAlertMinutes, 1, 60).ToString();
            BackupBox.IsChecked = settings.BackupEnabled;
            BackupFolderBox.Text = settings.BackupFolder ?? string.Empty;
            BackupKeepDaysBox.Text = Math.Clamp(settings.BackupKeepDays, 1, 365).ToString();
        }

        private void SaveAirSafetyFields(AppSettings previous, AppSettings next)
        {
            // Same bounds as LoadAirSafetyFields, with the previous value used for unparsable
            // text.
            next.SchedulerMaxLateMinutes = Math.Clamp(SafeInt(SchedulerMaxLateBox.Text,
                previous.SchedulerMaxLateMinutes), 0, 240);
            next.SilenceAlarmEnabled = SilenceAlarmBox.IsChecked == true;
            next.SilenceAlarmSeconds = Math.Clamp(SafeInt(SilenceAlarmSecondsBox.Text,
                previous.SilenceAlarmSeconds), 5, 300);
            next.SilenceAlarmAction = SilenceActionResumeBox.IsChecked == true
                ? "Nastavi"
                : "Upozori";
            next.AutoStartWithWindows = AutoStartBox.IsChecked == true;
            next.ResumeAirAfterRestart = ResumeAirBox.IsChecked == true;
            next.ClockCheckEnabled = ClockCheckBox.IsChecked == true;
            next.NtfyEnabled = NtfyBox.IsChecked == true;
            // The trimmed topic is validated. When invalid, the previous topic is kept unchanged,
            // even if that one was also invalid.
            string topic = (NtfyTopicBox.Text ?? string.Empty).Trim();
            next.NtfyTopic = NtfyNotifier.IsValidTopic(topic) ? topic : previous.NtfyTopic;
            // The server text goes through NtfyNotifier.NormalizeServer, and its rules live there.
            next.NtfyServer = NtfyNotifier.NormalizeServer(NtfyServerBox.Text);
            next.TelegramEnabled = TelegramBox.IsChecked == true;
            // Token se čuva samo ako je nešto upisano; prazno polje = zadrži postojeći.
            string token = (TelegramTokenBox.Password ?? string.Empty).Trim();
            // next is a clone of previous, so skipping the assignment keeps the stored token.
            if (!string.IsNullOrEmpty(token))
            {
                next.TelegramBotToken = token;
            }
            // Chat id and backup folder are trimmed and may be saved as empty strings.
            next.TelegramChatId = (TelegramChatIdBox.Text ?? string.Empty).Trim();
            next.StreamDownAlertMinutes = Math.Clamp(SafeInt(StreamDownMinutesBox.Text,
                previous.StreamDownAlertMinutes), 1, 60);
            next.BackupEnabled = BackupBox.IsChecked == true;
            next.BackupFolder = (BackupFolderBox.Text ?? string.Empty).Trim();
            // Keep days are clamped to 1..365.
            next.BackupKeepDays = Math.Clamp(SafeInt(BackupKeepDaysBox.Text, previous.BackupKeepDays), 1, 365);
        }

        /// <summary>
        /// Called only from the Loaded handler once the owner is known to be a MainWindow. It fills
        /// the status texts and attaches the handlers that use main.
        /// </summary>
        private void WireAirSafetyButtons(MainWindow main)
        {
            // An empty status from main is shown as a dash.
            ClockStatusText.Text = string.IsNullOrWhiteSpace(main.LastClockCheckText)
                ? "—"
                : main.LastClockCheckText;
            // Called before BackupStatusText is read so that the text shown next is current.
            main.RefreshBackupStatusText();
            BackupStatusText.Text = string.IsNullOrWhiteSpace(main.BackupStatusText)
                ? "—"
                : main.BackupStatusText;

            // Provera vremena sistema (jednim klikom, odmah).
            ClockCheckNowButton.Click += async (_, _) =>
            {
                // Each async button disables itself for the duration of its await and re-enables
                // in finally. This stops a second click from starting another run, and the button
                // comes back even when the call throws.
                ClockCheckNowButton.IsEnabled = false;
                ClockStatusText.Text = T("Proveravam...");
                try
                {
                    ClockStatusText.Text = await main.CheckClockNowAsync();
                }
                finally
                {
                    ClockCheckNowButton.IsEnabled = true;
                }
            };

            NtfyNewTopicButton.Click += (_, _) =>
            {
                // Uses the current radio name box text, so an unsaved name change is reflected in
                // the new topic.
                NtfyTopicBox.Text = NtfyNotifier.GenerateTopic(RadioNameBox.Text);
                NtfyStatusText.Text = T("Novi naziv kanala — upiši ga i u aplikaciji na telefonu.");
            };

            NtfyCopyButton.Click += (_, _) =>
            {
                try
                {
                    // Copies the trimmed topic, the same form that Save and the test button use.
                    Clipboard.SetText((NtfyTopicBox.Text ?? string.Empty).Trim());
                    NtfyStatusText.Text = T("Naziv kanala je kopiran.");
                }
                catch
                {
                    // Međumeđa može biti zauzeta — nije kritično.
                }
            };

            NtfyTestButton.Click += async (_, _) =>
            {
                string topic = (NtfyTopicBox.Text ?? string.Empty).Trim();
                // The topic is checked before the button is disabled. An invalid topic shows a
                // warning and nothing is sent.
                if (!NtfyNotifier.IsValidTopic(topic))
                {
                    NtfyStatusText.Text = T("Naziv kanala nije ispravan (dozvoljena su slova, brojevi, - i _).");
                    NtfyStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Warn");
                    return;
                }
                NtfyTestButton.IsEnabled = false;
                NtfyStatusText.Text = T("Šaljem...");
                try
                {
                    // Sends with the values currently in the boxes rather than the saved settings,
                    // so unsaved edits are what get tested.
                    NotifyResult result = await main.SendNtfyTestAsync(NtfyServerBox.Text, topic);
                    // Failure text from the result is also passed through T before it is appended.
                    NtfyStatusText.Text = result.Ok
                        ? T("Poruka je poslata. Proveri telefon.")
                        : T("Poruka nije poslata:") + " " + T(result.Message);
                    NtfyStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
                        result.Ok ? "Ready" : "Warn");
                }
                finally
                {
                    NtfyTestButton.IsEnabled = true;
                }
            };

            TelegramFindChatButton.Click += async (_, _) =>
            {
                TelegramFindChatButton.IsEnabled = false;
                TelegramStatusText.Text = T("Tražim poslednju poruku botu...");
                try
                {
                    // On success, result.Message carries the chat id, which is written into the
                    // chat id box.
                    NotifyResult result = await main.FindTelegramChatIdAsync(TelegramTokenBox.Password);
                    if (result.Ok)
                    {
                        TelegramChatIdBox.Text = result.Message;
                        TelegramStatusText.Text = T("Chat ID je pronađen.");
                    }
                    else
                    {
                        TelegramStatusText.Text = T(result.Message);
                    }
                }
                finally
                {
                    TelegramFindChatButton.IsEnabled = true;
                }
            };

            TelegramTestButton.Click += async (_, _) =>
            {
                TelegramTestButton.IsEnabled = false;
                TelegramStatusText.Text = T("Šaljem...");
                try
                {
                    // Uses the typed token and chat id, not the stored ones, so the user can test
                    // before saving.
                    NotifyResult result = await main.SendTelegramTestAsync(
                        TelegramTokenBox.Password, TelegramChatIdBox.Text ?? string.Empty);
                    TelegramStatusText.Text = result.Ok
                        ? T("Poruka je poslata. Proveri Telegram.")
                        : T("Poruka nije poslata:") + " " + T(result.Message);
                    TelegramStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
                        result.Ok ? "Ready" : "Warn");
                }
                finally
                {
                    TelegramTestButton.IsEnabled = true;
                }
            };

            BackupNowButton.Click += async (_, _) =>
            {
                BackupNowButton.IsEnabled = false;
                BackupStatusText.Text = T("Pravim kopiju...");
                try
                {
                    // Uses the unsaved folder box text. Keep days fall back to 30 when unparsable
                    // and are then clamped to 1..365.
                    string folder = DataBackupService.ResolveFolder(BackupFolderBox.Text);
                    int keepDays = Math.Clamp(SafeInt(BackupKeepDaysBox.Text, 30), 1, 365);
                    BackupResult result = await main.RunBackupAsync(folder, keepDays, true);
                    // Size is divided by 1024 in integer arithmetic: 1,536,000 bytes shows 1500
                    // KB. A null path shows an empty file name.
                    BackupStatusText.Text = result.Ok
                        ? LanguageManager.F("Kopija je napravljena: {0} ({1} fajlova, {2} KB).",
                            Path.GetFileName(result.Path ?? string.Empty), result.Files, result.Size / 1024)
                        : T("Kopija nije napravljena:") + " " + T(result.Message);
                    BackupStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
                        result.Ok ? "Ready" : "Warn");
                }
                finally
                {
                    BackupNowButton.IsEnabled = true;
                }
            };

            BackupOpenFolderButton.Click += (_, _) =>
            {
                try
                {
                    string folder = DataBackupService.ResolveFolder(BackupFolderBox.Text);
                    // Creates the folder first so Explorer opens an existing folder even before
                    // the first backup.
                    Directory.CreateDirectory(folder);
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                }
                catch
                {
                }
            };

            BackupRestoreButton.Click += (_, _) =>
            {
                // The dialog starts in the resolved backup folder only if that folder exists.
                // Otherwise the initial directory is left empty.
                string folder = DataBackupService.ResolveFolder(BackupFolderBox.Text);
                var dialog = new OpenFileDialog
                {
                    Title = T("Izaberi rezervnu kopiju"),
                    Filter = LanguageManager.FileFilter("Rezervne kopije (*.zip)|*.zip"),
                    InitialDirectory = Directory.Exists(folder) ? folder : string.Empty
                };
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }
                // The confirmation defaults to No, so pressing Enter does not stage a restore.
                MessageBoxResult confirm = OasDialog.Show(this,
                    LanguageManager.F("Vratiti podatke iz kopije „{0}“? Liste, reklame, blokovi, raspored i podešavanja biće zamenjeni pri sledećem pokretanju programa. Trenutno stanje se pre toga čuva u posebnu kopiju.", Path.GetFileName(dialog.FileName)),
                    T("Rezervne kopije"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }
                // StageRestore reports success and fills message on failure. Both outcomes use the
                // Warn brush, because even a success still needs a restart.
                if (main.StageRestore(dialog.FileName, out string? message))
                {
                    BackupStatusText.Text = T("Vraćanje je pripremljeno. Zatvori i ponovo pokreni BrariTec Studio da bi se primenilo.");
                    BackupStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Warn");
                }
                else
                {
                    BackupStatusText.Text = T("Vraćanje nije pripremljeno:") + " " + T(message);
                    BackupStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Warn");
                }
            };
        }

        private void BackupFolderBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = T("Folder za rezervne kopije")
            };
            // The picker opens in the resolved folder only when it exists. The chosen path reaches
            // the settings only on Save.
            string current = DataBackupService.ResolveFolder(BackupFolderBox.Text);
            if (Directory.Exists(current))
            {
                dialog.InitialDirectory = current;
            }
            if (dialog.ShowDialog(this) == true)
            {
                BackupFolderBox.Text = dialog.FolderName;
            }
        }

        private void BackupFolderResetButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty box leaves the choice of folder to DataBackupService.ResolveFolder.
            BackupFolderBox.Text = string.Empty;
        }

        private void TimeFolderBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = T("Folder sa fajlovima tačnog vremena")
            };
            // A blank or missing path is not passed as the initial directory.
            if (!string.IsNullOrWhiteSpace(TimeFolderBox.Text) && Directory.Exists(TimeFolderBox.Text))
            {
                dialog.InitialDirectory = TimeFolderBox.Text;
            }
            if (dialog.ShowDialog(this) == true)
            {
                TimeFolderBox.Text = dialog.FolderName;
                // The file counts are refreshed for the newly chosen folder.
                UpdateTimeFilesStatus();
            }
        }

        private void TimeFolderResetButton_Click(object sender, RoutedEventArgs e)
        {
            TimeFolderBox.Text = string.Empty;
            UpdateTimeFilesStatus();
        }

        /// <summary>
        /// Falls back to MainWindow.DefaultTimeFolder when the box is blank or the path no longer
        /// exists, such as after a deleted folder.
        /// </summary>
        private string EffectiveTimeFolder()
        {
            return !string.IsNullOrWhiteSpace(TimeFolderBox.Text) && Directory.Exists(TimeFolderBox.Text)
                ? TimeFolderBox.Text
                : MainWindow.DefaultTimeFolder;
        }

        private void UpdateTimeFilesStatus()
        {
            string folder = EffectiveTimeFolder();
            (int hours, int minutes, int seconds, bool intro) = MainWindow.CheckTimeFolder(folder);
            // Complete only with exactly 24 hour, 60 minute and 6 seconds files, and the intro
            // file does not count. Example: 24/59/6 shows the warning mark and the Warn brush.
            bool complete = hours == 24 && minutes == 60 && seconds == 6;
            TimeFilesStatusText.Text =
                $"{(complete ? "✔" : "⚠")} {T("Sati")} {hours}/24 · {T("Minuti")} {minutes}/60 · {T("Sekunde")} {seconds}/6 · Intro: {(intro ? T("da") : T("ne"))}\n{folder}";
            TimeFilesStatusText.Foreground = (System.Windows.Media.Brush)FindResource(complete ? "Ready" : "Warn");
        }

        /// <summary>
        /// A JSON round trip gives an independent copy of whatever System.Text.Json serializes. A
        /// null result yields default settings.
        /// </summary>
        private static AppSettings Clone(AppSettings source)
        {
            string json = JsonSerializer.Serialize(source);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        private static string DescribeStreamSource(AppSettings settings)
        {
            // Matches "line" anywhere in any letter case, so "LineIn" counts. Null or other values
            // mean the program output.
            string audio = (settings.StreamingAudioSource ?? string.Empty)
                .Contains("line", StringComparison.OrdinalIgnoreCase)
                ? T("Line In (umesto programa)")
                : T("Program (master izlaz posle procesora)");
            // A null mode is treated as "MAIN". Upper-casing lets "autodj" match, and unknown
            // modes describe the main input.
            string mode = (settings.StreamingInputMode ?? "MAIN").ToUpperInvariant() switch
            {
                "AUTODJ" => T("AutoDJ"),
                "AUTO_FAILOVER" or "BACKUP" => T("automatski rezervni izvor (failover)"),
                _ => T("glavni ulaz")
            };
            return $"{T("Izvor:")} {audio} · {T("režim:")} {mode}";
        }

        private async void LicenseActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // The async void handler only awaits a task method that catches its own exceptions.
            await ActivateLicenseAsync();
        }

        private async void LicenseCheckButton_Click(object sender, RoutedEventArgs e)
        {
            await CheckLicenseAsync(true);
        }

        private void LicenseCopyMachineButton_Click(object sender, RoutedEventArgs e)
        {
            // Copies MachineIdHash, which is a different property from the ShortMachineId shown in
            // the box.
            Clipboard.SetText(_licenseClient.MachineIdHash);
            OasDialog.Show(T("Machine ID copied to clipboard."), T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LicenseClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the local cache. It then re-reads the cached state so the panel shows
            // what remains.
            _licenseClient.ClearLocalCache();
            _cachedLicenseState = _licenseClient.GetCachedState();
            RefreshLicensePanel(_cachedLicenseState);
            OasDialog.Show(T("Local license cache cleared. Server record was not cleared."), T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async Task ActivateLicenseAsync()
        {
            // All four license buttons stay disabled until finally, so requests cannot overlap.
            SetLicenseButtons(false);
            try
            {
                // Sends the URL and key as typed, unsaved. The returned state is cached and shown
                // even when activation fails.
                LicenseState state = await _licenseClient.ActivateAsync(LicenseApiUrlBox.Text, LicenseKeyBox.Text);
                _cachedLicenseState = state;
                RefreshLicensePanel(state);
                if (state.Ok)
                {
                    OasDialog.Show(T("License activated."), T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    OasDialog.Show(TranslateLicenseMessage(state.Message), T("License"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                OasDialog.Show(T("License activation error:") + " " + ex.Message, T("License"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }

        private async Task CheckLicenseAsync(bool showMessage)
        {
            SetLicenseButtons(false);
            try
            {
                // Like activation, this uses the typed URL and key and caches whatever state comes
                // back.
                LicenseState state = await _licenseClient.CheckLicenseOrDemoAsync(LicenseApiUrlBox.Text, LicenseKeyBox.Text);
                _cachedLicenseState = state;
                RefreshLicensePanel(state);
                if (showMessage)
                {
                    // The icon is a warning whenever the state does not allow use.
                    OasDialog.Show(TranslateLicenseMessage(state.Message), T("License"), MessageBoxButton.OK, state.IsUsageAllowed ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // With showMessage false, a failed check leaves the panel unchanged and shows
                // nothing.
                if (showMessage)
                {
                    OasDialog.Show(T("License check error:") + " " + ex.Message, T("License"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }

        private void RefreshLicensePanel(LicenseState state)
        {
            // Every text is built in code through T, which is why a language switch calls this
            // again.
            LicenseStatusText.Text = T("Status:") + " " + FriendlyLicenseStatus(state);
            LicenseServerStatusText.Text = T("Server:") + " " + TranslateServerStatus(state.ServerStatus);
            LicenseValidUntilText.Text = T("Valid until:") + " " + SafeDash(state.ValidUntil);
            LicenseUpdatesUntilText.Text = T("Updates until:") + " " + SafeDash(state.UpdatesUntil);

            // Checks demo active, then demo expired, then whether any grace end time is set, and
            // otherwise shows a dash.
            if (state.IsDemoActive)
            {
                LicenseGraceText.Text = $"{T("Demo period:")} {T("active until")} {state.DemoExpiresAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} ({FormatRemaining(state.DemoRemaining)} {T("remaining")})";
            }
            else if (state.IsDemoExpired)
            {
                LicenseGraceText.Text = T("Demo period: expired");
            }
            else if (state.GraceUntilUtc > DateTime.MinValue)
            {
                // Rounds up and never goes below zero; for example, 2 h 10 min remaining shows 3.
                double graceHours = Math.Max(0, Math.Ceiling(state.GraceRemaining.TotalHours));
                // The countdown appears only while grace is active and the state is not Ok.
                // Otherwise a fixed reserve message is shown.
                if (state.IsGraceActive && !state.Ok)
                {
                    LicenseGraceText.Text = $"{T("Offline grace active until")} {state.GraceUntilUtc.ToLocalTime():dd.MM.yyyy HH:mm} ({graceHours}{T("hours remaining")})";
                }
                else
                {
                    LicenseGraceText.Text = T("Offline reserve: 72h available");
                }
            }
            else
            {
                LicenseGraceText.Text = T("Offline reserve: -");
            }

            // The machine id box is refreshed together with the panel.
            LicenseMachineIdBox.Text = _licenseClient.ShortMachineId;
        }


        /// <summary>
        /// Examples: 27 h 5 min gives "27h 05m", 1.5 h gives "1h 30m", 45 min gives "45m", and zero
        /// or negative gives "0m".
        /// </summary>
        private static string FormatRemaining(TimeSpan remaining)
        {
            if (remaining <= TimeSpan.Zero)
            {
                return "0m";
            }
            double hours = Math.Floor(remaining.TotalHours);
            if (hours >= 1)
            {
                return $"{hours:0}h {remaining.Minutes:00}m";
            }
            return $"{Math.Max(0, remaining.Minutes)}m";
        }

        private static string FriendlyLicenseStatus(LicenseState state)
        {
            // Flags are checked in a fixed order and the first match wins, so a state in grace is
            // labelled offline reserve whatever else it carries.
            if (state.IsGraceActive)
            {
                return T("OFFLINE RESERVE") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.IsDemoActive)
            {
                return T("DEMO") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.IsDemoExpired)
            {
                return T("DEMO EXPIRED") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.IsExpired)
            {
                return T("EXPIRED") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.IsSuspended)
            {
                return T("SUSPENDED") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.IsRevoked)
            {
                return T("REVOKED") + " — " + TranslateLicenseMessage(state.Message);
            }

            if (state.Ok)
            {
                return T("ACTIVE") + " — " + TranslateLicenseMessage(state.Message);
            }

            // When no flag matches and the state is not Ok, only the translated message is shown.
            return TranslateLicenseMessage(state.Message);
        }

        private static string TranslateServerStatus(string? value)
        {
            // A blank status means no check has been made yet.
            if (string.IsNullOrWhiteSpace(value))
            {
                return T("Not checked");
            }

            return T(value.Trim());
        }

        /// <summary>
        /// Two known prefixes are replaced by their translations and the rest of the text is kept
        /// as it is. Any other message is translated whole as one key.
        /// </summary>
        private static string TranslateLicenseMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }

            string text = message.Trim();
            if (text.StartsWith("Server nije dostupan. Offline grace aktivan:", StringComparison.OrdinalIgnoreCase))
            {
                return text.Replace("Server nije dostupan. Offline grace aktivan:", T("Server unavailable. Offline reserve active:"));
            }

            if (text.StartsWith("Licencni server nije dostupan i grace period nije aktivan:", StringComparison.OrdinalIgnoreCase))
            {
                return text.Replace("Licencni server nije dostupan i grace period nije aktivan:", T("License server unavailable and offline reserve is not active:"));
            }

            return T(text);
        }

        private static string T(string key)
        {
            // Natpisi u Settings prozoru teku kroz isti centralni prevod kao ostatak programa.
            return LanguageManager.T(key);
        }

        private static string SafeDash(string? value)
        {
            // A blank value shows "-".
            return !string.IsNullOrWhiteSpace(value) ? value! : "-";
        }

        private void SetLicenseButtons(bool enabled)
        {
            // The four buttons are toggled together around every license request.
            LicenseActivateButton.IsEnabled = enabled;
            LicenseCheckButton.IsEnabled = enabled;
            LicenseClearButton.IsEnabled = enabled;
            LicenseCopyMachineButton.IsEnabled = enabled;
        }

        private void StudioWebLinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the address through the shell's default handler.
                Process.Start(new ProcessStartInfo { FileName = "https://radio-studio.example", UseShellExecute = true });
            }
            catch
            {
                // Ako web ne može da se otvori, program i dalje radi.
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog without saving, because Settings is not replaced and Closing skips
            // the device commit.
            DialogResult = false;
        }

        private void OpenLanguageDropDown()
        {
            // The combo box is focused before its list opens.
            LanguageBox.Focus();
            LanguageBox.IsDropDownOpen = true;
        }

        private void LanguageLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenLanguageDropDown();
            // Marking the event handled stops the label click from being processed further.
            e.Handled = true;
        }

        private void LanguageLabel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handles the press as well as the release, so the list opens as soon as the mouse
            // goes down.
            OpenLanguageDropDown();
            e.Handled = true;
        }

        private void LanguageBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Levi klik otvara padajuću listu ako već nije otvorena.
            if (!LanguageBox.IsDropDownOpen)
            {
                OpenLanguageDropDown();
                // Marked handled only when this opens the list, so clicks inside an already open
                // list reach it normally.
                e.Handled = true;
            }
        }

        private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while the constructor selects the saved language.
            if (_isInitializing)
            {
                return;
            }

            // Promena jezika u Settingsu se odmah vidi na ovom prozoru, bez zatvaranja.
            string selected = SelectedComboText(LanguageBox, Settings?.Language ?? "Serbian Latin");
            // Picking the language already loaded does nothing.
            if (string.Equals(selected, LanguageManager.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only the display changes here. Settings.Language is written only on Save.
            LanguageManager.LoadByLanguage(selected);
            LanguageManager.ApplyTo(this);

            // The license panel texts are rebuilt from the cached state because they are built in
            // code.
            if (_cachedLicenseState != null)
            {
                RefreshLicensePanel(_cachedLicenseState);
            }
        }

        private static string SafeString(string? value, string fallback)
        {
            // Returns the trimmed text, or the fallback when the text is null, empty or
            // whitespace.
            return !string.IsNullOrWhiteSpace(value) ? value!.Trim() : fallback;
        }

        private static int SafeInt(string? value, int fallback)
        {
            // Parses with int.TryParse, so text that is empty, not numeric or too large for an int
            // returns the fallback.
            return int.TryParse(value, out int result) ? result : fallback;
        }

        private static void SelectComboByText(ComboBox comboBox, string value)
        {
            // Matches each item's Tag or Content against the value, ignoring case. The first match
            // is selected.
            foreach (object? item in comboBox.Items)
            {
                if (item is ComboBoxItem comboItem)
                {
                    string? tag = comboItem.Tag?.ToString();
                    string? content = comboItem.Content?.ToString();
                    if (string.Equals(tag, value, StringComparison.OrdinalIgnoreCase) || string.Equals(content, value, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedItem = comboItem;
                        return;
                    }
                }
            }

            // When nothing matches, the first item is selected, provided the list is not empty.
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private static string SelectedComboText(ComboBox comboBox, string fallback)
        {
            // Tag is preferred over Content, which lets an item show one text but save another.
            if (comboBox.SelectedItem is ComboBoxItem item)
            {
                return item.Tag?.ToString() ?? item.Content?.ToString() ?? fallback;
            }

            return fallback;
        }

        // Odeljak na koji treba odmah skočiti (npr. "AudioSection").
        public void SelectSection(string sectionName)
        {
            // Does nothing when the name does not resolve to a TabItem.
            if (FindName(sectionName) is TabItem tab)
            {
                SettingsSections.SelectedItem = tab;
            }
        }
    }
}
