/*
 * Measures how far the local clock is from network time servers through a single SNTP request and
 * reply per server. CheckAsync tries Servers in order with a 3-second limit each and returns the
 * first offset, or a failed result carrying the last error; caller cancellation is rethrown
 * instead of moving to the next server. QueryAsync sends a 48-byte client request stamped with its
 * send time and passes the reply to ComputeOffset. ReadTimestamp and WriteTimestamp convert
 * between DateTime and the 64-bit NTP timestamp format.
 */
using System.Net;
using System.Net.Sockets;

namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Rezultat provere lokalnog sata prema serveru vremena.
/// </summary>
public sealed record ClockCheckResult(
    bool Ok, TimeSpan Offset, string Server, string Message);

/// <summary>
/// Jednostavan SNTP klijent. Ovo je čitanje, ne podešavanje: ništa se ne menja u
/// sistemu, samo se vrati razlika između lokalnog sata i servera vremena.
/// </summary>
public static class SntpClock
{
    /// <summary>
    /// Serveri se pitaju redom dok jedan ne odgovori.
    /// </summary>
    public static readonly string[] Servers =
    {
        "time.windows.com",
        "pool.ntp.org",
        "time.google.com",
    };

    /// <summary>
    /// An all-zero NTP timestamp decodes to exactly this value, which ComputeOffset treats as
    /// unsynchronized.
    /// </summary>
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static async Task<ClockCheckResult> CheckAsync(CancellationToken cancel = default)
    {
        var lastError = "Nema odgovora.";
        foreach (var server in Servers)
        {
            try
            {
                var offset = await QueryAsync(server, TimeSpan.FromSeconds(3), cancel)
                    .ConfigureAwait(false);
                return new ClockCheckResult(true, offset, server, "OK");
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Only caller cancellation propagates. A per-server timeout raises
                // OperationCanceledException without cancel being requested, so it falls to the
                // next catch and the next server is tried.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }
        return new ClockCheckResult(false, TimeSpan.Zero, string.Empty, lastError);
    }

    public static async Task<TimeSpan> QueryAsync(
        string server, TimeSpan timeout, CancellationToken cancel)
    {
        var addresses = await Dns.GetHostAddressesAsync(server, cancel).ConfigureAwait(false);
        // Prefers an IPv4 address, otherwise takes the first; an empty result throws, which
        // CheckAsync records as that server's failure.
        var address = Array.Find(addresses, ip => ip.AddressFamily == AddressFamily.InterNetwork)
                      ?? addresses[0];

        using var udp = new UdpClient(address.AddressFamily);
        // Connect on UDP only fixes the default peer, so send and receive need no endpoint.
        udp.Connect(new IPEndPoint(address, 123));

        var packet = new byte[48];
        packet[0] = 0b0001_1011; // LI=0, VN=3, Mode=3 (client)

        var t0 = DateTime.UtcNow;
        WriteTimestamp(packet, 40, t0); // transmit timestamp, za round-trip
        // One linked source covers send and receive together, ending on either the timeout or
        // caller cancellation.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeoutSource.CancelAfter(timeout);
        await udp.SendAsync(packet, timeoutSource.Token).ConfigureAwait(false);
        var response = await udp.ReceiveAsync(timeoutSource.Token).ConfigureAwait(false);
        var t3 = DateTime.UtcNow;

        return ComputeOffset(response.Buffer, t0, t3);
    }

    /// <summary>Ofset je aritmetička sredina razlika u oba smera (RFC 4330).</summary>
    public static TimeSpan ComputeOffset(byte[] response, DateTime t0Utc, DateTime t3Utc)
    {
        if (response is null || response.Length < 48)
            throw new InvalidOperationException("Neispravan odgovor servera vremena.");

        // The low three bits hold the mode: 4 is a server reply and 5 is broadcast.
        int mode = response[0] & 7;
        if (mode != 4 && mode != 5)
            throw new InvalidOperationException("Server nije poslao odgovor servera vremena.");

        var t1 = ReadTimestamp(response, 32); // server receive
        var t2 = ReadTimestamp(response, 40); // server transmit
        if (t1 == NtpEpoch || t2 == NtpEpoch)
            throw new InvalidOperationException("Server vremena nije sinhronizovan.");

        // Example: t0=10.000s, t1=12.050s, t2=12.060s, t3=10.110s gives (2.050 + 1.950) / 2 =
        // 2.000s; a positive result means the server is ahead of the local clock.
        long offsetTicks = ((t1 - t0Utc).Ticks + (t2 - t3Utc).Ticks) / 2;
        return TimeSpan.FromTicks(offsetTicks);
    }

    public static DateTime ReadTimestamp(byte[] buffer, int offset)
    {
        // Big-endian 32-bit whole seconds since NtpEpoch, followed by a 32-bit binary fraction.
        ulong seconds = ((ulong)buffer[offset] << 24) | ((ulong)buffer[offset + 1] << 16)
                        | ((ulong)buffer[offset + 2] << 8) | buffer[offset + 3];
        ulong fraction = ((ulong)buffer[offset + 4] << 24) | ((ulong)buffer[offset + 5] << 16)
                         | ((ulong)buffer[offset + 6] << 8) | buffer[offset + 7];
        // The fraction is scaled by 1000/2^32 and truncated to whole milliseconds, so 0x80000000
        // becomes 500 ms.
        ulong millis = seconds * 1000UL + fraction * 1000UL / 4294967296UL;
        return NtpEpoch.AddMilliseconds(millis);
    }

    public static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
    {
        // Reverses ReadTimestamp: a remainder of 250 ms becomes fraction 1073741824 (a quarter of
        // 2^32), and bytes are written most significant first.
        double millis = (utc - NtpEpoch).TotalMilliseconds;
        ulong seconds = (ulong)(millis / 1000.0);
        ulong fraction = (ulong)((millis % 1000) * 4294967296.0 / 1000.0);
        buffer[offset] = (byte)(seconds >> 24);
        buffer[offset + 1] = (byte)(seconds >> 16);
        buffer[offset + 2] = (byte)(seconds >> 8);
        buffer[offset + 3] = (byte)seconds;
        buffer[offset + 4] = (byte)(fraction >> 24);
        buffer[offset + 5] = (byte)(fraction >> 16);
        buffer[offset + 6] = (byte)(fraction >> 8);
        buffer[offset + 7] = (byte)fraction;
    }
}
