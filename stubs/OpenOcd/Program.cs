// Stand-in for OpenOCD 0.12 together with the debug probe and the STM32 board behind it, used on
// non-Windows builds where none of them exists. One program serves both bundled flavours (ST's and
// upstream). It reads the bench file named by SWD_BENCH (see README): the interface script's adapter
// driver and `adapter serial` pick the probe, the probe's row gives the board, and the board's flash is
// kept in flash/<serial>.bin beside the bench. It prints what real OpenOCD prints, to stderr.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using St32SwdFlasher.Bench;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher.Stubs.OpenOcd
{
    /// <summary>A failed command: the message is printed as is, then the program exits with 1.</summary>
    internal sealed class OcdException : Exception
    {
        public OcdException(string message) : base(message) { }
    }

    internal static class Program
    {
        private const uint SectorSize = 2048;
        private static readonly string[] Drivers = { "hla", "st-link", "jlink", "cmsis-dap" };
        /// <summary>Core revision and SW-DP id that each Cortex-M core reports.</summary>
        private static readonly Dictionary<string, string[]> Cores = new Dictionary<string, string[]>
        {
            { "Cortex-M0", new[] { "r0p0", "0x0bb11477" } }, { "Cortex-M0+", new[] { "r0p1", "0x0bc11477" } },
            { "Cortex-M3", new[] { "r1p1", "0x1ba01477" } }, { "Cortex-M4", new[] { "r0p1", "0x2ba01477" } },
            { "Cortex-M7", new[] { "r1p0", "0x5ba02477" } }, { "Cortex-M33", new[] { "r0p4", "0x0be12477" } }
        };
        private static readonly List<string> SearchDirs = new List<string>();
        private static readonly Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _driver;
        private static string _serial;
        private static int _speedKhz;
        private static BenchDevice _probe;
        private static byte[] _flash;
        private static bool _initialized;
        private static bool _halted;
        private static bool _probed;
        private static bool _shutdown;

        private static int Main(string[] args)
        {
            Print("Open On-Chip Debugger 0.12.0+dev (stand-in)\nLicensed under GNU GPL v2\nFor bug reports, read\n\thttp://openocd.org/doc/doxygen/bugs.html");
            if (args.Length > 0 && (args[0] == "--version" || args[0] == "-v")) return 0;
            try
            {
                for (int i = 0; i < args.Length && !_shutdown; i++)
                {
                    string option = args[i];
                    string value = i + 1 < args.Length ? args[++i] : null;
                    if (value == null) throw Fail("option '" + option + "' requires an argument");
                    // Only -s, -f and -c are handled, and each must have an argument. Real OpenOCD
                    // also accepts options such as -d (debug level) and -l (log file), which this
                    // stub rejects as unrecognized.
                    if (option == "-s" || option == "--search") SearchDirs.Add(value);
                    else if (option == "-f" || option == "--file") RunScript(value);
                    else if (option == "-c" || option == "--command") RunCommand(value);
                    else throw Fail("unrecognized option '" + option + "'");
                }
                // Real OpenOCD runs init after the configuration and then serves; the stand-in does not serve.
                if (!_shutdown) Init();
                return 0;
            }
            catch (OcdException ex)
            {
                Print(ex.Message);
                return 1;
            }
        }

        private static void RunScript(string name)
        {
            string path = FindScript(name);
            if (path == null) throw new OcdException("embedded:startup.tcl:28: Error: Can't find " + name);
            // Each line that is not blank or a comment runs as one command. Real OpenOCD evaluates
            // the file as Jim Tcl, so procs, blocks spanning lines and commands such as source or
            // if do not work here.
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (_shutdown) return;
                if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal)) RunCommand(line);
            }
        }

        private static string FindScript(string name)
        {
            if (Path.IsPathRooted(name)) return File.Exists(name) ? name : null;
            foreach (string dir in SearchDirs)
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            return File.Exists(name) ? Path.GetFullPath(name) : null;
        }

        private static void RunCommand(string line)
        {
            List<string> w = Words(line);
            if (w.Count == 0) return;
            string sub = w.Count > 1 ? w[1] : string.Empty;
            switch (w[0])
            {
                case "adapter": Adapter(w); break;
                // reset_config is accepted and ignored, and transport select takes any name. Real
                // OpenOCD applies the reset options and rejects unknown transports.
                case "reset_config": break;
                case "transport": if (sub != "select" || w.Count < 3) throw Invalid(w, 2); break;
                case "set":
                    if (w.Count < 3) throw Fail("wrong # args: should be \"set varName ?newValue?\"");
                    Vars[w[1]] = w[2];
                    break;
                case "init": Init(); break;
                case "flash": FlashCommand(w); break;
                case "echo": Print(string.Join(" ", w.Skip(1))); break;
                case "halt": NeedTarget("halt"); Halt(); break;
                case "reset":
                    NeedTarget("reset");
                    if (sub == "halt" || sub == "init")
                    {
                        _halted = false;
                        Halt();
                    }
                    else if (sub == "run" || sub.Length == 0) _halted = false;
                    else throw Fail("invalid reset mode '" + sub + "'");
                    break;
                case "shutdown":
                    Print("shutdown command invoked");
                    _shutdown = true;
                    break;
                default: throw Invalid(w, 1);
            }
        }

        private static void Adapter(List<string> w)
        {
            string sub = w.Count > 1 ? w[1] : string.Empty;
            string value = w.Count > 2 ? w[2] : null;
            // Only driver, serial and speed are known here, and each needs a value. Real OpenOCD
            // has more adapter subcommands, and a bare adapter speed there reports the current
            // speed instead of failing.
            if (value == null || (sub != "driver" && sub != "serial" && sub != "speed")) throw Invalid(w, 2);
            if (sub == "driver")
            {
                if (!Drivers.Contains(value)) throw Fail("The specified debug interface was not found (" + value + ")");
                _driver = value;
            }
            else if (sub == "serial") _serial = value;
            else
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _speedKhz) || _speedKhz <= 0)
                    throw Fail("adapter speed: invalid number '" + value + "'");
                Print(F("adapter speed: {0} kHz", _speedKhz));
            }
        }

        private static void Init()
        {
            if (_initialized) return;
            if (_driver == null) throw Fail("Debug Adapter has to be specified, see \"adapter driver\" command");
            if (_speedKhz <= 0)
            {
                Print("Warn : An adapter speed is not selected in the init scripts. OpenOCD will try to run the adapter at very low speed (100 kHz).");
                _speedKhz = 100;
            }
            _probe = OpenProbe();
            // The target voltage, the probe firmware strings, the core (Cortex-M3 when _CORE is
            // unset) and its DPIDR are fixed here or come from set variables. Real OpenOCD reads
            // them from the probe and the target.
            double volts = _probe.HasBoard ? 3.3 : 0.0;
            if (_driver == "jlink") Print(F("Info : VTarget = {0:F3} V", volts));
            else if (_driver == "cmsis-dap")
            {
                Print("Info : CMSIS-DAP: SWD supported");
                if (_probe.Serial != null) Print("Info : CMSIS-DAP: Serial# = " + _probe.Serial);
                Print("Info : CMSIS-DAP: Interface Initialised (SWD)");
            }
            else
            {
                bool v3 = _probe.Pid >= 0x374e;
                Print(F("Info : STLINK {0} (API {1}) VID:PID {2:X4}:{3:X4}", v3 ? "V3J7M2" : "V2J37S7", v3 ? "v3" : "v2", _probe.Vid, _probe.Pid));
                Print(F("Info : Target voltage: {0:F6}", volts));
            }
            Print(F("Info : clock speed {0} kHz", _speedKhz));
            if (!_probe.HasBoard) throw Fail("init mode failed (unable to connect to the target)");
            _initialized = true;
            if (Chip == null) return;
            string core = Var("_CORE") != null && Cores.ContainsKey(Var("_CORE")) ? Var("_CORE") : "Cortex-M3";
            if (_driver != "hla") Print("Info : SWD DPIDR " + Cores[core][1]);
            Print(F("Info : [{0}.cpu] {1} {2} processor detected", Chip, core, Cores[core][0]));
            _flash = _probe.ReadFlash();
        }

        /// <summary>The first probe of the adapter's kind (and serial) whose driver libusb can open.</summary>
        private static BenchDevice OpenProbe()
        {
            List<BenchDevice> bench = BenchFile.Load();
            foreach (BenchDevice d in bench)
            {
                if (d.IsInterface || !IsKind(d) || (_serial != null && !string.Equals(d.Serial, _serial, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (d.HasWinUsb(bench) && !d.DriverMissing) return d;
            }
            if (_driver == "jlink") throw Fail("No J-Link device found.");
            if (_driver == "cmsis-dap") throw Fail("unable to find a CMSIS-DAP device");
            throw Fail("open failed");
        }

        private static bool IsKind(BenchDevice d)
        {
            bool stLink = ProbeIds.IsStLink(d.Vid, d.Pid);
            bool jLink = ProbeIds.IsJLink(d.Vid);
            if (_driver == "jlink") return jLink;
            if (_driver == "cmsis-dap") return !stLink && !jLink && ProbeIds.LooksLikeCmsisDap(d.Name, d.Service);
            return stLink;
        }

        /// <summary>Halts a running target and prints where it stopped (the reset vector of the flashed image).</summary>
        private static void Halt()
        {
            if (_halted) return;
            _halted = true;
            // pc and msp come from the first two words of the stored flash image, and xPSR is a
            // constant. Real OpenOCD prints the registers it reads from the halted core.
            uint msp = _flash.Length < 8 ? 0xfffffffcu : BitConverter.ToUInt32(_flash, 0) & ~3u;
            uint pc = _flash.Length < 8 ? 0xfffffffeu : BitConverter.ToUInt32(_flash, 4) & ~1u;
            Print(F("[{0}.cpu] halted due to debug-request, current mode: Thread ", Chip));
            Print(F("xPSR: 0x01000000 pc: 0x{0:x8} msp: 0x{1:x8}", pc, msp));
        }

        private static void FlashCommand(List<string> w)
        {
            string sub = w.Count > 1 ? w[1] : string.Empty;
            NeedTarget("flash " + sub);
            uint flashBase = _probe.FlashBase;
            ulong flashEnd = (ulong)flashBase + _probe.FlashSize;
            if (sub == "banks")
            {
                // Real OpenOCD reports size 0 until the bank has been probed (flash info / erase / write).
                Print(F("#0 : {0}.flash ({0}) at 0x{1:x8}, size 0x{2:x8}, buswidth 0, chipwidth 0", Chip, flashBase, _probed ? _probe.FlashSize : 0));
                return;
            }
            if (sub == "info")
            {
                if (w.Count < 3) throw Invalid(w, 3);
                if (w[2] != "0") throw Fail("flash bank '" + w[2] + "' not found");
                ProbeBank();
                Print(F("#0 : {0} at 0x{1:x8}, size 0x{2:x8}, buswidth 0, chipwidth 0", Chip, flashBase, _probe.FlashSize));
                return;
            }
            if (sub != "erase_address" && sub != "write_image" && sub != "verify_image") throw Invalid(w, 2);
            if (!_halted) throw Fail("Target not halted");
            ProbeBank();
            var watch = Stopwatch.StartNew();
            if (sub == "erase_address")
            {
                List<string> a = w.Skip(2).Where(x => x != "unlock").ToList();
                bool pad = a.Count > 0 && a[0] == "pad";
                if (pad) a.RemoveAt(0);
                if (a.Count != 2) throw Fail("flash erase_address: wrong arguments");
                uint address = ParseNumber(a[0]);
                uint length = ParseNumber(a[1]);
                Erase(address, length, pad, flashBase, flashEnd);
                Print(F("erased address 0x{0:x8} (length {1}) ", address, length) + Timing(length, watch));
                return;
            }
            if (w.Count < 3) throw Invalid(w, 3);
            string file = w[2];
            uint start = w.Count > 3 ? ParseNumber(w[3]) : 0;
            if (w.Count > 4 && w[4] != "bin") throw Fail("stand-in supports only bin images, not '" + w[4] + "'");
            if (!File.Exists(file)) throw Fail("couldn't open " + file);
            byte[] data = File.ReadAllBytes(file);
            if (sub == "write_image") Write(data, start, flashBase, flashEnd);
            else Verify(data, start, flashBase, flashEnd);
            Print((sub == "write_image" ? F("wrote {0} bytes from file {1} ", data.Length, file) : F("verified {0} bytes ", data.Length))
                + Timing(data.Length, watch));
        }

        /// <summary>The first flash access reads the chip's id and flash size, as the stm32 flash drivers do.</summary>
        private static void ProbeBank()
        {
            if (_probed) return;
            _probed = true;
            // The device id is the _DEVID variable (0 when unset) with a fixed upper part. Real
            // stm32 flash drivers read it from the chip.
            uint devId = Var("_DEVID") != null ? ParseNumber(Var("_DEVID")) : 0;
            Print(F("Info : device id = 0x{0:x8}", 0x10000000u | devId));
            Print(F("Info : flash size = {0} KiB", _probe.FlashSize / 1024));
        }

        private static void Erase(uint address, uint length, bool pad, uint flashBase, ulong flashEnd)
        {
            ulong start = address;
            ulong end = start + length;
            if (length == 0) throw Fail("Length must be >0");
            if (start < flashBase || start >= flashEnd) throw Fail(F("No flash at address 0x{0:x8}", start));
            ulong inEnd = Math.Min(end, flashEnd);
            ulong first = flashBase + (start - flashBase) / SectorSize * SectorSize;
            ulong last = Math.Min(flashEnd, flashBase + (inEnd - flashBase + SectorSize - 1) / SectorSize * SectorSize);
            if (!pad && (first != start || last != inEnd))
                throw Fail(F("address range 0x{0:x8} .. 0x{1:x8} is not sector-aligned", start, inEnd - 1));
            if (first < start) Print(F("Info : Adding extra erase range, 0x{0:x8} .. 0x{1:x8}", first, start - 1));
            if (last > inEnd) Print(F("Info : Adding extra erase range, 0x{0:x8} .. 0x{1:x8}", inEnd, last - 1));
            for (ulong a = first; a < last; a++) _flash[a - flashBase] = 0xFF;
            // The delay only imitates erase time at about 1 ms per four 2048-byte sectors. It does
            // not follow any real flash timing.
            Thread.Sleep((int)((last - first) / SectorSize / 4));
            _probe.WriteFlash(_flash);
            if (end > flashEnd) throw Fail(F("No flash at address 0x{0:x8}", flashEnd));
        }

        private static void Write(byte[] data, uint address, uint flashBase, ulong flashEnd)
        {
            if (data.Length == 0) return;
            if (address < flashBase || address >= flashEnd) throw Fail(F("no flash bank found for address 0x{0:x8}", address));
            int offset = (int)(address - flashBase);
            int count = (int)Math.Min((ulong)data.Length, flashEnd - address);
            for (int i = 0; i < count; i++)
            {
                if (_flash[offset + i] != 0xFF)
                {
                    // NOR flash: the bytes before the unerased one are programmed, then the driver fails.
                    _probe.WriteFlash(_flash);
                    Print(F("Error: error writing to flash at address 0x{0:x8} at offset 0x{1:x8}", flashBase, offset));
                    throw new OcdException("** Programming Failed **");
                }
                _flash[offset + i] = data[i];
                if ((i + 1) % 1024 == 0) Thread.Sleep(1);
            }
            _probe.WriteFlash(_flash);
            if (count < data.Length) throw Fail(F("no flash bank found for address 0x{0:x8}", flashEnd));
        }

        private static void Verify(byte[] data, uint address, uint flashBase, ulong flashEnd)
        {
            if (data.Length == 0) return;
            if (address < flashBase || (ulong)address + (ulong)data.Length > flashEnd)
                throw Fail(F("Failed to read memory at 0x{0:x8}", address < flashBase ? address : flashEnd));
            int offset = (int)(address - flashBase);
            int diffs = 0;
            for (int i = 0; i < data.Length && diffs < 128; i++)
            {
                byte was = _flash[offset + i];
                if (was == data[i]) continue;
                if (diffs == 0) Print("checksum mismatch - attempting binary compare");
                Print(F("diff {0} address 0x{1:x8}. Was 0x{2:x2} instead of 0x{3:x2}", diffs, address + (uint)i, was, data[i]));
                diffs++;
                if (diffs == 128) Print("More than 128 errors, the rest are not printed.");
            }
            if (diffs > 0)
            {
                Print("** Verify Failed **");
                throw Fail(F("verify_image failed: the flash at 0x{0:x8} differs from the image", address));
            }
        }

        private static void NeedTarget(string command)
        {
            if (!_initialized) throw Fail("The '" + command + "' command must be used after 'init'.");
            if (_flash == null) throw Fail("no current target");
        }

        private static string Chip { get { return Var("_CHIPNAME"); } }

        private static string Var(string name)
        {
            string value;
            return Vars.TryGetValue(name, out value) ? value : null;
        }

        private static uint ParseNumber(string text)
        {
            uint value;
            bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (uint.TryParse(hex ? text.Substring(2) : text, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            throw Fail("\"" + text + "\" is not a valid number");
        }

        /// <summary>Splits a command line into Tcl-like words; {braces} and "quotes" group and are stripped.</summary>
        private static List<string> Words(string line)
        {
            // Unlike Tcl, no $variable, [command] or backslash substitution is done. Values stored
            // by set are read only through Var.
            var words = new List<string>();
            int i = 0;
            while (true)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                var word = new StringBuilder();
                char open = line[i];
                if (open == '{' || open == '"')
                {
                    char close = open == '{' ? '}' : '"';
                    int depth = 1;
                    for (i++; i < line.Length; i++)
                    {
                        if (open == '{' && line[i] == '{') depth++;
                        if (line[i] == close && --depth == 0) break;
                        word.Append(line[i]);
                    }
                    i++;
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) word.Append(line[i++]);
                }
                words.Add(word.ToString());
            }
            return words;
        }

        private static OcdException Invalid(List<string> w, int count)
        {
            return Fail("invalid command name \"" + string.Join(" ", w.Take(count)) + "\"");
        }

        private static OcdException Fail(string message)
        {
            return new OcdException("Error: " + message);
        }

        /// <summary>"in 0.012345s (83.333 KiB/s)", as OpenOCD reports its timings.</summary>
        private static string Timing(long bytes, Stopwatch watch)
        {
            double seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.000001);
            return F("in {0:F6}s ({1:F3} KiB/s)", seconds, bytes / 1024.0 / seconds);
        }

        private static string F(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private static void Print(string line)
        {
            Console.Error.WriteLine(line);
            Console.Error.Flush();
        }
    }
}
