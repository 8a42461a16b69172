/*
 * Binds the FDK AAC encoder and decoder entry points to a library that is loaded on demand rather
 * than found by the runtime's default probing. TryLoad loads the platform's file name from the
 * assembly directory or the system's safe directories, checks for four exports, and only then
 * installs a DllImport resolver that maps the import name "libfdk-aac-2" to the loaded handle.
 * Every extern below is declared against that one name. ReadStreamInfo copies the leading fields
 * of the decoder's stream-info struct into a managed DecodedInfo.
 */
using System.Runtime.InteropServices;

namespace CyvoRio.Codecs;

/// <summary>
/// P/Invoke into the FDK AAC 2.x library (encoder and decoder): libfdk-aac-2.dll beside the program
/// on Windows, libfdk-aac.so.2 elsewhere. Nothing is called before TryLoad has found it.
/// </summary>
public static class FdkAacNative
{
    /// <summary>
    /// This is the import name every extern uses, and the resolver matches on it exactly, so it
    /// need not equal either file name on disk.
    /// </summary>
    private const string Library = "libfdk-aac-2";
    private static readonly string FileName = OperatingSystem.IsWindows() ? "libfdk-aac-2.dll" : "libfdk-aac.so.2";
    private static readonly object Gate = new();
    private static nint handle;

    /// <summary>Loads the library once; on failure error says why, for the codec report.</summary>
    public static bool TryLoad(out string error)
    {
        // Gate serialises loads so the handle is stored and the resolver installed at most once;
        // SetDllImportResolver throws if a resolver is already set for the assembly.
        lock (Gate)
        {
            error = string.Empty;
            if (handle != 0) return true;
            var arch = Environment.Is64BitProcess ? "x64" : "x86";
            nint loaded;
            try { loaded = NativeLibrary.Load(FileName, typeof(FdkAacNative).Assembly, DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories); }
            catch (DllNotFoundException) { error = $"FDK AAC biblioteka {FileName} nije pronađena ({arch} proces)"; return false; }
            catch (BadImageFormatException) { error = $"{FileName} nije za {arch} proces (pogrešna arhitektura)"; return false; }
            // A library that lacks any of these exports is freed and rejected, and handle stays
            // zero, so a later call tries the load again.
            foreach (var export in new[] { "aacEncOpen", "aacEncEncode", "aacDecoder_Open", "aacDecoder_DecodeFrame" })
                if (!NativeLibrary.TryGetExport(loaded, export, out _))
                {
                    NativeLibrary.Free(loaded);
                    error = $"{FileName} nema funkciju {export} (potreban FDK AAC 2.x)";
                    return false;
                }
            // The handle is stored before the resolver is installed, and the lambda reads the
            // static field each time a name is resolved. Returning 0 for any other name leaves
            // that name to the runtime's own search.
            handle = loaded;
            NativeLibrary.SetDllImportResolver(typeof(FdkAacNative).Assembly, (name, _, _) => name == Library ? handle : 0);
            return true;
        }
    }

    /// <summary>What the decoder reports about the stream it decoded.</summary>
    public struct DecodedInfo
    {
        public int SampleRate;
        public int NumChannels;
        public int AacNumChannels;
        public int Aot;
        public int ExtAot;
        public uint Flags;
    }

    /// <summary>The leading fields of the library's CStreamInfo, in its order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CStreamInfo
    {
        /// <summary>
        /// The field order and types must match the native struct up to flags; PtrToStructure reads
        /// only these leading bytes, and nint keeps the pointer fields at the process's pointer
        /// size.
        /// </summary>
        public int sampleRate, frameSize, numChannels;
        public nint pChannelType, pChannelIndices;
        public int aacSampleRate, profile, aot, channelConfig, bitRate, aacSamplesPerFrame, aacNumChannels, extAot, extSamplingRate;
        public uint outputDelay, flags;
    }

    /// <summary>
    /// streamInfo must point at a live native stream-info struct, such as the one
    /// aacDecoder_GetStreamInfo returns.
    /// </summary>
    public static DecodedInfo ReadStreamInfo(nint streamInfo)
    {
        var info = Marshal.PtrToStructure<CStreamInfo>(streamInfo);
        return new DecodedInfo
        {
            SampleRate = info.sampleRate, NumChannels = info.numChannels, AacNumChannels = info.aacNumChannels,
            Aot = info.aot, ExtAot = info.extAot, Flags = info.flags,
        };
    }

    /// <summary>
    /// The decoder externs are public for callers outside this class; the encoder externs further
    /// down are internal.
    /// </summary>
    [DllImport(Library)] public static extern nint aacDecoder_Open(int transportFmt, uint nrOfLayers);
    [DllImport(Library)] public static extern int aacDecoder_Fill(nint self, ref nint pBuffer, ref uint bufferSize, ref uint bytesValid);
    [DllImport(Library)] public static extern int aacDecoder_DecodeFrame(nint self, short[] pTimeData, int timeDataSize, uint flags);
    [DllImport(Library)] public static extern nint aacDecoder_GetStreamInfo(nint self);
    [DllImport(Library)] public static extern void aacDecoder_Close(nint self);

    /// <summary>
    /// FdkAacEncoder calls these with raw pointers into its own unmanaged block.
    /// </summary>
    [DllImport(Library)] internal static extern int aacEncOpen(out nint encoder, uint encModules, uint maxChannels);
    [DllImport(Library)] internal static extern int aacEncoder_SetParam(nint encoder, int param, uint value);
    [DllImport(Library)] internal static extern int aacEncEncode(nint encoder, nint inBufDesc, nint outBufDesc, nint inArgs, nint outArgs);
    [DllImport(Library)] internal static extern int aacEncClose(ref nint encoder);
}
