/*
 * Probe family set by ProbeEnumerator; Unknown makes ProbeInfo.CanFlash false.
 */
namespace St32SwdFlasher.Engine
{
    internal enum ProbeKind
    {
        StLink = 0,
        JLink = 1,
        CmsisDap = 2,
        Unknown = 3
    }
}
