/*
 * Builds a read-only preview of one scheduled item: whether its source is present, when it will
 * next run, and a short status text. Build checks the source first and passes that result into the
 * next-run calculation. It then hands both to ResolveStatus, so a missing source both suppresses
 * the next run and decides the status. Next runs are found by scanning forward from now over the
 * selected weekdays (and for mode "Satno" also the selected hours); any other mode uses RunAt
 * once.
 */
using System;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services
{
    public static class SchedulerPreviewHelper
    {
        /// <summary>
        /// A null item yields HasTimer false, SourceOk false and status "Bez tajmera", with
        /// NextRunAt left null.
        /// </summary>
        public static SchedulerPreview Build(ScheduledItem item, DateTime now)
        {
            if (item == null)
                return new SchedulerPreview { HasTimer = false, SourceOk = false, StatusText = "Bez tajmera" };

            bool sourceOk = SourceExistsForPreview(item);
            DateTime? next = CalculateNextRunAt(item, now, sourceOk);
            string status = ResolveStatus(item, now, sourceOk, next);

            return new SchedulerPreview
            {
                HasTimer = true,
                SourceOk = sourceOk,
                IsEnabled = item.Enabled,
                IsSuspended = item.Suspended,
                IsExecuted = item.Executed,
                NextRunAt = next,
                StatusText = status
            };
        }

        /// <summary>
        /// Public entry that checks the source itself; a null item gives null.
        /// </summary>
        public static DateTime? CalculateNextRunAt(ScheduledItem item, DateTime now)
        {
            if (item == null) return null;
            return CalculateNextRunAt(item, now, SourceExistsForPreview(item));
        }

        private static DateTime? CalculateNextRunAt(ScheduledItem item, DateTime now, bool sourceOk)
        {
            // Disabled, suspended or missing-source items never get a next run. Executed is
            // checked only for modes other than "Dnevno" and "Satno", so those recurring modes
            // keep producing runs after a trigger.
            if (!item.Enabled || item.Suspended || !sourceOk)
                return null;

            if (string.Equals(item.Mode, "Dnevno", StringComparison.OrdinalIgnoreCase))
                return NextDaily(item, now);

            if (string.Equals(item.Mode, "Satno", StringComparison.OrdinalIgnoreCase))
                return NextHourly(item, now);

            if (item.Executed)
                return null;

            return item.RunAt < now ? null : item.RunAt;
        }

        /// <summary>
        /// Scans today plus the next 14 days for a selected weekday whose TimeOfDay is still ahead,
        /// skipping the date already triggered. Example: now is Monday 10:00, TimeOfDay is 09:00
        /// and all days are selected; Monday 09:00 is past, so Tuesday 09:00 is returned.
        /// </summary>
        private static DateTime? NextDaily(ScheduledItem item, DateTime now)
        {
            for (var dayOffset = 0; dayOffset <= 14; dayOffset++)
            {
                var date = now.Date.AddDays(dayOffset);
                if (!IsSelectedDay(item, date.DayOfWeek))
                    continue;

                if (item.LastTriggeredAt.HasValue && item.LastTriggeredAt.Value.Date == date)
                    continue;

                var next = date.Add(item.TimeOfDay);
                if (next >= now)
                    return next;
            }

            return null;
        }

        /// <summary>
        /// Only the minutes and seconds of TimeOfDay are used; the hour comes from the selected
        /// hours. Example: TimeOfDay is 00:15, hours 8 and 9 are selected and now is 08:20; 08:15
        /// is past, so 09:15 is returned. The hour matching LastTriggeredAt on the same date is
        /// skipped.
        /// </summary>
        private static DateTime? NextHourly(ScheduledItem item, DateTime now)
        {
            for (var dayOffset = 0; dayOffset <= 14; dayOffset++)
            {
                var date = now.Date.AddDays(dayOffset);
                if (!IsSelectedDay(item, date.DayOfWeek))
                    continue;

                for (var hour = 0; hour < 24; hour++)
                {
                    if (!IsSelectedHour(item, hour))
                        continue;

                    if (item.LastTriggeredAt.HasValue &&
                        item.LastTriggeredAt.Value.Date == date &&
                        item.LastTriggeredAt.Value.Hour == hour)
                        continue;

                    var next = date.Add(new TimeSpan(hour, item.TimeOfDay.Minutes, item.TimeOfDay.Seconds));
                    if (next >= now)
                        return next;
                }
            }

            return null;
        }

        private static string ResolveStatus(ScheduledItem item, DateTime now, bool sourceOk, DateTime? next)
        {
            if (!sourceOk) return "Problem fajl";
            if (!item.Enabled) return "Isključena";
            if (item.Suspended) return "Suspendovana";
            if (item.Executed && string.Equals(item.Mode, "Jednom", StringComparison.OrdinalIgnoreCase)) return "Izvršeno";
            // The calculators never return a time before now, so this catches runs due within the
            // next two minutes.
            if (next.HasValue && next.Value <= now.AddMinutes(2)) return "Uskoro";
            return "Aktivna";
        }

        private static bool SourceExistsForPreview(ScheduledItem item)
        {
            // Disabled items skip the disk check and count as present, so their status reads
            // "Isključena" rather than "Problem fajl".
            if (!item.Enabled) return true;

            try
            {
                return item.SourceType switch
                {
                    "Folder" => System.IO.Directory.Exists(item.FilePath),
                    "Blok" => !string.IsNullOrWhiteSpace(item.FilePath),
                    _ => System.IO.File.Exists(item.FilePath)
                };
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Days is Monday-first: Monday maps to 0 and Sunday to 6. A null array, or one not of
        /// length 7, selects every day.
        /// </summary>
        private static bool IsSelectedDay(ScheduledItem item, DayOfWeek day)
        {
            if (item.Days == null || item.Days.Length != 7) return true;
            var index = day == DayOfWeek.Sunday ? 6 : ((int)day - 1);
            return index >= 0 && index < item.Days.Length && item.Days[index];
        }

        private static bool IsSelectedHour(ScheduledItem item, int hour)
        {
            // A null array, or one not of length 24, selects every hour.
            return item.Hours == null || item.Hours.Length != 24 || item.Hours[hour];
        }
    }
}
