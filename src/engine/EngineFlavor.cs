/*
 * Selects between the St and Upstream variants; St is the zero default.
 */
namespace St32SwdFlasher.Engine
{
    internal enum EngineFlavor
    {
        St = 0,
        Upstream = 1
    }
}
