/*
 * Tests how ProbeEnumerator turns bench device rows into probes, and how a probe's kind, service
 * and interface decide its DriverState, CanFlash and UsesSeggerDriver.
 */
using System;
using System.Linq;
using St32SwdFlasher.Engine;
using Xunit;

namespace St32SwdFlasher.Tests
{
    public class ProbeEnumeratorTests
    {
        [Fact]
        public void BenchDevicesBecomeProbesWithKindSerialAndDriverState()
        {
            // The rows include a duplicate ST-Link, a J-Link WinUSB interface row, an ST-Link with
            // no service and an error status, and two non-probe devices. Only four probes result:
            // the ST-Links first with the driverless one ahead, then the J-Link, then the
            // CMSIS-DAP. The interface row is not a probe itself, but it gives the J-Link a usable
            // interface, so that J-Link does not count as being on SEGGER's driver.
            using (new TestBench(
                @"USB\VID_C251&PID_F002\DAP0001 | DAPLink CMSIS-DAP | WinUSB | OK | 0",
                @"USB\VID_1366&PID_1015\000801234567 | J-Link OB | JLINK | OK | 0",
                @"USB\VID_1366&PID_1015&MI_03\7&3B2C&0&0003 | J-Link WinUSB interface | WinUSB | OK | 0",
                @"USB\VID_0483&PID_374B\0670FF505150 | STM32 STLink | WinUSB | OK | 0",
                @"USB\VID_0483&PID_374B\0670FF505150 | STM32 STLink | WinUSB | OK | 0",
                @"USB\VID_0483&PID_3748\5&2A&0&3 | STM32 STLink |  | Error | 28",
                @"USB\VID_046D&PID_C077\5&1F2E&0&1 | USB Input Device | HidUsb | OK | 0",
                @"HID\VID_0483&PID_374B\1 | HID device | HidUsb | OK | 0"))
            {
                var probes = ProbeEnumerator.Enumerate();

                Assert.Equal(
                    new[] { "STM32 STLink||Missing", "STM32 STLink|0670FF505150|Ready", "J-Link OB|000801234567|Ready", "DAPLink CMSIS-DAP|DAP0001|Ready" },
                    probes.Select(p => p.DisplayName + "|" + p.Serial + "|" + p.DriverState));
                Assert.Equal(new[] { ProbeKind.StLink, ProbeKind.StLink, ProbeKind.JLink, ProbeKind.CmsisDap }, probes.Select(p => p.Kind).ToArray());
                Assert.True(probes[2].HasUsableInterface);
                Assert.False(probes[2].UsesSeggerDriver);
            }
        }

        /// <summary>
        /// A J-Link on JLINK needs WinUSB unless it also has a WinUSB interface. An Unknown kind on
        /// WinUSB is Ready yet cannot flash, so a ready driver alone does not make CanFlash true.
        /// UsesSeggerDriver holds only for a J-Link on JLINK without a WinUSB interface.
        /// </summary>
        [Theory]
        [InlineData("StLink", "WinUSB", false, false, "Ready", true)]
        [InlineData("StLink", "", true, false, "Missing", false)]
        [InlineData("JLink", "JLINK", false, false, "NeedsWinUsb", false)]
        [InlineData("JLink", "JLINK", false, true, "Ready", true)]
        [InlineData("JLink", "WinUSB", false, false, "Ready", true)]
        [InlineData("Unknown", "WinUSB", false, false, "Ready", false)]
        public void DriverStateDecidesWhetherAProbeCanFlash(string kindName, string service, bool driverMissing, bool winUsbInterface, string state, bool canFlash)
        {
            // No J-Link software here: a J-Link on SEGGER's driver needs WinUSB.
            using (TestBench.JLinkInstalledAt(null))
            {
                var kind = (ProbeKind)Enum.Parse(typeof(ProbeKind), kindName);
                var probe = new ProbeInfo { Kind = kind, Service = service, DriverMissing = driverMissing, HasUsableInterface = winUsbInterface };

                Assert.Equal(state, probe.DriverState.ToString());
                Assert.Equal(canFlash, probe.CanFlash);
                Assert.Equal(kind == ProbeKind.JLink && service == "JLINK" && !winUsbInterface, probe.UsesSeggerDriver);
            }
        }
    }
}
