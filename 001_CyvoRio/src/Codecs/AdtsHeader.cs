namespace CyvoRio.Codecs;

/// <summary>The fields of one ADTS frame header that the codec checks read.</summary>
public readonly struct AdtsHeader
{
    private static readonly int[] Rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];

    /// <summary>ADTS profile field: 0 = Main, 1 = LC, 2 = SSR.</summary>
    public int Profile { get; init; }
    public int SampleRate { get; init; }
    public int ChannelConfig { get; init; }
    /// <summary>Whole frame length in bytes, header included.</summary>
    public int FrameLength { get; init; }

    /// <summary>Parses the header at the start of data: sync word 0xFFF, layer 0.</summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out AdtsHeader header)
    {
        header = default;
        if (data.Length < 7 || data[0] != 0xFF || (data[1] & 0xF6) != 0xF0) return false;
        var rateIndex = (data[2] >> 2) & 0x0F;
        if (rateIndex >= Rates.Length) return false;
        var length = ((data[3] & 0x03) << 11) | (data[4] << 3) | (data[5] >> 5);
        var headerLength = (data[1] & 0x01) == 0 ? 9 : 7;
        if (length < headerLength) return false;
        header = new AdtsHeader
        {
            Profile = data[2] >> 6,
            SampleRate = Rates[rateIndex],
            ChannelConfig = ((data[2] & 0x01) << 2) | (data[3] >> 6),
            FrameLength = length,
        };
        return true;
    }

    /// <summary>
    /// Reads the frames back to back from the start of data. True only when the data holds at least
    /// one frame and ends on a frame boundary.
    /// </summary>
    public static bool TryReadAll(byte[] data, List<AdtsHeader> headers)
    {
        var position = 0;
        while (position < data.Length)
        {
            if (!TryParse(data.AsSpan(position), out var header) || position + header.FrameLength > data.Length) return false;
            headers.Add(header);
            position += header.FrameLength;
        }
        return headers.Count > 0;
    }
}
