/*
 * Writes stereo 16-bit 44.1 kHz PCM blocks to a uniquely named WAV file through a bounded queue
 * drained by one background task. Start sets up the file, channel and writer under the lock,
 * Enqueue hands blocks over without waiting, and StopAsync completes the channel and awaits the
 * writer so the file gets closed. Write errors, overflow or the size limit end recording and set
 * Error.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Net.Sockets; using System.Net; using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading.Channels;

namespace CyvoRio
{
    public sealed class WavRecorder
    {
        private readonly object gate = new();
        private Channel<byte[]>? queue;
        private Task? writer;
        private long bytes, dropped;
        public string FilePath { get; private set; } = "";
        public string Error { get; private set; } = "";
        public long Bytes => Interlocked.Read(ref bytes);
        public long DroppedBlocks => Interlocked.Read(ref dropped);
        public bool IsRecording { get { lock (gate) return queue is not null; } }
        /// <summary>
        /// At 44100 samples times 4 bytes per stereo frame, 176400 bytes are one second, so 352800
        /// bytes give 2 seconds.
        /// </summary>
        public TimeSpan Elapsed => TimeSpan.FromSeconds(Bytes / (44100.0 * 4));
        public void Start(string folder)
        {
            lock (gate)
            {
                // This also rejects a start while the previous writer is still draining, so two
                // tasks never write at once.
                if (queue is not null || writer is { IsCompleted: false }) throw new InvalidOperationException("Recording active or stopping");
                Directory.CreateDirectory(folder);
                FilePath = Path.Combine(folder, $"BrariTec-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
                var file = new WaveFileWriter(FilePath, new WaveFormat(44100, 16, 2)); bytes = dropped = 0; Error = "";
                var ch = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait }); queue = ch;
                // The finally clears queue only if it still holds this channel, leaving a newer
                // recording's channel untouched.
                writer = Task.Run(async () => { try { using (file) { await foreach (var b in ch.Reader.ReadAllAsync()) { if (Bytes + b.Length > 4_294_967_251) throw new IOException("WAV reached 4 GB limit"); file.Write(b, 0, b.Length); Interlocked.Add(ref bytes, b.Length); } } } catch (Exception ex) { Error = ex.GetType().Name + ": recording stopped"; } finally { lock (gate) { if (ReferenceEquals(queue, ch)) queue = null; ch.Writer.TryComplete(); } } });
            }
        }
        public void Enqueue(ReadOnlySpan<byte> pcm)
        {
            // The span is copied because it can't be stored. A full queue drops the block and ends
            // recording rather than waiting.
            lock (gate) { if (queue is null) return; if (!queue.Writer.TryWrite(pcm.ToArray())) { Interlocked.Increment(ref dropped); Error = "Disk queue overflow; recording stopped"; queue.Writer.TryComplete(); queue = null; } }
        }
        public async Task StopAsync() { Task? running; lock (gate) { queue?.Writer.TryComplete(); queue = null; running = writer; } if (running is not null) await running.ConfigureAwait(false); }
    }
}
