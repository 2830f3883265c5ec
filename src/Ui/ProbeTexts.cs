using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    /// <summary>The texts of the listen dialog, filled by the main window in the current language.</summary>
    internal sealed class ProbeListenStrings
    {
        public string WindowTitle { get; set; }
        public string Heading { get; set; }
        public string Steps { get; set; }
        public string CurrentProbesFormat { get; set; }
        public string AddedCountFormat { get; set; }
        public string EmptyHint { get; set; }
        public string StopText { get; set; }
    }

    /// <summary>The driver-state line drawn under a probe's name.</summary>
    internal static class ProbeStatusText
    {
        public static string Describe(ProbeInfo probe)
        {
            if (probe == null)
            {
                return string.Empty;
            }
            switch (probe.DriverState)
            {
                case ProbeDriverState.NeedsWinUsb:
                    return SwdTexts.T("DriverNeedsWinUsb");
                case ProbeDriverState.Missing:
                    return SwdTexts.T("DriverMissing");
                default:
                    return SwdTexts.T("ProbeReady");
            }
        }
    }
}
