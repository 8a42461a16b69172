/*
 * Holds the application's settings as mutable properties, each starting at the default written
 * beside it. Most fields are plain numbers, flags or strings that name a choice.
 */
using System.Text.Json.Serialization;

namespace BrariTecRadioStudio.Models;

public sealed class AppSettings
{
    public string RadioName { get; set; } = "BrariTec Studio";
    public string WebsiteUrl { get; set; } = "https://studio-vendor.example";
    public string Language { get; set; } = "Serbian Latin";
    /// <summary>
    /// By default main and cue use different indices, 0 and 1.
    /// </summary>
    public int MainDeviceIndex { get; set; } = 0;
    public int CueDeviceIndex { get; set; } = 1;
    public int CrossfadeMilliseconds { get; set; } = 2000;
    public bool EnableTrackFade { get; set; } = true;
    public int TrackGapMilliseconds { get; set; } = 0;
    public bool EnableSilenceTrim { get; set; } = true;
    /// <summary>
    /// The default limits let the end trim remove more than the start trim: 12000 against 5000.
    /// </summary>
    public int SilenceTrimStartMaxMs { get; set; } = 5000;
    public int SilenceTrimEndMaxMs { get; set; } = 12000;
    public int SilenceThresholdPercent { get; set; } = 2;
    /// <summary>
    /// No initializer, so this starts at 0.
    /// </summary>
    public int SilenceTrimRelativeDb { get; set; } // relativni prag ispod tipicnog audio signala tog tracka
    /// <summary>
    /// By default the music is lowered more under the mask (30) than under the microphone (60).
    /// </summary>
    public int MusicVolumeDuringMaskPercent { get; set; } = 30;
    public int MusicVolumeDuringMicPercent { get; set; } = 60;
    public int DuckingFadeMilliseconds { get; set; } = 200;
    public int OutputBufferMilliseconds { get; set; } = 150;
    public bool ShowRemainingTime { get; set; } = true;
    public bool AllowMicPtt { get; set; } = true;
    public int MouseWheelSpeed { get; set; } = 1;
    /// <summary>
    /// Port starts at 0 and the server address empty, so no streaming target is set by default.
    /// </summary>
    public int StreamingServerPort { get; set; }
    public string StreamingServerIp { get; set; } = string.Empty;
    public string StreamingUsername { get; set; } = string.Empty;
    public string StreamingPassword { get; set; } = string.Empty;
    public int StreamingSid { get; set; } = 1;
    public int StreamingBitrateKbps { get; set; } = 128;
    public string StreamingMode { get; set; } = "Stereo"; // Stereo | Pro
    public string StreamingAudioSource { get; set; } = "Player"; // Player | Microphone
    public string StreamingInputDeviceId { get; set; } = string.Empty; // prazno = default mic
    public string StreamingInputMode { get; set; } = "MAIN"; // MAIN | BACKUP
    /// <summary>
    /// Default lost delay is 3 and return delay is 15, so falling back reacts faster than switching
    /// back.
    /// </summary>
    public int StreamingMainLostDelaySeconds { get; set; } = 3;
    public int StreamingMainReturnDelaySeconds { get; set; } = 15;
    public int StreamingSwitchFadeMilliseconds { get; set; } = 100;
    public bool ExternalMicMode { get; set; } = true;
    public bool PcMicMode { get; set; }
    public bool NetworkOnlyMicSend { get; set; }
    public bool ShuffleAEnabled { get; set; } = false;
    public bool ShuffleBEnabled { get; set; } = false;
    /// <summary>
    /// The A and B shuffles each have their own cooldown count; both default to 3.
    /// </summary>
    public int ShuffleArtistCooldownTracks { get; set; } = 3;
    public int ShuffleBArtistCooldownTracks { get; set; } = 3;
    public bool AirSwitchAfterCurrent { get; set; } = true;
    public bool AirSwitchFade { get; set; } = true;
    public bool AutoTimeAnnouncementEnabled { get; set; } = false;
    public string MicInputDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// String choices such as this one, the alarm action and the streaming modes are stored as
    /// their literal text.
    /// </summary>
    public string TimeAnnouncementMode { get; set; } = "Odmah";
    public string TimeAnnouncementSchedule { get; set; } = "00_30";
    public bool TimeAnnouncementIntro { get; set; } = true;
    public bool TimeAnnouncementSeconds { get; set; } = true;
    public string TimeAnnouncementFolder { get; set; } = string.Empty;
    public bool ArtworkWebLookup { get; set; } = true;
    public bool WindowMaximized { get; set; } = false;
    /// <summary>
    /// Window geometry starts at 1420 by 940 with its corner at (100, 100), not maximized.
    /// </summary>
    public double WindowWidth { get; set; } = 1420;
    public double WindowHeight { get; set; } = 940;
    public double WindowLeft { get; set; } = 100;
    public double WindowTop { get; set; } = 100;
    public bool AutoStartWithWindows { get; set; } = false;
    public bool ResumeAirAfterRestart { get; set; } = false;

    // Licence
    public string LicenseApiUrl   { get; set; } = "https://studio-vendor.example/api";
    public string LicenseKey      { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "not_configured" while the key is empty.
    /// </summary>
    public string LicenseLastStatus { get; set; } = "not_configured";

    // Scheduler
    public int  SchedulerMaxLateMinutes    { get; set; } = 5;   // max kašnjenje za startovanje (min)

    // Tišina ALARM
    public bool   SilenceAlarmEnabled      { get; set; } = true;
    public int    SilenceAlarmSeconds      { get; set; } = 5;   // trajanje tišine za alarm
    public string SilenceAlarmAction       { get; set; } = "Upozori";

    // Clock check
    public bool ClockCheckEnabled          { get; set; } = true;

    // Backup
    public bool   BackupEnabled            { get; set; } = true;
    public string BackupFolder             { get; set; } = string.Empty;
    /// <summary>
    /// Backups are enabled with an empty folder and a 30-day keep period by default.
    /// </summary>
    public int    BackupKeepDays           { get; set; } = 30;

    // Alarmi
    public bool   NtfyEnabled              { get; set; } = false;
    /// <summary>
    /// Both alert channels are off by default; the ntfy server has a default value, while the
    /// topic, bot token and chat id start empty.
    /// </summary>
    public string NtfyServer               { get; set; } = "https://ntfy.sh";
    public string NtfyTopic                { get; set; } = string.Empty;
    public bool   TelegramEnabled          { get; set; } = false;
    public string TelegramBotToken         { get; set; } = string.Empty;
    public string TelegramChatId           { get; set; } = string.Empty;
    /// <summary>
    /// Default of 2 for the stream-down alert.
    /// </summary>
    public int    StreamDownAlertMinutes   { get; set; } = 2;

}
