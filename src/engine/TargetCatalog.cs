/*
 * Describes the supported STM32 families as a fixed table, each naming the OpenOCD target script
 * for the ST build and, where one exists, the script for the upstream build. Find looks a family
 * up by id, Default returns the STM32F1 entry, and Available narrows the table to families whose
 * script files are on disk in the folders OpenOcdLocator reports. Both All and Available keep the
 * table order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace St32SwdFlasher.Engine
{
    /// <summary>Target-family metadata: display name and the ST / upstream OpenOCD target scripts.</summary>
    internal sealed class TargetFamily
    {
        /// <summary>
        /// Id is what Find matches and, with '+' removed, the J-Link device prefix; DisplayName is
        /// what ToString returns.
        /// </summary>
        public string Id;
        public string DisplayName;
        /// <summary>
        /// A bare file name; Available joins it with the ST target scripts folder.
        /// </summary>
        public string StScript;
        /// <summary>Null when upstream ships no config (STM32C0, STM32H5, STM32U0, STM32WBA, STM32WL3, STM32WB0, STM32L4+, STM32U3).</summary>
        public string UpstreamScript;

        /// <summary>
        /// Null and empty both mean unsupported, and Available then never looks in the upstream
        /// folder.
        /// </summary>
        public bool SupportsUpstream { get { return !string.IsNullOrEmpty(UpstreamScript); } }

        /// <summary>"STM32L4+" is not a valid J-Link device name, so the + is stripped for -Device.</summary>
        public string JLinkPrefix { get { return (Id ?? string.Empty).Replace("+", string.Empty); } }

        /// <summary>
        /// Returning DisplayName makes any code that formats the object show the family name.
        /// </summary>
        public override string ToString() { return DisplayName; }
    }

    /// <summary>
    /// Every lookup returns entries of the one static table rather than copies.
    /// </summary>
    internal static class TargetCatalog
    {
        /// <summary>
        /// Ids differ even case-insensitively, so Find's first match is the only match;
        /// STM32WB/STM32WB0 and STM32WL/STM32WL3 are separate ids matched whole, not by prefix, and
        /// some upstream names differ from the ST ones, e.g. stm32l0.cfg against stm32l0x.cfg.
        /// </summary>
        private static readonly TargetFamily[] Families = new[]
        {
            new TargetFamily { Id = "STM32C0", DisplayName = "STM32C0", StScript = "stm32c0x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32F0", DisplayName = "STM32F0", StScript = "stm32f0x.cfg", UpstreamScript = "stm32f0x.cfg" },
            new TargetFamily { Id = "STM32F1", DisplayName = "STM32F1", StScript = "stm32f1x.cfg", UpstreamScript = "stm32f1x.cfg" },
            new TargetFamily { Id = "STM32F2", DisplayName = "STM32F2", StScript = "stm32f2x.cfg", UpstreamScript = "stm32f2x.cfg" },
            new TargetFamily { Id = "STM32F3", DisplayName = "STM32F3", StScript = "stm32f3x.cfg", UpstreamScript = "stm32f3x.cfg" },
            new TargetFamily { Id = "STM32F4", DisplayName = "STM32F4", StScript = "stm32f4x.cfg", UpstreamScript = "stm32f4x.cfg" },
            new TargetFamily { Id = "STM32F7", DisplayName = "STM32F7", StScript = "stm32f7x.cfg", UpstreamScript = "stm32f7x.cfg" },
            new TargetFamily { Id = "STM32G0", DisplayName = "STM32G0", StScript = "stm32g0x.cfg", UpstreamScript = "stm32g0x.cfg" },
            new TargetFamily { Id = "STM32G4", DisplayName = "STM32G4", StScript = "stm32g4x.cfg", UpstreamScript = "stm32g4x.cfg" },
            new TargetFamily { Id = "STM32H5", DisplayName = "STM32H5", StScript = "stm32h5x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32H7", DisplayName = "STM32H7", StScript = "stm32h7x.cfg", UpstreamScript = "stm32h7x.cfg" },
            new TargetFamily { Id = "STM32L0", DisplayName = "STM32L0", StScript = "stm32l0x.cfg", UpstreamScript = "stm32l0.cfg" },
            new TargetFamily { Id = "STM32L1", DisplayName = "STM32L1", StScript = "stm32l1x.cfg", UpstreamScript = "stm32l1.cfg" },
            new TargetFamily { Id = "STM32L4", DisplayName = "STM32L4", StScript = "stm32l4x.cfg", UpstreamScript = "stm32l4x.cfg" },
            new TargetFamily { Id = "STM32L4+", DisplayName = "STM32L4+", StScript = "stm32l4plusx.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32L5", DisplayName = "STM32L5", StScript = "stm32l5x.cfg", UpstreamScript = "stm32l5x.cfg" },
            new TargetFamily { Id = "STM32U0", DisplayName = "STM32U0", StScript = "stm32u0x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32U3", DisplayName = "STM32U3", StScript = "stm32u3x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32U5", DisplayName = "STM32U5", StScript = "stm32u5x.cfg", UpstreamScript = "stm32u5x.cfg" },
            new TargetFamily { Id = "STM32WB0", DisplayName = "STM32WB0", StScript = "stm32wb0x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32WBA", DisplayName = "STM32WBA", StScript = "stm32wbax.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32WB", DisplayName = "STM32WB", StScript = "stm32wbx.cfg", UpstreamScript = "stm32wbx.cfg" },
            new TargetFamily { Id = "STM32WL3", DisplayName = "STM32WL3", StScript = "stm32wl3x.cfg", UpstreamScript = null },
            new TargetFamily { Id = "STM32WL", DisplayName = "STM32WL", StScript = "stm32wlx.cfg", UpstreamScript = "stm32wlx.cfg" }
        };

        /// <summary>
        /// Exposes the array itself as an IList, in table order.
        /// </summary>
        public static IList<TargetFamily> All { get { return Families; } }

        public static TargetFamily Default
        {
            // Uses an exact, case-sensitive id match, unlike Find; the table contains "STM32F1",
            // so First finds it.
            get { return Families.First(f => f.Id == "STM32F1"); }
        }

        public static TargetFamily Find(string id)
        {
            // Blank or null ids return null without scanning, and an unknown id also returns null;
            // matching ignores case, so Find("stm32g4") returns the STM32G4 entry.
            if (string.IsNullOrWhiteSpace(id)) return null;
            foreach (var f in Families)
                if (string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Families whose target script exists in the ST and/or upstream scripts folder, according to the filter.
        /// </summary>
        public static List<TargetFamily> Available(TargetFamilyFilter filter)
        {
            // Folder paths are read once per call and the files are checked on every call, so the
            // result follows the current installation.
            string stTargetDir = OpenOcdLocator.StTargetScriptsDir;
            string upstreamTargetDir = OpenOcdLocator.UpstreamTargetScriptsDir;
            return Families.Where(f =>
            {
                bool stAvailable = File.Exists(Path.Combine(stTargetDir, f.StScript));
                // SupportsUpstream short-circuits, so a null UpstreamScript never reaches
                // Path.Combine, which throws on null.
                bool upstreamAvailable = f.SupportsUpstream && File.Exists(Path.Combine(upstreamTargetDir, f.UpstreamScript));
                // StLinkOnly checks only the ST folder and UpstreamOnly only the upstream one; any
                // other filter value accepts a family present in either, e.g. STM32H5 can qualify
                // only through its ST script.
                if (filter == TargetFamilyFilter.StLinkOnly) return stAvailable;
                if (filter == TargetFamilyFilter.UpstreamOnly) return upstreamAvailable;
                return stAvailable || upstreamAvailable;
            }).ToList();
        }
    }
}
