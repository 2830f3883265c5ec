// Stand-in for the WinUSB driver tool that the Driver Assistant starts: the real one is a Windows
// program that cannot run here. It binds WinUSB to the bench's probes that lack it (bench file named
// by SWD_BENCH, see README) by rewriting their Service, Status and ConfigManagerErrorCode fields to
// WinUSB, OK and 0; every other line, comment and field of the file stays as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using St32SwdFlasher.Bench;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher.Stubs.DriverTool
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string path = BenchFile.FilePath;
            if (path == null)
            {
                Console.WriteLine("No USB devices: the bench file (SWD_BENCH) is not set or does not exist.");
                return 1;
            }

            List<BenchDevice> devices = BenchFile.Load();
            List<BenchDevice> toBind = devices.Where(d => IsProbe(d) && !d.HasWinUsb(devices)).ToList();
            if (toBind.Count == 0)
            {
                Console.WriteLine("No probe needs the WinUSB driver; nothing was installed.");
                return 0;
            }

            string text = File.ReadAllText(path);
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (BenchDevice device in toBind)
            {
                lines[device.LineNumber - 1] = Rebind(lines[device.LineNumber - 1]);
            }
            File.WriteAllText(path, string.Join(newline, lines));
            foreach (BenchDevice device in toBind)
            {
                Console.WriteLine("Installed WinUSB for " + device.Name + " (" + device.PnpDeviceId + ")");
            }
            return 0;
        }

        /// <summary>An ST-Link, J-Link or CMSIS-DAP device row (interface rows excluded), as the program's ProbeIds tells them.</summary>
        private static bool IsProbe(BenchDevice d)
        {
            if (d.IsInterface || !d.PnpDeviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) return false;
            return ProbeIds.IsStLink(d.Vid, d.Pid) || ProbeIds.IsJLink(d.Vid) || ProbeIds.LooksLikeCmsisDap(d.Name, d.Service);
        }

        /// <summary>Sets fields 3-5 (Service, Status, ConfigManagerErrorCode), keeping the spacing around them.</summary>
        private static string Rebind(string line)
        {
            List<string> fields = line.Split('|').ToList();
            while (fields.Count < 5)
            {
                fields.Add(" ");
            }
            string[] values = { "WinUSB", "OK", "0" };
            for (int i = 0; i < values.Length; i++)
            {
                string field = fields[2 + i];
                string trimmed = field.Trim();
                if (trimmed.Length == 0)
                {
                    bool spaced = field.Length > 0;
                    fields[2 + i] = spaced ? " " + values[i] + (2 + i < fields.Count - 1 ? " " : string.Empty) : values[i];
                    continue;
                }
                int start = field.IndexOf(trimmed, StringComparison.Ordinal);
                fields[2 + i] = field.Substring(0, start) + values[i] + field.Substring(start + trimmed.Length);
            }
            return string.Join("|", fields);
        }
    }
}
