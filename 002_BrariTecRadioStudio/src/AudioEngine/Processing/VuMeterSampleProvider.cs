/*
 * Passes audio through unchanged and, after each Read, stores the peak absolute value of the first
 * two channels of that block along with the tick time of the read, for a caller to poll.
 */
using System;
using NAudio.Wave;

namespace BrariTecRadioStudio.AudioEngine.Processing
{
    public class VuMeterSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;

        public float LeftLevel { get; private set; }
        public float RightLevel { get; private set; }
        public long LastReadTick { get; private set; }

        public VuMeterSampleProvider(ISampleProvider source)
        {
            this.source = source;
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var sampleCount = source.Read(buffer, offset, count);

            float peakLeft = 0;
            float peakRight = 0;
            // Channels beyond the second are skipped by the frame stride and never measured.
            var channels = source.WaveFormat.Channels;

            // Steps one frame at a time. For mono, or a trailing partial frame, the right peak
            // copies the left sample.
            for (var i = 0; i < sampleCount; i += channels)
            {
                var l = Math.Abs(buffer[offset + i]);
                float r;

                if (channels > 1 && (i + 1) < sampleCount)
                {
                    r = Math.Abs(buffer[offset + i + 1]);
                }
                else
                {
                    r = l;
                }

                if (l > peakLeft) peakLeft = l;
                if (r > peakRight) peakRight = r;
            }

            // Levels are per block, not held. Each Read overwrites them, so an empty read sets
            // both to 0.
            LeftLevel = peakLeft;
            RightLevel = peakRight;
            LastReadTick = Environment.TickCount64;

            return sampleCount;
        }
    }
}
