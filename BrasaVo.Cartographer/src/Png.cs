using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// Writes a pixel buffer out as a PNG, nothing more. The image is 8-bit RGBA, with
    /// no interlacing and no filtering. It is compressed by the runtime's own deflate,
    /// which needs the zlib frame and checksum added by hand.
    /// </summary>
    internal static class Png
    {
        private static uint[] _table;

        /// <summary>
        /// Encodes the pixels as a PNG. Unity keeps texture rows bottom-up and a PNG keeps
        /// them top-down, so the rows are written last to first.
        /// </summary>
        public static byte[] Encode(Color32[] pixels, int width, int height)
        {
            // Each row holds one filter byte and then four bytes a pixel, so a width of 256 gives
            // 1025 bytes a row.
            var raw = new byte[height * (width * 4 + 1)];
            var at = 0;
            for (int y = height - 1; y >= 0; y--) // the top row is the last the texture holds
            {
                raw[at++] = 0; // each row carries its own filter, and 0 is "none"
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[y * width + x];
                    raw[at++] = p.r;
                    raw[at++] = p.g;
                    raw[at++] = p.b;
                    raw[at++] = p.a;
                }
            }

            using (var s = new MemoryStream())
            {
                s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                // Bytes 10 to 12 stay zero: deflate compression, standard filtering and no
                // interlace.
                var ihdr = new byte[13];
                BigEndian(ihdr, 0, width);
                BigEndian(ihdr, 4, height);
                ihdr[8] = 8; ihdr[9] = 6;        // 8 bits a channel, RGBA
                Chunk(s, "IHDR", ihdr);
                Chunk(s, "IDAT", Zlib(raw));
                Chunk(s, "IEND", new byte[0]);
                return s.ToArray();
            }
        }

        private static byte[] Zlib(byte[] data)
        {
            using (var s = new MemoryStream())
            {
                s.WriteByte(0x78); s.WriteByte(0x9C); // the zlib header
                // The deflate stream must be disposed before the checksum is added, so its last
                // block is written first. leaveOpen keeps s usable afterwards.
                using (var d = new DeflateStream(s, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
                var a = 1u; var b = 0u;
                // Adler-32 runs over the uncompressed bytes. Reducing by 65521 at each step keeps
                // a and b from overflowing. Empty data gives 1.
                foreach (var x in data) { a = (a + x) % 65521u; b = (b + a) % 65521u; }
                var adler = new byte[4];
                BigEndian(adler, 0, (int)(b << 16 | a));
                s.Write(adler, 0, 4);
                return s.ToArray();
            }
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            BigEndian(len, 0, data.Length);
            s.Write(len, 0, 4);
            var name = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(name, 0, 4);
            s.Write(data, 0, data.Length);
            // The CRC covers the chunk type and data but not the length. It starts at all ones and
            // is inverted at the end.
            var crc = Crc(Crc(0xFFFFFFFF, name), data) ^ 0xFFFFFFFF;
            var sum = new byte[4];
            BigEndian(sum, 0, (int)crc);
            s.Write(sum, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            var t = _table;
            if (t == null)
            {
                t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    var c = n;
                    // 0xEDB88320 is the reflected CRC-32 polynomial that PNG uses.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
                    t[n] = c;
                }
                // Two threads racing here build the same table, so whichever write lands last
                // holds identical values.
                _table = t;
            }
            foreach (var b in data) crc = t[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
            return crc;
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            // PNG and zlib both store numbers most significant byte first. Casting a uint checksum
            // to int keeps all 32 bits.
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
