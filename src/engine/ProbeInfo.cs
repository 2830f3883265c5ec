/*
 * Holds one probe row filled in by ProbeEnumerator and derives from it the labels, deduplication
 * key and driver readiness shown to the user. Key groups rows by kind plus serial, or PnP ID when
 * there is no serial. DriverState combines DriverMissing, the J-Link driver check and
 * JLinkLocator.IsInstalled, and CanFlash additionally requires a known kind.
 */
using System;

namespace St32SwdFlasher.Engine
{
    /// <summary>Probe row for the picker. Serial may be null when the device reports none; engine falls back to same-kind ordinal.</summary>
    internal sealed class ProbeInfo
    {
        public ProbeKind Kind { get; set; }
        public string Serial { get; set; }
        public string DisplayName { get; set; }
        public string PnpDeviceId { get; set; }
        public string Service { get; set; }
        public bool DriverMissing { get; set; }
        public bool HasUsableInterface { get; set; }
        public bool CdcInterface { get; set; }

        /// <summary>
        /// Falls back to the PnP ID when Serial is blank so serial-less probes still get distinct
        /// keys; upper-casing makes keys match regardless of case, e.g. StLink with serial "abc"
        /// gives "StLink|ABC".
        /// </summary>
        public string Key
        {
            get
            {
                string k = string.IsNullOrWhiteSpace(Serial) ? PnpDeviceId : Serial;
                return Kind + "|" + (k ?? string.Empty).ToUpperInvariant();
            }
        }

        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case ProbeKind.StLink: return "ST-Link";
                    case ProbeKind.JLink: return "J-Link";
                    case ProbeKind.CmsisDap: return "CMSIS-DAP";
                    default: return "Probe";
                }
            }
        }

        public string ShortLabel
        {
            get
            {
                string name = string.IsNullOrWhiteSpace(DisplayName) ? KindLabel : DisplayName.Trim();
                // A blank serial leaves just the name, e.g. "ST-Link"; otherwise the serial is
                // appended, as in "ST-Link (123)".
                return string.IsNullOrWhiteSpace(Serial) ? name : name + " (" + Serial + ")";
            }
        }

        /// <summary>True when the driver is ready and the probe kind is known.</summary>
        public bool CanFlash { get { return DriverState == ProbeDriverState.Ready && Kind != ProbeKind.Unknown; } }

        /// <summary>True when the interface is already bound to WinUSB (or a compatible variant).</summary>
        public bool HasWinUsbDriver { get { return LooksLikeWinUsb(Service) || HasUsableInterface; } }

        /// <summary>
        /// Only a J-Link counts here, and only when neither its own service nor a WinUSB/libusb
        /// child interface gives it a WinUSB-style binding.
        /// </summary>
        public bool UsesSeggerDriver { get { return Kind == ProbeKind.JLink && !HasWinUsbDriver; } }

        public ProbeDriverState DriverState
        {
            get
            {
                // Missing is checked first, so a driverless J-Link reports Missing rather than
                // NeedsWinUsb.
                if (DriverMissing) return ProbeDriverState.Missing;
                // A J-Link on the vendor driver is Ready only when the J-Link software is
                // installed; otherwise the state is NeedsWinUsb.
                if (UsesSeggerDriver && !JLinkLocator.IsInstalled) return ProbeDriverState.NeedsWinUsb;
                return ProbeDriverState.Ready;
            }
        }

        /// <summary>
        /// Case-insensitive substring match on "winusb" only, whereas the enumerator's interface
        /// check also accepts libusb.
        /// </summary>
        private static bool LooksLikeWinUsb(string service)
        {
            if (string.IsNullOrWhiteSpace(service)) return false;
            return service.IndexOf("winusb", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
