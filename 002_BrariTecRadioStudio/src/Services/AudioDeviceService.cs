/*
 * Lists WaveOut playback devices through winmm calls, labelling each one with its device index and
 * its product name.
 */
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;

namespace BrariTecRadioStudio.Services;

public sealed class AudioDeviceService
{
    public List<string> GetOutputDevices()
    {
        var list = new List<string>();

        // Indices run from zero to one less than the count. Index 2, for example, becomes "2 - "
        // followed by that device's product name.
        for (var i = 0; i < OutputDeviceCount; i++)
        {
            var caps = GetOutputCapabilities(i);
            list.Add($"{i} - {caps.ProductName}");
        }

        return list;
    }

    // The WaveOut device list through winmm (NAudio.WinMM), as NAudio's WaveOut.DeviceCount/GetCapabilities read it.
    public static int OutputDeviceCount => WaveInterop.waveOutGetNumDevs();

    public static WaveOutCapabilities GetOutputCapabilities(int deviceIndex)
    {
        // MmException.Try throws when the winmm call returns an error, so an invalid index raises
        // an exception instead of returning empty capabilities.
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)deviceIndex, out var caps, Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
        return caps;
    }
}
