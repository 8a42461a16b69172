/*
 * Wraps one NAudio file reader and wave output for a single track: Load opens a file and prepares
 * output, Play starts it, and Stop releases both so the same object can be loaded again.
 */
using System;
using NAudio.Wave;

public class AudioPlayer
{
    private WaveOutEvent output;
    private AudioFileReader reader;

    public bool IsPlaying =>
        output != null &&
        output.PlaybackState == PlaybackState.Playing;

    public float Volume
    {
        get => reader?.Volume ?? 0f;
        set
        {
            if (reader != null)
                reader.Volume = value;
        }
    }

    public void Load(string filePath)
    {
        // Releases any earlier reader and output before opening the new file, so repeated loads
        // don't leave them open.
        Stop();
        reader = new AudioFileReader(filePath);
        output = new WaveOutEvent();
        output.Init(reader);
    }

    public void Play()
    {
        output?.Play();
    }

    public void Stop()
    {
        // An exception from stopping is swallowed so the disposal below still runs.
        try
        {
            output?.Stop();
        }
        catch
        {
        }

        output?.Dispose();
        reader?.Dispose();

        output = null;
        reader = null;
    }

    public TimeSpan CurrentTime =>
        reader?.CurrentTime ?? TimeSpan.Zero;

    public TimeSpan TotalTime =>
        reader?.TotalTime ?? TimeSpan.Zero;

    public void SetPosition(TimeSpan time)
    {
        if (reader != null)
            reader.CurrentTime = time;
    }
}
