/*
 * Tests the J-Link path of the engine. It covers a probe on SEGGER's JLINK service flashed through
 * J-Link Commander, the refusal of an image no family device can hold, the choice of target device
 * by flash size, and the mapping of Commander output lines to user messages. Each test runs with
 * J-Link software registered in the jlink folder beside the test binaries.
 */
using System;
using System.IO;
using System.Linq;
using St32SwdFlasher.Engine;
using Xunit;

namespace St32SwdFlasher.Tests
{
    public class JLinkFlashTests : IDisposable
    {
        /// <summary>
        /// The bench row holds the PnP device id, name, service, status and error code, then the
        /// simulated target's flash base and size. The JLINK service is what makes UsesSeggerDriver
        /// true.
        /// </summary>
        private const string SeggerJLink = @"USB\VID_1366&PID_0105\000683123456 | J-Link | JLINK | OK | 0 | 0x08000000 | 0x20000";
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each
        /// registration lasts for exactly one test.
        /// </summary>
        private readonly IDisposable _registration =
            TestBench.JLinkInstalledAt(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jlink"));

        public void Dispose()
        {
            _registration.Dispose();
        }

        /// <summary>
        /// The 48 bytes arrive as two records at 0x08000100 and 0x08000110. Flash offset 0x100 must
        /// hold all of them, and the next byte, offset 0x130, must still read 0xFF, so nothing past
        /// the image is written. The log must name the Commander version and the probe's serial.
        /// </summary>
        [Fact]
        public void AJLinkOnSeggersDriverIsFlashedThroughTheCommander()
        {
            using (var bench = new TestBench(SeggerJLink))
            {
                byte[] data = TestBench.Pattern(48, 5);
                string hex = bench.WriteFile("fw.hex", new[]
                {
                    TestBench.HexRecord(4, 0, 0x08, 0x00),
                    TestBench.HexRecord(0, 0x0100, data.Take(16).ToArray()),
                    TestBench.HexRecord(0, 0x0110, data.Skip(16).ToArray()),
                    TestBench.HexRecord(1, 0)
                });
                ProbeInfo probe = ProbeEnumerator.Enumerate().Single();
                Assert.True(probe.UsesSeggerDriver);
                Assert.Equal(ProbeDriverState.Ready, probe.DriverState);

                EngineRun run = EngineRun.Flash(EngineRun.Request(probe, FirmwareImage.Load(hex, 0), "STM32F1"), 1);

                Assert.True(run.Done, string.Join(" / ", run.Errors));
                Assert.Contains("J-Link Commander " + JLinkLocator.GetVersion() + " / J-Link (000683123456)", run.Logs);
                byte[] flash = bench.Flash("000683123456");
                Assert.Equal(data, flash.Skip(0x100).Take(48));
                Assert.Equal(0xFF, flash[0x100 + 48]);
            }
        }

        /// <summary>
        /// A 1536 KiB image at 0x08000000 must yield exactly one error, naming the address as eight
        /// hex digits, the family and the Commander version.
        /// </summary>
        [Fact]
        public void FirmwareLargerThanAnyDeviceOfTheFamilyIsRefused()
        {
            using (var bench = new TestBench(SeggerJLink))
            {
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", new byte[1536 * 1024]), 0x08000000);

                EngineRun run = EngineRun.Flash(EngineRun.Request(ProbeEnumerator.Enumerate().Single(), image, "STM32F1"), 1);

                Assert.Equal(new[] { string.Format(SwdTexts.T("MsgJLinkNoFittingDevice"), "08000000", "STM32F1", JLinkLocator.GetVersion()) }, run.Errors);
            }
        }

        [Fact]
        public void TheSmallestDeviceWhoseFlashHoldsTheImageIsChosen()
        {
            // The list is not sorted by size. The 0x10001-byte image is one byte too big for the
            // C8's 0x10000, so the CB with 0x20000 is chosen over the larger RE. An image at
            // 0x1FFFF800 lies outside every device's flash, so no device is chosen and the result
            // is null.
            var family = new[]
            {
                new JLinkSession.JLinkDevice { Name = "STM32F103RE", FlashBase = 0x08000000, FlashSize = 0x80000 },
                new JLinkSession.JLinkDevice { Name = "STM32F103C8", FlashBase = 0x08000000, FlashSize = 0x10000 },
                new JLinkSession.JLinkDevice { Name = "STM32F103CB", FlashBase = 0x08000000, FlashSize = 0x20000 }
            };
            using (var bench = new TestBench())
            {
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", new byte[0x10001]), 0x08000000);
                FirmwareImage elsewhere = FirmwareImage.Load(bench.WriteFile("ob.bin", new byte[16]), 0x1FFFF800);

                Assert.Equal("STM32F103CB", JLinkSession.ChooseDevice(family, image).Name);
                Assert.Null(JLinkSession.ChooseDevice(family, elsewhere));
                Assert.Equal("STM32L4", TargetCatalog.Find("STM32L4+").JLinkPrefix);
            }
        }

        [Theory]
        [InlineData("Connecting to J-Link via USB...FAILED: Cannot connect to J-Link.", "MsgJLinkProbeCommFailed")]
        [InlineData("Cannot connect to target.", "MsgJLinkTargetConnectFailed")]
        [InlineData("ERROR: Connected target does not match the selected device STM32F103C8.", "MsgJLinkDeviceMismatch")]
        [InlineData("ERROR: Data at 0x0800FF00 does not fit into the flash of the selected device (STM32F103C8).", "MsgJLinkFirmwareNotFit")]
        [InlineData("ERROR: No flash bank found for address 0x20000000.", "MsgJLinkFlashRangeUnsupported")]
        [InlineData("ERROR: Verify failed @ address 0x08000004: read 0xFF, expected 0x00.", "MsgJLinkFlashFailed")]
        [InlineData("Verify successful.", null)]
        public void CommanderFailuresMapToTheirMessages(string line, string key)
        {
            // For the fit error the first format argument is the address as eight hex digits, for
            // the flash error it is the whole Commander line, and for the rest it is the device
            // name. The second argument is always the device name. A success line must map to
            // null.
            string expected = key == null ? null : string.Format(SwdTexts.T(key),
                key == "MsgJLinkFirmwareNotFit" ? "0800FF00" : key == "MsgJLinkFlashFailed" ? "Verify failed @ address 0x08000004: read 0xFF, expected 0x00." : "STM32F103C8",
                "STM32F103C8");

            Assert.Equal(expected, JLinkSession.DescribeFailure(new[] { "J-Link>connect", line }, "STM32F103C8", 0x08000000));
        }
    }
}
