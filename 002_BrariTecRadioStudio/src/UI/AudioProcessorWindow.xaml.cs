/*
 * Hosts the audio processor view model in a window, sized to fit the screen's work area. A
 * background DispatcherTimer runs every 40 ms while the window is open: it is started on Loaded
 * and stopped and unhooked on Closed. Each tick calls RefreshMeters, which refreshes the model and
 * then pushes the chain's latest meter snapshot into the meter and readout controls. Preset and
 * A/B buttons forward to the model. Report shows any error and then refreshes the display at once.
 */
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrariTecRadioStudio.UI;

public partial class AudioProcessorWindow : Window
{
    readonly DispatcherTimer _meterTimer;
    long _lastBlock;
    /// <summary>
    /// Counts consecutive ticks that brought no new audio block.
    /// </summary>
    int _staleTicks;

    public AudioProcessorViewModel Model { get; }
    public bool IsMeterTimerRunning => _meterTimer.IsEnabled;

    public AudioProcessorWindow(AudioProcessorChain chain)
    {
        Model = new(chain);
        InitializeComponent();
        BrariTecStudio.Ui.OasWindow.Apply(this);
        // Fit on small displays: the design height/width exceed 1080p's usable
        // area once the title bar and taskbar are accounted for.
        Rect work = SystemParameters.WorkArea;
        // Shrinks design sizes to the work area minus 8 pixels, with floors of 400 and 600.
        // Example: a work height of 1040 caps Height at 1032.
        if (MinHeight > work.Height - 8) MinHeight = Math.Max(400, work.Height - 8);
        if (Height > work.Height - 8) Height = work.Height - 8;
        if (MinWidth > work.Width - 8) MinWidth = Math.Max(600, work.Width - 8);
        if (Width > work.Width - 8) Width = work.Width - 8;
        DataContext = Model;
        // 40 ms gives 25 updates per second, matching the status text below.
        _meterTimer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
        _meterTimer.Tick += MeterTick;
        Loaded += (_, _) => _meterTimer.Start();
        Closed += (_, _) => { _meterTimer.Stop(); _meterTimer.Tick -= MeterTick; };
    }

    void MeterTick(object? sender, EventArgs e) => RefreshMeters();

    public void RefreshMeters()
    {
        Model.Refresh();

        // With no snapshot, the meters keep their last values while the model has still been
        // refreshed.
        if (!Model.Chain.TryGetMeterSnapshot(out var snapshot))
            return;

        if (snapshot.BlockNumber == _lastBlock) _staleTicks++;
        else
        {
            _staleTicks = 0;
            _lastBlock = snapshot.BlockNumber;
        }
        // Meters go inactive before any block arrives, or after 25 stale ticks, about one second
        // at 40 ms per tick.
        bool active = snapshot.BlockNumber > 0 && _staleTicks < 25;

        InputMeters.Update(snapshot.InputPeakLeft, snapshot.InputPeakRight, snapshot.InputRmsLeft, snapshot.InputRmsRight, active);
        OutputMeters.Update(snapshot.OutputPeakLeft, snapshot.OutputPeakRight, snapshot.OutputRmsLeft, snapshot.OutputRmsRight, active);
        TopInputMeters.Update(snapshot.InputPeakLeft, snapshot.InputPeakRight, snapshot.InputRmsLeft, snapshot.InputRmsRight, active);
        // Non-positive linear gain is shown as 0 dB, which keeps the logarithm defined.
        double correction = Model.Chain.CurrentAgcGainLinear > 0 ? 20 * Math.Log10(Model.Chain.CurrentAgcGainLinear) : 0;
        // The AGC bar is limited to ±12 dB and held at zero while bypassed or disabled.
        TopAgcMeter.Value = Model.GlobalBypass || !Model.AgcEnabled ? 0 : Math.Clamp(correction, -12, 12);
        TopAgcValue.Text = Model.GlobalBypass ? "BYPASS" : !Model.AgcEnabled ? LanguageManager.T("ISKLJ.") : $"{correction:+0.0;-0.0;0.0} dB";
        // Reduction may be reported with either sign; the bars show its magnitude, capped at 12
        // dB.
        TopMbLow.Value = Math.Clamp(Math.Abs(snapshot.MultibandLowReductionDb), 0, 12);
        TopMbMid.Value = Math.Clamp(Math.Abs(snapshot.MultibandMidReductionDb), 0, 12);
        TopMbHigh.Value = Math.Clamp(Math.Abs(snapshot.MultibandHighReductionDb), 0, 12);
        TopMbLowValue.Text = Model.GlobalBypass ? "BYPASS" : $"{snapshot.MultibandLowReductionDb:0.0} dB";
        TopMbMidValue.Text = Model.GlobalBypass ? "BYPASS" : $"{snapshot.MultibandMidReductionDb:0.0} dB";
        TopMbHighValue.Text = Model.GlobalBypass ? "BYPASS" : $"{snapshot.MultibandHighReductionDb:0.0} dB";
        TopLimiterMeter.Value = Math.Clamp(snapshot.LimiterGainReductionDb, 0, 12);
        TopLimiterValue.Text = Model.GlobalBypass ? "BYPASS" : $"GR {snapshot.LimiterGainReductionDb:0.0} dB";

        // The waiting state takes precedence over the bad-input warning, which is shown only while
        // blocks are arriving.
        MeterStatus.Text = LanguageManager.T(!active ? "Čeka se master audio"
            : snapshot.NonFiniteSampleCount > 0 ? "Neispravan ulazni signal"
            : "Master metri · 25 Hz");
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void LoadPreset_Click(object s, RoutedEventArgs e) { Report(Model.LoadSelected(out var error), error); }
    void SavePreset_Click(object s, RoutedEventArgs e) { Report(Model.Save(out var error), error); }
    void SaveAsPreset_Click(object s, RoutedEventArgs e)
    {
        var dialog = new TextInputDialog(title: LanguageManager.T("Novi preset"), prompt: LanguageManager.T("Ime novog preseta (sadrži trenutna podešavanja):"), initialValue: "") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // New presets are saved with an empty description.
        Report(Model.SaveAs(dialog.InputText, "", out var error), error);
    }
    void RenamePreset_Click(object s, RoutedEventArgs e)
    {
        var dialog = new TextInputDialog(title: LanguageManager.T("Preimenuj preset"), prompt: LanguageManager.T("Novo ime preseta:"), initialValue: Model.SelectedPreset?.Name ?? "") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        Report(Model.RenameSelected(dialog.InputText, out var error), error);
    }
    void ResetFactory_Click(object s, RoutedEventArgs e)
    {
        // Reset runs only after an explicit Yes; any other answer leaves everything unchanged.
        if (BrariTecStudio.Ui.OasDialog.Show(this,
                "Vratiti obradu na početna podešavanja?\n\nPrimenjuje se „Čivijaš preset“ sa fabričkim vrednostima i obrada se uključuje. Sačuvane izmene Čivijaš preseta se poništavaju; ostali preseti ostaju.",
                "Reset procesora", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
            return;
        Report(Model.ResetToFactory(out var error), error);
    }
    void DeletePreset_Click(object s, RoutedEventArgs e) { Report(Model.DeleteSelected(out var error), error); }
    void A_Click(object s, RoutedEventArgs e) => Model.SetAB(false);
    void B_Click(object s, RoutedEventArgs e) => Model.SetAB(true);
    void CopyAToB_Click(object s, RoutedEventArgs e) => Model.CopyAToB();
    void CopyBToA_Click(object s, RoutedEventArgs e) => Model.CopyBToA();
    /// <summary>
    /// Shows a warning only for a failure that carries a message, then refreshes in both cases so
    /// the display reflects the new state right away.
    /// </summary>
    void Report(bool ok, string? error) { if (!ok && error != null) BrariTecStudio.Ui.OasDialog.Show(this, error, "Audio procesor", MessageBoxButton.OK, MessageBoxImage.Warning); RefreshMeters(); }
}
