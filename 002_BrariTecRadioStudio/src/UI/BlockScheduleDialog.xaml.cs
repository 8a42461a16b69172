/*
 * A WPF dialog for setting the timer, playback mode and action of an ad block; when saved, it
 * builds a ScheduledItem in ResultItem. The constructor first fills in defaults (today's date, a
 * time five minutes ahead, every day and hour ticked, once mode), then LoadExisting overwrites
 * them from an item being edited. Mode radio changes go through UpdateModeUi, which switches the
 * time box between mm:ss and HH:mm:ss. Save_Click validates the input through TryReadTime and the
 * day and hour checks, works out RunAt and LastTriggeredAt, and closes with DialogResult true.
 * Cancel closes with false and leaves ResultItem null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.UI
{
    public partial class BlockScheduleDialog : Window
    {
        /// <summary>
        /// The item being edited, or null for a new one; Save_Click carries over its Id, and in
        /// disabled mode its Mode, Executed and LastTriggeredAt.
        /// </summary>
        private readonly ScheduledItem? _existingItem;
        private readonly AdBlock _block;
        /// <summary>
        /// Stays null until Save_Click passes every check, so callers should read it only after a
        /// true dialog result.
        /// </summary>
        public ScheduledItem? ResultItem { get; private set; }
        public BlockScheduleDialog(AdBlock block, ScheduledItem? existingItem = null)
        {
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.Apply(this, false);
            LanguageManager.ApplyTo(this);
            _block = block;
            _existingItem = existingItem;
            TitleText.Text = LanguageManager.T("Podesi tajmer i režim bloka");
            SourceText.Text = LanguageManager.T("Blok:") + " " + block.DisplayName + "\nID: " + block.Id;
            OnceDatePicker.SelectedDate = DateTime.Today;
            // The default time lies five minutes ahead so that a once schedule passes the future
            // check in Save_Click, for example 14:03:10 now shows 14:08:10.
            TimeTextBox.Text = DateTime.Now.AddMinutes(5).ToString("HH:mm:ss");
            // The edited item's intro takes priority, then the block's intro, then an empty path.
            IntroPathBox.Text = existingItem?.IntroFilePath ?? block.IntroFilePath ?? string.Empty;
            // These defaults are set before LoadExisting so that editing overwrites them, while an
            // item without valid day or hour arrays keeps everything ticked.
            SetAllDays(true);
            SetAllHours(true);
            ModeOnceRadio.IsChecked = true;
            if (existingItem != null)
                LoadExisting(existingItem);
        }
        /// <summary>
        /// Any index outside 1 to 3, including -1 when nothing is selected, maps to the index-0
        /// key.
        /// </summary>
        private static string GetActionKeyByIndex(int index)
        {
            return index switch
            {
                1 => "Posle pesme - sama reklama",
                2 => "U zadato vreme preko muzike (ducking kao maske)",
                3 => "Posle pesme preko sledeće muzike (ducking kao maske)",
                _ => "Odmah - prekid programa",
            };
        }
        private string GetSelectedActionKey()
        {
            return GetActionKeyByIndex(ActionBox.SelectedIndex);
        }
        private void LoadExisting(ScheduledItem item)
        {
            // Both the short older action strings and the current keys map to the same index, and
            // any unknown value falls back to 0.
            ActionBox.SelectedIndex = item.Action switch
            {
                "Čekaj kraj pesme" => 1,
                "Posle pesme - sama reklama" => 1,
                "Odmah + ducking" => 2,
                "U zadato vreme preko muzike (ducking kao maske)" => 2,
                "Čekaj kraj pesme + ducking" => 3,
                "Posle pesme preko sledeće muzike (ducking kao maske)" => 3,
                _ => 0,
            };
            SuspendedCheckBox.IsChecked = item.Suspended;
            OnceDatePicker.SelectedDate = item.RunAt.Date;
            // Hourly items store only minutes and seconds, so a TimeOfDay of 00:07:30 is shown as
            // "07:30".
            TimeTextBox.Text = item.Mode == "Satno" ? $"{item.TimeOfDay.Minutes:00}:{item.TimeOfDay.Seconds:00}" : item.TimeOfDay.ToString(@"hh\:mm\:ss");
            IntroPathBox.Text = item.IntroFilePath ?? string.Empty;
            SetDays(item.Days);
            SetHours(item.Hours);
            // The Enabled check comes first, so a disabled item always shows the disabled radio
            // whatever its Mode is.
            if (!item.Enabled) ModeDisabledRadio.IsChecked = true;
            else if (item.Mode == "Dnevno") ModeDailyRadio.IsChecked = true;
            else if (item.Mode == "Satno") ModeHourlyRadio.IsChecked = true;
            else ModeOnceRadio.IsChecked = true;
        }
        private void SetAllDays(bool value)
        {
            foreach (var box in new[] { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun })
                box.IsChecked = value;
        }
        private void SetAllHours(bool value)
        {
            foreach (var box in GetHourBoxes())
                box.IsChecked = value;
        }
        private void SetDays(bool[]? days)
        {
            var boxes = new[] { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun };
            for (var i = 0; i < boxes.Length; i++)
                boxes[i].IsChecked = days != null && days.Length == 7 ? days[i] : true;
        }
        private void SetHours(bool[]? hours)
        {
            var boxes = GetHourBoxes();
            for (var i = 0; i < boxes.Length; i++)
                boxes[i].IsChecked = hours != null && hours.Length == 24 ? hours[i] : true;
        }
        private CheckBox[] GetHourBoxes()
        {
            // The array index equals the hour of day, which CalculateSafeLastTriggered relies on
            // through hours[now.Hour].
            return new[] { Hour00, Hour01, Hour02, Hour03, Hour04, Hour05, Hour06, Hour07, Hour08, Hour09, Hour10, Hour11, Hour12, Hour13, Hour14, Hour15, Hour16, Hour17, Hour18, Hour19, Hour20, Hour21, Hour22, Hour23 };
        }
        private bool[] GetSelectedDays()
        {
            return new[] { DayMon.IsChecked == true, DayTue.IsChecked == true, DayWed.IsChecked == true, DayThu.IsChecked == true, DayFri.IsChecked == true, DaySat.IsChecked == true, DaySun.IsChecked == true };
        }
        private bool[] GetSelectedHours()
        {
            return GetHourBoxes().Select(x => x.IsChecked == true).ToArray();
        }
        private void ModeSelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateModeUi();
        }
        private void UpdateModeUi()
        {
            var once = ModeOnceRadio.IsChecked == true;
            var daily = ModeDailyRadio.IsChecked == true;
            var hourly = ModeHourlyRadio.IsChecked == true;
            var disabled = ModeDisabledRadio.IsChecked == true;
            // A date only matters for once mode and for disabled mode, which still stores RunAt.
            OnceDatePicker.IsEnabled = once || disabled;
            ModeHintText.Text = once ? LanguageManager.T("Jednokratno emitovanje u tačno zadato vreme i datum.")
                : daily ? LanguageManager.T("Emitovanje jednom dnevno u zadato vreme, po izabranim danima.")
                : hourly ? LanguageManager.T("Emitovanje svakog označenog sata u minuti i sekundi koje zadaš.")
                : LanguageManager.T("Tajmer ostaje upisan, ali isključen dok ga ponovo ne aktiviraš.");
            // Switching into hourly mode trims a full time to minutes and seconds, so 14:08:10
            // becomes 08:10; the return skips the reverse conversion below.
            if (hourly && TimeTextBox.Text.Count(c => c == ':') >= 2 && TimeSpan.TryParse(TimeTextBox.Text, out var full))
            {
                TimeTextBox.Text = $"{full.Minutes:00}:{full.Seconds:00}";
                return;
            }
            // Going back to a full-time mode reads mm:ss as minutes and seconds, so 07:30 becomes
            // 00:07:30.
            var parts = TimeTextBox.Text.Split(':');
            if (!hourly && parts.Length == 2 && int.TryParse(parts[0], out var first) && int.TryParse(parts[1], out var second))
                TimeTextBox.Text = $"00:{first:00}:{second:00}";
        }
        private void ChooseIntro_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|Svi fajlovi|*.*")
            };
            if (dialog.ShowDialog() == true)
                IntroPathBox.Text = dialog.FileName;
        }
        private void ClearIntro_Click(object sender, RoutedEventArgs e)
        {
            IntroPathBox.Text = string.Empty;
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ValidationText.Text = string.Empty;
            // The radios are checked in the order disabled, daily, hourly, and anything else
            // counts as once ("Jednom").
            string selectedMode = ModeDisabledRadio.IsChecked == true ? "Isključen" : ModeDailyRadio.IsChecked == true ? "Dnevno" : ModeHourlyRadio.IsChecked == true ? "Satno" : "Jednom";
            if (!TryReadTime(selectedMode, out var time, out var message)) { ValidationText.Text = message; return; }
            if (selectedMode == "Jednom" && OnceDatePicker.SelectedDate == null) { ValidationText.Text = LanguageManager.T("Za jednokratno emitovanje moraš zadati datum."); return; }
            // Days matter only for the daily and hourly modes; once mode ignores them.
            if ((selectedMode == "Dnevno" || selectedMode == "Satno") && !GetSelectedDays().Any(x => x)) { ValidationText.Text = LanguageManager.T("Označi bar jedan dan."); return; }
            if (selectedMode == "Satno" && !GetSelectedHours().Any(x => x)) { ValidationText.Text = LanguageManager.T("Označi bar jedan sat."); return; }
            var actionKey = GetSelectedActionKey();
            var isEnabled = selectedMode != "Isključen";
            // RunAt is the chosen date (or today) plus the time; in hourly mode it uses the
            // current hour, so at 14:20 with 08:10 it gives today 14:08:10, which is already past,
            // but the future check below applies to once mode only.
            var runAt = (OnceDatePicker.SelectedDate ?? DateTime.Today).Date + (selectedMode == "Satno" ? new TimeSpan(DateTime.Now.Hour, time.Minutes, time.Seconds) : time);
            if (selectedMode == "Jednom" && runAt <= DateTime.Now) { ValidationText.Text = LanguageManager.T("Za jednokratno emitovanje vreme mora biti u budućnosti."); return; }
            // The selected days and hours are read again here and in the initializer, each time
            // from the live checkboxes.
            var lastTriggeredAt = CalculateSafeLastTriggered(selectedMode, isEnabled, time, GetSelectedDays(), GetSelectedHours());
            // A disabled save keeps the existing Mode (or "Jednom") so it can be re-enabled later;
            // Executed survives only while disabled and is false otherwise. FilePath holds the
            // block Id as text, and FolderPlaybackIndex resets to 0.
            ResultItem = new ScheduledItem { Id = _existingItem?.Id ?? Guid.NewGuid(), Name = _block.DisplayName, FilePath = _block.Id.ToString(), SourceType = "Blok", Mode = selectedMode == "Isključen" ? _existingItem?.Mode ?? "Jednom" : selectedMode, Action = actionKey, Enabled = isEnabled, Suspended = SuspendedCheckBox.IsChecked == true, Executed = !isEnabled && (_existingItem?.Executed ?? false), RunAt = runAt, TimeOfDay = selectedMode == "Satno" ? new TimeSpan(0, time.Minutes, time.Seconds) : time, Days = GetSelectedDays(), Hours = GetSelectedHours(), LastTriggeredAt = lastTriggeredAt, FolderPlaybackIndex = 0, IntroFilePath = IntroPathBox.Text?.Trim() ?? string.Empty };
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// Returns the current time when today's occurrence has already passed and null when it is
        /// still ahead; for example, a daily 09:00 saved at 10:00 on a ticked day returns now,
        /// while one saved at 08:00 returns null. Disabled items keep the existing value.
        /// </summary>
        private DateTime? CalculateSafeLastTriggered(string selectedMode, bool enabled, TimeSpan time, bool[] days, bool[] hours)
        {
            if (!enabled) return _existingItem?.LastTriggeredAt;
            var now = DateTime.Now;
            if (selectedMode == "Dnevno")
            {
                if (IsSelectedDay(days, now.DayOfWeek) && now.TimeOfDay >= time) return now;
                return null;
            }
            if (selectedMode == "Satno")
            {
                var targetToday = new TimeSpan(now.Hour, time.Minutes, time.Seconds);
                // Hourly mode needs today's day and the current hour both ticked, and the set
                // minute and second already reached within this hour.
                if (IsSelectedDay(days, now.DayOfWeek) && hours != null && hours.Length == 24 && hours[now.Hour] && now.TimeOfDay >= targetToday) return now;
                return null;
            }
            // Once mode, and any other mode, never gets a last-triggered time.
            return null;
        }
        private static bool IsSelectedDay(bool[]? days, DayOfWeek day)
        {
            if (days == null || days.Length != 7) return true;
            // DayOfWeek counts Sunday as 0, so Monday (1) maps to 0 and Sunday maps to 6, matching
            // the Monday-first checkbox order.
            var index = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
            return days[index];
        }
        private bool TryReadTime(string mode, out TimeSpan time, out string message)
        {
            time = TimeSpan.Zero;
            message = string.Empty;
            var rawTime = (TimeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(rawTime)) { message = LanguageManager.T("Upiši vreme."); return false; }
            if (mode == "Satno")
            {
                var parts = rawTime.Split(':');
                // A plain mm:ss value is tried first, with both parts kept within 0 to 59.
                if (parts.Length == 2 && int.TryParse(parts[0], out var minute) && int.TryParse(parts[1], out var second) && minute >= 0 && minute < 60 && second >= 0 && second < 60)
                {
                    time = new TimeSpan(0, minute, second);
                    return true;
                }
                // As a fallback, any TimeSpan text is accepted but only its minutes and seconds
                // are kept, so "14:08:10" becomes 00:08:10.
                if (TimeSpan.TryParse(rawTime, out var parsedHourlyTime))
                {
                    time = new TimeSpan(0, parsedHourlyTime.Minutes, parsedHourlyTime.Seconds);
                    return true;
                }
                message = LanguageManager.T("Za satni režim koristi mm:ss ili HH:mm:ss.");
                return false;
            }
            // Non-hourly modes accept anything TimeSpan.TryParse accepts below one day.
            if (TimeSpan.TryParse(rawTime, out time) && time < TimeSpan.FromDays(1)) return true;
            message = LanguageManager.T("Koristi format HH:mm:ss.");
            return false;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves ResultItem null.
            DialogResult = false;
            Close();
        }
    }
}
