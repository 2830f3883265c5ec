// Stand-in for SEGGER's J-Link Commander (JLink.exe) with the J-Link probe and the board behind it.
// It reads the bench file named by SWD_BENCH: the J-Link is picked by -USB <serial> (else the first J-Link
// on SEGGER's driver), and its board's flash is the bench's flash/<serial>.bin, which behaves like NOR flash.
// It runs the command file given by -CommandFile and prints what the Commander prints for each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using St32SwdFlasher.Bench;

namespace JLinkStandIn
{
    internal static class Program
    {
        /// <summary>
        /// The banner always shows this fixed version, whereas the real Commander reports the
        /// version of the installed software.
        /// </summary>
        private const string Version = "V7.94e";
        private const int SectorSize = 0x800;

        // Family, core, flash base, then device suffix and flash size in KiB pairs.
        private static readonly object[][] Families =
        {
            new object[] { "STM32C0", "Cortex-M0+", 0x08000000u, "11F6", 32, "31C6", 32, "71RB", 128 },
            new object[] { "STM32F0", "Cortex-M0", 0x08000000u, "30F4", 16, "51R8", 64, "72RB", 128, "91RC", 256 },
            new object[] { "STM32F1", "Cortex-M3", 0x08000000u, "03C6", 32, "03C8", 64, "03CB", 128, "03RE", 512, "03ZG", 1024 },
            new object[] { "STM32F2", "Cortex-M3", 0x08000000u, "05RB", 128, "07ZG", 1024 },
            new object[] { "STM32F3", "Cortex-M4", 0x08000000u, "03K8", 64, "03RE", 512 },
            new object[] { "STM32F4", "Cortex-M4", 0x08000000u, "01RE", 512, "07VG", 1024, "29ZI", 2048 },
            new object[] { "STM32F7", "Cortex-M7", 0x08000000u, "46ZG", 1024, "67ZI", 2048 },
            new object[] { "STM32G0", "Cortex-M0+", 0x08000000u, "30F6", 32, "71RB", 128, "B1RE", 512 },
            new object[] { "STM32G4", "Cortex-M4", 0x08000000u, "31KB", 128, "74RE", 512 },
            new object[] { "STM32H5", "Cortex-M33", 0x08000000u, "03RB", 128, "63ZI", 2048 },
            new object[] { "STM32H7", "Cortex-M7", 0x08000000u, "50VB", 128, "43ZI", 2048 },
            new object[] { "STM32L0", "Cortex-M0+", 0x08000000u, "11K4", 16, "53R8", 64, "73RZ", 192 },
            new object[] { "STM32L1", "Cortex-M3", 0x08000000u, "52RB", 128, "52RE", 512 },
            new object[] { "STM32L4", "Cortex-M4", 0x08000000u, "32KC", 256, "76RG", 1024, "R5ZI", 2048 },
            new object[] { "STM32L5", "Cortex-M33", 0x08000000u, "52ZE", 512 },
            new object[] { "STM32U0", "Cortex-M0+", 0x08000000u, "31R8", 64, "83RC", 256 },
            new object[] { "STM32U3", "Cortex-M33", 0x08000000u, "85RG", 1024 },
            new object[] { "STM32U5", "Cortex-M33", 0x08000000u, "75ZI", 2048, "A5ZJ", 4096 },
            new object[] { "STM32WB0", "Cortex-M0+", 0x10040000u, "5KZ", 192, "7CC", 256 },
            new object[] { "STM32WBA", "Cortex-M33", 0x08000000u, "52CG", 1024, "55CG", 1024 },
            new object[] { "STM32WB", "Cortex-M4", 0x08000000u, "55RG", 1024 },
            new object[] { "STM32WL3", "Cortex-M0+", 0x10040000u, "3CC", 256 },
            new object[] { "STM32WL", "Cortex-M4", 0x08000000u, "E5JC", 256, "55JC", 256 }
        };

        private sealed class Device
        {
            public string Name;
            public string Core;
            public uint FlashBase;
            public uint FlashSize;
        }

        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static BenchDevice _probe;
        private static bool _connected;
        private static bool _failed;

        private static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Options[args[i].TrimStart('-')] = args[i + 1];
            }
            Console.WriteLine("SEGGER J-Link Commander " + Version + " (stand-in)");
            Console.WriteLine("DLL version " + Version);

            string commandFile = Option("CommandFile");
            // Without a command file, this stub prints an error and returns 1, whereas the real
            // Commander then waits for commands typed at its prompt.
            if (commandFile == null || !File.Exists(commandFile))
            {
                Console.WriteLine("ERROR: Command file not found: " + commandFile);
                return 1;
            }
            bool exitOnError = Option("ExitOnError") == "1";
            foreach (string raw in File.ReadAllLines(commandFile))
            {
                string command = raw.Trim();
                if (command.Length == 0 || command.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }
                Console.WriteLine("J-Link>" + command);
                if (!Execute(command))
                {
                    break;
                }
                if (_failed && exitOnError)
                {
                    return 1;
                }
            }
            return _failed ? 1 : 0;
        }

        private static string Option(string name)
        {
            string value;
            return Options.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Runs one command; false ends the script.</summary>
        private static bool Execute(string command)
        {
            string verb = command.Split(' ')[0].ToLowerInvariant();
            string rest = command.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "exit":
                case "q":
                case "qc":
                    return false;
                case "expdevlist":
                    ExportDeviceList(rest);
                    break;
                case "r0":
                case "r1":
                    if (ConnectProbe())
                    {
                        Console.WriteLine("RESET pin " + (verb == "r0" ? "low" : "high"));
                    }
                    break;
                case "connect":
                    ConnectTarget();
                    break;
                case "h":
                    if (RequireTarget())
                    {
                        Console.WriteLine("CPU halted");
                    }
                    break;
                case "r":
                    if (RequireTarget())
                    {
                        Console.WriteLine("Reset delay: 0 ms");
                        Console.WriteLine("Reset type NORMAL: Resets core & peripherals via SYSRESETREQ & VECTRESET bit.");
                    }
                    break;
                case "g":
                    RequireTarget();
                    break;
                case "erase":
                    Erase(rest);
                    break;
                case "loadbin":
                    LoadOrVerify(rest, false);
                    break;
                case "verifybin":
                    LoadOrVerify(rest, true);
                    break;
                default:
                    Fail("Unknown command: " + verb);
                    break;
            }
            return true;
        }

        private static List<Device> AllDevices()
        {
            var devices = new List<Device>();
            foreach (object[] family in Families)
            {
                for (int i = 3; i + 1 < family.Length; i += 2)
                {
                    devices.Add(new Device
                    {
                        Name = (string)family[0] + (string)family[i],
                        Core = (string)family[1],
                        FlashBase = (uint)family[2],
                        FlashSize = (uint)(int)family[i + 1] * 1024u
                    });
                }
            }
            return devices;
        }

        private static void ExportDeviceList(string path)
        {
            // The exported list holds only the ST parts from the table above, whereas the real
            // Commander's list covers devices from many vendors.
            var lines = new List<string> { "\"Manufacturer\", \"Device\", \"Core\", \"NumFlashBanks\", \"FlashBank0Addr\", \"FlashBank0Size\"" };
            foreach (Device d in AllDevices())
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "\"ST\", \"{0}\", \"{1}\", \"1\", \"0x{2:X8}\", \"0x{3:X8}\"", d.Name, d.Core, d.FlashBase, d.FlashSize));
            }
            try
            {
                File.WriteAllLines(path, lines);
                Console.WriteLine("Device list exported to " + path + " (" + (lines.Count - 1) + " devices)");
            }
            catch (Exception ex)
            {
                Fail("Could not write device list: " + ex.Message);
            }
        }

        private static bool ConnectProbe()
        {
            if (_probe != null)
            {
                return true;
            }
            string serial = Option("USB");
            foreach (BenchDevice device in BenchFile.Load())
            {
                // SEGGER's software only sees a J-Link that keeps SEGGER's driver.
                bool seggerDriver = !device.DriverMissing && !BenchDevice.IsWinUsbService(device.Service);
                if (device.Vid == 0x1366 && !device.IsInterface && seggerDriver &&
                    (serial == null || string.Equals(device.Serial, serial, StringComparison.OrdinalIgnoreCase)))
                {
                    _probe = device;
                    break;
                }
            }
            if (_probe == null)
            {
                Console.WriteLine("Connecting to J-Link via USB...FAILED: Cannot connect to J-Link.");
                _failed = true;
                return false;
            }
            Console.WriteLine("Connecting to J-Link via USB...O.K.");
            // Firmware, hardware version and VTref are fixed text here, with VTref only 3.300V or
            // 0.000V depending on whether the bench device has a board. A real J-Link reports its
            // own firmware and the voltage it measures on the target.
            Console.WriteLine("Firmware: J-Link V11 compiled (stand-in)");
            Console.WriteLine("Hardware version: V11.00");
            Console.WriteLine("S/N: " + (_probe.Serial ?? "0"));
            Console.WriteLine("VTref=" + (_probe.HasBoard ? "3.300V" : "0.000V"));
            return true;
        }

        private static Device SelectedDevice()
        {
            string name = Option("Device");
            return AllDevices().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ConnectTarget()
        {
            if (!ConnectProbe())
            {
                return;
            }
            Device device = SelectedDevice();
            if (device == null)
            {
                Fail("Unknown device \"" + Option("Device") + "\".");
                return;
            }
            Console.WriteLine("Device \"" + device.Name + "\" selected.");
            Console.WriteLine("Connecting to target via " + (Option("If") ?? "SWD"));
            if (!_probe.HasBoard)
            {
                Console.WriteLine("Cannot connect to target.");
                _failed = true;
                return;
            }
            // This ID is printed the same for every target, whereas the real Commander prints the
            // ID it reads from the target's debug port.
            Console.WriteLine("Found SW-DP with ID 0x2BA01477");
            if (device.FlashBase != _probe.FlashBase || device.FlashSize > _probe.FlashSize)
            {
                Fail("Connected target does not match the selected device " + device.Name + ".");
                return;
            }
            Console.WriteLine(device.Core + " identified.");
            _connected = true;
        }

        private static bool RequireTarget()
        {
            if (!_connected)
            {
                Fail("Not connected to a target.");
            }
            return _connected;
        }

        private static void Erase(string range)
        {
            if (!RequireTarget())
            {
                return;
            }
            Device device = SelectedDevice();
            uint start = device.FlashBase;
            uint end = device.FlashBase + device.FlashSize - 1;
            string[] parts = range.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && (!TryParseHex(parts[0], out start) || !TryParseHex(parts[1], out end)))
            {
                Fail("Syntax: erase [<SAddr> <EAddr>]");
                return;
            }
            if (start < device.FlashBase || end >= device.FlashBase + device.FlashSize || end < start)
            {
                Fail(string.Format(CultureInfo.InvariantCulture, "No flash bank found for address 0x{0:X8}.", start < device.FlashBase ? start : end));
                return;
            }
            uint first = start - (start - device.FlashBase) % SectorSize;
            uint last = end + (SectorSize - 1 - (end - device.FlashBase) % SectorSize);
            byte[] flash = _probe.ReadFlash();
            for (long a = first; a <= last; a++)
            {
                flash[a - _probe.FlashBase] = 0xFF;
            }
            _probe.WriteFlash(flash);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Erasing 0x{0:X8} - 0x{1:X8}...", first, last));
            Console.WriteLine("Erasing done.");
        }

        private static void LoadOrVerify(string arguments, bool verify)
        {
            if (!RequireTarget())
            {
                return;
            }
            int comma = arguments.LastIndexOf(',');
            uint address;
            if (comma < 0 || !TryParseHex(arguments.Substring(comma + 1).Trim(), out address))
            {
                Fail("Syntax: " + (verify ? "verifybin" : "loadbin") + " <filename>, <addr>");
                return;
            }
            string file = arguments.Substring(0, comma).Trim().Trim('"');
            if (!File.Exists(file))
            {
                Fail("Could not open file " + file);
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            Device device = SelectedDevice();
            ulong flashEnd = (ulong)device.FlashBase + device.FlashSize;
            if (address < device.FlashBase || address >= flashEnd)
            {
                Fail(string.Format(CultureInfo.InvariantCulture, "No flash bank found for address 0x{0:X8}.", address));
                return;
            }
            if (address + (ulong)data.Length > flashEnd)
            {
                Fail(string.Format(CultureInfo.InvariantCulture, "Data at 0x{0:X8} does not fit into the flash of the selected device ({1}).", address, device.Name));
                return;
            }

            byte[] flash = _probe.ReadFlash();
            long offset = address - _probe.FlashBase;
            if (verify)
            {
                Console.WriteLine("Loading binary file " + file);
                for (int i = 0; i < data.Length; i++)
                {
                    if (flash[offset + i] != data[i])
                    {
                        Fail(string.Format(CultureInfo.InvariantCulture, "Verify failed @ address 0x{0:X8}: read 0x{1:X2}, expected 0x{2:X2}.", address + i, flash[offset + i], data[i]));
                        return;
                    }
                }
                Console.WriteLine("Verify successful.");
                return;
            }

            Console.WriteLine("Downloading file [" + file + "]...");
            for (int i = 0; i < data.Length; i++)
            {
                // NOR flash: only erased bytes can be programmed.
                if (flash[offset + i] != 0xFF)
                {
                    Fail(string.Format(CultureInfo.InvariantCulture, "Programming failed @ address 0x{0:X8} (flash not erased).", address + i));
                    return;
                }
                flash[offset + i] = data[i];
            }
            Thread.Sleep(data.Length / 1024);
            _probe.WriteFlash(flash);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "J-Link: Flash download: Bank 0 @ 0x{0:X8}: {1} bytes programmed", address, data.Length));
            Console.WriteLine("O.K.");
        }

        private static void Fail(string message)
        {
            Console.WriteLine("ERROR: " + message);
            _failed = true;
        }

        private static bool TryParseHex(string text, out uint value)
        {
            string t = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            return uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }
    }
}
