using NAudio.Wave;

namespace BrariTecRadioStudio.Services;

public sealed class AudioDeviceService
{
    public List<string> GetOutputDevices()
    {
        var list = new List<string>();

        for (var i = 0; i < WaveOut.DeviceCount; i++)
        {
            var caps = WaveOut.GetCapabilities(i);
            // Entries read "index - product name"; the leading number is the WaveOut device index.
            list.Add($"{i} - {caps.ProductName}");
        }

        return list;
    }
}
