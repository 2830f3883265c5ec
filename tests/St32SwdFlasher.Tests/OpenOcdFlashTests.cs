/*
 * Tests the OpenOCD path for ST-Link and CMSIS-DAP probes on WinUSB. It covers flashing several
 * boards at once from one image, full versus partial erase, chunked writes, a segment split across
 * two flash banks, refusal of an image past the flash, a user stop, and which target families each
 * engine's scripts offer. Stage text is compared in English, so the tests that check it set the UI
 * language first.
 */
using System.Collections.Generic;
using System.Linq;
using St32SwdFlasher.Engine;
using Xunit;

namespace St32SwdFlasher.Tests
{
    public class OpenOcdFlashTests
    {
        /// <summary>
        /// Both rows give the simulated target 0x10000 bytes of flash at 0x08000000, which the log
        /// reports as bank #0 of size 0x00010000.
        /// </summary>
        private const string StLink = @"USB\VID_0483&PID_374B\0670FF505150 | STM32 STLink | WinUSB | OK | 0 | 0x08000000 | 0x10000";
        private const string CmsisDap = @"USB\VID_C251&PID_F002\DAP0001 | DAPLink CMSIS-DAP | WinUSB | OK | 0 | 0x08000000 | 0x10000";

        /// <summary>
        /// Two probes flash the same HEX image on their own threads, and both threads are joined
        /// before any assertion. runs is locked because List is not safe for concurrent Add. The
        /// image holds 32 bytes at 0x08000000 and 16 bytes at 0x08002000, so each board must show
        /// both blocks and keep 0xFF in the 0x2000 - 32 bytes between them.
        /// </summary>
        [Fact]
        public void StartFlashesAHexIntoEverySelectedBoardAtOnce()
        {
            UiTexts.SetLanguage(UiLanguage.EnUs);
            using (var bench = new TestBench(StLink, CmsisDap))
            {
                byte[] low = TestBench.Pattern(32, 1);
                byte[] high = TestBench.Pattern(16, 2);
                string hex = bench.WriteFile("fw.hex", new[]
                {
                    TestBench.HexRecord(4, 0, 0x08, 0x00),
                    TestBench.HexRecord(0, 0x0000, low.Take(16).ToArray()),
                    TestBench.HexRecord(0, 0x0010, low.Skip(16).ToArray()),
                    TestBench.HexRecord(0, 0x2000, high),
                    TestBench.HexRecord(1, 0)
                });
                FirmwareImage image = FirmwareImage.Load(hex, 0);
                List<ProbeInfo> probes = ProbeEnumerator.Enumerate();

                var runs = new List<EngineRun>();
                var threads = probes.Select(p => new System.Threading.Thread(() =>
                {
                    EngineRun run = EngineRun.Flash(EngineRun.Request(p, image, "STM32F1"), 1);
                    lock (runs) runs.Add(run);
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());

                Assert.All(runs, r => Assert.True(r.Done, string.Join(" / ", r.Errors)));
                Assert.All(runs, r => Assert.Equal(new[] { "Connecting", "Erasing" }, r.Stages.Take(2)));
                Assert.All(runs, r => Assert.Contains(r.Logs, l => l.StartsWith("Flash bank #0: 0x08000000 size 0x00010000")));
                foreach (string serial in new[] { "0670FF505150", "DAP0001" })
                {
                    byte[] flash = bench.Flash(serial);
                    Assert.Equal(low, flash.Take(32));
                    Assert.Equal(high, flash.Skip(0x2000).Take(16));
                    Assert.All(flash.Skip(32).Take(0x2000 - 32), b => Assert.Equal(0xFF, b));
                }
            }
        }

        /// <summary>
        /// Flash is first filled with 0x00, and a 100-byte image goes to 0x08008000, which is
        /// offset 0x8000. A partial erase leaves the first and last bytes of the 64 KiB bank at
        /// 0x00. A full erase clears the whole bank, so those bytes read 0xFF.
        /// </summary>
        [Theory]
        [InlineData(false, 0x00)]
        [InlineData(true, 0xFF)]
        public void FullEraseClearsTheWholeBankAndPartialEraseOnlyTheImage(bool fullErase, byte expectedOutside)
        {
            using (var bench = new TestBench(StLink))
            {
                bench.SetFlash("0670FF505150", 0x10000, 0x00);
                byte[] data = TestBench.Pattern(100, 3);
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", data), 0x08008000);

                EngineRun run = EngineRun.Flash(EngineRun.Request(ProbeEnumerator.Enumerate()[0], image, "STM32F1", fullErase), 1);

                Assert.True(run.Done, string.Join(" / ", run.Errors));
                byte[] flash = bench.Flash("0670FF505150");
                Assert.Equal(data, flash.Skip(0x8000).Take(100));
                Assert.Equal(expectedOutside, flash[0]);
                Assert.Equal(expectedOutside, flash[0xFFFF]);
            }
        }

        /// <summary>
        /// A 40 KiB segment is reported as three write stages and then three verify stages, with
        /// every write before any verify. Only these per-chunk stages contain a '/'.
        /// </summary>
        [Fact]
        public void ASegmentLargerThanAChunkIsWrittenInChunks()
        {
            UiTexts.SetLanguage(UiLanguage.EnUs);
            using (var bench = new TestBench(StLink))
            {
                byte[] data = TestBench.Pattern(40 * 1024, 4);
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", data), 0x08000000);

                EngineRun run = EngineRun.Flash(EngineRun.Request(ProbeEnumerator.Enumerate()[0], image, "STM32F1"), 1);

                Assert.True(run.Done, string.Join(" / ", run.Errors));
                Assert.Equal(new[] { "Writing 1/3", "Writing 2/3", "Writing 3/3", "Verifying 1/3", "Verifying 2/3", "Verifying 3/3" },
                    run.Stages.Where(s => s.Contains("/")));
                Assert.Equal(data, bench.Flash("0670FF505150").Take(data.Length));
            }
        }

        [Fact]
        public void ASegmentAcrossTwoAdjacentBanksIsSplitAtTheBoundary()
        {
            UiTexts.SetLanguage(UiLanguage.EnUs);
            using (var bench = new TestBench(StLink))
            {
                byte[] data = TestBench.Pattern(0x200, 5);
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", data), 0x08007F00);
                // Probe must run before the banks are edited, since it is what fills Banks. The
                // edit then splits the single 0x10000 bank into two 0x8000 halves that meet at
                // 0x08008000.
                var session = new OpenOcdSession(EngineRun.Request(ProbeEnumerator.Enumerate()[0], image, "STM32F1"));
                session.Probe(System.Threading.CancellationToken.None, true);
                // As a dual-bank part reports its flash: two adjacent halves.
                session.Banks[0].Size = 0x8000;
                session.Banks.Add(new FlashBank { Index = 1, BaseAddress = 0x08008000, Size = 0x8000 });
                var stages = new List<string>();

                // The 0x200 bytes from 0x08007F00 end at 0x08008100, so 0x100 bytes go to each
                // bank and writing is reported in two parts.
                session.Flash(image, (percent, stage) => stages.Add(stage), null, System.Threading.CancellationToken.None);

                Assert.Contains("Writing 2/2", stages);
                Assert.Equal(data, bench.Flash("0670FF505150").Skip(0x7F00).Take(0x200));
            }
        }

        /// <summary>
        /// The bank ends at 0x08000000 + 0x10000 = 0x08010000, so an image starting there lies
        /// wholly past it. The run must get exactly one error and end Stopped.
        /// </summary>
        [Fact]
        public void FirmwareOutsideTheFlashIsRefused()
        {
            using (var bench = new TestBench(StLink))
            {
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", new byte[64]), 0x08010000);

                EngineRun run = EngineRun.Flash(EngineRun.Request(ProbeEnumerator.Enumerate()[0], image, "STM32F1"), 1);

                Assert.Equal(new[] { string.Format(SwdTexts.T("MsgAddressOutsideFlash"), "08010000") }, run.Errors);
                Assert.Equal(ProbeRunStatus.Stopped, run.Status);
            }
        }

        /// <summary>
        /// The hook given to Flash both cancels the token and clears IsRunDownload. The run must
        /// still report exactly one stop message, end Stopped and not be Done.
        /// </summary>
        [Fact]
        public void StopEndsTheRunAsStoppedOnce()
        {
            using (var bench = new TestBench(StLink))
            {
                FirmwareImage image = FirmwareImage.Load(bench.WriteFile("fw.bin", new byte[1024]), 0x08000000);

                EngineRun run = EngineRun.Flash(EngineRun.Request(ProbeEnumerator.Enumerate()[0], image, "STM32F1"), 1, (engine, cts) =>
                {
                    cts.Cancel();
                    engine.IsRunDownload = false;
                });

                Assert.Equal(new[] { SwdTexts.T("IspStopOperation") }, run.Errors);
                Assert.Equal(ProbeRunStatus.Stopped, run.Status);
                Assert.False(run.Done);
            }
        }

        /// <summary>
        /// STM32C0 must be offered only by the ST-Link scripts, and STM32L0 by the upstream ones.
        /// Any must list every family, and UpstreamOnly exactly the families with SupportsUpstream.
        /// </summary>
        [Fact]
        public void TargetListFollowsTheScriptsOfEachEngine()
        {
            var stOnly = TargetCatalog.Available(TargetFamilyFilter.StLinkOnly).Select(f => f.Id).ToList();
            var upstreamOnly = TargetCatalog.Available(TargetFamilyFilter.UpstreamOnly).Select(f => f.Id).ToList();
            var any = TargetCatalog.Available(TargetFamilyFilter.Any).Select(f => f.Id).ToList();

            Assert.Contains("STM32C0", stOnly);
            Assert.DoesNotContain("STM32C0", upstreamOnly);
            Assert.Contains("STM32L0", upstreamOnly);
            Assert.Equal(TargetCatalog.All.Count, any.Count);
            Assert.Equal(TargetCatalog.All.Count(f => f.SupportsUpstream), upstreamOnly.Count);
        }
    }
}
