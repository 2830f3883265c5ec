using System;

namespace St32SwdFlasher.Engine
{
    /// <summary>A flash step failed; the message is shown to the user as is.</summary>
    internal class FlashException : Exception
    {
        public FlashException(string message) : base(message)
        {
        }
    }

    internal sealed class OpenOcdException : FlashException
    {
        public OpenOcdException(string message) : base(message)
        {
        }
    }
}
