/*
 * Numbers the flash update targets from 0 to 13 with no gaps, so each value in that range has a
 * name.
 */
namespace JalveTia
{
    public enum FlashUpdateTarget
    {
        Bootloader = 0,
        Application = 1,
        Generic = 2,
        PixelList = 3,
        LensCalibration = 4,
        Otp = 5,
        FactoryConfig = 6,
        WigglingCalibration = 7,
        IntrinsicTof = 8,
        IntrinsicColor = 9,
        Extrinsic = 10,
        AmpCompensation = 11,
        Fpn = 12,
        Fppn = 13,
    }
}
