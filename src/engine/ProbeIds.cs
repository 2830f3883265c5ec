using System;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// VID/PID and name tests that decide which USB devices count as probes.
    /// </summary>
    internal static class ProbeIds
    {
        /// <summary>ST-LINK family: VID 0x0483 with a PID from the product list.</summary>
        public static bool IsStLink(ushort vid, ushort pid)
        {
            if (vid != 0x0483) return false;
            foreach (var p in StLinkPids)
                if (p == pid) return true;
            return false;
        }

        private static readonly ushort[] StLinkPids =
        {
            0x3744, 0x3746, 0x3748, 0x3749, 0x374a, 0x374b, 0x374d, 0x374e, 0x374f,
            0x3752, 0x3753, 0x3754, 0x3755, 0x3757
        };

        /// <summary>
        /// Any PID under this VID counts as a J-Link.
        /// </summary>
        public static bool IsJLink(ushort vid) { return vid == 0x1366; }

        /// <summary>Heuristic fallback: a CMSIS-DAP/DAPLink board whose name or service still mentions CMSIS-DAP.</summary>
        public static bool LooksLikeCmsisDap(string name, string service)
        {
            // A null name or service is treated as empty. The space keeps the end of the name and
            // the start of the service from joining into a false match.
            string s = (name ?? string.Empty) + " " + (service ?? string.Empty);
            return s.IndexOf("CMSIS-DAP", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("DAPLink", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
