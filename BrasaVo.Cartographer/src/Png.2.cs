/*
 * Builds a PNG file from a Color32 array as 8-bit RGBA with no interlacing. Encode lays the pixels
 * out as unfiltered rows and passes them through Zlib, which adds its own Adler-32 trailer. It
 * then writes the signature and the IHDR, IDAT and IEND chunks, each closed by a CRC-32. That CRC
 * uses a table built on first use and kept for later calls.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // A png out of raw pixels, compressed at the optimal level
    internal static class Png
    {
        private static uint[] _table;

        public static byte[] Encode(Color32[] pixels, int width, int height)
        {
            // left to right, top down, a filter byte to start each row, as png wants its lines
            var raw = new byte[height * (width * 4 + 1)];
            var at = 0;
            // The array's last row goes out first, so an array laid out bottom row first comes out
            // upright.
            for (var y = height - 1; y >= 0; y--)
            {
                // Filter type 0 means the row's bytes are stored as they are.
                raw[at++] = 0;
                for (var x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    raw[at++] = c.r;
                    raw[at++] = c.g;
                    raw[at++] = c.b;
                    raw[at++] = c.a;
                }
            }

            using (var stream = new MemoryStream())
            {
                // The fixed PNG signature.
                stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var head = new byte[13];
                BigEndian(head, 0, width);
                BigEndian(head, 4, height);
                // Bit depth 8 and colour type 6 (RGBA); the last three bytes stay 0 for
                // compression, filter and interlace method.
                head[8] = 8;
                head[9] = 6;
                Chunk(stream, "IHDR", head);
                Chunk(stream, "IDAT", Zlib(raw));
                Chunk(stream, "IEND", new byte[0]);
                return stream.ToArray();
            }
        }

        private static byte[] Zlib(byte[] data)
        {
            byte[] zlib;
            using (var stream = new MemoryStream())
            {
                // Zlib header for a deflate stream, which DeflateStream does not write itself.
                stream.WriteByte(0x78);
                stream.WriteByte(0x9C);
                // leaveOpen keeps the stream usable, and disposing the deflate stream flushes its
                // data before the trailer is appended.
                using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                const uint adler = 65521;
                uint a = 1, b = 0;
                // The Adler-32 sum is taken over the uncompressed bytes; for data {1, 2}, a goes 2
                // then 4 and b goes 2 then 6, giving 0x00060004.
                foreach (var x in data) { a = (a + x) % adler; b = (b + a) % adler; }
                var end = new byte[4];
                BigEndian(end, 0, (int)(b << 16 | a));
                stream.Write(end, 0, 4);
                zlib = stream.ToArray();
            }
            return zlib;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, data.Length);
            s.Write(length, 0, 4);
            var name = Encoding.ASCII.GetBytes(type);
            s.Write(name, 0, 4);
            s.Write(data, 0, data.Length);
            // The CRC covers the type name and the data but not the length, starting from all ones
            // and inverted at the end; passing the running value lets the two parts chain.
            var crc = Crc(Crc(uint.MaxValue, name), data) ^ uint.MaxValue;
            var tail = new byte[4];
            BigEndian(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            var table = _table;
            if (table == null)
            {
                table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    var c = n;
                    // Reflected CRC-32 polynomial, one table entry per byte value.
                    for (var k = 0; k < 8; k++) { c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
                    table[n] = c;
                }
                _table = table;
            }
            foreach (var x in data) { crc = table[(crc ^ x) & 0xFF] ^ (crc >> 8); }
            return crc;
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            // Most significant byte first; the int cast in callers keeps all 32 bits of a uint.
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
