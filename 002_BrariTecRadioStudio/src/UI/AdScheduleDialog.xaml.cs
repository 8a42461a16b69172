/*
 * Collects a schedule for one ad file in a modal window and, on save, returns a new or updated
 * ScheduledItem in ResultItem with DialogResult set to true. The constructor first fills defaults:
 * today's date, a time five minutes ahead, all days and hours checked, and the one-shot radio.
 * LoadExisting then overwrites these from an edited item, mapping its stored action string, mode
 * and day and hour arrays onto the controls. UpdateModeUi runs after loading and on every mode
 * change; it sets the date picker state and reshapes the time text between mm:ss and HH:mm:ss.
 * Save_Click picks a mode key and validates time, date, days and hours in that order. It then
 * computes RunAt and a LastTriggeredAt that holds back a slot already passed today or this hour,
 * and builds the result, carrying some fields over from the edited item.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.UI
{
    public partial class AdScheduleDialog : Window
    {
        /// <summary>
        /// The item being edited, or null for a new schedule; its Id, FolderPlaybackIndex and
        /// MaskAsOverlay flow into the result, and so do its Mode, Executed and LastTriggeredAt
        /// when the disabled mode is saved.
        /// </summary>
        private readonly ScheduledItem? _existingItem;
        private readonly string _adFilePath;

        /// <summary>
        /// Set only in Save_Click, right before DialogResult becomes true; after a cancel it stays
        /// at its default! value, so callers should read it only on a true result.
        /// </summary>
        public ScheduledItem ResultItem { get; private set; } = default!;

        /// <summary>
        /// Defaults are set before LoadExisting so that an edited item can overwrite them;
        /// UpdateModeUi runs last so the hint, date picker and time format match whichever mode
        /// radio ended up checked.
        /// </summary>
        public AdScheduleDialog(string adFilePath, string adDisplayName, ScheduledItem? existingItem = null)
        {
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.Apply(this, dialog: false);
            LanguageManager.ApplyTo(this);

            _adFilePath = adFilePath;
            _existingItem = existingItem;

            TitleText.Text = LanguageManager.T("Podesi tajmer i režim reklame");
            SourceText.Text = $"{LanguageManager.T("Reklama:")} {adDisplayName}\n{LanguageManager.T("Fajl:")} {adFilePath}";

            OnceDatePicker.SelectedDate = DateTime.Today;
            // A default five minutes ahead lets a one-shot schedule be saved at once, passing the
            // future-time check in Save_Click.
            TimeTextBox.Text = DateTime.Now.AddMinutes(5).ToString("HH:mm:ss");

            SetAllDays(true);
            SetAllHours(true);
            ModeOnceRadio.IsChecked = true;

            if (existingItem != null)
                LoadExisting(existingItem);

            UpdateModeUi();
        }

        /// <summary>
        /// Maps the ActionBox index to the action key stored on the item; any index other than 1 to
        /// 3, including -1 for no selection, falls back to the immediate-interrupt key.
        /// </summary>
        private static string GetActionKeyByIndex(int index) => index switch
        {
            1 => "Posle pesme - sama reklama",
            2 => "U zadato vreme preko muzike (ducking kao maske)",
            3 => "Posle pesme preko sledeće muzike (ducking kao maske)",
            _ => "Odmah - prekid programa"
        };

        private string GetSelectedActionKey()
            => GetActionKeyByIndex(ActionBox.SelectedIndex);

        private void LoadExisting(ScheduledItem item)
        {
            // Two stored keys map to each of indexes 1 to 3, so items holding either wording
            // reopen on the same choice; Save_Click always writes back the key from
            // GetActionKeyByIndex, so resaving replaces the first wording with the second, and
            // unknown keys select index 0.
            ActionBox.SelectedIndex = item.Action switch
            {
                "Čekaj kraj pesme" => 1,
                "Posle pesme - sama reklama" => 1,
                "Odmah + ducking" => 2,
                "U zadato vreme preko muzike (ducking kao maske)" => 2,
                "Čekaj kraj pesme + ducking" => 3,
                "Posle pesme preko sledeće muzike (ducking kao maske)" => 3,
                _ => 0
            };

            SuspendedCheckBox.IsChecked = item.Suspended;
            OnceDatePicker.SelectedDate = item.RunAt.Date;
            // The "Satno" mode keeps only minutes and seconds, so a TimeOfDay of 00:15:30 shows as
            // 15:30; every other mode shows the full hh:mm:ss.
            TimeTextBox.Text = item.Mode == "Satno"
                ? $"{item.TimeOfDay.Minutes:00}:{item.TimeOfDay.Seconds:00}"
                : item.TimeOfDay.ToString(@"hh\:mm\:ss");
            SetDays(item.Days);
            SetHours(item.Hours);

            // Enabled is tested first, so a disabled item opens on the disabled radio whatever its
            // stored Mode is, and Save_Click keeps that Mode when saving it still disabled.
            if (!item.Enabled)
                ModeDisabledRadio.IsChecked = true;
            else if (item.Mode == "Dnevno")
                ModeDailyRadio.IsChecked = true;
            else if (item.Mode == "Satno")
                ModeHourlyRadio.IsChecked = true;
            else
                ModeOnceRadio.IsChecked = true;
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

        /// <summary>
        /// A null array or one of the wrong length resets to all days checked instead of being
        /// applied partly; index 0 is Monday and index 6 is Sunday, the order that IsSelectedDay
        /// also assumes.
        /// </summary>
        private void SetDays(bool[] days)
        {
            if (days == null || days.Length != 7)
            {
                SetAllDays(true);
                return;
            }

            var boxes = new[] { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun };
            for (var i = 0; i < boxes.Length; i++)
                boxes[i].IsChecked = days[i];
        }

        /// <summary>
        /// Uses the same fallback for hours: anything but a 24-element array checks every hour, and
        /// index i is hour i.
        /// </summary>
        private void SetHours(bool[] hours)
        {
            var boxes = GetHourBoxes();
            if (hours == null || hours.Length != 24)
            {
                foreach (var box in boxes)
                    box.IsChecked = true;
                return;
            }

            for (var i = 0; i < boxes.Length; i++)
                boxes[i].IsChecked = hours[i];
        }

        /// <summary>
        /// Builds a fresh array on each call, ordered by hour, so each position matches the stored
        /// Hours array and now.Hour in CalculateSafeLastTriggered.
        /// </summary>
        private System.Windows.Controls.CheckBox[] GetHourBoxes()
        {
            return new[]
            {
                Hour00, Hour01, Hour02, Hour03, Hour04, Hour05,
                Hour06, Hour07, Hour08, Hour09, Hour10, Hour11,
                Hour12, Hour13, Hour14, Hour15, Hour16, Hour17,
                Hour18, Hour19, Hour20, Hour21, Hour22, Hour23
            };
        }

        /// <summary>
        /// Uses Monday-first order, matching SetDays and IsSelectedDay; an indeterminate check box
        /// counts as unchecked.
        /// </summary>
        private bool[] GetSelectedDays()
        {
            return new[]
            {
                DayMon.IsChecked == true,
                DayTue.IsChecked == true,
                DayWed.IsChecked == true,
                DayThu.IsChecked == true,
                DayFri.IsChecked == true,
                DaySat.IsChecked == true,
                DaySun.IsChecked == true
            };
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

            // The date picker also stays enabled for the disabled mode, because Save_Click still
            // builds RunAt from the picked date.
            OnceDatePicker.IsEnabled = once || disabled;

            ModeHintText.Text = once
                ? LanguageManager.T("Jednokratno emitovanje u tačno zadato vreme i datum.")
                : daily
                    ? LanguageManager.T("Emitovanje jednom dnevno u zadato vreme, po izabranim danima.")
                    : hourly
                        ? LanguageManager.T("Emitovanje svakog označenog sata u minuti i sekundi koje zadaš.")
                        : LanguageManager.T("Tajmer ostaje upisan, ali isključen dok ga ponovo ne aktiviraš.");

            // Switching to hourly trims an HH:mm:ss text to mm:ss and drops the hour, so 14:05:30
            // becomes 05:30.
            if (hourly && TimeTextBox.Text.Count(c => c == ':') >= 2
                && TimeSpan.TryParse(TimeTextBox.Text, out var existingHourlyTime))
            {
                TimeTextBox.Text = $"{existingHourlyTime.Minutes:00}:{existingHourlyTime.Seconds:00}";
                return;
            }

            // Switching to any other mode pads a text with exactly one colon into 00:mm:ss, so
            // 05:30 becomes 00:05:30; texts with any other colon count, or non-numeric parts, are
            // left untouched.
            if ((once || daily || disabled) && TimeTextBox.Text.Count(c => c == ':') == 1)
            {
                var parts = TimeTextBox.Text.Split(':');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out var first)
                    && int.TryParse(parts[1], out var second))
                {
                    TimeTextBox.Text = $"00:{first:00}:{second:00}";
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ValidationText.Text = string.Empty;

            // If no mode radio is checked, the chain falls through to "Jednom".
            var mode = ModeDisabledRadio.IsChecked == true ? "Isključen" :
                ModeDailyRadio.IsChecked == true ? "Dnevno" :
                ModeHourlyRadio.IsChecked == true ? "Satno" :
                "Jednom";

            // Checks run in a fixed order and stop at the first failure, which shows its message
            // in ValidationText and leaves the dialog open.
            if (!TryReadTime(mode, out var time, out var timeError))
            {
                ValidationText.Text = timeError;
                return;
            }

            if (mode == "Jednom" && OnceDatePicker.SelectedDate == null)
            {
                ValidationText.Text = LanguageManager.T("Za jednokratno emitovanje moraš zadati datum.");
                return;
            }

            // Day selection is required only for "Dnevno" and "Satno"; hour selection only for
            // "Satno".
            if ((mode == "Dnevno" || mode == "Satno") && !GetSelectedDays().Any(x => x))
            {
                ValidationText.Text = LanguageManager.T("Označi bar jedan dan u nedelji.");
                return;
            }

            if (mode == "Satno" && !GetSelectedHours().Any(x => x))
            {
                ValidationText.Text = LanguageManager.T("Za satni režim označi bar jedan sat.");
                return;
            }

            // For "Satno", RunAt is the picked date at the current hour with the chosen minute and
            // second, so at 14:20 with 05:30 it is 14:05:30 today; other modes add the full time
            // to the date, which defaults to today when none is picked.
            var runAt = (OnceDatePicker.SelectedDate ?? DateTime.Today).Date + (mode == "Satno" ? new TimeSpan(DateTime.Now.Hour, time.Minutes, time.Seconds) : time);
            // Only the one-shot mode rejects a RunAt in the past; daily and hourly RunAt values
            // may already have passed.
            if (mode == "Jednom" && runAt <= DateTime.Now)
            {
                ValidationText.Text = LanguageManager.T("Za jednokratno emitovanje vreme mora biti u budućnosti.");
                return;
            }

            var enabled = mode != "Isključen";
            // Computed before the item is built, so a daily or hourly slot that has already passed
            // today or this hour is recorded as triggered now.
            var safeLastTriggered = CalculateSafeLastTriggered(mode, enabled, time, GetSelectedDays(), GetSelectedHours());

            // An enabled mode always resets Executed to false, while the disabled mode keeps the
            // edited item's Mode (or "Jednom") and Executed; the "Satno" TimeOfDay drops the hour,
            // and Id is reused when editing so the item keeps its identity.
            ResultItem = new ScheduledItem
            {
                Id = _existingItem?.Id ?? Guid.NewGuid(),
                Name = Path.GetFileNameWithoutExtension(_adFilePath),
                FilePath = _adFilePath,
                SourceType = "Fajl",
                Mode = mode == "Isključen" ? _existingItem?.Mode ?? "Jednom" : mode,
                Action = GetSelectedActionKey(),
                Enabled = enabled,
                Suspended = SuspendedCheckBox.IsChecked == true,
                Executed = enabled ? false : (_existingItem?.Executed ?? false),
                RunAt = runAt,
                TimeOfDay = mode == "Satno" ? new TimeSpan(0, time.Minutes, time.Seconds) : time,
                Days = GetSelectedDays(),
                Hours = GetSelectedHours(),
                LastTriggeredAt = safeLastTriggered,
                FolderPlaybackIndex = _existingItem?.FolderPlaybackIndex ?? 0,
                MaskAsOverlay = _existingItem?.MaskAsOverlay ?? false
            };

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Disabled keeps the previous value and one-shot gets null; daily returns now if today is
        /// a selected day and the time has passed, so saving at 15:00 gives now for a 14:00 slot
        /// but null for 16:00, and hourly applies the same test to the current hour's slot.
        /// </summary>
        private DateTime? CalculateSafeLastTriggered(string selectedMode, bool enabled, TimeSpan time, bool[] days, bool[] hours)
        {
            if (!enabled)
                return _existingItem?.LastTriggeredAt;

            var now = DateTime.Now;

            if (selectedMode == "Dnevno")
            {
                return IsSelectedDay(days, now.DayOfWeek) && now.TimeOfDay >= time ? now : null;
            }

            if (selectedMode == "Satno")
            {
                var scheduledTime = new TimeSpan(now.Hour, time.Minutes, time.Seconds);
                return IsSelectedDay(days, now.DayOfWeek)
                    && hours != null && hours.Length == 24 && hours[now.Hour]
                    && now.TimeOfDay >= scheduledTime
                    ? now
                    : null;
            }

            return null;
        }

        /// <summary>
        /// Converts DayOfWeek, where Sunday is 0, to a Monday-first index: Monday 1 becomes 0,
        /// Saturday 6 becomes 5 and Sunday becomes 6; a malformed array counts every day as
        /// selected.
        /// </summary>
        private static bool IsSelectedDay(bool[] days, DayOfWeek day)
        {
            if (days == null || days.Length != 7) return true;
            var index = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
            return days[index];
        }

        /// <summary>
        /// On failure, returns false with a localized text in message and leaves time at
        /// TimeSpan.Zero.
        /// </summary>
        private bool TryReadTime(string mode, out TimeSpan time, out string message)
        {
            time = TimeSpan.Zero;
            message = string.Empty;

            var raw = (TimeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                message = LanguageManager.T("Upiši vreme.");
                return false;
            }

            // Hourly first accepts mm:ss with both parts from 0 to 59, so "5:30" gives 00:05:30;
            // failing that, any text TimeSpan accepts is reduced to its minutes and seconds, so
            // "14:05:30" also gives 00:05:30.
            if (mode == "Satno")
            {
                var minuteSecond = raw.Split(':');
                if (minuteSecond.Length == 2
                    && int.TryParse(minuteSecond[0], out var minute)
                    && int.TryParse(minuteSecond[1], out var second)
                    && minute is >= 0 and < 60
                    && second is >= 0 and < 60)
                {
                    time = new TimeSpan(0, minute, second);
                    return true;
                }

                if (TimeSpan.TryParse(raw, out var existingHourly) && existingHourly.Minutes is >= 0 and < 60 && existingHourly.Seconds is >= 0 and < 60)
                {
                    time = new TimeSpan(0, existingHourly.Minutes, existingHourly.Seconds);
                    return true;
                }

                message = LanguageManager.T("Za satni režim koristi format mm:ss ili HH:mm:ss.");
                return false;
            }

            // A value that TimeSpan parses to less than one day is taken as given; anything else
            // reaches the two-part fallback below.
            if (TimeSpan.TryParse(raw, out time) && time < TimeSpan.FromDays(1))
                return true;

            // Reached only when TimeSpan parsing failed or gave a day or more; a two-part text
            // then counts as minutes and seconds, whereas a text TimeSpan accepts, such as 05:30,
            // was already read above as hours and minutes.
            var parts = raw.Split(':');
            if (parts.Length == 2
                && int.TryParse(parts[0], out var minutes)
                && int.TryParse(parts[1], out var seconds)
                && minutes is >= 0 and < 60
                && seconds is >= 0 and < 60)
            {
                time = new TimeSpan(0, minutes, seconds);
                return true;
            }

            message = LanguageManager.T("Koristi format HH:mm:ss.");
            return false;
        }

        /// <summary>
        /// Cancelling leaves ResultItem unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
