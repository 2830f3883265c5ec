/*
 * Tests FirmwareImage.Load on files written by TestBench. Intel HEX records become sorted segments
 * at absolute addresses. Any other file loads as one raw segment at the address the caller gives.
 * Each malformed input throws FirmwareFormatException carrying its own Error value.
 */
using System.IO;
using System.Linq;
using St32SwdFlasher.Engine;
using Xunit;

namespace St32SwdFlasher.Tests
{
    public class FirmwareImageTests
    {
        /// <summary>
        /// Record types follow Intel HEX: type 4 sets the upper 16 address bits to 0x0800, type 2
        /// sets a segment base of 0x1000 * 16 = 0x10000, type 5 carries only a start address, and
        /// type 1 ends the file. The data records at 0x0000 and 0x0002 touch, so they merge into
        /// one 4-byte segment at 0x08000000. The record after end-of-file is dropped, which gives 4
        /// + 2 + 1 = 7 bytes in three segments.
        /// </summary>
        [Fact]
        public void HexRecordsAreMergedIntoSortedSegmentsAtTheirAddresses()
        {
            using (var bench = new TestBench())
            {
                string path = bench.WriteFile("fw.hex", new[]
                {
                    TestBench.HexRecord(4, 0, 0x08, 0x00),
                    TestBench.HexRecord(0, 0x1000, 5, 6),
                    TestBench.HexRecord(0, 0x0000, 1, 2),
                    TestBench.HexRecord(0, 0x0002, 3, 4),
                    TestBench.HexRecord(5, 0, 0x08, 0x00, 0x01, 0x01),
                    TestBench.HexRecord(2, 0, 0x10, 0x00),
                    TestBench.HexRecord(0, 0x0010, 7),
                    TestBench.HexRecord(1, 0),
                    TestBench.HexRecord(0, 0x0020, 9)
                });

                // The 0x1234 address has no effect on a HEX file: BaseAddress is the lowest
                // segment address, 0x00010010.
                FirmwareImage image = FirmwareImage.Load(path, 0x1234);

                Assert.True(image.IsHex);
                Assert.Equal(0x00010010u, image.BaseAddress);
                Assert.Equal(7, image.TotalBytes);
                Assert.Equal(new[] { 0x00010010u, 0x08000000u, 0x08001000u }, image.Segments.Select(s => s.Address));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Segments[1].Data);
            }
        }

        [Fact]
        public void OtherFilesAreRawBinaryAtTheGivenAddress()
        {
            using (var bench = new TestBench())
            {
                // The content begins with the ASCII colon that opens HEX records, yet the .bin
                // file still loads as raw data at the given address.
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", new byte[] { 0x3A, 0x31 }), 0x08004000);

                Assert.False(image.IsHex);
                Assert.Equal(0x08004000u, image.BaseAddress);
                Assert.Equal(new byte[] { 0x3A, 0x31 }, image.Segments.Single().Data);
            }
        }

        /// <summary>
        /// Every file is loaded at 0xFFFFFFF8, so 16 raw bytes would end at 0x100000008, past 32
        /// bits. huge.bin would overflow as well, so its expected TooLarge shows the size limit is
        /// reported first. past-4gib.hex puts 3 bytes at 0xFFFFFFFE, and twice.hex writes address
        /// 0x11 twice.
        /// </summary>
        [Theory]
        [InlineData("", "NoFile")]
        [InlineData("missing.hex", "FileNotFound")]
        [InlineData("empty.bin", "EmptyFile")]
        [InlineData("eof-only.hex", "EmptyFile")]
        [InlineData("text.hex", "UnsupportedFormat")]
        [InlineData("bad-digits.hex", "InvalidRecord")]
        [InlineData("bad-type.hex", "InvalidRecord")]
        [InlineData("bad-sum.hex", "InvalidChecksum")]
        [InlineData("past-4gib.hex", "InvalidAddress")]
        [InlineData("past-4gib.bin", "InvalidAddress")]
        [InlineData("twice.hex", "OverlappingData")]
        [InlineData("huge.bin", "TooLarge")]
        public void EachBrokenFileGivesItsError(string name, string expected)
        {
            using (var bench = new TestBench())
            {
                string good = TestBench.HexRecord(0, 0x10, 1, 2, 3);
                bench.WriteFile("empty.bin", new byte[0]);
                bench.WriteFile("eof-only.hex", new[] { TestBench.HexRecord(1, 0) });
                bench.WriteFile("text.hex", new[] { "hello world" });
                bench.WriteFile("bad-digits.hex", new[] { good.Replace('1', 'G') });
                bench.WriteFile("bad-type.hex", new[] { TestBench.HexRecord(7, 0, 1) });
                bench.WriteFile("bad-sum.hex", new[] { good.Substring(0, good.Length - 2) + "00" });
                bench.WriteFile("past-4gib.hex", new[] { TestBench.HexRecord(4, 0, 0xFF, 0xFF), TestBench.HexRecord(0, 0xFFFE, 1, 2, 3) });
                bench.WriteFile("past-4gib.bin", new byte[16]);
                bench.WriteFile("twice.hex", new[] { TestBench.HexRecord(0, 0x10, 1, 2), TestBench.HexRecord(0, 0x11, 3) });
                bench.WriteFile("huge.bin", new byte[4 * 1024 * 1024 + 1]);
                // An empty name is passed unchanged, so Load gets an empty path and reports
                // NoFile. missing.hex is never written, so it gives FileNotFound.
                string path = name.Length == 0 ? name : Path.Combine(bench.Directory, name);

                var ex = Assert.Throws<FirmwareFormatException>(() => FirmwareImage.Load(path, 0xFFFFFFF8));

                Assert.Equal(expected, ex.Error.ToString());
            }
        }
    }
}
