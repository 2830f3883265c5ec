namespace St32SwdFlasher.Engine
{
    /// <summary>One flash bank of the connected target, as the engine reports it.</summary>
    internal sealed class FlashBank
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public uint BaseAddress { get; set; }
        public uint Size { get; set; }

        public uint EndAddress { get { return BaseAddress + Size; } }

        /// <summary>True when [address, address + length) lies inside the bank.</summary>
        public bool Contains(uint address, uint length)
        {
            return address >= BaseAddress && (ulong)address + length <= (ulong)BaseAddress + Size;
        }
    }
}
