/*
 * Gives names to one-byte status codes for calibration and flash steps: step codes count up from
 * 0, then there is one completion code, and error codes count down from 255.
 */
namespace JalveTia
{
    public enum CalibExtRegStatus
    {
        Idle = 0,
        FpnCalibration = 1,
        DistCalibExposure = 2,
        DistCalibCapturingImg = 3,
        DistCalibSavingImgToFlash = 4,
        DistCalibLoadingImgFromFlash = 5,
        DistCalibCalculationSavingResult = 6,
        /// <summary>
        /// No member has the value 7 or 12, so a raw 7 or 12 cast to this enum stays unnamed and
        /// prints as a number.
        /// </summary>
        LensCalibCapturingImg = 8,
        LensCalibSavingImgToFlash = 9,
        LensCalibLoadingImgFromFlash = 10,
        LensCalibCalculationSavingResult = 11,
        DistLensCalibCapturingImg = 13,
        DistLensCalibSavingImgToFlash = 14,
        DistLensCalibLoadingImgFromFlash = 15,
        DistLensCalibCalculationSavingResult = 16,
        CenterDistCalibLoadingImgFromFlash = 17,
        CenterDistCalibCalculationSavingResult = 18,
        FppnCalibration = 19,
        ErasingFlash = 20,
        DistOffsetCalibration = 21,
        OperationDone = 161,
        /// <summary>
        /// Every value from 246 to 255 is named here as an error.
        /// </summary>
        GenericError = 255,
        NvmError = 254,
        DistCalibCalcError = 253,
        OutOfMemory = 252,
        LensCalibPatternNotRecognized = 251,
        WrongVersionOfDataInNvm = 250,
        LedBoardFailure = 249,
        InvalidModulationFrequency = 248,
        HardwareFault = 247,
        WrongImageMode = 246,
    }
}
