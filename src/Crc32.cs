using System;

namespace Brinebex.Launcher.Utils
{
    public static class Crc32
    {
        static readonly UInt32[] table = new UInt32[256];

        static Crc32()
        {
            for (UInt32 i = 0; i < 256; i++) {
                UInt32 c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
        }

        public static UInt32 Compute(byte[] data)
        {
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in data)
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
