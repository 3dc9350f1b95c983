/*
 * Records which pixels of a size-by-size map were explored as a bit mask, eight pixels a byte with
 * the low bit first; Reset or Load sizes the mask, and indexes out of range are ignored.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // Which pixels of the map were explored, one bit a pixel.
    internal sealed class Explored
    {
        public int Size { get; private set; }

        public void Reset(int size)
        {
            Size = size;
            // Rounds up to whole bytes: size 3 gives 9 bits, and (9 + 7) >> 3 = 2 bytes.
            _bits = new byte[(size * size + 7) >> 3];
        }

        public bool Has(int i)
        {
            return i >= 0 && i < Size * Size && (_bits[i >> 3] & (1 << (i & 7))) != 0;
        }

        public bool Set(int i)
        {
            // Gives false for a pixel out of range or already set, so a true result means the
            // pixel is newly explored.
            if (i < 0 || i >= Size * Size || Has(i)) return false;
            _bits[i >> 3] |= (byte)(1 << (i & 7));
            return true;
        }

        public byte[] Bytes => _bits;

        public void Load(int size, byte[] bits)
        {
            Reset(size);
            if (bits != null) Array.Copy(bits, _bits, Math.Min(bits.Length, _bits.Length));
        }

        private byte[] _bits = new byte[0];
    }
}
