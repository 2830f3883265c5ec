/*
 * Names the states a single probe's flash run passes through.
 */
namespace St32SwdFlasher.Engine
{
    internal enum ProbeRunStatus
    {
        Idle,
        Downloading,
        Restarting,
        Stopped,
        Completed
    }
}
