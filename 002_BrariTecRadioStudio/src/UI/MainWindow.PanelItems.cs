/*
 * Declares the nested helper types, routed commands and fixed settings that the rest of the
 * partial MainWindow class uses. These include a listener-count snapshot, microphone list entries,
 * operator alerts, a stream health view, VU meter state with its dB-to-percent scale, and a
 * case-insensitive cache of audio durations. Most members are static readonly, so every window
 * instance shares one copy.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Text.Json;
using NAudio.Wave;
using NAudio.CoreAudioApi;
namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only when the pad's Slot equals the window's current _selectedCartSlot value.
        /// </summary>
        private bool IsSelectedCartPad(CartwallPad x) => x.Slot == _selectedCartSlot;
    private sealed class ListenerSnapshot
    {
        /// <summary>No count read yet.</summary>
        public static ListenerSnapshot Unknown => new();
        public string EndpointType { get; init; } = string.Empty;
        public string Endpoint { get; init; } = string.Empty;
        public string ProfileName { get; init; } = string.Empty;
        /// <summary>
        /// Nullable counts let a missing value stay null, which is distinct from a real reading of
        /// zero.
        /// </summary>
        public int? Current { get; init; }
        public int? Peak { get; init; }
        public int? Max { get; init; }
        public string Error { get; init; } = string.Empty;
        public DateTime RefreshedAt { get; init; } = DateTime.Now;
    }
    private sealed class MicDeviceItem
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Returning Name makes list controls that show these items without a template display the
        /// device name instead of the type name.
        /// </summary>
        public override string ToString() => Name;
    }
    private sealed class OperatorAlert
    {
        public string Key { get; init; } = string.Empty;
        public OperatorAlertLevel Level { get; set; }
        public string Text { get; set; } = string.Empty;
        public bool Dismissible { get; set; } = true;
        public string? ActionText { get; set; }
        public Action? Action { get; set; }
        public string? SecondaryActionText { get; set; }
        public Action? SecondaryAction { get; set; }
        /// <summary>
        /// HideAtUtc is an optional UTC instant; leaving it null sets no time-based hide.
        /// </summary>
        public DateTime? HideAtUtc { get; set; }
        public int? HideAtCheck { get; set; }
    }
    private sealed record StreamHealthView(StreamHealth Health, EncoderSessionInfo Session, string Detail);
    /// <summary>
    /// Height and Opacity are fixed in the constructor and read-only afterwards.
    /// </summary>
    internal sealed class ListenerBar { public ListenerBar(double height, double opacity) { Height = height; Opacity = opacity; } public double Height { get; } public double Opacity { get; } }
    /// <summary>
    /// Keys are file paths compared with OrdinalIgnoreCase, so paths differing only in letter case
    /// share one entry. Each stored duration is paired with the file's last write time in UTC. The
    /// concurrent dictionary allows reads and writes from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime LastWriteUtc, TimeSpan Duration)> AudioDurationCache = new ConcurrentDictionary<string, (DateTime LastWriteUtc, TimeSpan Duration)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These timing values are shared by every window instance, so changing one changes
        /// behaviour everywhere it is read.
        /// </summary>
        private static readonly TimeSpan AdPreAirLead = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan ResumeCountdown = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ResumeLicenseWait = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan OutputStallAfter = TimeSpan.FromMilliseconds(2500);
        private static readonly TimeSpan ClockCheckInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AutomaticLicenseValidationInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Each key maps to identical text.
    /// </summary>
    private static readonly Dictionary<string, string> TypeTexts = new Dictionary<string, string>(StringComparer.Ordinal) { ["MUZIKA"] = "MUZIKA", ["REKLAMA"] = "REKLAMA", ["MASKA"] = "MASKA", ["VREME"] = "VREME" };
    private static readonly TimeSpan ShortItemTrimMax = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The command's name is taken from its field name, and MainWindow is its owner type.
    /// </summary>
    public static readonly RoutedCommand FocusGlobalSearchCommand = new RoutedCommand(nameof(FocusGlobalSearchCommand), typeof(MainWindow));
    public static readonly RoutedCommand EmitTimeCommand = new RoutedCommand(nameof(EmitTimeCommand), typeof(MainWindow));
    /// <summary>
    /// Both deadlines start at DateTime.MinValue, so any comparison with the current time treats
    /// them as already expired.
    /// </summary>
    private sealed class VuChannelState { public double DisplayPct, PeakPct; public DateTime PeakUntilUtc = DateTime.MinValue; public DateTime ClipUntilUtc = DateTime.MinValue; }
    /// <summary>
    /// Pairs run from 0 dB down to -60 dB and are not linear. For example, -6 dB maps to 84%, while
    /// -18 dB already drops to 50%.
    /// </summary>
    private static readonly (double Db, double Pct)[] VuScale = { (0, 100), (-3, 92), (-6, 84), (-9, 75), (-12, 66), (-18, 50), (-24, 36), (-30, 24), (-40, 10), (-60, 0) };
    /// <summary>
    /// Every label value also appears as a dB point in VuScale.
    /// </summary>
    private static readonly double[] VuScaleLabels = { 0, -6, -12, -18, -24, -30, -60 };
    private static readonly TimeSpan VuPeakHold = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan StopHoldDuration = TimeSpan.FromMilliseconds(700);
        private static readonly TimeSpan NextTransitionGuardWindow = TimeSpan.FromMilliseconds(900);
        private sealed class TimedLine { public string Time { get; init; } = string.Empty; public string Message { get; init; } = string.Empty; public Brush Dot { get; init; } = Brushes.Transparent; }
        /// <summary>
        /// The folder sits under the application's assets directory.
        /// </summary>
        private static readonly string DefaultTimeAnnouncementFolder = System.IO.Path.Combine(AppPaths.AssetsDirectory, "TacnoVreme");
        private static readonly string[] SchedulerActionKeys = { "Odmah - prekid programa", "Posle pesme - sama reklama", "U zadato vreme preko muzike (ducking kao maske)", "Posle pesme preko sledeće muzike (ducking kao maske)" };
    }
}
