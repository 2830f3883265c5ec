// Stand-in support, shared by the stand-ins in stubs/ (WMI, OpenOCD, J-Link Commander, driver tool):
// reads the bench file that describes the simulated USB probes and the boards wired to them.
// Format (see README): PNPDeviceID | Name | Service | Status | ConfigManagerErrorCode | FlashBase | FlashSize
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace St32SwdFlasher.Bench
{
    internal sealed class BenchDevice
    {
        public int LineNumber;
        public string[] Fields;
        public string BenchDirectory;

        public string PnpDeviceId { get { return Field(0); } }
        public string Name { get { return Field(1); } }
        public string Service { get { return Field(2); } }
        public string Status { get { return Field(3); } }
        public string ConfigManagerErrorCode { get { return Field(4); } }

        public bool IsInterface
        {
            get { return PnpDeviceId.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        public ushort Vid { get { return HexAfter("VID_"); } }
        public ushort Pid { get { return HexAfter("PID_"); } }

        /// <summary>Trailing segment of the instance path; null for none or a running index such as "&amp;0".</summary>
        public string Serial
        {
            get
            {
                string pnp = PnpDeviceId;
                int slash = pnp.LastIndexOf('\\');
                if (slash < 0) return null;
                string serial = pnp.Substring(slash + 1).Trim();
                return serial.Length == 0 || serial.IndexOf('&') >= 0 ? null : serial;
            }
        }

        /// <summary>True when a board is wired to the probe (FlashBase and FlashSize given).</summary>
        public bool HasBoard { get { return Field(5).Length > 0 && Field(6).Length > 0; } }
        public uint FlashBase { get { return ParseHex(Field(5)); } }
        public uint FlashSize { get { return ParseHex(Field(6)); } }

        public bool DriverMissing
        {
            get
            {
                return (ConfigManagerErrorCode.Length > 0 && ConfigManagerErrorCode != "0")
                    || !string.Equals(Status, "OK", StringComparison.OrdinalIgnoreCase)
                    || Service.Length == 0;
            }
        }

        /// <summary>Its own service is WinUSB/libusb, or an interface row of the same VID/PID has one.</summary>
        public bool HasWinUsb(IEnumerable<BenchDevice> bench)
        {
            return IsWinUsbService(Service)
                || bench.Any(i => i.IsInterface && i.Vid == Vid && i.Pid == Pid && IsWinUsbService(i.Service));
        }

        public static bool IsWinUsbService(string service)
        {
            return service.IndexOf("winusb", StringComparison.OrdinalIgnoreCase) >= 0
                || service.IndexOf("libusb", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public string FlashFilePath
        {
            get
            {
                string name = (Serial ?? "line" + LineNumber.ToString(CultureInfo.InvariantCulture)) + ".bin";
                return Path.Combine(Path.Combine(BenchDirectory, "flash"), name);
            }
        }

        public string Field(int index)
        {
            return index < Fields.Length ? Fields[index] : string.Empty;
        }

        /// <summary>The board's flash, created erased (0xFF) on first use.</summary>
        public byte[] ReadFlash()
        {
            string path = FlashFilePath;
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length == FlashSize) return data;
            }
            var erased = new byte[FlashSize];
            for (int i = 0; i < erased.Length; i++) erased[i] = 0xFF;
            return erased;
        }

        public void WriteFlash(byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FlashFilePath));
            File.WriteAllBytes(FlashFilePath, data);
        }

        private ushort HexAfter(string tag)
        {
            string pnp = PnpDeviceId;
            int i = pnp.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            ushort value;
            if (i < 0 || i + tag.Length + 4 > pnp.Length) return 0;
            return ushort.TryParse(pnp.Substring(i + tag.Length, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : (ushort)0;
        }

        private static uint ParseHex(string text)
        {
            string t = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            uint value;
            return uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }

    internal static class BenchFile
    {
        /// <summary>The bench file named by SWD_BENCH, or null when it is unset or missing.</summary>
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SWD_BENCH");
                if (string.IsNullOrWhiteSpace(path)) return null;
                path = Path.GetFullPath(path);
                if (!File.Exists(path)) return null;
                // Stand-ins started as child processes run in other folders: hand them the absolute path.
                Environment.SetEnvironmentVariable("SWD_BENCH", path);
                return path;
            }
        }

        public static List<BenchDevice> Load()
        {
            var devices = new List<BenchDevice>();
            string path = FilePath;
            if (path == null) return devices;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = line.Split('|');
                for (int f = 0; f < fields.Length; f++) fields[f] = fields[f].Trim();
                devices.Add(new BenchDevice { LineNumber = i + 1, Fields = fields, BenchDirectory = Path.GetDirectoryName(path) });
            }
            return devices;
        }
    }
}
