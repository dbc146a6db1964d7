/*
 * Extracts the readable profile name from raw ICC profile bytes. It reads the tag table after the
 * 128-byte header and finds the first 'desc' entry. It then decodes either a multi-localized
 * Unicode record or a plain ASCII description at that entry's offset. Every multi-byte field is
 * big-endian and is read through the two helpers. A malformed header or tag count throws
 * ArgumentException, while problems inside the description tag return placeholder strings instead.
 */
using System;
using System.IO;
using System.Text;

namespace Valsatia
{
    internal static class IccProfileParser
    {
        public static string GetProfileName(byte[] iccData)
        {
            // 132 bytes covers the 128-byte header plus the 4-byte tag count.
            if (iccData == null || iccData.Length < 132)
            {
                throw new ArgumentException("Invalid ICC profile data.");
            }

            using (MemoryStream ms = new MemoryStream(iccData))
            using (BinaryReader br = new BinaryReader(ms))
            {
                ms.Seek(128, SeekOrigin.Begin);
                int tagCount = ReadBigEndianInt32(br);
                // Each tag entry takes 12 bytes (signature, offset, size), so a count of 10 needs
                // 132 + 120 = 252 bytes; a larger count would read past the end.
                if (tagCount < 0 || tagCount > (iccData.Length - 132) / 12)
                {
                    throw new ArgumentException("Invalid ICC profile data.");
                }

                int descTagOffset = 0;
                int descTagSize = 0;
                // Entries are scanned in order and the scan stops at the first 'desc'; if none
                // matches, the offset stays 0 and the check below reports the tag as missing.
                for (int i = 0; i < tagCount; i++)
                {
                    uint tagSignature = ReadBigEndianUInt32(br);
                    int offset = ReadBigEndianInt32(br);
                    int size = ReadBigEndianInt32(br);
                    if (tagSignature == 0x64657363) // 'desc'
                    {
                        descTagOffset = offset;
                        descTagSize = size;
                        break;
                    }
                }

                // An offset of 0 also means not found; the long cast keeps offset + size from
                // overflowing int, and the last test guarantees that the 4-byte type signature can
                // be read.
                if (descTagOffset <= 0 || descTagSize < 0 || (long)descTagOffset + descTagSize > iccData.Length || descTagOffset > iccData.Length - 4)
                {
                    return "Unknown Profile (No desc tag)";
                }

                ms.Seek(descTagOffset, SeekOrigin.Begin);
                uint typeSignature = ReadBigEndianUInt32(br);

                if (typeSignature == 0x6D6C7563) // 'mluc'
                {
                    // 24 bytes past the signature cover the reserved and record-count fields (8),
                    // the record size (4), and one record of language, country, length and offset
                    // (12); only this first record is used.
                    if (ms.Length - ms.Position < 24) return "Invalid mluc tag";
                    ms.Seek(8, SeekOrigin.Current);
                    int mlucSize = ReadBigEndianInt32(br);
                    if (mlucSize < 12) return "Invalid mluc tag";

                    ms.Seek(2, SeekOrigin.Current); // language code
                    ms.Seek(2, SeekOrigin.Current); // country code
                    int stringLength = ReadBigEndianInt32(br);
                    int stringOffset = ReadBigEndianInt32(br);
                    // The string offset counts from the start of the tag, not the file; for
                    // example, a tag at 300 with offset 28 has its text starting at 328.
                    long stringStart = (long)descTagOffset + stringOffset;
                    if (stringLength < 0 || stringOffset < 0 || stringStart > iccData.Length) return "Invalid mluc tag";
                    ms.Seek(stringStart, SeekOrigin.Begin);
                    // The length is in bytes and is clipped to the data that remains; the text is
                    // decoded as UTF-16 big-endian.
                    byte[] strBytes = br.ReadBytes((int)Math.Min(stringLength, iccData.Length - stringStart));
                    return Encoding.BigEndianUnicode.GetString(strBytes);
                }
                else if (typeSignature == 0x64657363) // 'desc'
                {
                    if (ms.Length - ms.Position < 8) return "Empty description";
                    // Skips the reserved field; the count that follows includes the terminating
                    // NUL, so a value of 1 or less means no text, and asciiLength - 1 drops the
                    // NUL.
                    ms.Seek(4, SeekOrigin.Current);
                    int asciiLength = ReadBigEndianInt32(br);
                    if (asciiLength <= 1) return "Empty description";
                    byte[] strBytes = br.ReadBytes((int)Math.Min(asciiLength - 1, ms.Length - ms.Position));
                    return Encoding.ASCII.GetString(strBytes);
                }

                return "Unsupported tag type";
            }
        }

        /// <summary>
        /// Both helpers read four bytes and reverse them on little-endian hosts, so the bytes 00 00
        /// 01 00 give 256; if fewer than four bytes remain, BitConverter throws.
        /// </summary>
        private static int ReadBigEndianInt32(BinaryReader br)
        {
            byte[] bytes = br.ReadBytes(4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToInt32(bytes, 0);
        }

        private static uint ReadBigEndianUInt32(BinaryReader br)
        {
            byte[] bytes = br.ReadBytes(4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
