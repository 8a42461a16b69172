/*
 * Checks three guards. SettingsService.Update throws on an unreadable settings file and leaves it
 * untouched. PresetRepository refuses a new preset name whose file would clash with an existing
 * one. LimiterSampleProvider keeps a full-scale square wave at its threshold once settled.
 */
using BrariTecRadioStudio.AudioEngine.Processing;
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using BrariTecRadioStudio.AudioEngine.Processing.Presets;
using BrariTecRadioStudio.Services;
using NAudio.Wave.SampleProviders;

namespace BrariTecStudio.Tests.Studio.Services;

public class StoredSettingsAndAudioTests
{
    [Fact]
    public void SettingsUpdate_NeverSavesDefaultsOverAFileItCannotRead()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("settings").FullName, "settings.json");
        // The JSON lacks its closing brace, so the file cannot be parsed.
        File.WriteAllText(file, "{\"RadioName\":\"R\"");
        var service = new SettingsService(file);

        Assert.ThrowsAny<Exception>(() => service.Update(s => s.SilenceTrimRelativeDb = 30));
        Assert.Equal("{\"RadioName\":\"R\"", File.ReadAllText(file));
    }

    [Fact]
    public void PresetSave_RefusesANewNameThatWouldTakeAnotherPresetsFile()
    {
        var presets = new PresetRepository(Directory.CreateTempSubdirectory("presets").FullName);
        presets.Save("Talk/Show", "first", new ProcessorState(), overwrite: false);

        // Talk/Show and Talk_Show lead to the same preset file, so the second save throws and the
        // first description survives.
        Assert.Throws<IOException>(() => presets.Save("Talk_Show", "second", new ProcessorState(), overwrite: false));
        Assert.Equal("first", presets.Find("Talk/Show")!.Description);
    }

    [Fact]
    public void Limiter_HoldsASteadyFullScaleToneAtTheThreshold()
    {
        var tone = new SignalGenerator(44100, 1) { Type = SignalGeneratorType.Square, Frequency = 1000, Gain = 1 };
        var limiter = new LimiterSampleProvider(tone, 0.8f);
        var buffer = new float[44100];

        limiter.Read(buffer, 0, buffer.Length);

        // The first 4410 samples, 0.1 s at 44100 Hz, are skipped to let the limiter settle; the
        // rest may exceed 0.8 by at most 0.001.
        Assert.True(buffer.Skip(4410).Max(Math.Abs) <= 0.801f);
    }
}
