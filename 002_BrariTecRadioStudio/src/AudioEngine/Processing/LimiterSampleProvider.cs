/*
 * Applies a smoothed gain reduction to each sample read from the wrapped source, pulling loud
 * samples back toward the threshold. One gain value is carried across all channels and all Read
 * calls.
 */
using System;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Processing
{
    public class LimiterSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly float threshold;
        private readonly float attack;
        private readonly float release;
        /// <summary>
        /// Starts at unity gain. It is never reset, so the state of one block carries into the
        /// next.
        /// </summary>
        private float gain = 1.0f;

        public LimiterSampleProvider(ISampleProvider source, float threshold = 0.8f)
        {
            this.source = source;
            this.threshold = threshold;
            attack = 0.2f;
            release = 0.0005f;
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var sampleCount = source.Read(buffer, offset, count);

            for (var i = 0; i < sampleCount; i++)
            {
                var sample = buffer[offset + i];
                var gainSample = Math.Abs(sample * gain);

                if (gainSample > threshold)
                {
                    var targetGain = threshold / Math.Abs(sample);
                    // Moves gain 20% of the way toward the gain that would land this sample
                    // exactly on the threshold. For example, with threshold 0.8, sample 1.0 and
                    // gain 1.0, the new gain is 1.0 + (0.8 − 1.0) × 0.2 = 0.96.
                    gain += (targetGain - gain) * attack;
                }
                else
                {
                    // Recovers toward unity very slowly, closing 0.05% of the gap per sample.
                    gain += (1.0f - gain) * release;
                }

                buffer[offset + i] = sample * gain;
            }

            return sampleCount;
        }
    }
}
