/*
 * Pulls a cover image out of an audio file's own tag. The first bytes of the file choose between
 * an ID3v2 parser and a FLAC metadata parser. Both walk their frames or blocks in order and return
 * the first front cover at once; failing that, they return the first valid picture seen. A picture
 * is kept only if its bytes start like a JPEG or PNG. An unknown format or a malformed tag yields
 * null, and every exception is swallowed into null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Čita omot ugrađen u ID3 ili FLAC tag pesme.
    /// Prednja korica (tip 3) ima prednost, inače se vraća prva ispravna slika.
    /// </summary>
    public static class EmbeddedArtworkReader
    {
        /// <summary>
        /// Caps the ID3 tag size and each FLAC block size before anything is allocated for them.
        /// </summary>
        private const int MaxTagBytes = 16 * 1024 * 1024;

        public static (byte[] Data, string MimeType)? Read(string path)
        {
            try
            {
                // Sharing read, write and delete lets it open a file that another process still
                // holds open.
                using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                var head = new byte[10];
                if (stream.Read(head, 0, 10) < 10) return null;

                // A FLAC file with an ID3 tag in front is parsed as ID3.
                if (head[0] == (byte)'I' && head[1] == (byte)'D' && head[2] == (byte)'3')
                    return ReadId3(stream, head);
                if (head[0] == (byte)'f' && head[1] == (byte)'L' && head[2] == (byte)'a' && head[3] == (byte)'C')
                {
                    stream.Position = 4;
                    return ReadFlac(stream);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Decodes a 28-bit synchsafe integer that keeps 7 bits per byte. For example, bytes 00 00
        /// 02 01 give 2*128 + 1 = 257.
        /// </summary>
        private static int SyncSafe(byte[] b, int o)
            => ((b[o] & 0x7F) << 21) | ((b[o + 1] & 0x7F) << 14) | ((b[o + 2] & 0x7F) << 7) | (b[o + 3] & 0x7F);

        private static int BigEndian(byte[] b, int o)
            => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        private static (byte[] Data, string MimeType)? ReadId3(Stream stream, byte[] head)
        {
            byte major = head[3];
            byte flags = head[5];
            // Header bytes 6 to 9 give the tag size after the 10-byte header.
            int size = SyncSafe(head, 6);
            if (size <= 0 || size > MaxTagBytes) return null;

            var tag = new byte[size];
            if (stream.Read(tag, 0, size) < size) return null;
            // Unsynchronisation is undone on the whole tag only for versions below 2.4.
            if ((flags & 0x80) != 0 && major < 4) tag = RemoveUnsync(tag);

            int pos = 0;
            // Skips an extended header. In 2.4 its synchsafe size counts itself, while in 2.3 the
            // size leaves out its own 4 bytes, hence the +4.
            if ((flags & 0x40) != 0 && major >= 3 && tag.Length >= 4)
                pos = major == 4 ? SyncSafe(tag, 0) : BigEndian(tag, 0) + 4;

            (byte[] Data, string MimeType)? fallback = null;
            // Version 2.2 frames have a 3-character ID and a 24-bit size. Later versions have a
            // 4-character ID, a 4-byte size (synchsafe in 2.4) and two flag bytes.
            while (pos + (major == 2 ? 6 : 10) <= tag.Length)
            {
                string id;
                int length, headerSize;
                if (major == 2)
                {
                    id = Encoding.ASCII.GetString(tag, pos, 3);
                    length = (tag[pos + 3] << 16) | (tag[pos + 4] << 8) | tag[pos + 5];
                    headerSize = 6;
                }
                else
                {
                    id = Encoding.ASCII.GetString(tag, pos, 4);
                    length = major == 4 ? SyncSafe(tag, pos + 4) : BigEndian(tag, pos + 4);
                    headerSize = 10;
                }

                // A zero byte where an ID should be marks padding. That, a size of zero or less,
                // or a frame running past the tag ends the scan.
                if (id[0] == 0 || length <= 0 || pos + headerSize + length > tag.Length) break;
                if (id is "APIC" or "PIC")
                {
                    var picture = ParsePictureFrame(tag, pos + headerSize, length, major == 2);
                    if (picture is { } value)
                    {
                        if (value.PictureType == 3)
                            return (value.Data, value.MimeType);
                        fallback ??= (value.Data, value.MimeType);
                    }
                }
                pos += headerSize + length;
            }

            return fallback;
        }

        /// <summary>
        /// Reads a text-encoding byte and then the image format: three fixed characters in 2.2, a
        /// zero-terminated MIME string later. Next come the picture type and a terminated
        /// description; the image bytes run from there to the frame end.
        /// </summary>
        private static (byte[] Data, string MimeType, int PictureType)? ParsePictureFrame(
            byte[] tag, int start, int length, bool v22)
        {
            int end = start + length;
            int p = start;
            byte encoding = tag[p++];
            string mime;
            if (v22)
            {
                mime = Encoding.ASCII.GetString(tag, p, 3).ToUpperInvariant() == "PNG"
                    ? "image/png" : "image/jpeg";
                p += 3;
            }
            else
            {
                int nul = Array.IndexOf<byte>(tag, 0, p, end - p);
                if (nul < 0) return null;
                mime = Encoding.ASCII.GetString(tag, p, nul - p);
                p = nul + 1;
            }
            if (p >= end) return null;

            byte pictureType = tag[p++];
            // Encodings 1 and 2 are UTF-16, so their description ends with two zero bytes; the
            // other encodings end it with one.
            if (encoding == 1 || encoding == 2)
            {
                while (p + 1 < end && (tag[p] != 0 || tag[p + 1] != 0)) p += 2;
                p += 2;
            }
            else
            {
                while (p < end && tag[p] != 0) p++;
                p++;
            }
            if (p >= end) return null;

            var data = new byte[end - p];
            Buffer.BlockCopy(tag, p, data, 0, data.Length);
            if (!LooksLikeImage(data)) return null;
            // A MIME string without a slash is replaced by one inferred from the data's first
            // byte.
            if (string.IsNullOrWhiteSpace(mime) || !mime.Contains('/'))
                mime = data[0] == 0x89 ? "image/png" : "image/jpeg";
            return (data, mime, pictureType);
        }

        private static (byte[] Data, string MimeType)? ReadFlac(Stream stream)
        {
            var header = new byte[4];
            (byte[] Data, string MimeType)? fallback = null;
            // Scans at most 128 metadata blocks after the fLaC marker. Each block header has the
            // last-block flag in its top bit, the type in the low 7 bits and a 24-bit big-endian
            // size.
            for (int block = 0; block < 128; block++)
            {
                if (stream.Read(header, 0, 4) < 4) break;
                bool last = (header[0] & 0x80) != 0;
                int type = header[0] & 0x7F;
                int size = (header[1] << 16) | (header[2] << 8) | header[3];
                if (size < 0 || size > MaxTagBytes) break;

                // Type 6 holds a picture whose length fields are big-endian. The description is
                // skipped by its length before the four fixed-size fields.
                if (type == 6)
                {
                    var body = new byte[size];
                    if (stream.Read(body, 0, size) < size) break;
                    int p = 0;
                    int pictureType = BigEndian(body, p); p += 4;
                    int mimeLength = BigEndian(body, p); p += 4;
                    string mime = Encoding.ASCII.GetString(body, p, mimeLength); p += mimeLength;
                    int descLength = BigEndian(body, p); p += 4 + descLength;
                    p += 16; // width, height, depth, colors
                    int dataLength = BigEndian(body, p); p += 4;
                    // Image data that would run past the block end is ignored.
                    if (dataLength > 0 && p + dataLength <= body.Length)
                    {
                        var data = new byte[dataLength];
                        Buffer.BlockCopy(body, p, data, 0, dataLength);
                        if (LooksLikeImage(data))
                        {
                            if (pictureType == 3) return (data, mime);
                            fallback ??= (data, mime);
                        }
                    }
                }
                else stream.Seek(size, SeekOrigin.Current);
                if (last) break;
            }
            return fallback;
        }

        /// <summary>
        /// Requires at least 100 bytes starting with FF D8 (JPEG) or the PNG signature.
        /// </summary>
        public static bool LooksLikeImage(byte[] data)
            => data.Length >= 100
               && ((data[0] == 0xFF && data[1] == 0xD8)
                   || (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47));

        /// <summary>
        /// Drops each 00 byte that follows FF, so FF 00 E0 becomes FF E0.
        /// </summary>
        private static byte[] RemoveUnsync(byte[] data)
        {
            using var ms = new MemoryStream(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                ms.WriteByte(data[i]);
                if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0x00) i++;
            }
            return ms.ToArray();
        }
    }
}
