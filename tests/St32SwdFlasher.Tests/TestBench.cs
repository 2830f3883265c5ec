/*
 * Sets up the per-test environment that the engine and window tests run against. TestBench creates
 * a unique temp folder holding a bench file and flash images, points SWD_BENCH and XDG_DATA_HOME
 * into it, and deletes the folder on dispose. JLinkInstalledAt swaps the current user's J-Link
 * InstallPath registry value and returns a Restore that writes the previous value back.
 * EngineRun.Flash drives one SwdFlasherEngine download to its finish and records what it reported.
 * Environment variables and the registry are shared by the whole process, so the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using St32SwdFlasher.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace St32SwdFlasher.Tests
{
    /// <summary>A bench file (see stubs/bench.txt) and a settings folder of its own for one test.</summary>
    internal sealed class TestBench : IDisposable
    {
        public TestBench(params string[] lines)
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets a folder no
            // other test or rerun shares.
            Directory = Path.Combine(Path.GetTempPath(), "swd-test-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            BenchPath = Path.Combine(Directory, "bench.txt");
            File.WriteAllLines(BenchPath, lines);
            Environment.SetEnvironmentVariable("SWD_BENCH", BenchPath);
            // Settings written under XDG_DATA_HOME land inside this test's folder, which is where
            // WindowTests looks for settings.ini.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Directory, "data"));
        }

        public string Directory { get; private set; }
        public string BenchPath { get; private set; }

        public string FlashPath(string serial)
        {
            return Path.Combine(Directory, "flash", serial + ".bin");
        }

        public byte[] Flash(string serial)
        {
            return File.ReadAllBytes(FlashPath(serial));
        }

        public void SetFlash(string serial, int size, byte fill)
        {
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "flash"));
            // For example, size 4 with fill 0xFF writes the four bytes FF FF FF FF; SetFlash
            // creates the flash folder that FlashPath assumes.
            File.WriteAllBytes(FlashPath(serial), Enumerable.Repeat(fill, size).ToArray());
        }

        public string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(Directory, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public string WriteFile(string name, IEnumerable<string> lines)
        {
            string path = Path.Combine(Directory, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        public void Dispose()
        {
            // Only SWD_BENCH is cleared here, and any failure to delete the folder is swallowed so
            // cleanup cannot fail the test.
            Environment.SetEnvironmentVariable("SWD_BENCH", null);
            try { System.IO.Directory.Delete(Directory, true); } catch { }
        }

        /// <summary>
        /// Registers J-Link software at installPath (null: none) as SEGGER's installer would, for the test's
        /// duration; the registration that was there before comes back on dispose.
        /// </summary>
        public static IDisposable JLinkInstalledAt(string installPath)
        {
            const string key = @"HKEY_CURRENT_USER\Software\SEGGER\J-Link";
            // Registry.GetValue gives null when the key or the value is absent.
            object before = Microsoft.Win32.Registry.GetValue(key, "InstallPath", null);
            // A null installPath is stored as an empty string, and an absent earlier value is also
            // restored as an empty string rather than removed.
            Microsoft.Win32.Registry.SetValue(key, "InstallPath", installPath ?? string.Empty);
            // JLinkLocator.Reset runs after every registry write, both here and in the restore
            // action.
            JLinkLocator.Reset();
            return new Restore(() =>
            {
                Microsoft.Win32.Registry.SetValue(key, "InstallPath", before ?? string.Empty);
                JLinkLocator.Reset();
            });
        }

        /// <summary>
        /// Runs its action on each Dispose call, with no guard against being disposed twice.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _action;

            public Restore(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                _action();
            }
        }

        /// <summary>One Intel HEX record with its checksum.</summary>
        public static string HexRecord(int type, int address, params byte[] data)
        {
            // Header order is length, address high byte, address low byte, then type, so only the
            // low 16 bits of address and the low 8 bits of the data length are kept.
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            // The checksum is the two's complement of the byte sum: type 0, address 0x0100 and
            // data 01 02 give a sum of 6, so the checksum is 0xFA and the record is
            // ":020100000102FA".
            bytes.Add((byte)(-bytes.Sum(b => b) & 0xFF));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        public static byte[] Pattern(int length, int seed)
        {
            // Length 3 with seed 1 gives 1, 8 and 15; for a non-negative seed every byte stays
            // below 251.
            return Enumerable.Range(0, length).Select(i => (byte)((i * 7 + seed) % 251)).ToArray();
        }
    }

    /// <summary>What one engine run reported, collected as BtnStart_Click's handlers would see it.</summary>
    internal sealed class EngineRun
    {
        /// <summary>
        /// These lists are filled from engine event handlers under a lock on the run object.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Stages = new List<string>();
        public readonly List<string> Logs = new List<string>();
        public bool Done;
        public ProbeRunStatus Status;

        public static EngineRun Flash(FlashRequest request, int sameKindCount, Action<SwdFlasherEngine, CancellationTokenSource> afterStart = null)
        {
            var run = new EngineRun();
            var finished = new ManualResetEventSlim();
            var cts = new CancellationTokenSource();
            var engine = new SwdFlasherEngine();
            // The token is set before Download, so afterStart can cancel a running download
            // through cts.
            engine.SetCancellationToken(cts.Token);
            engine.DownErrorEventHandler += (o, error) => { lock (run) run.Errors.Add(error); };
            engine.DownChangeEventHandler += (o, all, now, message) => { lock (run) run.Stages.Add(message); };
            engine.DownLogEventHandler += (o, message) => { lock (run) run.Logs.Add(message); };
            engine.DownEndEventHandler += o => run.Done = true;
            engine.RunFinishedEventHandler += o => finished.Set();
            // Handlers are attached first so that no event raised by the download is missed.
            Assert.True(engine.Download(request, sameKindCount));
            if (afterStart != null)
            {
                afterStart(engine, cts);
            }
            // Waits up to 60 seconds for RunFinished; Status is read only after that event.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            run.Status = engine.GetCurrentStatus();
            return run;
        }

        public static FlashRequest Request(ProbeInfo probe, FirmwareImage image, string targetId, bool fullErase = false)
        {
            // Fixed at 1000 kHz, with verify and auto restart on, so the tests differ only in
            // probe, image, target and erase mode.
            return new FlashRequest
            {
                Probe = probe,
                Image = image,
                Target = TargetCatalog.Find(targetId),
                SpeedKhz = 1000,
                Verify = true,
                FullErase = fullErase,
                AutoRestart = true
            };
        }
    }
}
