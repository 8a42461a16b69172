/*
 * Backs the audio processor window by wrapping an AudioProcessorChain and exposing its parameters,
 * the multiband, equalizer and limiter sub-view-models, preset management through
 * PresetRepository, and an A/B compare. Every edit replaces Chain.State with a new `with` copy
 * instead of mutating it. Refresh then copies that state into the active A/B slot and raises
 * change notifications. _savedPresetState holds the state last loaded, saved or reset, and
 * IsPresetDirty compares the live state against it. Preset operations report failure through a
 * bool result and an error string instead of throwing.
 */
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using BrariTecRadioStudio.AudioEngine.Processing.Presets;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrariTecRadioStudio.UI;

public sealed class AudioProcessorViewModel : INotifyPropertyChanged
{
    public AudioProcessorChain Chain { get; }
    public ProcessorParameter InputGain { get; }
    public ProcessorParameter[] AgcParameters { get; }
    public MultibandViewModel Multiband { get; }
    public EqualizerViewModel Equalizer { get; }
    public LimiterViewModel Limiter { get; }
    public PresetRepository Presets { get; }
    /// <summary>
    /// Rebuilt from the repository by ReloadPresets after every save, rename, delete or reset, so
    /// descriptors held from an earlier list go stale.
    /// </summary>
    public ObservableCollection<PresetDescriptor> PresetItems { get; } = new();

    PresetDescriptor? _selectedPreset;
    public PresetDescriptor? SelectedPreset
    {
        get => _selectedPreset;
        // Raises only SelectedPreset; the preset operations below call RaisePreset afterwards so
        // the status text that reads SelectedPreset also updates.
        set { _selectedPreset = value; PropertyChanged?.Invoke(this, new(nameof(SelectedPreset))); }
    }

    /// <summary>
    /// Plain auto-properties that raise no notification; bindings see new values only when the
    /// whole model is re-raised.
    /// </summary>
    public string PresetName { get; set; } = "My Preset";
    public string PresetDescription { get; set; } = "";

    // Saved state used to compare preset-managed values, ignoring the bypass toggle.
    ProcessorState _savedPresetState;
    /// <summary>
    /// A state that differs from the saved one only in GlobalBypass still counts as clean, because
    /// Equivalent ignores bypass.
    /// </summary>
    public bool IsPresetDirty => !Equivalent(Chain.State, _savedPresetState);

    // ===== A/B compare =====
    ProcessorState _stateA, _stateB;
    /// <summary>
    /// False means slot A is live in Chain.State, true means slot B.
    /// </summary>
    bool _isB;

    public bool IsBActive => _isB;

    public string PresetStatus
    {
        get
        {
            bool builtIn = SelectedPreset is { IsBuiltIn: true };
            string name = SelectedPreset is null ? LanguageManager.T("Nije izabran preset") : LanguageManager.T(builtIn ? "Ugrađeni preset" : "Korisnički preset");
            // Appends " *" while the live values differ from the last loaded or saved preset.
            return name + (IsPresetDirty ? " *" : "");
        }
    }

    public AudioProcessorViewModel(AudioProcessorChain chain)
    {
        Chain = chain;
        Multiband = new MultibandViewModel(chain);
        Equalizer = new EqualizerViewModel(chain);
        Limiter = new LimiterViewModel(chain);
        Presets = new PresetRepository();
        ReloadPresets();
        // Both slots and the saved baseline start equal to the chain's current state, so the model
        // opens clean, with A and B identical.
        _stateA = _savedPresetState = chain.State;
        _stateB = chain.State;
        // The arguments are display label, unit, minimum, maximum and step, so input gain runs
        // from -12 to +12 dB in 0.1 dB steps.
        InputGain = new(chain, ProcessorParameterId.InputGain, "INPUT GAIN", "dB", -12, 12, 0.1);
        AgcParameters = new[]
        {
            new ProcessorParameter(chain, ProcessorParameterId.AgcTarget,"TARGET RMS","dB",-60,0,.1),
            new ProcessorParameter(chain, ProcessorParameterId.AgcMaxGain,"MAX GAIN","dB",0,24,.1),
            new ProcessorParameter(chain, ProcessorParameterId.AgcMaxAttenuation,"MAX ATTENUATION","dB",0,24,.1),
            new ProcessorParameter(chain, ProcessorParameterId.AgcAttack,"ATTACK","ms",20,10000,10),
            new ProcessorParameter(chain, ProcessorParameterId.AgcRelease,"RELEASE","ms",20,10000,10),
            new ProcessorParameter(chain, ProcessorParameterId.AgcGate,"GATE","dB",-100,-1,.1)
        };
    }

    public void ReloadPresets()
    {
        PresetItems.Clear();
        foreach (var preset in Presets.List()) PresetItems.Add(preset);
        // Keeps an existing selection, even one from the previous list; only an empty selection
        // falls back to the first preset.
        if (PresetItems.Count > 0 && SelectedPreset is null) SelectedPreset = PresetItems[0];
    }

    public bool LoadSelected(out string? error)
    {
        error = null;
        // The pattern both rejects null and binds the non-null descriptor to preset.
        if (SelectedPreset is not { } preset) { error = LanguageManager.T("Izaberi preset."); return false; }
        // Presets never change the bypass; the current monitoring toggle is carried into the
        // loaded state.
        Chain.State = preset.State with { GlobalBypass = Chain.State.GlobalBypass };
        _savedPresetState = Chain.State;
        PresetName = preset.Name;
        PresetDescription = preset.Description ?? "";
        RaisePreset();
        return true;
    }

    public bool Save(out string? error)
    {
        error = null;
        try
        {
            if (SelectedPreset is null) { error = LanguageManager.T("Izaberi preset ili napravi novi."); return false; }
            // Overwrites the selected preset in place.
            Presets.Save(SelectedPreset.Name, SelectedPreset.Description, Chain.State, true);
            ReloadPresets();
            // Swaps in the freshly listed descriptor with the same name, falling back to the old
            // one if the name no longer appears.
            SelectedPreset = PresetItems.FirstOrDefault(x => x.Name == SelectedPreset?.Name) ?? SelectedPreset;
            _savedPresetState = Chain.State;
            RaisePreset();
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    public bool SaveAs(string name, string description, out string? error)
    {
        error = null;
        try
        {
            // Thrown and caught below, so an empty name comes back as the error text like any
            // repository failure.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(LanguageManager.T("Unesi ime preseta."));
            Presets.Save(name, description, Chain.State, false);
            ReloadPresets();
            // The lookup is trimmed and case-insensitive; First throws if no match exists, and the
            // catch turns that into the error result.
            SelectedPreset = PresetItems.First(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            PresetName = name.Trim();
            PresetDescription = LanguageManager.T(description);
            _savedPresetState = Chain.State;
            RaisePreset();
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    public bool DeleteSelected(out string? error)
    {
        error = null;
        try
        {
            // The pattern is not { IsBuiltIn: false } rejects both no selection and a built-in
            // preset, so only user presets can be deleted or renamed.
            if (SelectedPreset is not { IsBuiltIn: false }) throw new InvalidOperationException(LanguageManager.T("Ugrađeni preset se ne briše. Dugme Reset vraća fabrička podešavanja."));
            string name = SelectedPreset!.Name;
            Presets.Delete(name);
            ReloadPresets();
            // Selects the first remaining preset, or null when the list is empty.
            SelectedPreset = PresetItems.FirstOrDefault();
            RaisePreset();
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    public bool RenameSelected(string name, out string? error)
    {
        error = null;
        try
        {
            if (SelectedPreset is not { IsBuiltIn: false }) throw new InvalidOperationException(LanguageManager.T("Ugrađeni preset se ne može preimenovati."));
            Presets.Rename(SelectedPreset!.Name, name);
            ReloadPresets();
            SelectedPreset = PresetItems.First(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            PresetName = name.Trim();
            RaisePreset();
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    public bool ResetToFactory(out string? error)
    {
        error = null;
        try
        {
            var factory = PresetRepository.CivijasPreset;
            // Restore the factory values on the built-in preset card itself — Reset is
            // not a general "restore defaults" button, and Load/Save still work right
            // after it since the card is now the selected preset.
            Presets.ResetBuiltIn(factory.Name);
            ReloadPresets();
            SelectedPreset = PresetItems.FirstOrDefault(x => x.Name == factory.Name);
            // Unlike LoadSelected, reset forces GlobalBypass off, so processing is switched back
            // on.
            Chain.State = factory.State with { GlobalBypass = false };
            _savedPresetState = Chain.State;
            PresetName = factory.Name;
            PresetDescription = factory.Description ?? "";
            PropertyChanged?.Invoke(this, new(string.Empty)); // refresh all bound toggles
            RaisePreset();
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    /// <summary>
    /// Copying into the inactive slot only touches the stored slots; copying into the active slot
    /// also applies it to Chain.State, keeping the live bypass.
    /// </summary>
    public void CopyAToB() { _stateB = _stateA; if (_isB) Chain.State = _stateB with { GlobalBypass = Chain.State.GlobalBypass }; RaisePreset(); }
    public void CopyBToA() { _stateA = _stateB; if (!_isB) Chain.State = _stateA with { GlobalBypass = Chain.State.GlobalBypass }; RaisePreset(); }

    /// <summary>Switch between A (false) and B (true). The current state is stored into
    /// the slot being left, then the destination slot is applied.</summary>
    public void SetAB(bool b)
    {
        if (b == _isB) return;
        // Saves the live state, including edits since the last Refresh, into the slot being left.
        // Example: on A with state X, SetAB(true) stores X in A and applies B.
        if (_isB) _stateB = Chain.State; else _stateA = Chain.State;
        _isB = b;
        // Tells the chain which slot is live before the destination state is applied.
        Chain.SetComparisonSlot(b);
        Chain.State = (b ? _stateB : _stateA) with { GlobalBypass = Chain.State.GlobalBypass };
        RaisePreset();
    }

    public void CaptureCurrentAsA()
    {
        // Only overwrites slot A; Chain.State is untouched, even when B is active.
        _stateA = Chain.State;
        RaisePreset();
    }

    // Preset-managed values only; bypass is a monitoring toggle, not preset data.
    static bool Equivalent(ProcessorState a, ProcessorState b)
        => a with { GlobalBypass = true } == b with { GlobalBypass = true };

    /// <summary>
    /// Re-raises the three properties that depend on the saved baseline, the active slot and the
    /// selection.
    /// </summary>
    void RaisePreset()
    {
        PropertyChanged?.Invoke(this, new(nameof(IsPresetDirty)));
        PropertyChanged?.Invoke(this, new(nameof(IsBActive)));
        PropertyChanged?.Invoke(this, new(nameof(PresetStatus)));
    }

    /// <summary>
    /// Each toggle replaces the whole state and calls Refresh, so the active A/B slot and every
    /// dependent status are updated at once.
    /// </summary>
    public bool GlobalBypass { get => Chain.State.GlobalBypass; set { Chain.State = Chain.State with { GlobalBypass = value }; Refresh(); } }
    public bool MatchLevel { get => Chain.MatchLevelEnabled; set { Chain.MatchLevelEnabled = value; Refresh(); } }
    public string MatchStatus
    {
        get
        {
            if (!MatchLevel) return LanguageManager.T("MATCH ISKLJUČEN");
            // Reports waiting when no meter snapshot is available or the chain has not yet settled
            // a matching gain.
            if (!Chain.TryGetMeterSnapshot(out var s) || !s.MatchLevelReady)
                return LanguageManager.T("MATCH ČEKA");
            return s.MatchLevelLimited
                ? $"MATCH LIMIT {s.MatchGainDb:0.0} dB"
                : $"MATCH {s.MatchGainDb:0.0} dB";
        }
    }
    public bool AgcEnabled { get => Chain.State.AgcEnabled; set { Chain.State = Chain.State with { AgcEnabled = value }; Refresh(); } }
    public bool InputGainEnabled { get => Chain.State.InputGainEnabled; set { Chain.State = Chain.State with { InputGainEnabled = value }; Refresh(); } }
    public string Status => GlobalBypass ? LanguageManager.T("●  BYPASS · merenje aktivno") : LanguageManager.T("●  OBRADA AKTIVNA");
    /// <summary>
    /// Shows the first band's gain reduction text as the multiband summary.
    /// </summary>
    public string MultibandStatus => !GlobalBypass && Multiband.Enabled ? Multiband.Bands[0].GainReduction : "MULTIBAND · BYPASS";
    public string EqualizerStatus => !GlobalBypass && Equalizer.Enabled ? LanguageManager.T("EQ · AKTIVAN") : "EQ · BYPASS";
    public string LimiterStatus => !GlobalBypass && Limiter.Enabled ? Limiter.Status : "LIMITER · BYPASS";
    public string EqSummary
    {
        get
        {
            if (GlobalBypass || !Equalizer.Enabled) return "EQ · BYPASS";
            var e = Chain.State.Equalizer ?? EqualizerState.Default;
            // The format +0.0;-0.0;0.0 signs values explicitly: 3 shows "+3.0", -2.5 shows "-2.5",
            // and 0 shows "0.0".
            return $"HPF {(e.LowCutEnabled ? $"{e.LowCutHz:0} Hz" : LanguageManager.T("ISKLJ."))}\nLOW {e.LowShelfGainDb:+0.0;-0.0;0.0}   MID {e.MidGainDb:+0.0;-0.0;0.0}\nHIGH {e.HighShelfGainDb:+0.0;-0.0;0.0}";
        }
    }
    public string Latency => $"{LanguageManager.T("KAŠNJENJE")}   {Chain.LatencySamples} {LanguageManager.T("uzoraka")} / 0 ms";
    /// <summary>
    /// Converts linear gain to dB: a gain of 2 gives 20·log10(2) ≈ +6.0 dB.
    /// </summary>
    public string AgcCorrection => !GlobalBypass && AgcEnabled
        ? LanguageManager.T("KOREKCIJA") + "  " + (20 * Math.Log10(Chain.CurrentAgcGainLinear)).ToString("+0.0;-0.0;0.0") + " dB"
        : LanguageManager.T("KOREKCIJA") + "  —  bypass";

    ProcessorState _last;
    string _lastCorrection = string.Empty, _lastMultibandStatus = string.Empty, _lastLimiterStatus = string.Empty;

    public void Refresh()
    {
        // Every refresh writes the live state into the active slot, so the A/B slots track edits
        // without an explicit store.
        if (_isB) _stateB = Chain.State; else _stateA = Chain.State;
        Multiband.Refresh();
        Equalizer.Refresh();
        Limiter.Refresh();
        var current = Chain.State;
        // A new state instance means an edit happened. The full list of state-bound properties and
        // parameters is re-raised only then, not on every meter tick.
        if (!ReferenceEquals(current, _last))
        {
            _last = current;
            foreach (var name in new[] { nameof(GlobalBypass), nameof(MatchLevel), nameof(MatchStatus), nameof(AgcEnabled), nameof(InputGainEnabled), nameof(Status), nameof(MultibandStatus), nameof(EqualizerStatus), nameof(LimiterStatus), nameof(EqSummary), nameof(IsPresetDirty), nameof(PresetStatus) })
                PropertyChanged?.Invoke(this, new(name));
            InputGain.Refresh();
            foreach (var p in AgcParameters) p.Refresh();
        }
        // These strings follow live meter values even while the state is unchanged, so they are
        // compared by text and raised only when they change.
        string correction = AgcCorrection;
        if (correction != _lastCorrection) { _lastCorrection = correction; PropertyChanged?.Invoke(this, new(nameof(AgcCorrection))); }
        string multibandStatus = MultibandStatus, limiterStatus = LimiterStatus;
        if (multibandStatus != _lastMultibandStatus) { _lastMultibandStatus = multibandStatus; PropertyChanged?.Invoke(this, new(nameof(MultibandStatus))); }
        if (limiterStatus != _lastLimiterStatus) { _lastLimiterStatus = limiterStatus; PropertyChanged?.Invoke(this, new(nameof(LimiterStatus))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
