/*
 * Probe-kind filter; Any is zero and, unlike ProbeKind, there is no Unknown.
 */
namespace St32SwdFlasher.Engine
{
    internal enum ProbeKindFilter
    {
        Any = 0,
        StLink = 1,
        JLink = 2,
        CmsisDap = 3
    }
}
