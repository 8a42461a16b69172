namespace CyvoRio;

/// <summary>
/// Test-build stand-in for CyvoRio's WPF window class, which stays out of this plain net10.0 build:
/// Program.Main names it, but no headless mode reaches it.
/// </summary>
internal static class EncoderUi
{
    public static int Run(bool background) => throw new PlatformNotSupportedException("CyvoRio's window needs WPF");
    public static int Snapshot(string path) => throw new PlatformNotSupportedException("CyvoRio's window needs WPF");
}
