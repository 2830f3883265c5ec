/*
 * Driver readiness returned by ProbeInfo.DriverState; Ready is zero, the default.
 */
namespace St32SwdFlasher.Engine
{
    internal enum ProbeDriverState
    {
        Ready = 0,
        NeedsWinUsb = 1,
        Missing = 2
    }
}
