/*
 * Runs one flash job as a series of separate Commander processes, each started with a fresh temp
 * command file that ends in exit. Probe reads the tool's exported device list and keeps names
 * starting with the target's prefix. It picks the smallest device whose first flash bank holds the
 * image, then test-connects, by serial first when allowed. Flash and AbortReset need Probe to have
 * chosen a device first. Flash does connect, halt, erase, load, optional verify and optional
 * reset-and-go in one process, and DescribeFailure turns Commander output into user messages. The
 * chosen device and whether the serial is passed are state shared by every later call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// Flashes one board through SEGGER's J-Link Commander, for a J-Link that keeps SEGGER's driver
    /// (OpenOCD can't open it). Every step runs as its own Commander process with a command file.
    /// </summary>
    internal sealed class JLinkSession : IFlashSession
    {
        /// <summary>
        /// Timeouts in seconds for the device-list export, the connect test and the recovery reset;
        /// a flash run gets 30 minutes.
        /// </summary>
        private const int ListTimeoutSeconds = 30;
        private const int ProbeTimeoutSeconds = 45;
        private const int AbortResetTimeoutSeconds = 15;
        /// <summary>
        /// Only serials of 1 to 12 digits are passed to the Commander with -USB; any other serial
        /// means the probe is selected without a serial.
        /// </summary>
        private static readonly Regex SafeSerialRegex = new Regex(@"^[0-9]{1,12}$", RegexOptions.Compiled);
        /// <summary>
        /// Captures up to 8 hex digits after the first 0x in a line.
        /// </summary>
        private static readonly Regex AddressRegex = new Regex(@"0x([0-9A-Fa-f]{1,8})", RegexOptions.Compiled);

        /// <summary>One device of the Commander's device list, with its (first) flash bank.</summary>
        internal sealed class JLinkDevice
        {
            public string Name;
            public uint FlashBase;
            public uint FlashSize;

            /// <summary>
            /// Builds a throwaway bank from the device data and asks whether each segment lies in
            /// [FlashBase, FlashBase + FlashSize). For example, with base 0x08000000 and size
            /// 0x10000, a 0x200-byte segment at 0x0800FF00 ends at 0x08010100, past 0x08010000, so
            /// the check fails. An image with no segments fits any device.
            /// </summary>
            public bool Holds(FirmwareImage image)
            {
                var bank = new FlashBank { BaseAddress = FlashBase, Size = FlashSize };
                return image.Segments.All(s => bank.Contains(s.Address, (uint)s.Data.Length));
            }
        }

        private readonly FlashRequest _request;
        private readonly ProbeInfo _probe;
        private readonly TargetFamily _target;
        /// <summary>
        /// Set by Probe. Flash and AbortReset do nothing useful without it, and RunCommander reads
        /// its name for -Device.
        /// </summary>
        private JLinkDevice _device;
        /// <summary>
        /// Set on each connect attempt in Probe; later RunCommander calls and InterfaceSummary
        /// reuse the last value.
        /// </summary>
        private bool _useSerial;

        public JLinkSession(FlashRequest request)
        {
            _request = request;
            _probe = request.Probe;
            _target = request.Target;
            // Read once when the session is built. It is null when no installation was found,
            // which Validate reports.
            EngineExe = JLinkLocator.CommanderExe;
            Banks = new List<FlashBank>();
        }

        public string EngineExe { get; private set; }
        public List<FlashBank> Banks { get; private set; }
        public string ChipInfo { get; private set; }

        public bool HasUsableSerial
        {
            // The serial is trimmed before matching, so surrounding spaces don't disqualify it.
            get { return !string.IsNullOrWhiteSpace(_probe.Serial) && SafeSerialRegex.IsMatch(_probe.Serial.Trim()); }
        }

        public string InterfaceSummary
        {
            get
            {
                if (_device == null)
                {
                    return string.Empty;
                }
                // Example: "J-Link Commander / SWD / STM32F103C8 / serial 123456" when the serial
                // is used; empty before a device is chosen.
                return "J-Link Commander / SWD / " + _device.Name + (_useSerial ? " / serial " + _probe.Serial.Trim() : string.Empty);
            }
        }

        public string Validate()
        {
            if (string.IsNullOrEmpty(EngineExe) || !File.Exists(EngineExe))
            {
                return SwdTexts.T("MsgJLinkSoftwareMissing");
            }
            return null;
        }

        public void Probe(CancellationToken token, bool allowSerialFallback)
        {
            string problem = Validate();
            if (problem != null)
            {
                throw new FlashException(problem);
            }

            // The version is only used in the error messages below.
            string version = JLinkLocator.GetVersion();
            string prefix = _target.JLinkPrefix;
            // The device list is read on every Probe call; the prefix match ignores case.
            List<JLinkDevice> family = ReadDeviceList(token)
                .Where(d => d.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (family.Count == 0)
            {
                throw new FlashException(string.Format(SwdTexts.T("MsgJLinkDeviceUnsupported"), version, prefix));
            }
            // Null means no family member's first flash bank holds every segment of the image.
            _device = ChooseDevice(family, _request.Image);
            if (_device == null)
            {
                throw new FlashException(string.Format(
                    SwdTexts.T("MsgJLinkNoFittingDevice"),
                    _request.Image.BaseAddress.ToString("X8", CultureInfo.InvariantCulture), prefix, version));
            }

            // By serial first; without it only when this is the only J-Link.
            int attempts = HasUsableSerial && allowSerialFallback ? 2 : 1;
            string failure = null;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                _useSerial = HasUsableSerial && attempt == 0;
                // The connect test runs only the connect commands plus exit, so a success proves
                // the probe and the target answer.
                OpenOcdRunResult result = RunCommander(ConnectCommands(), ProbeTimeoutSeconds, token, null, null);
                // A recognised message from the output wins. Otherwise, a timeout or non-zero exit
                // gives the generic connect message, and a clean run counts as success.
                failure = DescribeFailure(result.Lines, _device.Name, _request.Image.BaseAddress)
                    ?? (result.TimedOut || result.ExitCode != 0 ? SwdTexts.T("MsgJLinkTargetConnectFailed") : null);
                if (failure == null)
                {
                    // The session reports a single bank: the chosen device's first flash bank.
                    Banks = new List<FlashBank> { new FlashBank { Index = 0, Name = _device.Name, BaseAddress = _device.FlashBase, Size = _device.FlashSize } };
                    ChipInfo = BuildChipInfo(result.Lines);
                    return;
                }
            }
            // If all attempts fail, the message from the last attempt is thrown.
            throw new FlashException(failure);
        }

        public void Flash(FirmwareImage image, Action<int, string> progress, Action<string> log, CancellationToken token)
        {
            if (_device == null)
            {
                throw new FlashException(SwdTexts.T("MsgJLinkTargetConnectFailed"));
            }

            // Each run gets its own folder under the temp path, used as the Commander's working
            // directory so that loadbin finds the segment files by bare name.
            string tempDir = Path.Combine(Path.GetTempPath(), "St32SwdFlasher", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                List<string> commands = ConnectCommands();
                // "h" halts the core after connecting, before anything is erased.
                commands.Add("h");
                if (_request.FullErase)
                {
                    commands.Add("erase");
                }
                var loads = new List<string>();
                for (int i = 0; i < image.Segments.Count; i++)
                {
                    FirmwareSegment segment = image.Segments[i];
                    // Names such as s0000.bin keep the segment index in the file name.
                    string name = "s" + i.ToString("D4", CultureInfo.InvariantCulture) + ".bin";
                    File.WriteAllBytes(Path.Combine(tempDir, name), segment.Data);
                    if (!_request.FullErase)
                    {
                        // With no full erase, each segment's range is erased with an inclusive
                        // end. For example, 0x400 bytes at 0x08000000 give "erase 0x08000000
                        // 0x080003FF".
                        commands.Add("erase " + HexAddress(segment.Address) + " " + HexAddress((uint)(segment.Address + segment.Data.Length - 1)));
                    }
                    loads.Add(name + ", " + HexAddress(segment.Address));
                }
                // All erase commands come before any loadbin, and all loads before any verify.
                foreach (string load in loads)
                {
                    commands.Add("loadbin " + load);
                }
                if (_request.Verify)
                {
                    foreach (string load in loads)
                    {
                        commands.Add("verifybin " + load);
                    }
                }
                if (_request.AutoRestart)
                {
                    commands.Add("r");
                    commands.Add("g");
                }

                // Progress counts the prompt lines that echo each loadbin or verifybin. For
                // example, with 4 segments, the second load gives 10 + 75*2/4 = 47 and the first
                // verify gives 85 + 14*1/4 = 88 (integer division).
                int total = loads.Count;
                int written = 0;
                int verified = 0;
                progress(3, SwdTexts.T("StageErase"));
                // The callback runs for each output line while the process is running.
                OpenOcdRunResult result = RunCommander(commands, 30 * 60, token, delegate(string line)
                {
                    string trimmed = (line ?? string.Empty).Trim();
                    if (trimmed.StartsWith("J-Link>loadbin", StringComparison.OrdinalIgnoreCase))
                    {
                        written++;
                        progress(10 + 75 * written / total, SwdTexts.T("StageWrite") + " " + written + "/" + total);
                    }
                    else if (trimmed.StartsWith("J-Link>verifybin", StringComparison.OrdinalIgnoreCase))
                    {
                        verified++;
                        progress(85 + 14 * verified / total, SwdTexts.T("StageVerify") + " " + verified + "/" + total);
                    }
                }, tempDir);

                // Cancellation is checked before the output is read, so a cancelled run never
                // reports a Commander failure.
                if (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                string failure = DescribeFailure(result.Lines, _device.Name, image.BaseAddress);
                if (failure == null && (result.TimedOut || result.ExitCode != 0))
                {
                    // Without a recognised message, the reason is "timeout" or the exit code.
                    failure = string.Format(SwdTexts.T("MsgJLinkFlashFailed"), result.TimedOut ? "timeout" : "exit code " + result.ExitCode);
                }
                if (failure != null)
                {
                    throw new FlashException(failure);
                }
                // The final stage names the reset when a restart was requested, and the write
                // stage otherwise.
                progress(100, _request.AutoRestart ? SwdTexts.T("StageReset") : SwdTexts.T("StageWrite"));
            }
            finally
            {
                try
                {
                    // The temp folder and the segment files are removed whether the run succeeds,
                    // fails or is cancelled.
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>Best-effort recovery after a failed or cancelled flash: re-connect and reset.</summary>
        public void AbortReset()
        {
            // Returns at once when Probe never chose a device.
            if (_device == null)
            {
                return;
            }
            try
            {
                // Runs with no cancellation token and a 15-second limit; every exception is
                // swallowed.
                List<string> commands = ConnectCommands();
                commands.Add("r");
                RunCommander(commands, AbortResetTimeoutSeconds, CancellationToken.None, null, null);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>The smallest device of the family whose flash holds every segment of the image.</summary>
        internal static JLinkDevice ChooseDevice(IEnumerable<JLinkDevice> family, FirmwareImage image)
        {
            // Ties in flash size go to the name that sorts first, ignoring case. For example,
            // devices of 64 KiB and 128 KiB that both hold the image resolve to the 64 KiB one.
            return family
                .Where(d => d.Holds(image))
                .OrderBy(d => d.FlashSize)
                .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>The user's message for the first Commander failure in the output, or null when there is none.</summary>
        internal static string DescribeFailure(IEnumerable<string> lines, string device, uint imageAddress)
        {
            // Lines are checked in output order, and the first line matching any rule decides the
            // message. Within a line, the specific texts are tested before the generic
            // ERROR/"failed" rule.
            foreach (string raw in lines)
            {
                string line = (raw ?? string.Empty).Trim();
                if (line.IndexOf("Cannot connect to J-Link", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SwdTexts.T("MsgJLinkProbeCommFailed");
                }
                if (line.IndexOf("Cannot connect to target", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SwdTexts.T("MsgJLinkTargetConnectFailed");
                }
                if (line.IndexOf("does not match the selected device", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return string.Format(SwdTexts.T("MsgJLinkDeviceMismatch"), device);
                }
                if (line.IndexOf("does not fit into the flash", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Match m = AddressRegex.Match(line);
                    // The captured hex digits are padded to 8 and uppercased, so 0x8000000 becomes
                    // 08000000. Without a match, the image's base address is used.
                    string address = m.Success ? m.Groups[1].Value.PadLeft(8, '0').ToUpperInvariant() : imageAddress.ToString("X8", CultureInfo.InvariantCulture);
                    return string.Format(SwdTexts.T("MsgJLinkFirmwareNotFit"), address, device);
                }
                if (line.IndexOf("No flash bank found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SwdTexts.T("MsgJLinkFlashRangeUnsupported");
                }
                if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int colon = line.IndexOf(':');
                    // For an ERROR line with a colon, only the text after the first colon is kept,
                    // so "ERROR: Flash timeout" becomes "Flash timeout". Other matching lines are
                    // passed whole.
                    string detail = line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) && colon >= 0 ? line.Substring(colon + 1).Trim() : line;
                    return string.Format(SwdTexts.T("MsgJLinkFlashFailed"), detail);
                }
            }
            return null;
        }

        private List<JLinkDevice> ReadDeviceList(CancellationToken token)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "St32SwdFlasher", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                string listPath = Path.Combine(tempDir, "devices.csv");
                // withTarget is false here, so no device, interface, speed or serial arguments are
                // passed. The export is read from the CSV file, not from the exit code.
                RunCommander(new List<string> { "ExpDevList " + listPath }, ListTimeoutSeconds, token, null, tempDir, false);
                // A missing file, or a file with no usable rows, ends Probe with a list failure.
                List<JLinkDevice> devices = File.Exists(listPath) ? ParseDeviceList(File.ReadAllLines(listPath)) : new List<JLinkDevice>();
                if (devices.Count == 0)
                {
                    throw new FlashException(SwdTexts.T("MsgJLinkListFailed"));
                }
                return devices;
            }
            finally
            {
                // Runs even when parsing throws; a failed delete is ignored.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>The CSV written by ExpDevList: a header row naming the columns, then one device per row.</summary>
        private static List<JLinkDevice> ParseDeviceList(string[] lines)
        {
            var devices = new List<JLinkDevice>();
            if (lines.Length == 0)
            {
                return devices;
            }
            // Columns are found by header name, ignoring case, so their order in the file doesn't
            // matter. Without all three columns, the result is empty.
            List<string> header = SplitCsv(lines[0]);
            int nameCol = header.FindIndex(h => h.Equals("Device", StringComparison.OrdinalIgnoreCase));
            int baseCol = header.FindIndex(h => h.Equals("FlashBank0Addr", StringComparison.OrdinalIgnoreCase));
            int sizeCol = header.FindIndex(h => h.Equals("FlashBank0Size", StringComparison.OrdinalIgnoreCase));
            if (nameCol < 0 || baseCol < 0 || sizeCol < 0)
            {
                return devices;
            }
            foreach (string line in lines.Skip(1))
            {
                List<string> cells = SplitCsv(line);
                uint flashBase, flashSize;
                // Rows that are too short, have unparsable hex or have zero flash size are skipped
                // rather than failing the parse.
                if (cells.Count <= Math.Max(nameCol, Math.Max(baseCol, sizeCol)) ||
                    !TryParseHex(cells[baseCol], out flashBase) || !TryParseHex(cells[sizeCol], out flashSize) || flashSize == 0)
                {
                    continue;
                }
                devices.Add(new JLinkDevice { Name = cells[nameCol], FlashBase = flashBase, FlashSize = flashSize });
            }
            return devices;
        }

        private static List<string> SplitCsv(string line)
        {
            // Each cell is split at commas, then trimmed of spaces and surrounding double quotes.
            return (line ?? string.Empty).Split(',').Select(c => c.Trim().Trim('"').Trim()).ToList();
        }

        private static bool TryParseHex(string text, out uint value)
        {
            // Accepts values with or without a 0x prefix, so "0x08000000" and "08000000" both give
            // 0x08000000.
            string t = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            return uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Connect to the target (under reset when asked); callers add their commands after these.</summary>
        private List<string> ConnectCommands()
        {
            // With connect under reset, the sequence is r0, connect, r1: reset is asserted before
            // connecting and released after.
            var commands = new List<string>();
            if (_request.ConnectUnderReset)
            {
                commands.Add("r0");
            }
            commands.Add("connect");
            if (_request.ConnectUnderReset)
            {
                commands.Add("r1");
            }
            return commands;
        }

        private OpenOcdRunResult RunCommander(List<string> commands, int timeoutSeconds, CancellationToken token, Action<string> onLine, string workingDirectory, bool withTarget = true)
        {
            string script = Path.Combine(Path.GetTempPath(), "St32SwdFlasher-" + Guid.NewGuid().ToString("N") + ".jlink");
            try
            {
                // The command file always ends with exit and is written without a BOM.
                File.WriteAllText(script, string.Join(Environment.NewLine, commands.Concat(new[] { "exit" })) + Environment.NewLine, new UTF8Encoding(false));
                // -ExitOnError makes the Commander stop at the first failing command, so later
                // erase, load or reset steps don't run after an error.
                var args = new List<string> { "-NoGui", "1", "-ExitOnError", "1" };
                if (withTarget)
                {
                    if (_useSerial)
                    {
                        args.Add("-USB");
                        args.Add(_probe.Serial.Trim());
                    }
                    // The SWD interface and the requested speed in kHz are always passed together
                    // with the chosen device's name.
                    args.AddRange(new[] { "-Device", _device.Name, "-If", "SWD", "-Speed", _request.SpeedKhz.ToString(CultureInfo.InvariantCulture) });
                }
                args.Add("-CommandFile");
                args.Add(script);
                OpenOcdRunResult result = OpenOcdRunner.Run(EngineExe, args, TimeSpan.FromSeconds(timeoutSeconds), token, onLine, workingDirectory);
                // A killed process is reported as cancellation, not as a flash failure.
                if (result.Killed)
                {
                    throw new OperationCanceledException(token);
                }
                return result;
            }
            finally
            {
                // The temp script is deleted on every path; a failed delete is ignored.
                try { File.Delete(script); } catch { }
            }
        }

        private static string BuildChipInfo(List<string> lines)
        {
            // Keeps lines naming the device, identification lines, the probe serial and the target
            // voltage line.
            IEnumerable<string> picked = lines
                .Select(l => (l ?? string.Empty).Trim())
                .Where(l => l.StartsWith("Device \"", StringComparison.OrdinalIgnoreCase) ||
                            l.IndexOf("identified", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            l.StartsWith("S/N:", StringComparison.OrdinalIgnoreCase) ||
                            l.StartsWith("VTref", StringComparison.OrdinalIgnoreCase));
            // Duplicate lines are dropped, and at most six are joined with " | ".
            return string.Join(" | ", picked.Distinct().Take(6));
        }

        private static string HexAddress(uint value)
        {
            // Always 0x plus 8 uppercase hex digits, for example 0x08000400.
            return "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
