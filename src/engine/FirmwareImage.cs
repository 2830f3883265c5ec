/*
 * Loads a firmware file into address-tagged segments for flashing. Load picks the format by
 * extension. A .hex or .ihex file goes through ParseHex, which decodes and checks each record,
 * tracks the extended address and passes the data records to Merge. Merge sorts them and joins
 * them into non-overlapping segments. Any other file becomes one segment at the caller's base
 * address. Every rejection is a FirmwareFormatException carrying a FirmwareError code and a short
 * detail, such as the offending line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace St32SwdFlasher.Engine
{
    /// <summary>A contiguous run of firmware bytes at a target address.</summary>
    internal sealed class FirmwareSegment
    {
        public FirmwareSegment(uint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public uint Address { get; private set; }
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Carries a FirmwareError code beside the message, so callers can tell failure kinds apart
    /// without parsing text.
    /// </summary>
    internal sealed class FirmwareFormatException : Exception
    {
        public FirmwareFormatException(FirmwareError error, string message) : base(message)
        {
            Error = error;
        }

        public FirmwareError Error { get; private set; }
    }

    /// <summary>
    /// A firmware file loaded for flashing: Intel HEX (.hex / .ihex) with its own addresses, or a raw
    /// binary placed at the given base address. Segments are sorted by address and never overlap.
    /// </summary>
    internal sealed class FirmwareImage
    {
        /// <summary>The largest flash of any STM32 (4 MiB).</summary>
        private const long MaxImageBytes = 4L * 1024 * 1024;
        /// <summary>
        /// Two to the power of 32, one past the last 32-bit address; data must end at or below it.
        /// </summary>
        private const long AddressSpace = 0x100000000L;

        private FirmwareImage(bool isHex, List<FirmwareSegment> segments, uint baseAddress)
        {
            IsHex = isHex;
            Segments = segments;
            // HEX segments come sorted from Merge, so the first holds the lowest address; a binary
            // image keeps the caller's base.
            BaseAddress = segments.Count > 0 && isHex ? segments[0].Address : baseAddress;
            TotalBytes = segments.Sum(s => (long)s.Data.Length);
        }

        public bool IsHex { get; private set; }
        public uint BaseAddress { get; private set; }
        public long TotalBytes { get; private set; }
        public List<FirmwareSegment> Segments { get; private set; }

        public static FirmwareImage Load(string path, uint baseAddress)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new FirmwareFormatException(FirmwareError.NoFile, "no file");
            }
            if (!File.Exists(path))
            {
                throw new FirmwareFormatException(FirmwareError.FileNotFound, path);
            }

            // Any extension other than .hex or .ihex, including none, is read as raw binary.
            string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            if (ext == ".hex" || ext == ".ihex")
            {
                return new FirmwareImage(true, ParseHex(File.ReadAllLines(path)), baseAddress);
            }

            byte[] data = File.ReadAllBytes(path);
            if (data.Length == 0)
            {
                throw new FirmwareFormatException(FirmwareError.EmptyFile, "empty file");
            }
            if (data.Length > MaxImageBytes)
            {
                throw new FirmwareFormatException(FirmwareError.TooLarge, data.Length + " bytes");
            }
            // uint plus int is computed as long, so this cannot wrap: base 0xFFFFFF00 with 0x200
            // bytes gives 0x100000100, which is rejected.
            if (baseAddress + data.Length > AddressSpace)
            {
                throw new FirmwareFormatException(FirmwareError.InvalidAddress, "0x" + baseAddress.ToString("X8", CultureInfo.InvariantCulture));
            }
            return new FirmwareImage(false, new List<FirmwareSegment> { new FirmwareSegment(baseAddress, data) }, baseAddress);
        }

        private static List<FirmwareSegment> ParseHex(string[] lines)
        {
            var records = new List<KeyValuePair<long, byte[]>>();
            // Extended base set by type 02 and 04 records; it is added to the offset of every
            // later data record until replaced.
            long upper = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string where = "line " + (i + 1).ToString(CultureInfo.InvariantCulture);
                if (line[0] != ':')
                {
                    throw new FirmwareFormatException(FirmwareError.UnsupportedFormat, where);
                }

                byte[] rec = ParseRecordBytes(line, where);
                // A record is count, two offset bytes, type, count data bytes and a checksum,
                // hence count + 5 bytes.
                int count = rec[0];
                if (rec.Length != count + 5)
                {
                    throw new FirmwareFormatException(FirmwareError.InvalidRecord, where);
                }
                // The byte sum wraps modulo 256; with a correct checksum the whole record sums to
                // zero.
                byte sum = 0;
                foreach (byte b in rec)
                {
                    sum += b;
                }
                if (sum != 0)
                {
                    throw new FirmwareFormatException(FirmwareError.InvalidChecksum, where);
                }

                int offset = (rec[1] << 8) | rec[2];
                switch (rec[3])
                {
                    case 0x00:
                        // Example: upper 0x08000000 and offset 0x1234 give 0x08001234.
                        long address = upper + offset;
                        if (address + count > AddressSpace)
                        {
                            throw new FirmwareFormatException(FirmwareError.InvalidAddress, where);
                        }
                        // Empty data records are dropped, so Merge never receives a zero-length
                        // array.
                        if (count > 0)
                        {
                            var data = new byte[count];
                            Array.Copy(rec, 4, data, 0, count);
                            records.Add(new KeyValuePair<long, byte[]>(address, data));
                        }
                        break;
                    case 0x01:
                        // The end-of-file record stops parsing; any lines after it are never read.
                        return Merge(records);
                    case 0x02:
                        RequireLength(count, 2, where);
                        // Type 02 gives a segment base in 16-byte units: 0x1000 becomes 0x10000.
                        upper = ((rec[4] << 8) | rec[5]) << 4;
                        break;
                    case 0x04:
                        RequireLength(count, 2, where);
                        // Type 04 gives the upper 16 address bits: 0x0800 becomes 0x08000000. The
                        // cast to long comes before the shift, so values from 0x8000 up do not
                        // overflow int.
                        upper = (long)((rec[4] << 8) | rec[5]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        // Start address records carry no data.
                        break;
                    default:
                        throw new FirmwareFormatException(FirmwareError.InvalidRecord, where);
                }
            }
            // A file without an end-of-file record still yields whatever data it held.
            return Merge(records);
        }

        private static byte[] ParseRecordBytes(string line, string where)
        {
            // Eleven characters is the colon plus five bytes as hex pairs; an odd digit count
            // cannot split into bytes.
            if (line.Length < 11 || (line.Length - 1) % 2 != 0)
            {
                throw new FirmwareFormatException(FirmwareError.InvalidRecord, where);
            }
            var bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte is a two-digit hex pair after the colon; AllowHexSpecifier rejects
                // signs and spaces.
                if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    throw new FirmwareFormatException(FirmwareError.InvalidRecord, where);
                }
            }
            return bytes;
        }

        private static void RequireLength(int count, int expected, string where)
        {
            if (count != expected)
            {
                throw new FirmwareFormatException(FirmwareError.InvalidRecord, where);
            }
        }

        /// <summary>Sorts the data records and joins the contiguous ones; a byte written twice is an error.</summary>
        private static List<FirmwareSegment> Merge(List<KeyValuePair<long, byte[]>> records)
        {
            if (records.Count == 0)
            {
                throw new FirmwareFormatException(FirmwareError.EmptyFile, "no data records");
            }
            var sorted = records.OrderBy(r => r.Key).ToList();
            // The size cap counts data bytes only, not the gaps between segments.
            long total = sorted.Sum(r => (long)r.Value.Length);
            if (total > MaxImageBytes)
            {
                throw new FirmwareFormatException(FirmwareError.TooLarge, total + " bytes");
            }

            var segments = new List<FirmwareSegment>();
            long start = sorted[0].Key;
            var current = new List<byte>(sorted[0].Value);
            for (int i = 1; i < sorted.Count; i++)
            {
                // end is one past the segment being built. A lower next address means overlap, a
                // higher one starts a new segment, and an equal one extends it. Example: 16 bytes
                // at 0x100 and 16 at 0x110 join into one 32-byte segment, while a record at 0x108
                // throws.
                long end = start + current.Count;
                long next = sorted[i].Key;
                if (next < end)
                {
                    throw new FirmwareFormatException(FirmwareError.OverlappingData, "0x" + next.ToString("X8", CultureInfo.InvariantCulture));
                }
                if (next > end)
                {
                    // The cast is lossless because ParseHex rejected any data ending past the
                    // 32-bit range.
                    segments.Add(new FirmwareSegment((uint)start, current.ToArray()));
                    start = next;
                    current = new List<byte>();
                }
                current.AddRange(sorted[i].Value);
            }
            segments.Add(new FirmwareSegment((uint)start, current.ToArray()));
            return segments;
        }
    }
}
