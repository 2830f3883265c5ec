/*
 * Declares a three-valued enum whose zero default is Any.
 */
namespace St32SwdFlasher.Engine
{
    internal enum TargetFamilyFilter
    {
        Any,
        StLinkOnly,
        UpstreamOnly
    }
}
