/*
 * Persists per-user settings as key=value lines and a most-recent-first list of firmware paths,
 * both in one folder under the local application data directory. Each load, save and delete
 * catches all exceptions, so loads return empty results and saves do nothing when the disk fails.
 * AddHistory reads the current list through LoadHistory, moves the new path to the front, rewrites
 * the file and returns the list it wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace St32SwdFlasher.Engine
{
    /// <summary>Per-user key=value settings plus a MRU list of up to 10 absolute firmware paths.</summary>
    internal sealed class SettingsStore
    {
        private const int MaxHistoryCount = 10;

        public readonly string DirectoryPath;
        public readonly string SettingsFilePath;
        public readonly string HistoryFilePath;

        public SettingsStore()
        {
            // The folder is created only when saving, so every load has to tolerate it being
            // absent.
            DirectoryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "St32MultiSwdFlasher");
            SettingsFilePath = Path.Combine(DirectoryPath, "settings.ini");
            HistoryFilePath = Path.Combine(DirectoryPath, "firmware_history.txt");
        }

        public Dictionary<string, string> LoadSettings()
        {
            // Keys compare case-insensitively and later lines overwrite earlier ones, so "port=1"
            // followed by "Port=2" leaves 2.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(SettingsFilePath)) return map;
                foreach (string line in File.ReadAllLines(SettingsFilePath))
                {
                    // Lines whose first non-blank character is '#' are comments, matching the
                    // header SaveSettings writes.
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                    int sep = line.IndexOf('=');
                    // sep <= 0 skips lines without '=' and lines that start with '=', which would
                    // give an empty key.
                    if (sep <= 0) continue;
                    // Only the first '=' splits, so "a=b=c" yields key "a" and value "b=c"; both
                    // sides are trimmed.
                    map[line.Substring(0, sep).Trim()] = line.Substring(sep + 1).Trim();
                }
            }
            catch { }
            return map;
        }

        public void SaveSettings(IDictionary<string, string> values)
        {
            try
            {
                if (!Directory.Exists(DirectoryPath)) Directory.CreateDirectory(DirectoryPath);
                var lines = new List<string>
                {
                    "# STM32 Multi-SWD Flasher settings",
                    "# key=value; unknown values fall back to defaults"
                };
                // Sorting by key gives the same file order whatever the dictionary order; a null
                // value is written as empty and reloads as an empty string.
                foreach (var kv in values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    lines.Add(kv.Key + "=" + (kv.Value ?? string.Empty));
                File.WriteAllLines(SettingsFilePath, lines);
            }
            catch { }
        }

        public string[] LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryFilePath)) return new string[0];
                // Drops blank lines and case-insensitive duplicates, keeping the first, so a
                // hand-edited file still yields at most ten entries in file order.
                return File.ReadAllLines(HistoryFilePath)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxHistoryCount)
                    .ToArray();
            }
            catch { return new string[0]; }
        }

        public string[] AddHistory(string filePath)
        {
            // A blank or nonexistent path leaves the history untouched and just returns the
            // current list.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return LoadHistory();
            try
            {
                var items = new List<string>(LoadHistory());
                // Removing any case-insensitive match before inserting at index 0 moves an
                // existing path to the front instead of duplicating it; e.g. [B, A] plus A gives
                // [A, B].
                items.RemoveAll(x => string.Equals(x, filePath, StringComparison.OrdinalIgnoreCase));
                items.Insert(0, filePath);
                // Ten stored entries plus the new one make eleven, so the oldest is dropped.
                if (items.Count > MaxHistoryCount) items = items.Take(MaxHistoryCount).ToList();
                if (!Directory.Exists(DirectoryPath)) Directory.CreateDirectory(DirectoryPath);
                File.WriteAllLines(HistoryFilePath, items);
                return items.ToArray();
            }
            catch { return LoadHistory(); }
        }

        public void ClearHistory()
        {
            // Once the file is gone LoadHistory returns an empty array.
            try { if (File.Exists(HistoryFilePath)) File.Delete(HistoryFilePath); } catch { }
        }
    }
}
