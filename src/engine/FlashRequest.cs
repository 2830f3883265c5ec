namespace St32SwdFlasher.Engine
{
    /// <summary>Everything one probe's flash run needs, built per selected probe by the window.</summary>
    internal sealed class FlashRequest
    {
        public ProbeInfo Probe { get; set; }
        public FirmwareImage Image { get; set; }
        public TargetFamily Target { get; set; }
        public int SpeedKhz { get; set; }
        public bool ConnectUnderReset { get; set; }
        public bool Verify { get; set; }
        public bool FullErase { get; set; }
        public bool AutoRestart { get; set; }
    }
}
