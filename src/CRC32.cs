/*
 * Computes the reflected CRC-32 of a stream's bytes, using a 256-entry lookup table that is built
 * once when the class is first used and shared by all instances.
 */
using System;
using System.IO;

namespace Intel.checksum
{
    // Standard CRC-32 (reflected polynomial 0xEDB88320, the same value as zlib's crc32)
    public class CRC32
    {
        private static readonly uint[] _table = MakeTable();

        public uint ComputeHash(Stream stream)
        {
            // The register starts as all ones and is inverted on return, so an empty stream yields
            // 0.
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[65536];
            int count;
            // The stream is read in 64 KiB blocks until Read returns 0, and the register carries
            // over, so block boundaries don't change the result.
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    crc = _table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
            }
            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each of the eight shifts folds in the polynomial when the low bit is set, giving
                // the register update for one whole byte.
                for (int k = 0; k < 8; k++)
                {
                    if ((c & 1) != 0)
                        c = 0xEDB88320 ^ (c >> 1);
                    else
                        c = c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
