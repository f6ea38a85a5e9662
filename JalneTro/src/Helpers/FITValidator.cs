/*
 * Checks that a byte array has the shape of a FIT file. The header size byte must be 12 or 14 and
 * the ".FIT" tag must be present. There must be enough bytes for the header, the declared data and
 * a trailing two-byte checksum, and the stored checksum must equal the one ComputeFitCrc works out
 * over everything before it.
 */
using System;
using System.Text;

namespace JalneTro.Helpers
{
    internal static class FITValidator
    {
        /// <summary>
        /// Sixteen-entry table indexed by four-bit values, used twice for each input byte.
        /// </summary>
        private static readonly ushort[] FitCrcTable =
        [
            0x0000, 0xCC01, 0xD801, 0x1400,
            0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401,
            0x5000, 0x9C01, 0x8801, 0x4400
        ];

        private static ushort ComputeFitCrc(byte[] data, int start, int length)
        {
            ushort crc = 0;
            // Each byte is folded in as two nibbles, low nibble first and then high, and each step
            // shifts the running value right by four bits.
            for (var index = start; index < start + length; index++)
            {
                var value = data[index];
                var tableValue = FitCrcTable[crc & 0xF];
                crc = (ushort)((crc >> 4) & 0x0FFF);
                crc = (ushort)(crc ^ tableValue ^ FitCrcTable[value & 0xF]);

                tableValue = FitCrcTable[crc & 0xF];
                crc = (ushort)((crc >> 4) & 0x0FFF);
                crc = (ushort)(crc ^ tableValue ^ FitCrcTable[(value >> 4) & 0xF]);
            }
            return crc;
        }

        public static bool IsValid(byte[] fileBytes)
        {
            if (fileBytes.Length < 12)
                return false;

            var headerSize = fileBytes[0];
            if (headerSize is not 12 and not 14)
                return false;

            if (Encoding.ASCII.GetString(fileBytes, 8, 4) != ".FIT")
                return false;

            var dataSize = BitConverter.ToUInt32(fileBytes, 4);
            // Example: header 14 and data size 100 give 116 bytes. The checksum sits at offsets
            // 114 and 115 and is computed over bytes 0 to 113. Bytes past fileSize are ignored.
            var fileSize = headerSize + dataSize + 2;
            if (fileBytes.Length < fileSize)
                return false;

            var expectedFileCrc = BitConverter.ToUInt16(fileBytes, (int)fileSize - 2);
            var calculatedFileCrc = ComputeFitCrc(fileBytes, 0, (int)fileSize - 2);
            return expectedFileCrc == calculatedFileCrc;
        }
    }
}
