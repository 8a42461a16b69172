/*
 * Compresses interleaved stereo float samples in place in three bands, and blends the recombined
 * bands with the dry input by a wet amount that ramps in and out. Channel parity carries across
 * calls, so odd-length blocks keep left and right aligned. A crossover change warms a second
 * crossover, crossfades to it, then swaps the two. Each block ends by publishing meters under a
 * sequence counter.
 */
using System;
using System.Threading;

namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

public readonly record struct MultibandMeterSnapshot(double LowReductionDb, double MidReductionDb, double HighReductionDb, bool Processing, bool Transitioning, long Blocks);

public sealed class MultibandProcessor
{
    /// <summary>
    /// Warm-up and fade are each 50 ms in frames, for example 2400 at 48000 Hz.
    /// </summary>
    private readonly int _rate, _warmFrames, _fadeFrames;
    private LinkwitzRileyCrossover _active = new(), _next = new();
    private readonly CompressorBand[] _bands;
    private MultibandState? _configured;
    private bool _running;
    private int _channel, _warm, _fade, _startup;
    private double _wet, _gainLow = 1, _gainMid = 1, _gainHigh = 1, _leftLow, _leftMid, _leftHigh;
    private long _sequence, _blocks;
    private MultibandMeterSnapshot _meters;
    public MultibandProcessor(int sampleRate)
    {
        if (sampleRate < 8000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _rate = sampleRate; _warmFrames = (int)(sampleRate * 0.050); _fadeFrames = (int)(sampleRate * 0.050);
        _bands = [new(sampleRate), new(sampleRate), new(sampleRate)];
    }
    public int LatencySamples => 0;
    public void GlobalBypass(int count) { _channel = (_channel + count) & 1; _running = false; _wet = 0; _configured = null; Publish(false); }
    /// <summary>
    /// An odd sequence means Publish is mid-write, and a changed sequence after copying means the
    /// copy may be torn. In either case it returns false rather than waiting.
    /// </summary>
    public bool TryGetMeters(out MultibandMeterSnapshot snapshot) { var a = Interlocked.Read(ref _sequence); if ((a & 1) != 0) { snapshot = default; return false; } var s = _meters; Thread.MemoryBarrier(); if (a != Interlocked.Read(ref _sequence)) { snapshot = default; return false; } snapshot = s; return true; }
    public void Process(Span<float> samples, MultibandState state)
    {
        if (samples.IsEmpty) return;
        if (!state.Enabled && !_running) { _channel = (_channel + samples.Length) & 1; Publish(false); return; }
        // The mid/high point is capped at 45% of the sample rate, for example 3600 Hz at 8000 Hz.
        double low = state.LowMidHz, high = Math.Min(state.MidHighHz, _rate * 0.45);
        if (!_running) { _active.Configure(_rate, low, high); _warm = _fade = 0; _startup = _warmFrames; _wet = _running ? _wet : 0; _running = true; _leftLow = _leftMid = _leftHigh = 0; foreach (var b in _bands) b.Reset(); }
        // Bands are reconfigured only when a different state instance arrives, not on every call.
        if (!ReferenceEquals(state, _configured)) { for (int i = 0; i < 3; i++) _bands[i].Configure(state.Band(i)); _configured = state; }
        // A new crossover frequency starts only when no transition is in progress. A change made
        // meanwhile is picked up after the swap.
        if (_warm == 0 && _fade == 0 && (low != _active.LowMidHz || high != _active.MidHighHz)) { _next.Configure(_rate, low, high); _warm = _warmFrames; }
        for (int i = 0; i < samples.Length; i++)
        {
            if (_channel == 0)
            {
                // Wet stays 0 during the startup warm-up, then moves by 1/_fadeFrames per frame
                // toward 1 or 0.
                if (_startup > 0) _startup--; else _wet = Math.Clamp(_wet + (state.Enabled ? 1 : -1) / (double)_fadeFrames, 0, 1);
                _gainLow = _bands[0].BeginFrame(); _gainMid = _bands[1].BeginFrame(); _gainHigh = _bands[2].BeginFrame();
            }
            // Non-finite input feeds the filters as 0 and is written back unchanged.
            float orig = samples[i], x = float.IsFinite(orig) ? orig : 0;
            _active.Split(x, _channel, out double lLow, out double lMid, out double lHigh);
            if (_warm > 0 || _fade > 0)
            {
                _next.Split(x, _channel, out double nLow, out double nMid, out double nHigh);
                // p rises from 0 as _fade counts down, and at the swap the new crossover takes
                // over fully.
                if (_fade > 0) { double p = 1 - _fade / (double)_fadeFrames; lLow += (nLow - lLow) * p; lMid += (nMid - lMid) * p; lHigh += (nHigh - lHigh) * p; }
            }
            if (_channel == 0) { _leftLow = lLow; _leftMid = lMid; _leftHigh = lHigh; }
            else
            {
                // Each band's compressor sees the left and right band values of the same frame
                // together.
                _bands[0].Observe(_leftLow, lLow); _bands[1].Observe(_leftMid, lMid); _bands[2].Observe(_leftHigh, lHigh);
                if (_warm > 0 && --_warm == 0) _fade = _fadeFrames;
                else if (_fade > 0 && --_fade == 0) (_active, _next) = (_next, _active);
            }
            if (float.IsFinite(orig) && _wet > 0)
            {
                double y = lLow * _gainLow + lMid * _gainMid + lHigh * _gainHigh;
                double mixed = orig + (y - orig) * _wet;
                // Clamping keeps the cast to float finite.
                samples[i] = (float)Math.Clamp(mixed, float.MinValue, float.MaxValue);
            }
            _channel ^= 1;
        }
        // Once disabled and fully dry, later disabled blocks take the early return.
        if (!state.Enabled && _wet == 0) _running = false;
        Publish(_running);
    }
    private void Publish(bool processing)
    {
        double low = processing ? _bands[0].GainReductionDb : 0, mid = processing ? _bands[1].GainReductionDb : 0, high = processing ? _bands[2].GainReductionDb : 0;
        bool transitioning = processing && (_warm > 0 || _fade > 0 || _startup > 0 || _wet < 1);
        var snapshot = new MultibandMeterSnapshot(low, mid, high, processing, transitioning, ++_blocks);
        Interlocked.Increment(ref _sequence); _meters = snapshot; Interlocked.Increment(ref _sequence);
    }
}
