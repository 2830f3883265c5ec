using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// Enumerates probes by VID/PID, with a name-based fallback for CMSIS-DAP boards.
    /// </summary>
    internal static class ProbeEnumerator
    {
        /// <summary>
        /// Never throws: a WMI failure returns whatever was collected so far, possibly nothing. The
        /// result is unique per Key and ordered by kind, then serial.
        /// </summary>
        public static List<ProbeInfo> Enumerate()
        {
            var result = new List<ProbeInfo>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                           new SelectQuery("SELECT DeviceID,PNPDeviceID,Name,Service,Status,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'")))
                using (var rows = searcher.Get())
                {
                    // Snapshot rows first: the per-interface Service lookup needs a fresh query while
                    // the outer enumeration must not be re-entered.
                    var snapshot = new List<ManagementObject>();
                    foreach (ManagementObject r in rows) snapshot.Add(r);

                    // Interfaces are indexed from the whole snapshot before any parent is built,
                    // so every parent sees all its MI_ rows whatever the enumeration order.
                    var ifaces = CollectInterfaces(snapshot);
                    foreach (var row in snapshot)
                    {
                        var item = TryCreate(row, ifaces);
                        if (item != null) result.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                // swallow enumeration failures and render an empty list
            }

            // Rows with the same Key keep the first one seen. Kind sorts by enum value: ST-Link,
            // J-Link, then CMSIS-DAP.
            return result
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(p => p.Kind)
                .ThenBy(p => p.Serial, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private sealed class ProbeInterface
        {
            public ushort Vid;
            public ushort Pid;
            public string Service;
        }

        /// <summary>
        /// Index every MI_xx interface (which Win32_PnPEntity exposes separately from its parent composite
        /// device) by VID/PID. Used to tell whether a probe still has a WinUSB interface even when the
        /// parent row itself is bound to another driver.
        /// </summary>
        private static List<ProbeInterface> CollectInterfaces(IEnumerable<ManagementObject> rows)
        {
            var list = new List<ProbeInterface>();
            foreach (var row in rows)
            {
                // A failing row is skipped so one bad entry doesn't drop the rest.
                try
                {
                    var pnp = Convert.ToString(row["PNPDeviceID"]);
                    // Only interface rows are indexed here; parent rows are handled by TryCreate.
                    if (string.IsNullOrWhiteSpace(pnp) || pnp.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    ushort vid;
                    ushort pid;
                    if (!TryParseVidPid(pnp, out vid, out pid)) continue;

                    list.Add(new ProbeInterface
                    {
                        Vid = vid,
                        Pid = pid,
                        Service = Convert.ToString(row["Service"])
                    });
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// A substring match, so any service name containing winusb or libusb, in any case, counts
        /// as usable.
        /// </summary>
        private static bool IsUsableDriverService(string service)
        {
            if (string.IsNullOrWhiteSpace(service)) return false;
            var s = service.Trim();
            return s.IndexOf("winusb", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("libusb", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ProbeInfo TryCreate(ManagementObject row, List<ProbeInterface> interfaces)
        {
            try
            {
                var pnp = Convert.ToString(row["PNPDeviceID"]);
                if (string.IsNullOrWhiteSpace(pnp) || !pnp.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
                    return null;

                ushort vid, pid;
                if (!TryParseVidPid(pnp, out vid, out pid)) return null;

                var name = Convert.ToString(row["Name"]);
                var svc = Convert.ToString(row["Service"]);

                // VID/PID checks take priority over the name heuristic, so an ST-LINK whose name
                // mentions DAPLink is still reported as StLink.
                bool isStLink = ProbeIds.IsStLink(vid, pid);
                bool isJLink = ProbeIds.IsJLink(vid);
                if (!isStLink && !isJLink && !ProbeIds.LooksLikeCmsisDap(name, svc))
                    return null;

                // J-Link VCOM / CDC interface rows carry an MI_xx suffix; only the parent
                // composite device is a usable selection target. This also drops WinUSB MI_01 rows.
                if (pnp.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0)
                    return null;

                // An entry "has no driver" when the device is in an error or unknown state, or
                // has no service while not reporting OK.
                int code;
                // A missing or non-numeric error code does not mark the driver missing by itself.
                bool hasCode = int.TryParse(Convert.ToString(row["ConfigManagerErrorCode"]), out code);
                string status = Convert.ToString(row["Status"]);
                bool driverMissing = (hasCode && code != 0)
                    || string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "Unknown", StringComparison.OrdinalIgnoreCase)
                    || (string.IsNullOrWhiteSpace(svc) && !string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase));

                ProbeKind kind = isStLink ? ProbeKind.StLink : (isJLink ? ProbeKind.JLink : ProbeKind.CmsisDap);

                // Interfaces are matched on VID/PID only, not on this parent's instance path.
                bool hasUsableIface = false;
                foreach (var iface in interfaces)
                {
                    if (iface.Vid != vid || iface.Pid != pid) continue;
                    if (IsUsableDriverService(iface.Service)) { hasUsableIface = true; break; }
                }

                return new ProbeInfo
                {
                    Kind = kind,
                    Serial = ExtractSerial(pnp),
                    DisplayName = string.IsNullOrWhiteSpace(name) ? null : name,
                    PnpDeviceId = pnp,
                    Service = svc,
                    DriverMissing = driverMissing,
                    HasUsableInterface = hasUsableIface
                };
            }
            catch
            {
                return null; // skip malformed rows
            }
        }

        /// <summary>
        /// Expects four hex digits after the first VID_ and the first PID_. For example,
        /// "USB\VID_0483&amp;PID_3748\ABC123" gives vid 0x0483 and pid 0x3748.
        /// </summary>
        private static bool TryParseVidPid(string pnp, out ushort vid, out ushort pid)
        {
            vid = 0;
            pid = 0;
            int iv = pnp.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
            int ip = pnp.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
            if (iv < 0 || ip < 0) return false;
            // This bounds check keeps Substring from throwing on a truncated id.
            if (iv + 8 > pnp.Length || ip + 8 > pnp.Length) return false;

            return ushort.TryParse(pnp.Substring(iv + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out vid)
                && ushort.TryParse(pnp.Substring(ip + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out pid);
        }

        /// <summary>
        /// PnP serial is the trailing segment of the instance path: "...\SERIAL". An empty serial or one
        /// containing '&amp;' (a running index such as "&amp;0") is reported as null.
        /// </summary>
        private static string ExtractSerial(string pnp)
        {
            // For example, "USB\VID_0483&PID_3748\ABC123" gives "ABC123", while a last segment
            // such as "5&1A2B&0&1" gives null.
            int slash = pnp.LastIndexOf('\\');
            // Returns null when there is no backslash or the id ends with one.
            if (slash < 0 || slash + 1 >= pnp.Length) return null;

            string serial = pnp.Substring(slash + 1).Trim();
            if (serial.Length == 0 || serial.IndexOf('&') >= 0) return null;  // a running index "&0", not a real serial
            return serial;
        }
    }
}
