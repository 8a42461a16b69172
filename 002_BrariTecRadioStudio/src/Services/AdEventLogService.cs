/*
 * Keeps an in-memory record of the current day's ad events for a live view and appends each event
 * as a tab-separated line to a dated log file. The shared Instance holds the list, a repeat filter
 * keyed on kind, template and arguments, and the day the list belongs to, all under one lock. Each
 * public read or write calls EnsureTodayLoaded first; on the first use in a new day it clears
 * memory and reloads up to the last 400 lines of that day's file. Add then filters repeats, trims
 * the list, writes the line, logs a formatted copy and raises Added, and no failure propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Jedan događaj u evidenciji reklama. Poruka se čuva kao šablon i argumenti,
    /// a formatira se pri prikazu.
    /// </summary>
    public sealed class AdEvent
    {
        public DateTime At { get; init; }
        public AdEventKind Kind { get; init; }
        public string Template { get; init; } = string.Empty;
        public string[] Args { get; init; } = Array.Empty<string>();

        /// <summary>
        /// A supplied formatter receives the raw template and args. Otherwise args are inserted
        /// with string.Format, a template with no args is returned untouched, and a template whose
        /// placeholders don't fit the args falls back to the raw template.
        /// </summary>
        public string Format(Func<string, object[], string>? formatter = null)
        {
            var vals = Args.Cast<object>().ToArray();
            if (formatter is not null)
            {
                return formatter(Template, vals);
            }

            try
            {
                return vals.Length == 0 ? Template : string.Format(Template, vals);
            }
            catch
            {
                return Template;
            }
        }
    }

    /// <summary>
    /// Evidencija reklama: tekuća sesija (za prozor uživo) + tekući dan na disku
    /// (reklame-YYYY-MM-DD.log u folderu logova), koji se učitava pri prvom pristupu u toku dana.
    /// </summary>
    public sealed class AdEventLogService
    {
        /// <summary>One log per process, so the repeat window and the day list are shared.</summary>
        public static AdEventLogService Instance { get; } = new();

        /// <summary>
        /// Caps both the events held in memory and the lines read back from the day file.
        /// </summary>
        private const int MaxEvents = 400;
        /// <summary>Isti događaj se ne beleži ponovo unutar ovog perioda.</summary>
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);

        private readonly object _sync = new();
        private readonly List<AdEvent> _events = new();
        /// <summary>
        /// Last time each event key was recorded; cleared only when the day changes.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastByKey = new();
        /// <summary>
        /// MinValue makes the first call load today's file.
        /// </summary>
        private DateTime _loadedDay = DateTime.MinValue;

        public event EventHandler<AdEvent>? Added;

        public string FilePathFor(DateTime day) =>
            Path.Combine(AppPaths.LogsDirectory, $"reklame-{day:yyyy-MM-dd}.log");

        /// <summary>Poslednji događaji tekućeg dana, najnoviji prvi.</summary>
        public IReadOnlyList<AdEvent> Recent(int count = 200)
        {
            EnsureTodayLoaded();
            lock (_sync)
            {
                // Takes the last count events and reverses them; for example, 250 events with
                // count 200 skip 50 and return the newest 200 first.
                return _events.Skip(Math.Max(0, _events.Count - count)).Reverse().ToList();
            }
        }

        public void Add(AdEventKind kind, string template, params string[] args)
        {
            try
            {
                EnsureTodayLoaded();
                var now = DateTime.Now;
                // The key joins kind, template and args with '|', so the same message with
                // different args is a different event.
                var key = $"{kind}|{template}|{string.Join("|", args)}";
                var ev = new AdEvent { At = now, Kind = kind, Template = template, Args = args };

                lock (_sync)
                {
                    // Repeats inside the 10-minute window are dropped entirely: they are not
                    // stored, written or logged, and Added is not raised.
                    if (_lastByKey.TryGetValue(key, out var last) && now - last < RepeatWindow)
                    {
                        return;
                    }

                    // The timestamp is refreshed only when an event is recorded, so a message
                    // repeating every 5 minutes is recorded every 10.
                    _lastByKey[key] = now;
                    _events.Add(ev);
                    if (_events.Count > MaxEvents)
                    {
                        // Drops the oldest events so at most 400 remain; for example, at 401 the
                        // first one is removed.
                        _events.RemoveRange(0, _events.Count - MaxEvents);
                    }
                }

                // Writing the file, logging and raising Added all happen after the lock is
                // released.
                Append(ev);
                var formatted = ev.Format();
                // Errors and warnings go to the warning log, and every other kind goes to info.
                if (kind == AdEventKind.Error || kind == AdEventKind.Warning)
                {
                    AppLogger.Warn("REKLAME | " + formatted);
                }
                else
                {
                    AppLogger.Info("REKLAME | " + formatted);
                }

                Added?.Invoke(this, ev);
            }
            catch
            {
                // Evidencija nikad ne ruši emitovanje.
            }
        }

        private void Append(AdEvent ev)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                // The fields are timestamp, kind, escaped template, then each escaped arg,
                // separated by tabs. The line goes to the file for the event's own date, as UTF-8
                // without a byte order mark.
                var line = $"{ev.At:yyyy-MM-dd HH:mm:ss}\t{ev.Kind}\t{Escape(ev.Template)}\t" +
                           $"{string.Join("\t", ev.Args.Select(Escape))}{Environment.NewLine}";
                File.AppendAllText(FilePathFor(ev.At), line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        private void EnsureTodayLoaded()
        {
            var today = DateTime.Today;
            lock (_sync)
            {
                if (_loadedDay == today)
                {
                    return;
                }

                // The day, list and repeat filter are reset under the lock before the file is
                // read, so other callers see an empty day rather than yesterday's events.
                _loadedDay = today;
                _events.Clear();
                _lastByKey.Clear();
            }

            try
            {
                var path = FilePathFor(today);
                if (!File.Exists(path))
                {
                    return;
                }

                var loaded = new List<AdEvent>();
                // Only the last 400 lines are parsed; lines with fewer than three fields, or with
                // a time or kind that doesn't parse, are skipped.
                foreach (var line in File.ReadLines(path).TakeLast(MaxEvents))
                {
                    var parts = line.Split('\t');
                    if (parts.Length >= 3 &&
                        DateTime.TryParse(parts[0], out var at) &&
                        Enum.TryParse<AdEventKind>(parts[1], out var kind))
                    {
                        loaded.Add(new AdEvent
                        {
                            At = at,
                            Kind = kind,
                            Template = Unescape(parts[2]),
                            Args = parts.Skip(3).Select(Unescape).ToArray(),
                        });
                    }
                }

                lock (_sync)
                {
                    // Inserted at the front so events added by other calls while the file was
                    // being read stay after the loaded ones.
                    _events.InsertRange(0, loaded);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tabs and line breaks become spaces so each event stays on one line with separable
        /// fields; null becomes empty.
        /// </summary>
        private static string Escape(string value) =>
            (value ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

        private static string Unescape(string value) => value;
    }
}
