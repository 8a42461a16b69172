/*
 * Splits each sample of a two-channel signal into low, mid and high bands with cascaded biquads,
 * keeping separate filter state per channel. Configure must run before Split, because a default
 * Biquad has zero coefficients and outputs 0.
 */
using System;

namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

/// <summary>Three-band LR4 crossover per channel, with all-pass phase compensation on the low band.</summary>
public sealed class LinkwitzRileyCrossover
{
    /// <summary>
    /// For each channel, slots 0-1 are low-pass and 2-3 high-pass at the low/mid point, 4-5 and 6-7
    /// do the same at the mid/high point, and slot 8 is an all-pass at the mid/high point.
    /// </summary>
    private readonly Biquad[,] _filters = new Biquad[2, 9];
    public double LowMidHz { get; private set; }
    public double MidHighHz { get; private set; }
    public void Configure(int sampleRate, double lowMid, double midHigh)
    {
        LowMidHz = lowMid; MidHighHz = midHigh;
        for (int ch = 0; ch < 2; ch++)
        {
            for (int i = 0; i < 8; i++) _filters[ch, i] = Biquad.Create(sampleRate, i < 4 ? lowMid : midHigh, i % 4 >= 2 ? 1 : 0);
            _filters[ch, 8] = Biquad.Create(sampleRate, midHigh, 2);
        }
    }
    public void Split(double sample, int channel, out double low, out double mid, out double high)
    {
        // Indexing the array gives the element itself, so Tick updates its stored state in place;
        // copying a Biquad to a local would lose that state.
        low = _filters[channel, 1].Tick(_filters[channel, 0].Tick(sample));
        double m = _filters[channel, 3].Tick(_filters[channel, 2].Tick(sample));
        low = _filters[channel, 8].Tick(low);
        mid = _filters[channel, 5].Tick(_filters[channel, 4].Tick(m));
        high = _filters[channel, 7].Tick(_filters[channel, 6].Tick(m));
    }
    private struct Biquad
    {
        private double b0, b1, b2, a1, a2, z1, z2;
        public static Biquad Create(int rate, double hz, int kind)
        {
            // alpha uses Q = 1/√2, so for 120 Hz at 48000 Hz, w ≈ 0.0157.
            double w = 2 * Math.PI * hz / rate, c = Math.Cos(w), alpha = Math.Sin(w) / Math.Sqrt(2), n = 1 + alpha;
            double a1 = -2 * c / n, a2 = (1 - alpha) / n;
            if (kind == 2) return new Biquad { b0 = a2, b1 = a1, b2 = 1, a1 = a1, a2 = a2 };
            double b = (kind == 0 ? 1 - c : 1 + c) / (2 * n);
            return new Biquad { b0 = b, b1 = (kind == 0 ? 2 : -2) * b, b2 = b, a1 = a1, a2 = a2 };
        }
        public double Tick(double x)
        {
            double y = b0 * x + z1; z1 = b1 * x - a1 * y + z2; z2 = b2 * x - a2 * y;
            // Flushes near-zero state so decaying signals don't drift into denormal values.
            if (Math.Abs(z1) < 1e-100) z1 = 0; if (Math.Abs(z2) < 1e-100) z2 = 0;
            return y;
        }
    }
}
