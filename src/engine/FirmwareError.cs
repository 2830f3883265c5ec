/*
 * Reasons a firmware image can be rejected; NoFile is zero, the default of an unset value.
 */
namespace St32SwdFlasher.Engine
{
    internal enum FirmwareError
    {
        NoFile = 0,
        FileNotFound = 1,
        EmptyFile = 2,
        UnsupportedFormat = 3,
        InvalidRecord = 4,
        InvalidChecksum = 5,
        InvalidAddress = 6,
        OverlappingData = 7,
        TooLarge = 8
    }
}
