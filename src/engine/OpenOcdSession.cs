/*
 * Drives an external OpenOCD executable to find a working interface for a debug probe, read the
 * target's flash banks, program a firmware image, and optionally verify and restart the target.
 * The constructor picks the executable, scripts folder and target script from the probe kind.
 * Probe must succeed before Flash or AbortReset can act, because it records the chosen interface,
 * whether the serial was used, and the parsed banks. Flash cuts the image into word-aligned binary
 * chunk files in a temporary folder, writes a generated Tcl script that erases, writes and
 * verifies them, and runs one OpenOCD process on that script. Progress comes from marker lines the
 * script echoes, and failures become OpenOcdException messages built from OpenOCD's error output.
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
    /// An OpenOCD session used for probing and flashing one board. Every probe, flash and reset
    /// runs as its own OpenOCD process.
    /// </summary>
    internal sealed class OpenOcdSession : IFlashSession
    {
        /// <summary>
        /// Largest chunk file in bytes (16 KiB). A chunk is also cut short at a bank end, so each
        /// write_image call stays inside one bank.
        /// </summary>
        private const int ChunkSize = 16 * 1024;
        /// <summary>
        /// Limit for each probe run; every candidate and every serial attempt gets its own 45
        /// seconds.
        /// </summary>
        private const int ProbeTimeoutSeconds = 45;
        private const int AbortResetTimeoutSeconds = 15;
        /// <summary>
        /// Matches one line of the "flash banks" listing. For example, "#0 : name at 0x08000000,
        /// size 0x00020000" gives index 0, base 0x08000000 and size 0x20000. An optional
        /// parenthesised part after the name is skipped.
        /// </summary>
        private static readonly Regex BankRegex = new Regex(
            @"^\s*#(?<index>\d+)\s*:\s*(?<name>\S+)(?:\s+\([^)]*\))?\s+at\s+0x(?<base>[0-9A-Fa-f]+),\s*size\s+0x(?<size>[0-9A-Fa-f]+)",
            RegexOptions.Compiled);
        /// <summary>
        /// Allows one to 64 letters, digits, dots, underscores, colons or dashes. A serial that
        /// passes holds no spaces, quotes or brackets when it is pasted into the "adapter serial"
        /// command.
        /// </summary>
        private static readonly Regex SafeSerialRegex = new Regex(@"^[0-9A-Za-z._:-]{1,64}$", RegexOptions.Compiled);

        /// <summary>
        /// An interface config file name under the scripts' interface folder, paired with the
        /// transport passed to "transport select".
        /// </summary>
        private sealed class InterfaceCandidate
        {
            public string Config;
            public string Transport;
        }

        /// <summary>
        /// One temporary binary file and the flash address it is written to. Length is always a
        /// multiple of 4 and at most ChunkSize.
        /// </summary>
        private sealed class ChunkInfo
        {
            public string Path;
            public uint Address;
            public int Length;
        }

        /// <summary>
        /// A flash range to erase. BankIndex only serves to keep ranges of different banks from
        /// being merged.
        /// </summary>
        private sealed class FlashRange
        {
            public int BankIndex;
            public uint Address;
            public uint Length;
        }

        private readonly FlashRequest _request;
        private readonly ProbeInfo _probe;
        private readonly TargetFamily _target;
        /// <summary>
        /// Set only by a successful Probe. While it is null, Flash throws and AbortReset returns.
        /// </summary>
        private InterfaceCandidate _chosen;
        /// <summary>
        /// Records whether the successful probe attempt passed the serial, so later runs address
        /// the adapter the same way.
        /// </summary>
        private bool _useSerial;

        public EngineFlavor Flavor { get; private set; }
        public string EngineExe { get; private set; }
        public string ScriptsRoot { get; private set; }
        public string TargetScript { get; private set; }
        /// <summary>
        /// Empty until Probe succeeds. RemainingInBank, PrepareChunks and BuildEraseRanges all read
        /// it, so before probing no address counts as flash.
        /// </summary>
        public List<FlashBank> Banks { get; private set; }
        public string ChipInfo { get; private set; }

        public OpenOcdSession(FlashRequest request)
        {
            _request = request;
            _probe = request.Probe;
            _target = request.Target;
            Banks = new List<FlashBank>();

            // ST-Link probes use the ST-flavoured engine and its target script; every other probe
            // kind uses the upstream engine. Either script name may be empty, which Validate
            // reports.
            if (_probe.Kind == ProbeKind.StLink)
            {
                Flavor = EngineFlavor.St;
                EngineExe = OpenOcdLocator.StEngineExe;
                ScriptsRoot = OpenOcdLocator.StScriptsDir;
                TargetScript = _target.StScript;
            }
            else
            {
                Flavor = EngineFlavor.Upstream;
                EngineExe = OpenOcdLocator.UpstreamEngineExe;
                ScriptsRoot = OpenOcdLocator.UpstreamScriptsDir;
                TargetScript = _target.UpstreamScript;
            }
        }

        /// <summary>
        /// Checked both when choosing attempts and again inside AddSerial, so a serial that is
        /// blank or fails the pattern is left out of every command.
        /// </summary>
        public bool HasUsableSerial
        {
            get { return !string.IsNullOrWhiteSpace(_probe.Serial) && SafeSerialRegex.IsMatch(_probe.Serial); }
        }

        public string InterfaceSummary
        {
            get
            {
                if (_chosen == null)
                {
                    return string.Empty;
                }
                // Example: "stlink-dap.cfg / dapdirect_swd / serial ABC123" when the serial was
                // used.
                return _chosen.Config + " / " + _chosen.Transport + (_useSerial ? " / serial " + _probe.Serial : string.Empty);
            }
        }

        /// <summary>
        /// Probe tries the candidates in list order. J-Link gets one candidate, and any kind other
        /// than ST-Link or J-Link falls through to CMSIS-DAP.
        /// </summary>
        private List<InterfaceCandidate> GetCandidates()
        {
            if (_probe.Kind == ProbeKind.StLink)
            {
                // DAP-direct is tried first; HLA is the fallback when it fails.
                return new List<InterfaceCandidate>
                {
                    new InterfaceCandidate { Config = "stlink-dap.cfg", Transport = "dapdirect_swd" },
                    new InterfaceCandidate { Config = "stlink.cfg", Transport = "hla_swd" }
                };
            }
            if (_probe.Kind == ProbeKind.JLink)
            {
                return new List<InterfaceCandidate> { new InterfaceCandidate { Config = "jlink.cfg", Transport = "swd" } };
            }
            return new List<InterfaceCandidate> { new InterfaceCandidate { Config = "cmsis-dap.cfg", Transport = "swd" } };
        }

        /// <summary>
        /// Returns null when everything is present, otherwise a localized message. A missing
        /// executable or scripts folder gives one message; an empty or absent target script gives
        /// another.
        /// </summary>
        public string Validate()
        {
            if (string.IsNullOrEmpty(EngineExe) || !File.Exists(EngineExe))
            {
                return SwdTexts.T("MsgEngineMissing");
            }
            if (string.IsNullOrEmpty(ScriptsRoot) || !Directory.Exists(ScriptsRoot))
            {
                return SwdTexts.T("MsgEngineMissing");
            }
            if (string.IsNullOrEmpty(TargetScript))
            {
                return SwdTexts.T("MsgUnsupportedTargetJlink");
            }
            string targetPath = Path.Combine(ScriptsRoot, "target", TargetScript);
            if (!File.Exists(targetPath))
            {
                return SwdTexts.T("MsgUnsupportedTargetJlink");
            }
            return null;
        }

        /// <summary>
        /// Tries every candidate in turn. For each one with a usable serial, it tries first with
        /// the serial and then, if allowSerialFallback is set, without it. The first run whose
        /// output yields at least one flash bank wins. That run fixes the interface, serial use,
        /// banks and chip text for the later Flash and AbortReset runs.
        /// </summary>
        public void Probe(CancellationToken token, bool allowSerialFallback)
        {
            string problem = Validate();
            if (problem != null)
            {
                throw new OpenOcdException(problem);
            }

            var failures = new List<string>();
            List<InterfaceCandidate> candidates = GetCandidates();
            bool canUseSerial = HasUsableSerial;

            foreach (InterfaceCandidate candidate in candidates)
            {
                // Two attempts only when there is a serial to drop: attempt 0 carries it and
                // attempt 1 does not.
                int attempts = canUseSerial ? 2 : 1;
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    bool includeSerial = canUseSerial && attempt == 0;
                    // Without fallback permission the serial-less retry is skipped and the next
                    // candidate is tried.
                    if (attempt == 1 && !allowSerialFallback)
                    {
                        break;
                    }

                    OpenOcdRunResult result = OpenOcdRunner.Run(
                        EngineExe,
                        BuildProbeArguments(candidate, includeSerial),
                        TimeSpan.FromSeconds(ProbeTimeoutSeconds),
                        token);

                    // A killed run counts as cancellation and ends the whole probe instead of
                    // moving on to further candidates.
                    if (result.Killed)
                    {
                        throw new OperationCanceledException(token);
                    }
                    // A timeout is recorded but does not stop the search; the next attempt or
                    // candidate still runs.
                    if (result.TimedOut)
                    {
                        failures.Add(candidate.Transport + ": timeout");
                        continue;
                    }

                    List<FlashBank> banks = ParseBanks(result.Lines);
                    // Success is judged only by parsed banks, so output without a bank line counts
                    // as a failure even if no error was printed.
                    if (banks.Count > 0)
                    {
                        _chosen = candidate;
                        _useSerial = includeSerial;
                        Banks = banks;
                        ChipInfo = BuildChipInfo(result.Lines);
                        return;
                    }

                    // Prefers the first OpenOCD error line and falls back to the last few output
                    // lines. Both can be null, which then shows as an empty reason after the
                    // transport name.
                    string errorLine = FirstError(result.Lines) ?? Tail(result.Lines);
                    // Replaces the J-Link "no device" error with a localized text.
                    if (_probe.Kind == ProbeKind.JLink && errorLine != null &&
                        errorLine.IndexOf("No J-Link device found", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errorLine = SwdTexts.T("MsgJLinkNoDevice");
                    }
                    // An entry looks like "hla_swd [serial]: some error". Identical entries
                    // collapse through Distinct below.
                    failures.Add(candidate.Transport + (includeSerial ? " [serial]" : "") + ": " + errorLine);

                    // Checked after a finished, unkilled run, so cancellation between attempts
                    // stops the loop before another 45-second run starts.
                    if (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(token);
                    }
                }
            }

            // Reaching here means no attempt found a bank; all distinct failure reasons are joined
            // with " | ".
            throw new OpenOcdException(failures.Count == 0
                ? SwdTexts.T("MsgEngineFailed")
                : string.Join(" | ", failures.Distinct()));
        }

        /// <summary>
        /// Builds the probe command line: interface and transport, optional serial, target script
        /// and speed. It then adds connect, halt, list banks, info for bank 0, and exit. The output
        /// of this run is what ParseBanks and BuildChipInfo read.
        /// </summary>
        private List<string> BuildProbeArguments(InterfaceCandidate candidate, bool includeSerial)
        {
            var args = new List<string>
            {
                "-s", ScriptsRoot,
                "-f", "interface/" + candidate.Config,
                "-c", "transport select " + candidate.Transport
            };
            AddSerial(args, includeSerial);
            // The CONNECT_UNDER_RESET variable is set only for the ST engine, and ahead of the
            // target script being loaded.
            if (_request.ConnectUnderReset && Flavor == EngineFlavor.St)
            {
                args.Add("-c"); args.Add("set CONNECT_UNDER_RESET 1");
            }
            args.Add("-f"); args.Add("target/" + TargetScript);
            args.Add("-c"); args.Add("adapter speed " + _request.SpeedKhz.ToString(CultureInfo.InvariantCulture));
            // reset_config is added after the target script, for both engine flavours.
            if (_request.ConnectUnderReset)
            {
                args.Add("-c"); args.Add("reset_config srst_only srst_nogate connect_assert_srst");
            }
            args.Add("-c"); args.Add("init");
            // The speed is given both before and after init, so the requested value is set again
            // once the connection is up.
            args.Add("-c"); args.Add("adapter speed " + _request.SpeedKhz.ToString(CultureInfo.InvariantCulture));
            args.Add("-c"); args.Add("halt");
            args.Add("-c"); args.Add("flash banks");
            args.Add("-c"); args.Add("flash info 0");
            args.Add("-c"); args.Add("shutdown");
            return args;
        }

        /// <summary>
        /// Adds nothing unless the caller asks for the serial and it still passes HasUsableSerial.
        /// The serial is trimmed before use.
        /// </summary>
        private void AddSerial(List<string> args, bool includeSerial)
        {
            if (!includeSerial || !HasUsableSerial)
            {
                return;
            }
            args.Add("-c");
            args.Add("adapter serial " + _probe.Serial.Trim());
        }

        /// <summary>
        /// Requires a prior successful Probe. Writes chunk files and flash.cfg into a fresh
        /// temporary folder, then runs OpenOCD once on that script. It follows the output line by
        /// line to drive progress and collect errors, and removes the folder afterwards whether or
        /// not flashing succeeded.
        /// </summary>
        public void Flash(FirmwareImage image, Action<int, string> progress, Action<string> log, CancellationToken token)
        {
            if (_chosen == null)
            {
                throw new OpenOcdException(SwdTexts.T("MsgEngineFailed"));
            }

            // A new GUID per call gives each flash its own folder, so concurrent sessions never
            // share chunk files.
            string tempDir = Path.Combine(Path.GetTempPath(), "St32SwdFlasher", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                List<ChunkInfo> chunks = PrepareChunks(image, tempDir, log);
                // No chunks means either the image has no segments, or every segment was skipped
                // as option bytes. The second case is reported with the first segment's address.
                if (chunks.Count == 0)
                {
                    if (image.Segments.Count > 0)
                    {
                        throw new OpenOcdException(string.Format(
                            CultureInfo.InvariantCulture,
                            SwdTexts.T("MsgAddressOutsideFlash"),
                            image.Segments[0].Address.ToString("X8", CultureInfo.InvariantCulture)));
                    }
                    throw new OpenOcdException(SwdTexts.T("MsgNoFirmware"));
                }

                // Erase ranges come from the image segments widened to 4-byte boundaries, matching
                // the padding PrepareChunks applied to the written data.
                List<FlashRange> eraseRanges = BuildEraseRanges(image, chunks);
                string scriptPath = Path.Combine(tempDir, "flash.cfg");
                // Written without a byte-order mark, so the script starts with plain text.
                File.WriteAllText(scriptPath, BuildFlashScript(chunks, eraseRanges), new UTF8Encoding(false));

                int totalChunks = chunks.Count;
                int chunkDone = 0;
                int verifyDone = 0;
                var errors = new List<string>();
                bool flashDone = false;
                int lastPercent = -1;
                object progressLock = new object();
                // Called from the output callback and from this method, hence the lock. A value
                // lower than the last one reported is raised to it.
                Action<int, string> report = delegate(int value, string stage)
                {
                    // Keep the bar monotonic across the erase / write / verify phases.
                    lock (progressLock)
                    {
                        if (value < lastPercent)
                        {
                            value = lastPercent;
                        }
                        lastPercent = value;
                        if (progress != null)
                        {
                            progress(value, stage);
                        }
                    }
                };

                // Progress bands: 3 at the start of erase, 10 to 85 during writes, 85 to 99 during
                // verify, and 100 at the end.
                report(3, SwdTexts.T("StageErase"));
                // One fixed 30-minute limit covers erase, write and verify of the whole image.
                TimeSpan timeout = TimeSpan.FromMinutes(30);
                OpenOcdRunResult result = OpenOcdRunner.Run(
                    EngineExe,
                    BuildFlashArguments(scriptPath),
                    timeout,
                    token,
                    delegate(string line)
                    {
                        string trimmed = (line ?? string.Empty).Trim();
                        // Each CHUNK marker is echoed just before its chunk is written. Example
                        // with 4 chunks: the second marker gives 10 + (int)(75.0 * 2 / 4) = 47
                        // percent.
                        if (trimmed.StartsWith("CHUNK:", StringComparison.Ordinal))
                        {
                            chunkDone++;
                            int percent = totalChunks == 0
                                ? 10
                                : 10 + (int)(75.0 * chunkDone / totalChunks);
                            report(Math.Min(85, percent), SwdTexts.T("StageWrite") + " " + chunkDone + "/" + totalChunks);
                        }
                        else if (trimmed.StartsWith("VERIFY:", StringComparison.Ordinal))
                        {
                            // Each VERIFY marker moves progress within 85 to 99. With 4 chunks,
                            // the second gives 85 + (int)(14.0 * 2 / 4) = 92.
                            verifyDone++;
                            int percent = totalChunks == 0
                                ? 85
                                : 85 + (int)(14.0 * verifyDone / totalChunks);
                            report(Math.Min(99, percent), SwdTexts.T("StageVerify") + " " + verifyDone + "/" + totalChunks);
                        }
                        else if (trimmed.IndexOf("FLASH_DONE", StringComparison.Ordinal) >= 0)
                        {
                            // Only the script's final echo prints FLASH_DONE; without it the run
                            // is treated as failed below.
                            flashDone = true;
                        }
                        else if (IsErrorLine(trimmed))
                        {
                            // The errors list is locked because this callback and the reading code
                            // below both touch it.
                            lock (errors)
                            {
                                errors.Add(CleanError(trimmed));
                            }
                        }
                    },
                    tempDir);

                // Cancellation wins over every other outcome, even when the run finished.
                if (result.Killed || token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                if (result.TimedOut)
                {
                    throw new OpenOcdException(SwdTexts.T("MsgEngineFailed") + ": timeout");
                }

                string problem;
                lock (errors)
                {
                    problem = errors.FirstOrDefault();
                }
                // Success needs both the FLASH_DONE marker and no error line. The message on
                // failure is the first error, else the last output lines, else a generic text.
                if (!flashDone || problem != null)
                {
                    throw new OpenOcdException(problem ?? Tail(result.Lines) ?? SwdTexts.T("MsgEngineFailed"));
                }
                // 100 is reported only after success. The stage text names the reset when the
                // script ended with a restart.
                report(100, _request.AutoRestart ? SwdTexts.T("StageReset") : SwdTexts.T("StageWrite"));
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot replace the flash result or its
                // exception.
                try
                {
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

        /// <summary>
        /// Uses the same connection setup as the probe: the chosen interface, transport, serial
        /// choice, reset options and speed. The generated script takes the place of the probe
        /// commands and supplies its own init, halt and shutdown.
        /// </summary>
        private List<string> BuildFlashArguments(string scriptPath)
        {
            var args = new List<string>
            {
                "-s", ScriptsRoot,
                "-f", "interface/" + _chosen.Config,
                "-c", "transport select " + _chosen.Transport
            };
            AddSerial(args, _useSerial);
            if (_request.ConnectUnderReset && Flavor == EngineFlavor.St)
            {
                args.Add("-c"); args.Add("set CONNECT_UNDER_RESET 1");
            }
            args.Add("-f"); args.Add("target/" + TargetScript);
            args.Add("-c"); args.Add("adapter speed " + _request.SpeedKhz.ToString(CultureInfo.InvariantCulture));
            if (_request.ConnectUnderReset)
            {
                args.Add("-c"); args.Add("reset_config srst_only srst_nogate connect_assert_srst");
            }
            // Run the flash procedure from the script.
            args.Add("-f"); args.Add(scriptPath);
            return args;
        }

        /// <summary>Best-effort recovery after a cancelled flash: re-connect and reset-halt.</summary>
        public void AbortReset()
        {
            // Without a successful probe there is no known interface, so nothing is attempted.
            if (_chosen == null)
            {
                return;
            }
            try
            {
                // Rebuilds the probe's connection arguments, then only connects, reset-halts the
                // target and exits.
                var args = new List<string>
                {
                    "-s", ScriptsRoot,
                    "-f", "interface/" + _chosen.Config,
                    "-c", "transport select " + _chosen.Transport
                };
                AddSerial(args, _useSerial);
                if (_request.ConnectUnderReset && Flavor == EngineFlavor.St)
                {
                    args.Add("-c"); args.Add("set CONNECT_UNDER_RESET 1");
                }
                args.Add("-f"); args.Add("target/" + TargetScript);
                args.Add("-c"); args.Add("adapter speed " + _request.SpeedKhz.ToString(CultureInfo.InvariantCulture));
                if (_request.ConnectUnderReset)
                {
                    args.Add("-c"); args.Add("reset_config srst_only srst_nogate connect_assert_srst");
                }
                args.Add("-c"); args.Add("init");
                args.Add("-c"); args.Add("reset halt");
                args.Add("-c"); args.Add("shutdown");
                // Uses CancellationToken.None so recovery still runs after the flash itself was
                // cancelled. The result is ignored and any exception is swallowed below.
                OpenOcdRunner.Run(EngineExe, args, TimeSpan.FromSeconds(AbortResetTimeoutSeconds), CancellationToken.None);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Turns each segment into aligned chunk files named w0000.bin, w0001.bin and so on, with
        /// numbering running across all segments. Segments starting in the option-byte area are
        /// skipped with a log line. Any other segment whose first or last byte lies outside the
        /// parsed banks throws.
        /// </summary>
        private List<ChunkInfo> PrepareChunks(FirmwareImage image, string tempDir, Action<string> log)
        {
            var chunks = new List<ChunkInfo>();
            int counter = 0;
            foreach (FirmwareSegment segment in image.Segments)
            {
                byte[] segData = segment.Data;
                uint segAddr = segment.Address;
                // First and last byte in flash; the chunk loop splits the writes at bank boundaries.
                bool inBank = RemainingInBank(segAddr) > 0 && RemainingInBank(segAddr + (uint)segData.Length - 1) > 0;
                if (!inBank)
                {
                    // The option-byte / system area (0x1FFxxxxx) is skipped; anything else outside
                    // flash is an error.
                    bool optionBytes = segAddr >= 0x1FF00000u && segAddr < 0x20000000u;
                    if (optionBytes)
                    {
                        if (log != null)
                        {
                            log(string.Format(CultureInfo.InvariantCulture, "Skipped option-byte segment at 0x{0:X8} ({1} bytes).", segAddr, segData.Length));
                        }
                        continue;
                    }
                    throw new OpenOcdException(string.Format(
                        CultureInfo.InvariantCulture,
                        SwdTexts.T("MsgAddressOutsideFlash"),
                        segAddr.ToString("X8", CultureInfo.InvariantCulture)));
                }

                // Align the write window to 4 bytes (word writes), padding with erased-flash 0xFF.
                int leadPad = (int)(segAddr % 4);
                // Example: a 5-byte segment at 0x08000002 gets 2 leading 0xFF bytes and starts at
                // 0x08000000 with 7 bytes. The trailing step below then adds one 0xFF, for 8
                // bytes.
                if (leadPad != 0)
                {
                    var padded = new byte[leadPad + segData.Length];
                    for (int i = 0; i < leadPad; i++)
                    {
                        padded[i] = 0xFF;
                    }
                    Array.Copy(segData, 0, padded, leadPad, segData.Length);
                    segData = padded;
                    segAddr = segAddr - (uint)leadPad;
                }
                // Pads the end up to the next multiple of 4 with 0xFF.
                int trailing = segData.Length % 4;
                if (trailing != 0)
                {
                    var padded = new byte[segData.Length + (4 - trailing)];
                    Array.Copy(segData, padded, segData.Length);
                    for (int i = segData.Length; i < padded.Length; i++)
                    {
                        padded[i] = 0xFF;
                    }
                    segData = padded;
                }

                // Example: 40 KiB inside one bank gives chunks of 16, 16 and 8 KiB. A segment
                // crossing a bank end is cut at the boundary and continues in the next bank.
                int written = 0;
                while (written < segData.Length)
                {
                    uint chunkAddr = segAddr + (uint)written;
                    int bankRemaining = RemainingInBank(chunkAddr);
                    // Reached when both ends of the segment are in flash but a gap between banks
                    // lies inside it; the address of the gap is reported.
                    if (bankRemaining <= 0)
                    {
                        throw new OpenOcdException(string.Format(
                            CultureInfo.InvariantCulture,
                            SwdTexts.T("MsgAddressOutsideFlash"),
                            chunkAddr.ToString("X8", CultureInfo.InvariantCulture)));
                    }
                    int length = Math.Min(ChunkSize, Math.Min(segData.Length - written, bankRemaining));
                    // The four-digit counter keeps the names in write order. TclChunkName later
                    // uses only this file name.
                    string name = "w" + counter.ToString("D4", CultureInfo.InvariantCulture) + ".bin";
                    string path = Path.Combine(tempDir, name);
                    var slice = new byte[length];
                    Array.Copy(segData, written, slice, 0, length);
                    File.WriteAllBytes(path, slice);
                    chunks.Add(new ChunkInfo { Path = path, Address = chunkAddr, Length = length });
                    written += length;
                    counter++;
                }
            }
            return chunks;
        }

        /// <summary>
        /// Returns the distance from the address to the end of the bank containing it, capped at
        /// int.MaxValue. A result of 0 means the address is in no parsed bank, which callers treat
        /// as outside flash.
        /// </summary>
        private int RemainingInBank(uint address)
        {
            foreach (FlashBank bank in Banks)
            {
                if (bank.Contains(address, 1))
                {
                    return (int)Math.Min(int.MaxValue, bank.EndAddress - address);
                }
            }
            return 0;
        }

        /// <summary>Erase ranges: the whole banks for a full erase, otherwise one merged range per bank touched by the image.</summary>
        private List<FlashRange> BuildEraseRanges(FirmwareImage image, List<ChunkInfo> chunks)
        {
            // BankIndex here is the position among banks of nonzero size. ParseBanks already drops
            // zero-size banks, so it matches the Banks index.
            if (_request.FullErase)
            {
                return Banks
                    .Where(b => b.Size > 0)
                    .Select((b, index) => new FlashRange { BankIndex = index, Address = b.BaseAddress, Length = b.Size })
                    .ToList();
            }

            var raw = new List<FlashRange>();
            foreach (FirmwareSegment segment in image.Segments)
            {
                // Each segment is widened to 4-byte boundaries, as PrepareChunks pads it, and then
                // clipped to each bank it overlaps, giving one raw range per bank.
                uint start = segment.Address;
                uint end = (uint)(segment.Address + segment.Data.Length);
                if (start % 4 != 0)
                {
                    start -= start % 4;
                }
                uint tail = end % 4;
                if (tail != 0)
                {
                    end += 4 - tail;
                }

                for (int index = 0; index < Banks.Count; index++)
                {
                    FlashBank bank = Banks[index];
                    uint lo = Math.Max(start, bank.BaseAddress);
                    uint hi = Math.Min(end, bank.EndAddress);
                    if (lo < hi)
                    {
                        raw.Add(new FlashRange { BankIndex = index, Address = lo, Length = hi - lo });
                    }
                }
            }

            // Sorting by address lets a single pass merge neighbours. Example: 0x08000000 length
            // 0x100 and 0x08000100 length 0x40 in the same bank touch and become 0x08000000 length
            // 0x140.
            raw.Sort(delegate(FlashRange a, FlashRange b) { return a.Address.CompareTo(b.Address); });
            var merged = new List<FlashRange>();
            foreach (FlashRange range in raw)
            {
                if (merged.Count > 0)
                {
                    FlashRange last = merged[merged.Count - 1];
                    if (range.BankIndex == last.BankIndex && range.Address <= last.Address + last.Length)
                    {
                        uint newEnd = Math.Max(last.Address + last.Length, range.Address + range.Length);
                        last.Length = newEnd - last.Address;
                        continue;
                    }
                }
                // A copy is added, so extending last.Length never changes the entries in raw.
                merged.Add(new FlashRange { BankIndex = range.BankIndex, Address = range.Address, Length = range.Length });
            }
            return merged;
        }

        /// <summary>
        /// The generated script runs in this order: connect and halt, erase every range, write
        /// every chunk, optionally verify every chunk, optionally reset and run, then echo
        /// FLASH_DONE and shut down. Flash counts the echoed CHUNK and VERIFY markers to compute
        /// progress.
        /// </summary>
        private string BuildFlashScript(List<ChunkInfo> chunks, List<FlashRange> eraseRanges)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Generated by STM32 Multi-SWD Flasher");
            sb.AppendLine("init");
            sb.AppendLine("adapter speed " + _request.SpeedKhz.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("halt");

            foreach (FlashRange range in eraseRanges)
            {
                // The pad option lets OpenOCD widen each range to whole sectors instead of
                // rejecting a range that does not start or end on a sector boundary.
                sb.AppendLine("flash erase_address pad " + HexAddress(range.Address) + " " + HexAddress(range.Length));
            }

            int index = 0;
            foreach (ChunkInfo chunk in chunks)
            {
                sb.AppendLine("echo CHUNK:" + index.ToString(CultureInfo.InvariantCulture));
                // Chunks are raw binaries, so the "bin" type and an explicit address place each
                // one.
                sb.AppendLine("flash write_image " + TclChunkName(chunk.Path) + " " + HexAddress(chunk.Address) + " bin");
                index++;
            }

            if (_request.Verify)
            {
                index = 0;
                foreach (ChunkInfo chunk in chunks)
                {
                    sb.AppendLine("echo VERIFY:" + index.ToString(CultureInfo.InvariantCulture));
                    // Verify walks the chunk list in the same order, comparing each file against
                    // flash.
                    sb.AppendLine("flash verify_image " + TclChunkName(chunk.Path) + " " + HexAddress(chunk.Address) + " bin");
                    index++;
                }
            }

            if (_request.AutoRestart)
            {
                sb.AppendLine("reset run");
            }
            sb.AppendLine("echo FLASH_DONE");
            sb.AppendLine("shutdown");
            return sb.ToString();
        }

        /// <summary>
        /// Produces eight uppercase hex digits with a 0x prefix; for example, 134217728 becomes
        /// 0x08000000.
        /// </summary>
        private static string HexAddress(uint value)
        {
            return "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>The chunk's file name as a braced Tcl word, relative to the engine's working directory.</summary>
        private static string TclChunkName(string path)
        {
            // Braces keep the name as one Tcl word without substitution.
            return "{" + Path.GetFileName(path) + "}";
        }

        /// <summary>
        /// Returns banks in output order. Lines that do not match, fail to parse, or report size 0
        /// are skipped, and null input gives an empty list.
        /// </summary>
        private static List<FlashBank> ParseBanks(List<string> lines)
        {
            var banks = new List<FlashBank>();
            if (lines == null)
            {
                return banks;
            }
            foreach (string raw in lines)
            {
                Match m = BankRegex.Match(raw ?? string.Empty);
                if (!m.Success)
                {
                    continue;
                }
                int index;
                uint baseAddr, size;
                if (!int.TryParse(m.Groups["index"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ||
                    !uint.TryParse(m.Groups["base"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out baseAddr) ||
                    !uint.TryParse(m.Groups["size"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size) ||
                    size == 0)
                {
                    continue;
                }
                banks.Add(new FlashBank { Index = index, Name = m.Groups["name"].Value, BaseAddress = baseAddr, Size = size });
            }
            return banks;
        }

        /// <summary>
        /// Keeps up to 8 distinct trimmed lines that mention a device id, flash size, STM32,
        /// Cortex-M or a halted target, joined with " | ".
        /// </summary>
        private static string BuildChipInfo(List<string> lines)
        {
            if (lines == null)
            {
                return string.Empty;
            }
            IEnumerable<string> picked = lines
                .Select(l => (l ?? string.Empty).Trim())
                .Where(l => l.Length > 0 &&
                            (l.IndexOf("device id", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             l.IndexOf("flash size", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             l.IndexOf("STM32", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             l.IndexOf("Cortex-M", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             l.IndexOf("target halted", StringComparison.OrdinalIgnoreCase) >= 0));
            return string.Join(" | ", picked.Distinct().Take(8));
        }

        /// <summary>
        /// Matches "Error:" or either of the two failure banners, case-sensitively. It is used both
        /// on live flash output and on finished probe output.
        /// </summary>
        internal static bool IsErrorLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            return line.IndexOf("Error:", StringComparison.Ordinal) >= 0 ||
                   line.IndexOf("** Programming Failed **", StringComparison.Ordinal) >= 0 ||
                   line.IndexOf("** Verify Failed **", StringComparison.Ordinal) >= 0;
        }

        private static string FirstError(List<string> lines)
        {
            if (lines == null)
            {
                return null;
            }
            foreach (string line in lines)
            {
                if (IsErrorLine(line))
                {
                    return CleanError(line);
                }
            }
            return null;
        }

        /// <summary>
        /// Example: "Error: init mode failed" becomes "init mode failed", since 6 is the length of
        /// "Error:". The two banners lose their asterisks.
        /// </summary>
        private static string CleanError(string line)
        {
            string text = (line ?? string.Empty).Trim();
            int index = text.IndexOf("Error:", StringComparison.Ordinal);
            if (index >= 0)
            {
                text = text.Substring(index + 6).Trim();
            }
            text = text.Replace("** Programming Failed **", "Programming Failed")
                       .Replace("** Verify Failed **", "Verify Failed");
            return text;
        }

        /// <summary>
        /// Returns the last four non-blank lines at most, trimmed and joined with " | ", or null
        /// when there is nothing to show.
        /// </summary>
        private static string Tail(List<string> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                return null;
            }
            var relevant = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
            if (relevant.Count == 0)
            {
                return null;
            }
            int start = Math.Max(0, relevant.Count - 4);
            return string.Join(" | ", relevant.Skip(start));
        }
    }
}
