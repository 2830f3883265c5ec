/*
 * Finds the Commander executable once and caches its folder. On demand, it runs that executable
 * with a command file holding only "exit" and reads the version from the output, caching that as
 * well. Each cache has its own lock, and Reset clears both, so the next CommanderExe or GetVersion
 * call searches and queries again. A failed search is cached too, so IsInstalled stays false until
 * Reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// Finds SEGGER's J-Link software as its installer leaves it: the registry value InstallPath under
    /// Software\SEGGER\J-Link (current user, then local machine), then JLink* folders under Program Files\SEGGER.
    /// </summary>
    internal static class JLinkLocator
    {
        private const string RegistryPath = @"Software\SEGGER\J-Link";
        /// <summary>
        /// Captures the token starting with V that follows "J-Link Commander" in the output.
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(@"J-Link Commander\s+(V\S+)", RegexOptions.Compiled);
        private static readonly object SearchLock = new object();
        private static readonly object VersionLock = new object();
        /// <summary>
        /// Kept separate from _installDir, so a null "not found" result is remembered and doesn't
        /// trigger a new search on every read.
        /// </summary>
        private static bool _searched;
        private static string _installDir;
        private static string _version;

        public static bool IsInstalled { get { return CommanderExe != null; } }

        /// <summary>JLink.exe of the installed software, or null.</summary>
        public static string CommanderExe
        {
            get
            {
                lock (SearchLock)
                {
                    if (!_searched)
                    {
                        _installDir = FindInstallDirectory();
                        _searched = true;
                    }
                    // The cache holds the folder; the executable path is rebuilt on each read.
                    return _installDir == null ? null : Path.Combine(_installDir, "JLink.exe");
                }
            }
        }

        /// <summary>The Commander's version, e.g. "V7.94e"; empty when not installed.</summary>
        public static string GetVersion()
        {
            string exe = CommanderExe;
            if (exe == null)
            {
                return string.Empty;
            }
            lock (VersionLock)
            {
                // Any result is cached, including an empty string from a failed query, so a failed
                // query isn't retried until Reset.
                return _version ?? (_version = QueryVersion(exe));
            }
        }

        /// <summary>Forgets what was found, so the next call searches again.</summary>
        public static void Reset()
        {
            lock (SearchLock)
            {
                _searched = false;
                _installDir = null;
            }
            lock (VersionLock)
            {
                _version = null;
            }
        }

        private static string FindInstallDirectory()
        {
            // The current-user key is checked before the local-machine key. A value whose folder
            // lacks JLink.exe is skipped, not returned.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = root.OpenSubKey(RegistryPath))
                    {
                        string path = key == null ? null : key.GetValue("InstallPath") as string;
                        if (HasCommander(path))
                        {
                            return path;
                        }
                    }
                }
                catch
                {
                    // No access to this hive: try the next place.
                }
            }

            // Program Files is searched before Program Files (x86).
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                try
                {
                    string segger = Path.Combine(Environment.GetFolderPath(folder), "SEGGER");
                    if (!Directory.Exists(segger))
                    {
                        continue;
                    }
                    // Among the JLink* folders, the one whose name sorts last (case-insensitive
                    // ordinal) and that contains JLink.exe wins.
                    string found = Directory.GetDirectories(segger, "JLink*")
                        .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault(HasCommander);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool HasCommander(string directory)
        {
            return !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, "JLink.exe"));
        }

        private static string QueryVersion(string exe)
        {
            string script = Path.Combine(Path.GetTempPath(), "St32SwdFlasher-" + Guid.NewGuid().ToString("N") + ".jlink");
            try
            {
                // A script with only "exit" makes the Commander print its banner and quit. The
                // file is written without a BOM.
                File.WriteAllText(script, "exit" + Environment.NewLine, new UTF8Encoding(false));
                // The timeout is fixed at 15 seconds and the call can't be cancelled; the caller
                // waits for the lock until this finishes.
                OpenOcdRunResult result = OpenOcdRunner.Run(exe, new[] { "-NoGui", "1", "-CommandFile", script }, TimeSpan.FromSeconds(15), CancellationToken.None);
                foreach (string line in result.Lines)
                {
                    // The first output line matching the pattern decides the version.
                    Match m = VersionRegex.Match(line ?? string.Empty);
                    if (m.Success)
                    {
                        return m.Groups[1].Value;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The temp script is deleted on every path; a failed delete is ignored.
                try { File.Delete(script); } catch { }
            }
            // Empty when the run throws or no line matches.
            return string.Empty;
        }
    }
}
