/*
 * Finds the two OpenOCD installations bundled under the application's base directory, tells
 * whether each is present, and reads each one's version by running it with --version. The paths
 * are rebuilt from the base directory on every property read, so only the two version strings are
 * cached. Both version getters share one lock. A first call for either version therefore blocks
 * other callers until its process ends, which can take up to the 15-second timeout.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// The two OpenOCD builds bundled with the program: ST's (for ST-Link) in "openocd-st" and upstream
    /// (for J-Link and CMSIS-DAP) in "openocd-upstream", each with bin/openocd.exe and scripts/.
    /// </summary>
    internal static class OpenOcdLocator
    {
        /// <summary>
        /// Captures the first run of non-whitespace after the banner text. For example, the line
        /// "Open On-Chip Debugger  X-1 (build)" gives "X-1".
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(@"Open On-Chip Debugger\s+(\S+)", RegexOptions.Compiled);
        private static readonly object VersionLock = new object();
        private static string _stVersion;
        private static string _upstreamVersion;

        public static string StEngineExe { get { return EngineExe("openocd-st"); } }
        public static string StScriptsDir { get { return ScriptsDir("openocd-st"); } }
        public static string StTargetScriptsDir { get { return Path.Combine(StScriptsDir, "target"); } }
        public static string UpstreamEngineExe { get { return EngineExe("openocd-upstream"); } }
        public static string UpstreamScriptsDir { get { return ScriptsDir("openocd-upstream"); } }
        public static string UpstreamTargetScriptsDir { get { return Path.Combine(UpstreamScriptsDir, "target"); } }

        public static bool StEngineAvailable
        {
            // An engine counts as available only when both its executable and its scripts folder
            // exist. Neither check starts the process.
            get { return File.Exists(StEngineExe) && Directory.Exists(StScriptsDir); }
        }

        public static bool UpstreamEngineAvailable
        {
            get { return File.Exists(UpstreamEngineExe) && Directory.Exists(UpstreamScriptsDir); }
        }

        public static string GetStVersion()
        {
            lock (VersionLock)
            {
                // An empty result is cached too, because empty is not null. A missing or failing
                // engine is therefore queried only once per process lifetime.
                return _stVersion ?? (_stVersion = QueryVersion(StEngineExe));
            }
        }

        public static string GetUpstreamVersion()
        {
            lock (VersionLock)
            {
                return _upstreamVersion ?? (_upstreamVersion = QueryVersion(UpstreamEngineExe));
            }
        }

        private static string EngineExe(string flavour)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, flavour, "bin", "openocd.exe");
        }

        private static string ScriptsDir(string flavour)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, flavour, "scripts");
        }

        /// <summary>The version that "openocd --version" prints; empty when it can't run.</summary>
        private static string QueryVersion(string exe)
        {
            if (!File.Exists(exe))
            {
                return string.Empty;
            }
            try
            {
                // The exit code is ignored. Lines from both streams are searched in arrival order
                // and the first match wins, so a run that timed out still yields a version if the
                // banner arrived before the kill.
                OpenOcdRunResult result = OpenOcdRunner.Run(exe, new[] { "--version" }, TimeSpan.FromSeconds(15), CancellationToken.None);
                foreach (string line in result.Lines)
                {
                    Match m = VersionRegex.Match(line ?? string.Empty);
                    if (m.Success)
                    {
                        return m.Groups[1].Value;
                    }
                }
            }
            catch
            {
                // An engine that can't start has no version.
            }
            return string.Empty;
        }
    }
}
