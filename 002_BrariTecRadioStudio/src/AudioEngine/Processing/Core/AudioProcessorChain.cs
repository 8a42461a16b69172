/*
 * Runs one interleaved stereo block in place through the input gain, AGC, multiband, equalizer and
 * limiter stages. On global bypass it skips those stages and only tells the multiband, equalizer
 * and limiter how many samples went by. Around the processing it measures per-channel input and
 * output peak and RMS, and smooths a whole-block loudness into processed, bypass and A/B slot
 * levels. When level matching is on, it ramps a cut-only gain so the current signal follows the
 * compared one. Each call ends by publishing a meter snapshot through a sequence counter, which
 * TryGetMeterSnapshot reads from other threads; the counter scheme relies on a single thread
 * calling Process.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public sealed class AudioProcessorChain
{
    /// <summary>
    /// Latest meter snapshot, written only while _publicationSequence is odd.
    /// </summary>
    private ProcessorMeterSnapshot _snapshot;
    private long _publicationSequence;
    private long _blockNumber;
    /// <summary>
    /// Channel (0 left, 1 right) of the first sample of the next block, carried across calls so
    /// odd-length blocks keep left and right in step.
    /// </summary>
    private int _nextChannel;
    /// <summary>
    /// Flags are ints so other threads can toggle them with Volatile reads and writes.
    /// </summary>
    private int _matchEnabled;
    private int _comparisonSlot;
    private double _matchGainDb;
    private bool _matchReady;
    private bool _matchLimited;
    private readonly InputGainProcessor _inputGain;
    private readonly AgcLeveler _agc;
    public EqualizerProcessor Equalizer { get; }
    public FinalLimiter Limiter { get; }
    public MultibandProcessor Multiband { get; }

    private ProcessorState _state = new(true, 0, true, false, -18, 6, 6, 500, 1500, -60, null, null, null);
    /// <summary>
    /// NaN means no level measured yet; Smooth adopts the first finite block level as is.
    /// </summary>
    private double _slotALevelDb = double.NaN;
    private double _slotBLevelDb = double.NaN;
    private double _processedLevelDb = double.NaN;
    private double _bypassLevelDb = double.NaN;
    private readonly MultibandState _defaultMultiband = MultibandState.Default;
    private readonly EqualizerState _defaultEqualizer = EqualizerState.Default;
    private readonly LimiterState _defaultLimiter = LimiterState.Default;

    public AudioProcessorChain(int sampleRate = 44_100)
    {
        _inputGain = new(sampleRate);
        _agc = new(sampleRate);
        Multiband = new(sampleRate);
        Equalizer = new(sampleRate);
        Limiter = new(sampleRate);
    }

    public ProcessorState State
    {
        get => Volatile.Read(ref _state);
        set => Volatile.Write(ref _state, ProcessorState.Normalize(value ?? throw new ArgumentNullException(nameof(value))));
    }

    public int LatencySamples => 0;
    public double CurrentAgcGainLinear => _agc.CurrentGainLinear;
    public double CurrentAgcEnvelopeRms => _agc.EnvelopeRms;

    public bool MatchLevelEnabled
    {
        get => Volatile.Read(ref _matchEnabled) != 0;
        set => Volatile.Write(ref _matchEnabled, value ? 1 : 0);
    }

    public void SetComparisonSlot(bool b) => Volatile.Write(ref _comparisonSlot, b ? 1 : 0);
    public double MatchGainDb => _matchGainDb;

    /// <summary>
    /// An odd sequence means Process is mid-write, so the read fails; otherwise the snapshot is
    /// copied and the sequence re-read after a barrier, and any change means the copy may mix two
    /// writes. On false the caller gets a default snapshot.
    /// </summary>
    public bool TryGetMeterSnapshot(out ProcessorMeterSnapshot snapshot)
    {
        snapshot = default;
        var sequence = Interlocked.Read(ref _publicationSequence);
        if ((sequence & 1) != 0)
        {
            return false;
        }

        var copy = _snapshot;
        Thread.MemoryBarrier();
        if (sequence != Interlocked.Read(ref _publicationSequence))
        {
            return false;
        }

        snapshot = copy;
        return true;
    }

    public void Process(Span<float> samples)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        // State is read once so the whole block uses one configuration even if the setter runs
        // meanwhile.
        var state = State;
        var channel = _nextChannel;
        // Saved so the output loop assigns channels exactly as this input loop did.
        var firstChannel = channel;
        double inputPeakL = 0, inputPeakR = 0;
        double inputSumL = 0, inputSumR = 0;
        int inputCountL = 0, inputCountR = 0, nonFinite = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            double value = samples[i];
            // Non-finite samples are counted and metered as silence, but the buffer itself is not
            // changed here.
            if (!double.IsFinite(value))
            {
                nonFinite++;
                value = 0;
            }

            var abs = Math.Abs(value);
            if (channel == 0)
            {
                inputPeakL = Math.Max(inputPeakL, abs);
                inputSumL += value * value;
                inputCountL++;
            }
            else
            {
                inputPeakR = Math.Max(inputPeakR, abs);
                inputSumR += value * value;
                inputCountR++;
            }

            // Starting at channel 0, a 3-sample block is metered as L, R, L and the next block
            // starts at R.
            channel ^= 1;
        }

        _nextChannel = channel;

        // Stages modify the buffer in order, so the limiter sees the equalized, compressed signal;
        // a null sub-state falls back to its default.
        if (!state.GlobalBypass)
        {
            _inputGain.Process(samples, state.InputGainDb, state.InputGainEnabled);
            _agc.Process(samples, state);
            Multiband.Process(samples, state.Multiband ?? _defaultMultiband);
            Equalizer.Process(samples, state.Equalizer ?? _defaultEqualizer);
            Limiter.Process(samples, state.Limiter ?? _defaultLimiter);
        }
        else
        {
            // During bypass the stages still learn the sample count so their channel parity stays
            // aligned.
            Multiband.GlobalBypass(samples.Length);
            Equalizer.GlobalBypass(samples.Length);
            Limiter.GlobalBypass(samples.Length);
        }

        // Pairs are taken from index 0; a trailing unpaired sample is reused as r and so counts
        // twice.
        double lp = 0, rp = 0;
        for (var i = 0; i < samples.Length; i += 2)
        {
            double l = samples[i];
            double r = i + 1 < samples.Length ? samples[i + 1] : l;
            if (double.IsFinite(l))
            {
                lp += l * l;
            }

            if (double.IsFinite(r))
            {
                rp += r * r;
            }
        }

        // A constant 0.1 amplitude gives 0.1 here, or -20 dB. Blocks at or below -60 dB, including
        // silence mapped to negative infinity, never reach the smoothed levels.
        var frames = samples.Length == 0 ? 0 : Math.Sqrt((lp + rp) / samples.Length);
        var blockDb = frames > 1e-6 ? 20 * Math.Log10(frames) : double.NegativeInfinity;
        if (double.IsFinite(blockDb) && blockDb > -60)
        {
            if (state.GlobalBypass)
            {
                // Each block moves the average 2% of the way, so a 10 dB jump shifts it by 0.2 dB.
                _bypassLevelDb = Smooth(_bypassLevelDb, blockDb, 0.02);
            }
            else
            {
                _processedLevelDb = Smooth(_processedLevelDb, blockDb, 0.02);
                // The slot chosen by SetComparisonSlot decides which A/B level this processed
                // signal feeds.
                if (Volatile.Read(ref _comparisonSlot) == 0)
                {
                    _slotALevelDb = Smooth(_slotALevelDb, blockDb, 0.02);
                }
                else
                {
                    _slotBLevelDb = Smooth(_slotBLevelDb, blockDb, 0.02);
                }
            }
        }

        var compareEnabled = MatchLevelEnabled;
        if (!compareEnabled)
        {
            // Turning matching off drops the gain to 0 dB at once, with no ramp.
            _matchGainDb = 0;
            _matchReady = false;
            _matchLimited = false;
        }
        else
        {
            // An A/B comparison takes priority over processed versus bypass; measured is what is
            // playing now, reference the other side.
            var abReady = double.IsFinite(_slotALevelDb) && double.IsFinite(_slotBLevelDb);
            if (abReady || (double.IsFinite(_processedLevelDb) && double.IsFinite(_bypassLevelDb)))
            {
                var slotB = Volatile.Read(ref _comparisonSlot) != 0;
                var measured = abReady
                    ? slotB ? _slotBLevelDb : _slotALevelDb
                    : state.GlobalBypass ? _bypassLevelDb : _processedLevelDb;
                var reference = abReady
                    ? slotB ? _slotALevelDb : _slotBLevelDb
                    : state.GlobalBypass ? _processedLevelDb : _bypassLevelDb;
                // Only cuts are made: measured -12 and reference -20 give -8, which sets
                // _matchLimited and is held at -6. Moving at most 0.35 dB per block, the gain
                // reaches -6 from 0 on the 18th block.
                var target = Math.Min(0, reference - measured);
                _matchLimited = target < -6;
                target = Math.Max(-6, target);
                _matchGainDb += Math.Clamp(target - _matchGainDb, -0.35, 0.35);
                _matchReady = true;
            }
        }

        // -6 dB becomes a factor of about 0.501; gains within 0.001 dB of zero skip the loop.
        if (compareEnabled && _matchReady && Math.Abs(_matchGainDb) > 0.001)
        {
            var gain = Math.Pow(10, _matchGainDb / 20);
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = (float)(samples[i] * gain);
            }
        }

        double outputPeakL = 0, outputPeakR = 0, outputSumL = 0, outputSumR = 0;
        int outputCountL = 0, outputCountR = 0;
        channel = firstChannel;
        for (var i = 0; i < samples.Length; i++)
        {
            double value = samples[i];
            if (!double.IsFinite(value))
            {
                value = 0;
            }

            var abs = Math.Abs(value);
            if (channel == 0)
            {
                outputPeakL = Math.Max(outputPeakL, abs);
                outputSumL += value * value;
                outputCountL++;
            }
            else
            {
                outputPeakR = Math.Max(outputPeakR, abs);
                outputSumR += value * value;
                outputCountR++;
            }

            channel ^= 1;
        }

        // A stage that has no meters ready contributes default values.
        var multibandMeter = Multiband.TryGetMeters(out var multiband) ? multiband : default;
        var limiterMeter = Limiter.TryGetMeters(out var limiter) ? limiter : default;
        var snapshot = new ProcessorMeterSnapshot(
            inputPeakL, inputPeakR,
            inputCountL == 0 ? 0 : Math.Sqrt(inputSumL / inputCountL),
            inputCountR == 0 ? 0 : Math.Sqrt(inputSumR / inputCountR),
            outputPeakL, outputPeakR,
            outputCountL == 0 ? 0 : Math.Sqrt(outputSumL / outputCountL),
            outputCountR == 0 ? 0 : Math.Sqrt(outputSumR / outputCountR),
            inputCountL, inputCountR, nonFinite, state.GlobalBypass, ++_blockNumber,
            multibandMeter.LowReductionDb, multibandMeter.MidReductionDb, multibandMeter.HighReductionDb,
            limiterMeter.GainReductionDb, limiterMeter.PeakAfter, limiterMeter.Processing,
            compareEnabled, _matchReady, _matchLimited, _matchGainDb);
        // The first increment makes the sequence odd while the snapshot is written; the second
        // makes it even again.
        Interlocked.Increment(ref _publicationSequence);
        _snapshot = snapshot;
        Interlocked.Increment(ref _publicationSequence);
    }

    /// <summary>
    /// One-pole smoothing that starts from the new value when there is no finite history.
    /// </summary>
    private static double Smooth(double previous, double value, double amount)
        => double.IsFinite(previous) ? previous + ((value - previous) * amount) : value;
}
