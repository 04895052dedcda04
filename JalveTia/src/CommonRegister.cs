/*
 * Defines a device's register map and gives each register a field layout. The RegisterAddress enum
 * lists every address, and a static constructor pairs each address with the
 * LorvedorTofRegister.RegisterName member of the same name, matched without regard to case. That
 * constructor stops type initialization if any address is left without a name. Each instance
 * constructor resolves an address, by number or by name, then calls init. init picks a layout by
 * address and stores parallel description, mask, signed and factor arrays in the base class
 * fields, and only after that is a raw value assigned or a string parsed. Static helpers translate
 * between addresses, names and display strings through the shared sorted map.
 */
using System;
using System.Collections.Generic;

namespace JalveTia
{
    /// <summary>
    /// Each instance stands for one register: its address is kept in registerAddress_, while the
    /// field layout and the raw value live in fields of the base class.
    /// </summary>
    public class CommonRegister : LorvedorTofRegister
    {
        /// <summary>
        /// Member names must equal, ignoring case, members of RegisterName, because the static
        /// constructor matches them by text and throws for any address left without a name, so
        /// renaming one side alone breaks type initialization. Members without an explicit value
        /// take the previous value plus one, so ModFreqSeq2 is 0x129 and AecAmpTarget lands on
        /// 0x1B0.
        /// </summary>
        public enum RegisterAddress : int
        {
            Mode0 = 0x0001,
            Madr = 0x0002,
            Status = 0x0003,
            ImageDataFormat = 0x0004,
            IntegrationTime = 0x0005,
            DeviceType = 0x0006,
            DeviceInfo = 0x0007,
            FirmwareInfo = 0x0008,
            ModulationFrequency = 0x0009,
            FrameRate = 0x000A,
            HardwareConfig = 0x000B,
            SerialNrLowWord = 0x000C,
            SerialNrHighWord = 0x000D,
            FrameCounter = 0x000E,
            CalibCommand = 0x000F,
            ConfidenceThresLow = 0x0010,
            ConfidenceThresHigh = 0x0011,
            StartRow = 0x0012,
            EndRow = 0x0013,
            StartColumn = 0x0014,
            EndColumn = 0x0015,
            CamHeight = 0x0016,
            CamRoll = 0x0017,
            CamTilt = 0x0018,
            Mode1 = 0x0019,
            CalculationTime = 0x001A,
            LedBoardTemp = 0x001B,
            MainBoardTemp = 0x001C,
            LinearizationAmplitude = 0x001D,
            LinearizationPhaseShift = 0x001E,
            FrameTime = 0x001F,
            RealWorldXcoordinate = 0x0020,
            CalibStatus = 0x0021,
            CmdEnablePassword = 0x0022,
            AGNDconfidenceThreshold = 0x0023,
            MaxLedTemp = 0x0024,
            PatternStepSize = 0x0025,
            HorizontalFOV = 0x0026,
            VerticalFOV = 0x0027,
            ConfidencePhase270_90 = 0x0028,
            ConfidencePhase180_0 = 0x0029,
            ConfidencePhaseThresholdForFrameFaulty = 0x002A,
            TriggerDelay = 0x002B,
            BootloaderStatus = 0x002C,
            TempCompGradient1Lim = 0x2D,
            ApplicationVersion = 0x2E,
            DistCalibGradient = 0x2F,
            TempCompGradient2Lim = 0x30,
            CalibTemperature = 0x31,
            CPLDversion = 0x32,
            CmdExec = 0x33,
            CmdExecResult = 0x34,
            FactoryMacAddr_5_4 = 0x35,
            FactoryMacAddr_3_2 = 0x36,
            FactoryMacAddr_1_0 = 0x37,
            FactoryYear = 0x38,
            FactoryMonthDay = 0x39,
            FactoryHourMinute = 0x3A,
            FactoryTimezone = 0x3B,
            TempCompGradient3Lim = 0x3C,
            BuildYearMonth = 0x3D,
            BuildDayHour = 0x3E,
            BuildMinuteSecond = 0x3F,
            UptimeLow = 0x40,
            UptimeHigh = 0x41,
            AcfPlausCheckAmpLimit = 0x42,
            TimSerialLow = 0x43,
            TimSerialHigh = 0x44,
            AxisOrientation = 0x45,
            ProcessorStatus = 0x46,
            RgbLedColor = 0x47,
            Lim1Status = 0x48,
            Lim2Status = 0x49,
            TempCompGradient1Tim = 0x4A,
            TempCompGradient2Tim = 0x4B,
            TempCompGradient3Tim = 0x4C,
            TriggerOutDelay = 0x4D,
            CommKeepAliveTimeout = 0x4E,
            CommKeepAliveReset = 0x4F,
            MacrocellCount = 0x0050,
            TopOpeningAngle = 0x0051,
            TopRow = 0x0052,
            BottomOpeningAngle = 0x0053,
            BottomRow = 0x0054,
            SegMinCountThresh = 0x0055,
            SegMaxCountThresh = 0x0056,
            SegMinSlidingMedianWindowSize = 0x0057,
            SegError = 0x5F,
            /// <summary>
            /// SegMinDistanceNN sits at 0x60 plus NN, SegMaxDistanceNN at 0x80 plus NN and
            /// SegAvgDistanceNN at 0xA0 plus NN, with NN counted in decimal, so SegMaxDistance17 is
            /// 0x91.
            /// </summary>
            SegMinDistance00 = 0x0060,
            SegMinDistance01 = 0x0061,
            SegMinDistance02 = 0x0062,
            SegMinDistance03 = 0x0063,
            SegMinDistance04 = 0x0064,
            SegMinDistance05 = 0x0065,
            SegMinDistance06 = 0x0066,
            SegMinDistance07 = 0x0067,
            SegMinDistance08 = 0x0068,
            SegMinDistance09 = 0x0069,
            SegMinDistance10 = 0x006A,
            SegMinDistance11 = 0x006B,
            SegMinDistance12 = 0x006C,
            SegMinDistance13 = 0x006D,
            SegMinDistance14 = 0x006E,
            SegMinDistance15 = 0x006F,
            SegMinDistance16 = 0x0070,
            SegMinDistance17 = 0x0071,
            SegMinDistance18 = 0x0072,
            SegMinDistance19 = 0x0073,
            SegMinDistance20 = 0x0074,
            SegMinDistance21 = 0x0075,
            SegMinDistance22 = 0x0076,
            SegMinDistance23 = 0x0077,
            SegMinDistance24 = 0x0078,
            SegMinDistance25 = 0x0079,
            SegMinDistance26 = 0x007A,
            SegMinDistance27 = 0x007B,
            SegMinDistance28 = 0x007C,
            SegMinDistance29 = 0x007D,
            SegMinDistance30 = 0x007E,
            SegMinDistance31 = 0x007F,
            SegMaxDistance00 = 0x0080,
            SegMaxDistance01 = 0x0081,
            SegMaxDistance02 = 0x0082,
            SegMaxDistance03 = 0x0083,
            SegMaxDistance04 = 0x0084,
            SegMaxDistance05 = 0x0085,
            SegMaxDistance06 = 0x0086,
            SegMaxDistance07 = 0x0087,
            SegMaxDistance08 = 0x0088,
            SegMaxDistance09 = 0x0089,
            SegMaxDistance10 = 0x008A,
            SegMaxDistance11 = 0x008B,
            SegMaxDistance12 = 0x008C,
            SegMaxDistance13 = 0x008D,
            SegMaxDistance14 = 0x008E,
            SegMaxDistance15 = 0x008F,
            SegMaxDistance16 = 0x0090,
            SegMaxDistance17 = 0x0091,
            SegMaxDistance18 = 0x0092,
            SegMaxDistance19 = 0x0093,
            SegMaxDistance20 = 0x0094,
            SegMaxDistance21 = 0x0095,
            SegMaxDistance22 = 0x0096,
            SegMaxDistance23 = 0x0097,
            SegMaxDistance24 = 0x0098,
            SegMaxDistance25 = 0x0099,
            SegMaxDistance26 = 0x009A,
            SegMaxDistance27 = 0x009B,
            SegMaxDistance28 = 0x009C,
            SegMaxDistance29 = 0x009D,
            SegMaxDistance30 = 0x009E,
            SegMaxDistance31 = 0x009F,
            SegAvgDistance00 = 0x00A0,
            SegAvgDistance01 = 0x00A1,
            SegAvgDistance02 = 0x00A2,
            SegAvgDistance03 = 0x00A3,
            SegAvgDistance04 = 0x00A4,
            SegAvgDistance05 = 0x00A5,
            SegAvgDistance06 = 0x00A6,
            SegAvgDistance07 = 0x00A7,
            SegAvgDistance08 = 0x00A8,
            SegAvgDistance09 = 0x00A9,
            SegAvgDistance10 = 0x00AA,
            SegAvgDistance11 = 0x00AB,
            SegAvgDistance12 = 0x00AC,
            SegAvgDistance13 = 0x00AD,
            SegAvgDistance14 = 0x00AE,
            SegAvgDistance15 = 0x00AF,
            SegAvgDistance16 = 0x00B0,
            SegAvgDistance17 = 0x00B1,
            SegAvgDistance18 = 0x00B2,
            SegAvgDistance19 = 0x00B3,
            SegAvgDistance20 = 0x00B4,
            SegAvgDistance21 = 0x00B5,
            SegAvgDistance22 = 0x00B6,
            SegAvgDistance23 = 0x00B7,
            SegAvgDistance24 = 0x00B8,
            SegAvgDistance25 = 0x00B9,
            SegAvgDistance26 = 0x00BA,
            SegAvgDistance27 = 0x00BB,
            SegAvgDistance28 = 0x00BC,
            SegAvgDistance29 = 0x00BD,
            SegAvgDistance30 = 0x00BE,
            SegAvgDistance31 = 0x00BF,
            AnglePerSeg = 0x00C0,
            /// <summary>
            /// DistOffsetN is 0xC1 plus N, so DistOffset12 is 0xCD.
            /// </summary>
            DistOffset0 = 0x00C1,
            DistOffset1 = 0x00C2,
            DistOffset2 = 0x00C3,
            DistOffset3 = 0x00C4,
            DistOffset4 = 0x00C5,
            DistOffset5 = 0x00C6,
            DistOffset6 = 0x00C7,
            DistOffset7 = 0x00C8,
            DistOffset8 = 0x00C9,
            DistOffset9 = 0x00CA,
            DistOffset10 = 0x00CB,
            DistOffset11 = 0x00CC,
            DistOffset12 = 0x00CD,
            IoState0 = 0x00D0,
            Buzzer = 0x00D1,
            ColorStreamParams = 0x00E0,
            ColorSensorControl = 0x00E1,
            ColorSensorExposure = 0x00E2,
            ColorSensorGain = 0x00E3,
            ColorTo3dDelayLow = 0x00E4,
            ColorTo3dDelayHigh = 0x00E5,
            HorizontalIllOffset = 0xF0,
            VerticalIllOffset = 0xF1,
            IsmLowerLimit = 0xF2,
            IsmUpperLimit = 0xF3,
            UserDefined0 = 0x100,
            UserDefined1 = 0x101,
            UserDefined2 = 0x102,
            UserDefined3 = 0x103,
            UserDefined4 = 0x104,
            UserDefined5 = 0x105,
            UserDefined6 = 0x106,
            UserDefined7 = 0x107,
            UserDefined8 = 0x108,
            UserDefined9 = 0x109,
            TempCompGradient1BaseBoard = 0x10A,
            TempCompGradient2BaseBoard = 0x10B,
            TempCompGradient3BaseBoard = 0x10C,
            BaseBoardTemp = 0x10D,
            Pwm50Temp = 0x10E,
            Pwm100Temp = 0x10F,
            IllPreheatingTime = 0x110,
            IllPreheatingDelay = 0x111,
            HdrIntTime0 = 0x112,
            HdrIntTime1 = 0x113,
            HdrIntTime2 = 0x114,
            HdrIntTime3 = 0x115,
            Accumulation = 0x116,
            DeadTime = 0x117,
            CalibStatus2 = 0x118,
            Binning = 0x119,
            LimTempsInconsistentCounter = 0x11A,
            Ready = 0x11B,
            TriggerConfig = 0x11C,
            Revision = 0x11D,
            TempSensorConfig = 0x11E,
            SensorMode = 0x11F,
            NofSequ = 0x120,
            IntTimeSeq1 = 0x121,
            IntTimeSeq2 = 0x122,
            IntTimeSeq3 = 0x123,
            IntTimeSeq4 = 0x124,
            IntTimeSeq5 = 0x125,
            IntTimeSeq6 = 0x126,
            IntTimeSeq7 = 0x127,
            ModFreqSeq1 = 0x128,
            /// <summary>
            /// ModFreqSeq2 to ModFreqSeq7 follow implicitly at 0x129 to 0x12E.
            /// </summary>
            ModFreqSeq2,
            ModFreqSeq3,
            ModFreqSeq4,
            ModFreqSeq5,
            ModFreqSeq6,
            ModFreqSeq7,
            IllPreheatingFreq = 0x150,
            IllPreheatingDutyCycle = 0x151,
            IllPreheatingTimeSeq1 = 0x152,
            IllPreheatingTimeSeq2 = 0x153,
            IllPreheatingTimeSeq3 = 0x154,
            IllPreheatingTimeConsecutive = 0x155,
            IllDutyCycle = 0x156,
            IllDutyCycleAdj = 0x158,
            IllPower = 0x159,
            AecAvgWeight0 = 0x1A9,
            /// <summary>
            /// Implicit numbering runs from 0x1AA here without a gap to PecoObjMinArea at 0x1BF,
            /// directly below the explicit TestConfig at 0x1C0; inserting or removing a member
            /// inside this run shifts every later address in it.
            /// </summary>
            AecAvgWeight1,
            AecAvgWeight2,
            AecAvgWeight3,
            AecAvgWeight4,
            AecAvgWeight5,
            AecAvgWeight6,
            AecAmpTarget,
            AecTintStepMax,
            AecTintMax,
            AecKp,
            AecKi,
            AecKd,
            PecoHeightThreshold,
            PecoCountIn,
            PecoCountOut,
            PecoHeightMounted,
            PecoHeightMeasured,
            PecoFlags,
            PecoPointTimeToDie,
            PecoObjMinVisible,
            PecoObjMinWidth,
            PecoObjMinArea,
            TestConfig = 0x01C0,
            FileUpdateConfig = 0x01D0,
            /// <summary>
            /// FileUpdateStatus to MaterialNumberHigh take 0x1D1 to 0x1DA in order.
            /// </summary>
            FileUpdateStatus,
            FileSizeLow,
            FileSizeHigh,
            FileFlashStartAddrLow,
            FileFlashStartAddrHigh,
            FileCRClow,
            FileCRChigh,
            FileLastPacketNr,
            MaterialNumberLow,
            MaterialNumberHigh,
            ImgProcConfig = 0x1E0,
            /// <summary>
            /// FilterMedianConfig is 0x1E1, and the run ends with SnapShotCorrTauSeq1 at 0x1ED,
            /// leaving 0x1EE and 0x1EF undefined.
            /// </summary>
            FilterMedianConfig,
            FilterAverageConfig,
            FilterGaussConfig,
            FilterBilateralConfig,
            FilterSlafConfig,
            FilterBilateralConfig2,
            FilterFrameAverageConfig,
            FilterLocalAverageConfig,
            ImgProcConfig2,
            SnapShotCorrASeq0,
            SnapShotCorrTauSeq0,
            SnapShotCorrASeq1,
            SnapShotCorrTauSeq1,
            ImgProcAdvanced = 0x1F0,
            /// <summary>
            /// These eight members take 0x1F1 to 0x1F8 in the order listed.
            /// </summary>
            ScatteredLightCorrGradientSeq0,
            ScatteredLightCorrOffsetSeq0,
            ScatteredLightCorrGradientSeq1,
            ScatteredLightCorrOffsetSeq1,
            ConfidenceIdealAmpSeq0,
            ConfidenceIdealAmpSeq1,
            ConfidenceIdealAmpSeq2,
            ConfidenceIdealAmpSeq3,
            PecoObjCurrTracking = 0x230,
            /// <summary>
            /// The run that starts at 0x230 ends at PecoObjMaxWidth, 0x23F, one below the explicit
            /// Eth0Config.
            /// </summary>
            PecoLastDeadPointsCount,
            PecoImgXstart,
            PecoImgXend,
            PecoImgYstart,
            PecoImgYend,
            PecoSlaveConfig,
            PecoFrameCount,
            PecoQueueLength,
            PecoDetectorFrameTime,
            PecoControlFrameTime,
            PecoTrackerFrameTime,
            PecoFrameMissingLocal,
            PecoFrameMissing1,
            PecoMinAvgMotionPts,
            PecoObjMaxWidth,
            Eth0Config = 0x240,
            /// <summary>
            /// Eth0Mac2 is 0x241, and the block counts up to Eth0UdpPacketSize at 0x259.
            /// </summary>
            Eth0Mac2,
            Eth0Mac1,
            Eth0Mac0,
            Eth0Ip0,
            Eth0Ip1,
            Eth0Snm0,
            Eth0Snm1,
            Eth0Gateway0,
            Eth0Gateway1,
            Eth0TcpStreamPort,
            Eth0TcpCtrlPort,
            Eth0UdpStreamIp0,
            Eth0UdpStreamIp1,
            Eth0UdpStreamPort,
            Eth0UdpFrameStride,
            PoeStatus,
            PoeOverride,
            Eth0UdpRtpStreamIp0,
            Eth0UdpRtpStreamIp1,
            Eth0UdpRtpStreamPort,
            Eth0UdpConfigPort,
            Eth0UdpColorStreamIp0,
            Eth0UdpColorStreamIp1,
            Eth0UdpColorStreamPort,
            Eth0UdpPacketSize,
            SwitchConfig = 0x260,
            SwitchState,
            SwitchThreshold1,
            SwitchThreshold2,
            HdrIntegrationTimeStart = 0x270,
            HdrIntegrationTimeStop,
            HdrAmplitudeThreshold,
            DistCorrConfig = 0x280,
            TempDevMaxIllTempOffset = 0x28F,
            /// <summary>
            /// Sixteen groups of four members follow, so group NN starts at 0x290 plus 4 × NN:
            /// TempDevBusConfig05 is 0x2A4 and TempDevSysStatus15 is 0x2CF, just below the explicit
            /// TempDevTemperature0.
            /// </summary>
            TempDevBusConfig00 = 0x290,
            TempDevCompConfig00,
            TempDevConfig00,
            TempDevSysStatus00,
            TempDevBusConfig01,
            TempDevCompConfig01,
            TempDevConfig01,
            TempDevSysStatus01,
            TempDevBusConfig02,
            TempDevCompConfig02,
            TempDevConfig02,
            TempDevSysStatus02,
            TempDevBusConfig03,
            TempDevCompConfig03,
            TempDevConfig03,
            TempDevSysStatus03,
            TempDevBusConfig04,
            TempDevCompConfig04,
            TempDevConfig04,
            TempDevSysStatus04,
            TempDevBusConfig05,
            TempDevCompConfig05,
            TempDevConfig05,
            TempDevSysStatus05,
            TempDevBusConfig06,
            TempDevCompConfig06,
            TempDevConfig06,
            TempDevSysStatus06,
            TempDevBusConfig07,
            TempDevCompConfig07,
            TempDevConfig07,
            TempDevSysStatus07,
            TempDevBusConfig08,
            TempDevCompConfig08,
            TempDevConfig08,
            TempDevSysStatus08,
            TempDevBusConfig09,
            TempDevCompConfig09,
            TempDevConfig09,
            TempDevSysStatus09,
            TempDevBusConfig10,
            TempDevCompConfig10,
            TempDevConfig10,
            TempDevSysStatus10,
            TempDevBusConfig11,
            TempDevCompConfig11,
            TempDevConfig11,
            TempDevSysStatus11,
            TempDevBusConfig12,
            TempDevCompConfig12,
            TempDevConfig12,
            TempDevSysStatus12,
            TempDevBusConfig13,
            TempDevCompConfig13,
            TempDevConfig13,
            TempDevSysStatus13,
            TempDevBusConfig14,
            TempDevCompConfig14,
            TempDevConfig14,
            TempDevSysStatus14,
            TempDevBusConfig15,
            TempDevCompConfig15,
            TempDevConfig15,
            TempDevSysStatus15,
            /// <summary>
            /// TempDevTemperatureN is 0x2D0 plus N, and TempDevStatusN below is 0x2E0 plus N.
            /// </summary>
            TempDevTemperature0 = 0x2D0,
            TempDevTemperature1,
            TempDevTemperature2,    
            TempDevTemperature3,
            TempDevTemperature4,
            TempDevTemperature5,
            TempDevTemperature6,
            TempDevTemperature7,
            TempDevTemperature8,
            TempDevTemperature9,    
            TempDevTemperature10,
            TempDevTemperature11,
            TempDevTemperature12,
            TempDevTemperature13,
            TempDevTemperature14,
            TempDevTemperature15,
            TempDevStatus0 = 0x2E0,
            TempDevStatus1,
            TempDevStatus2,
            TempDevStatus3,
            TempDevStatus4,
            TempDevStatus5,
            TempDevStatus6,
            TempDevStatus7,
            TempDevStatus8,
            TempDevStatus9,
            TempDevStatus10,
            TempDevStatus11,
            TempDevStatus12,
            TempDevStatus13,
            TempDevStatus14,
            TempDevStatus15,
            /// <summary>
            /// Eight blocks of thirteen members follow, so PhaseNDiagnostics is 0x4A0 plus 13 × N:
            /// Phase1Diagnostics is 0x4AD, Phase7Diagnostics is 0x4FB, and the last member,
            /// Phase7TestPixel4B, is 0x507.
            /// </summary>
            Phase0Diagnostics = 0x4a0,
            Phase0NrPixelsAboveLowWord,
            Phase0NrPixelsAboveHighWord,
            Phase0NrPixelsBelowLowWord,
            Phase0NrPixelsBelowHighWord,
            Phase0TestPixel1A,
            Phase0TestPixel1B,
            Phase0TestPixel2A,
            Phase0TestPixel2B,
            Phase0TestPixel3A,
            Phase0TestPixel3B,
            Phase0TestPixel4A,
            Phase0TestPixel4B,
            Phase1Diagnostics,
            Phase1NrPixelsAboveLowWord,
            Phase1NrPixelsAboveHighWord,
            Phase1NrPixelsBelowLowWord,
            Phase1NrPixelsBelowHighWord,
            Phase1TestPixel1A,
            Phase1TestPixel1B,
            Phase1TestPixel2A,
            Phase1TestPixel2B,
            Phase1TestPixel3A,
            Phase1TestPixel3B,
            Phase1TestPixel4A,
            Phase1TestPixel4B,
            Phase2Diagnostics,
            Phase2NrPixelsAboveLowWord,
            Phase2NrPixelsAboveHighWord,
            Phase2NrPixelsBelowLowWord,
            Phase2NrPixelsBelowHighWord,
            Phase2TestPixel1A,
            Phase2TestPixel1B,
            Phase2TestPixel2A,
            Phase2TestPixel2B,
            Phase2TestPixel3A,
            Phase2TestPixel3B,
            Phase2TestPixel4A,
            Phase2TestPixel4B,
            Phase3Diagnostics,
            Phase3NrPixelsAboveLowWord,
            Phase3NrPixelsAboveHighWord,
            Phase3NrPixelsBelowLowWord,
            Phase3NrPixelsBelowHighWord,
            Phase3TestPixel1A,
            Phase3TestPixel1B,
            Phase3TestPixel2A,
            Phase3TestPixel2B,
            Phase3TestPixel3A,
            Phase3TestPixel3B,
            Phase3TestPixel4A,
            Phase3TestPixel4B,
            Phase4Diagnostics,
            Phase4NrPixelsAboveLowWord,
            Phase4NrPixelsAboveHighWord,
            Phase4NrPixelsBelowLowWord,
            Phase4NrPixelsBelowHighWord,
            Phase4TestPixel1A,
            Phase4TestPixel1B,
            Phase4TestPixel2A,
            Phase4TestPixel2B,
            Phase4TestPixel3A,
            Phase4TestPixel3B,
            Phase4TestPixel4A,
            Phase4TestPixel4B,
            Phase5Diagnostics,
            Phase5NrPixelsAboveLowWord,
            Phase5NrPixelsAboveHighWord,
            Phase5NrPixelsBelowLowWord,
            Phase5NrPixelsBelowHighWord,
            Phase5TestPixel1A,
            Phase5TestPixel1B,
            Phase5TestPixel2A,
            Phase5TestPixel2B,
            Phase5TestPixel3A,
            Phase5TestPixel3B,
            Phase5TestPixel4A,
            Phase5TestPixel4B,
            Phase6Diagnostics,
            Phase6NrPixelsAboveLowWord,
            Phase6NrPixelsAboveHighWord,
            Phase6NrPixelsBelowLowWord,
            Phase6NrPixelsBelowHighWord,
            Phase6TestPixel1A,
            Phase6TestPixel1B,
            Phase6TestPixel2A,
            Phase6TestPixel2B,
            Phase6TestPixel3A,
            Phase6TestPixel3B,
            Phase6TestPixel4A,
            Phase6TestPixel4B,
            Phase7Diagnostics,
            Phase7NrPixelsAboveLowWord,
            Phase7NrPixelsAboveHighWord,
            Phase7NrPixelsBelowLowWord,
            Phase7NrPixelsBelowHighWord,
            Phase7TestPixel1A,
            Phase7TestPixel1B,
            Phase7TestPixel2A,
            Phase7TestPixel2B,
            Phase7TestPixel3A,
            Phase7TestPixel3B,
            Phase7TestPixel4A,
            Phase7TestPixel4B,            
        };


        /// <summary>
        /// Assigned only by init and by the copy constructor; it selects the layout and is the key
        /// for this instance's name lookup.
        /// </summary>
        private RegisterAddress registerAddress_;

        /// <summary>
        /// Maps each address to its RegisterName. It is filled once by the static constructor and
        /// then only read, by getRegisterName and getRegisterNames, and as a SortedList it keeps
        /// its keys in ascending address order.
        /// </summary>
        private static SortedList<RegisterAddress, RegisterName> registerAddressToName;
        /// <summary>
        /// Runs once, before the type is first used. If it throws, .NET wraps the exception in a
        /// TypeInitializationException and every later use of CommonRegister fails the same way, so
        /// a mismatch between the two enums shows up as soon as the class is touched.
        /// </summary>
        static CommonRegister()
        {

            registerAddressToName = new SortedList<RegisterAddress, RegisterName>();

            // RegisterName members that have no address member with a matching name come back as
            // -1 and are skipped. That is how a name can exist in LorvedorTofRegister but not be
            // supported here.
            foreach (RegisterName name in Enum.GetValues(typeof(RegisterName)))
            {
                RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(name);
                if ((int)ra >= 0)
                {
                    // Indexer assignment rather than Add: if two RegisterName members match the
                    // same address, for instance names differing only in case, the one enumerated
                    // later overwrites the earlier instead of throwing.
                    registerAddressToName[ra] = name;
                }
            }

            // The second pass checks the reverse direction: every address must have received a
            // name above. For example, adding an enum member Foo = 0x300 without a RegisterName
            // member called Foo makes this loop throw, with Foo named in the message.
            foreach(RegisterAddress ra in Enum.GetValues(typeof(RegisterAddress)))
            {
                if(!registerAddressToName.ContainsKey(ra))
                {
                    throw new Exception("missing in LorvedorTofRegister: " + ra.ToString());
                }
            }
        }

        /// <summary>
        /// Used by Clone. It passes the source register to the base constructor and copies
        /// registerAddress_ itself, since that field belongs to this class; init is not called
        /// here.
        /// </summary>
        protected CommonRegister(CommonRegister register)
            : base(register)
        {
            registerAddress_ = register.registerAddress_;
        }

        /// <summary>
        /// Any int is accepted, because the cast does not check that the value is defined. An
        /// unknown address gets the default one-field layout, and its description becomes the
        /// number's decimal text, for 0x1234 "4660"; call isSupported(int) first to turn such
        /// addresses away.
        /// </summary>
        public CommonRegister(int registerAddress, ulong value)
        {
            init((RegisterAddress)registerAddress);

            // Must come after init, which sets rawValue_ back to 0; assigning the value before
            // init would be overwritten.
            rawValue = value;
        }

        /// <summary>
        /// Resolves the name by text match. A name with no RegisterAddress member yields -1 and a
        /// NotSupportedException before init runs.
        /// </summary>
        public CommonRegister(LorvedorTofRegister.RegisterName registerName, ulong value)
        {
            RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (ra == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by this device");
            }
              
            init(ra);

            rawValue = value;
        }

        public CommonRegister(int registerAddress, string value)
        {
            init((RegisterAddress)registerAddress);

            // Parsing comes after init, so the field layout is already in place and init's reset
            // of rawValue_ to 0 happens before parsing rather than after it.
            parse(value);
        }

        public CommonRegister(LorvedorTofRegister.RegisterName registerName, string value)
        {
            RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (ra == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by this device");
            }

            init(ra);

            parse(value);
        }

        /// <summary>
        /// Builds the register with the raw value 0 that init leaves behind.
        /// </summary>
        public CommonRegister(LorvedorTofRegister.RegisterName registerName)
        {
            RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (ra == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by this device");
            }

            init(ra);
        }

        /// <summary>
        /// Like the other int constructors, an undefined address is not rejected here.
        /// </summary>
        public CommonRegister(int registerAddress)
        {
            init((RegisterAddress)registerAddress);
        }

        /// <summary>
        /// Returns a new CommonRegister made by the copy constructor, typed as the base class.
        /// </summary>
        public override LorvedorTofRegister Clone()
        {
            return new CommonRegister(this);
        }

        /// <summary>
        /// Chooses the field layout for an address. Every path ends in the five-argument init,
        /// where entry i of description, masks, signed and factors together describe field i.
        /// Fields named "x" cover bits that carry no named meaning. Addresses not listed fall to
        /// the default: one unsigned field over the whole 16-bit mask 0xFFFF with factor 1, named
        /// after the enum member.
        /// </summary>
        private void init(RegisterAddress ra)
        {
            switch (ra)
            {
                // Sixteen one-bit flags, flag i at mask 1 << i. Example: a raw 0x0803 ANDed with
                // each mask leaves only VideoMode (bit 0), Hdr (bit 1) and Snapshot (bit 11, mask
                // 0x800) nonzero.
                case RegisterAddress.Mode0:
                    init(ra, new string[] { "VideoMode", "Hdr", "Sleep", "PowerDown", 
                        "SoftwareTrigger", "HdrAutoLimits", "ClearStatusReg", "x", "RunBootloader", "AliveLedOut1", "AliveLedOut2", "Snapshot", "RunBootlWCurrNetConf", "x", "x", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3 
                            , 1 << 4, 1 << 5, 1 << 6, 1 << 7, 1 << 8, 1 << 9, 1 << 10, 1 << 11, 1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }
                    );
                    break;
                // Two flags in bits 0 and 1, while 0xFFFC gathers bits 2 to 15 into one unnamed
                // field.
                case RegisterAddress.TriggerConfig:
                    init(ra, new string[] { "TriggerOutDisable", "CaptureStartOnHighTransition", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 0xFFFC },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 }
                    );
                    break;
                // All sixteen bits are named flags, so no bit of this register is marked x.
                case RegisterAddress.Status:
                    init(ra, new string[] { "BootloaderMode", "FrameReady", "OngoingCalib", "LedTempSensorError", 
                        "MainTempSensorError", "CalibrationError", "LoadedFactoryRegMap", "WDogRegMapRecovered", "PrevFwVersionRestored", "LedOverTemp", 
                        "PoeLimitedOp", "LimError", "FrameFaulty", "ColorSensorError", "BaseTempSensorError", "TimError" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 
                            1 << 4, 1 << 5, 1 << 6, 1 << 7, 1 << 8, 1 << 9,
                            1 << 10, 1 << 11, 1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }
                    );
                    break;
                // Two flags in bits 0 and 1, with bits 2 to 15 gathered under x as in
                // TriggerConfig.
                case RegisterAddress.Ready:
                    init(ra, new string[] { "AmpBasedDistCorrLoaded", "InitSettingOk", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 0xFFFC },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 }
                    );
                    break;
                // Format occupies bits 3 to 10 (0x07F8), between the low three bits 0x0007 and the
                // top five bits 0xF800. Example: raw 0x0123 & 0x07F8 = 0x0120, which is 36 once
                // shifted down three bits.
                case RegisterAddress.ImageDataFormat:
                    init(ra, new string[] { "x", "Format", "x" },
                        new ulong[] { 0x0007, 0x07F8, 0xF800 },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 }
                    );
                    break;
                // Eight registers share one layout, and the label embeds each member's own name,
                // for example "ModFreqSeq3 [MHz]". With factor 1/100, a raw 2000 corresponds to
                // 2000 × 0.01 = 20 on the MHz label.
                case RegisterAddress.ModulationFrequency:
                case RegisterAddress.ModFreqSeq1:
                case RegisterAddress.ModFreqSeq2:
                case RegisterAddress.ModFreqSeq3:
                case RegisterAddress.ModFreqSeq4:
                case RegisterAddress.ModFreqSeq5:
                case RegisterAddress.ModFreqSeq6:
                case RegisterAddress.ModFreqSeq7:
                    init(ra, new string[] { ra.ToString() + " [MHz]" },
                        new ulong[] { 0xFFFF },
                        new bool[] { false },
                        new double[] { 1.0 / 100 }
                    );
                    break;
                // CmdCode is the low byte, bit 8 (0x100) is an unnamed gap, ImgOutput is bit 9
                // (0x200), and bits 10 to 15 are unnamed.
                case RegisterAddress.CalibCommand:
                    init(ra, new string[] { "CmdCode", "x", "ImgOutput", "x" },
                        new ulong[] { 0xFF, 0x100, 0x0200, 0xFC00 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 }
                    );
                    break;                
                // Flagged signed with factor 1, so the [mm] label applies to the 16-bit field
                // without scaling.
                case RegisterAddress.DistOffset0:
                case RegisterAddress.DistOffset1:
                case RegisterAddress.DistOffset2:
                case RegisterAddress.DistOffset3:
                case RegisterAddress.DistOffset4:
                case RegisterAddress.DistOffset5:
                case RegisterAddress.DistOffset6:
                case RegisterAddress.DistOffset7:
                case RegisterAddress.DistOffset8:
                case RegisterAddress.DistOffset9:
                case RegisterAddress.DistOffset10:
                case RegisterAddress.DistOffset11:
                case RegisterAddress.DistOffset12:
                    init(ra, new string[] { ra.ToString() + " [mm]" }, new ulong[] { 0xFFFF }, new bool[] { true }, new double[]{1});
                    break;
                // One layout shared by the board, PWM and device temperatures: signed with factor
                // 0.01. Example: raw 2534 × 0.01 = 25.34 on the °C label; TempDevMaxIllTempOffset
                // uses the same scale.
                case RegisterAddress.LedBoardTemp:
                case RegisterAddress.MainBoardTemp:
                case RegisterAddress.BaseBoardTemp:
                case RegisterAddress.Pwm50Temp:
                case RegisterAddress.Pwm100Temp:
                case RegisterAddress.TempDevMaxIllTempOffset:
                case RegisterAddress.TempDevTemperature0:
                case RegisterAddress.TempDevTemperature1:
                case RegisterAddress.TempDevTemperature2:
                case RegisterAddress.TempDevTemperature3:
                case RegisterAddress.TempDevTemperature4:
                case RegisterAddress.TempDevTemperature5:
                case RegisterAddress.TempDevTemperature6:
                case RegisterAddress.TempDevTemperature7:
                case RegisterAddress.TempDevTemperature8:
                case RegisterAddress.TempDevTemperature9:
                case RegisterAddress.TempDevTemperature10:
                case RegisterAddress.TempDevTemperature11:
                case RegisterAddress.TempDevTemperature12:
                case RegisterAddress.TempDevTemperature13:
                case RegisterAddress.TempDevTemperature14:
                case RegisterAddress.TempDevTemperature15:
                    init(ra, new string[] { ra.ToString() + " [°C]" }, new ulong[] { 0xFFFF }, new bool[] { true }, new double[] { 0.01 });
                    break;
                // PCBrevision is the low byte and BOMrevision the high byte: raw 0x0302 & 0xFF00 =
                // 0x0300, which is 3 once shifted down eight bits, and the low byte is 2.
                case RegisterAddress.DeviceInfo:
                    init(ra, new string[] { "PCBrevision", "BOMrevision" }, new ulong[] { 0x00FF, 0xFF00 }, new bool[] { false, false }, new double[] { 1, 1 });
                    break;
                // FirmwareInfo and CPLDversion share a 6-5-5 split over bits 0–5, 6–10 and 11–15.
                // Example: raw 0x0845 gives NonFunctional 5, Minor 1 (0x0040 shifted down six
                // bits) and Major 1 (0x0800 shifted down eleven bits).
                case RegisterAddress.FirmwareInfo:
                case RegisterAddress.CPLDversion:
                    init(ra, new string[] { "NonFunctional", "Minor", "Major" }, new ulong[] { 0x3F, 0x07C0, 0xF800 }, new bool[] { false, false, false }, new double[] { 1, 1, 1 });
                    break;
                // Sixteen one-bit flags as in Mode0, where bits 5, 6, 9 and 12 to 15 are unnamed.
                case RegisterAddress.Mode1:
                    init(ra, new string[] { "Macrocell", "OHD", "HDR", "AEC", "UARTout", "x", "x", 
                        "MinMax", "NoAliveLed", "x", "CalibFloorLevel", "MinMaxMedian", "x", "x", "x", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 
                            1 << 4, 1 << 5, 1 << 6, 1 << 7, 1 << 8, 1 << 9, 
                            1 << 10, 1 << 11, 1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }
                    );
                    break;
                // Unsigned with factor 1/100, so raw 150 gives 1.5 on the seconds label.
                case RegisterAddress.CalculationTime:
                    init(ra, new string[] { ra.ToString() + " [s]" }, new ulong[] { 0xFFFF }, new bool[] { false }, new double[] { 1.0 / 100 });
                    break;
                // Factor 1/10000 gives four decimal places: raw 12345 gives 1.2345. The phase
                // shift below uses the same factor but is flagged signed.
                case RegisterAddress.LinearizationAmplitude:
                    init(ra, new string[] { ra.ToString() }, new ulong[] { 0xFFFF }, new bool[] { false }, new double[] { 1.0 / 10000 });
                    break;
                case RegisterAddress.LinearizationPhaseShift:
                    init(ra, new string[] { ra.ToString() }, new ulong[] { 0xFFFF }, new bool[] { true }, new double[] { 1.0 / 10000 });
                    break;
                // Factor 1/10, unlike CalculationTime's 1/100, so raw 25 gives 2.5 on the seconds
                // label.
                case RegisterAddress.FrameTime:
                    init(ra, new string[] { ra.ToString() + " [s]" }, new ulong[] { 0xFFFF }, new bool[] { false }, new double[] { 1.0 / 10 });
                    break;
                // Status is the low byte and ImgNr the two bits 8 and 9 (0x300, values 0 to 3),
                // while bits 10 to 15 are single flags.
                case RegisterAddress.CalibStatus:
                    init(ra, new string[] { "Status", "ImgNr", "Error", "NoFPNcalib", 
                        "NoFPPNcalib", "NoDistCalib", "NoLensCalib", "TempCompError" },
                        new ulong[] { 0xFF, 0x300, 0x400, 0x800, 
                        0x1000, 0x2000, 0x4000, 0x8000 },
                        new bool[] { false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;
                // One flag in bit 0, with bits 1 to 15 left unnamed.
                case RegisterAddress.CalibStatus2:
                    init(ra, new string[] { "NoWigglingCalibData", "x" },
                        new ulong[] { 0x0001, 0xFFFE },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Signed with factor 1/100, so raw 8500 gives 85 on the °C label.
                case RegisterAddress.MaxLedTemp:
                    init(ra, new string[] { ra.ToString() + " [°C]" },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 100 });
                    break;
                // These angles are signed with factor 1/100, so raw 9000 gives 90 on the degree
                // label.
                case RegisterAddress.HorizontalFOV:
                case RegisterAddress.VerticalFOV:
                case RegisterAddress.TopOpeningAngle:
                case RegisterAddress.BottomOpeningAngle:
                    init(ra, new string[] { ra.ToString() + " [°]" },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 100 });
                    break;
                // The three TempCompGradient groups differ only in factor: 1/1000 for gradient 1,
                // 1/10000 for gradient 2 and 1/100000 for gradient 3, so the same raw 500 reads
                // 0.5, 0.05 and 0.005.
                case RegisterAddress.TempCompGradient1BaseBoard:
                case RegisterAddress.TempCompGradient1Lim:
                case RegisterAddress.TempCompGradient1Tim:
                    init(ra, new string[] { ra.ToString() },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 1000 });
                    break;

                case RegisterAddress.TempCompGradient2BaseBoard:
                case RegisterAddress.TempCompGradient2Lim:
                case RegisterAddress.TempCompGradient2Tim:
                    init(ra, new string[] { ra.ToString() },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 10000 });
                    break;

                case RegisterAddress.TempCompGradient3BaseBoard:
                case RegisterAddress.TempCompGradient3Lim:
                case RegisterAddress.TempCompGradient3Tim:
                    init(ra, new string[] { ra.ToString() },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 100000 });
                    break;
                // Factor 1/(1 << 14) = 1/16384 makes this a fixed-point value with 14 fraction
                // bits: raw 16384 is 1.0 and raw 8192 is 0.5. Unlike the gradients above, it is
                // unsigned.
                case RegisterAddress.DistCalibGradient:
                    init(ra, new string[] { ra.ToString() },
                        new ulong[] { 0xFFFF },
                        new bool[] { false },
                        new double[] { 1.0 / (1 << 14) });
                    break;
                // Same scale as MaxLedTemp: signed, 1/100.
                case RegisterAddress.CalibTemperature:
                    init(ra, new string[] { ra.ToString() + " [°C]" },
                        new ulong[] { 0xFFFF },
                        new bool[] { true },
                        new double[] { 1.0 / 100 });
                    break;
                // Four 4-bit fields with Area1 in the lowest nibble. Example: raw 0x4321 gives
                // Area1 1, Area2 2, Area3 3 and Area4 4 once each nibble is shifted down.
                case RegisterAddress.AecAvgWeight0:
                case RegisterAddress.AecAvgWeight1:
                case RegisterAddress.AecAvgWeight2:
                case RegisterAddress.AecAvgWeight3:
                case RegisterAddress.AecAvgWeight4:
                case RegisterAddress.AecAvgWeight5:
                case RegisterAddress.AecAvgWeight6:
                    init(ra, new string[] { "Area1", "Area2", "Area3", "Area4" },
                        new ulong[] { 0x000F, 0x00F0, 0x0F00, 0xF000 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;

                // Each of these registers is split into a low byte (0xFF) and a high byte
                // (0xFF00), labelled LowWord and HighWord. Example: raw 0x1234 gives 0x34 in
                // LowWord and 0x12 in HighWord after an eight-bit shift.
                case RegisterAddress.FactoryMacAddr_5_4:
                case RegisterAddress.FactoryMacAddr_3_2:
                case RegisterAddress.FactoryMacAddr_1_0:
                case RegisterAddress.Eth0Mac2:
                case RegisterAddress.Eth0Mac1:
                case RegisterAddress.Eth0Mac0:
                case RegisterAddress.Eth0Ip0:
                case RegisterAddress.Eth0Ip1:
                case RegisterAddress.Eth0Snm0:
                case RegisterAddress.Eth0Snm1:
                case RegisterAddress.Eth0UdpStreamIp0:
                case RegisterAddress.Eth0UdpStreamIp1:
                case RegisterAddress.Eth0UdpColorStreamIp0:
                case RegisterAddress.Eth0UdpColorStreamIp1:
                    init(ra, new string[] { "LowWord", "HighWord" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Day is the low byte and Month the high byte, and the hour/minute register below
                // uses the same split with Minute low.
                case RegisterAddress.FactoryMonthDay:
                    init(ra, new string[] { "Day", "Month" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                case RegisterAddress.FactoryHourMinute:
                    init(ra, new string[] { "Minute", "Hour" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Month takes bits 0 to 3 (up to 15) and Year bits 4 to 14 (0x7FF0, eleven bits,
                // up to 2047); bit 15 is in neither mask.
                case RegisterAddress.BuildYearMonth:
                    init(ra, new string[] { "Month", "Year" },
                        new ulong[] { 0x000F, 0x7FF0 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Hour is in bits 0 to 4 (up to 31) and Day in bits 5 to 9 (0x3E0); bits 10 to 15
                // belong to no field.
                case RegisterAddress.BuildDayHour:
                    init(ra, new string[] { "Hour", "Day" },
                        new ulong[] { 0x1F, 0x3E0 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Second is in bits 0 to 5 and Minute in bits 6 to 11 (0xFC0), each up to 63.
                case RegisterAddress.BuildMinuteSecond:
                    init(ra, new string[] { "Second", "Minute" },
                        new ulong[] { 0x3F, 0xFC0 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Every one of the sixteen bits is a named step, so this layout has no x entry.
                case RegisterAddress.ImgProcConfig:
                    init(ra, new string[] { "Median", "AVG", "Gauss", "Bilateral", // 0..3
                        "SLAF", "LUT", "Wiggling", "FPPN", // 4..7
                        "ScaleModFreq", "ScaleMm", "FrameAvg", "TempComp", // 8..11
                        "ScaleCustom", "AddOffset", "PlausCheck", "SnapCorr" }, //12..15
                        new ulong[] {   1 << 0, 1 << 1, 1 << 2, 1 << 3,
                            1 << 4, 1 << 5, 1 << 6, 1 << 7,
                            1 << 8, 1 << 9, 1 << 10, 1 << 11,
                            1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }
                        );
                    break;                
                // Four amplitude filter flags in bits 0 to 3, with 0xFFF0 taking the rest.
                case RegisterAddress.ImgProcConfig2:
                    init(ra, new string[] { "AmplitudeMedian", "AmplitudeBilateral", "AmplitudeSLAF", "AmplitudeFrameAvg", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 0xFFF0 },
                        new bool[] { false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1 });
                    break;
                // Three flags in bits 0 to 2, with 0xFFF8 collecting bits 3 to 15.
                case RegisterAddress.ImgProcAdvanced:
                    init(ra, new string[] { "Combine", "AmpBasedDistCorr", "ScatLightCorr", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 0xFFF8 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;
                // Size is the low byte and Iterations the high byte, so raw 0x0305 gives Size 5
                // and 3 iterations.
                case RegisterAddress.FilterAverageConfig:
                case RegisterAddress.FilterGaussConfig:
                    init(ra, new string[] { "Size", "Iterations" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // SigmaR is in bits 0 to 5, SigmaD in bits 6 to 11 (0xFC0) and Iterations in bits
                // 12 to 15 (0xF000, up to 15).
                case RegisterAddress.FilterBilateralConfig:
                    init(ra, new string[] { "SigmaR", "SigmaD", "Iterations" },
                        new ulong[] { 0x003F, 0xFC0, 0xF000 },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;
                // Only the low four bits (0x000F) hold the count, so NofSquarePixels ranges from 0
                // to 15.
                case RegisterAddress.FilterLocalAverageConfig:
                    init(ra, new string[] { "NofSquarePixels", "x" },
                        new ulong[] { 0x000F, 0xFFF0 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Three flags in bits 0 to 2, with 0xFFF8 collecting bits 3 to 15.
                case RegisterAddress.Eth0Config:
                    init(ra, new string[] { "EnableDHCP", "EnableUdpStream", "UdpStreamIgnoreCRC", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 0xFFF8 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;
                // Seven named flags in bits 0 to 6. Bits 7 to 15 each get their own x entry, so
                // the layout still has sixteen fields.
                case RegisterAddress.PecoFlags:
                    init(ra, new string[] { "DeathMatrixOn", "ResetCounters", "DoMedian", "ColoredOutput",// 0..3
                        "BlobQueueFull", "UnderexposedIsObject", "DoGroundMeasurement", "x",// 4..7
                        "x", "x", "x", "x",// 8..11
                        "x", "x", "x", "x" },// 12..15
                        new ulong[] {   1 << 0, 1 << 1, 1 << 2, 1 << 3 ,
                            1 << 4, 1 << 5, 1 << 6, 1 << 7,
                            1 << 8, 1 << 9, 1 << 10, 1 << 11,
                            1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }
                        );
                    break;
                // Three flags in bits 0 to 2 and an unnamed remainder, the same shape as
                // Eth0Config.
                case RegisterAddress.DistCorrConfig:
                    init(ra, new string[] { "EnableOutput", "EnableTempCorr","EnableWigglingCorr", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 0xFFF8 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;
                // Address takes seven bits (0x007F, up to 127), DeviceType the next seven (0x3F80)
                // and BusNr the top two (0xC000, 0 to 3). Example: raw 0x4081 splits into Address
                // 1, DeviceType 1 and BusNr 1.
                case RegisterAddress.TempDevBusConfig00:
                case RegisterAddress.TempDevBusConfig01:
                case RegisterAddress.TempDevBusConfig02:
                case RegisterAddress.TempDevBusConfig03:
                case RegisterAddress.TempDevBusConfig04:
                case RegisterAddress.TempDevBusConfig05:
                case RegisterAddress.TempDevBusConfig06:
                case RegisterAddress.TempDevBusConfig07:
                case RegisterAddress.TempDevBusConfig08:
                case RegisterAddress.TempDevBusConfig09:
                    init(ra, new string[] { "Address", "DeviceType", "BusNr" },
                        new ulong[] { 0x007F, 0x3F80, 0xC000 },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;
                // CompGroup is the low byte with factor 1 and Factor the high byte with factor
                // 1/100. This is one of two layouts here whose fields carry different factors, the
                // other being ProcessorStatus.
                case RegisterAddress.TempDevCompConfig00:
                case RegisterAddress.TempDevCompConfig01:
                case RegisterAddress.TempDevCompConfig02:
                case RegisterAddress.TempDevCompConfig03:
                case RegisterAddress.TempDevCompConfig04:
                case RegisterAddress.TempDevCompConfig05:
                case RegisterAddress.TempDevCompConfig06:
                case RegisterAddress.TempDevCompConfig07:
                case RegisterAddress.TempDevCompConfig08:
                case RegisterAddress.TempDevCompConfig09:
                    init(ra, new string[] { "CompGroup", "Factor" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 1.0 / 100 });
                    break;
                // Six flags in bits 0 to 5, with 0xFFC0 holding bits 6 to 15.
                case RegisterAddress.TempDevConfig00:
                case RegisterAddress.TempDevConfig01:
                case RegisterAddress.TempDevConfig02:
                case RegisterAddress.TempDevConfig03:
                case RegisterAddress.TempDevConfig04:
                case RegisterAddress.TempDevConfig05:
                case RegisterAddress.TempDevConfig06:
                case RegisterAddress.TempDevConfig07:
                case RegisterAddress.TempDevConfig08:
                case RegisterAddress.TempDevConfig09:
                    init(ra, new string[] { "enablePen", "EnableLedSegment1", "EnableLedSegment2", "EnableLedSegment3", "EnableLedSegment4", "FanOverride", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 1 << 4, 1 << 5, 0xFFC0 },
                        new bool[] { false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1 });
                    break;
                // Error is bit 0, bits 1 to 11 form an unnamed run (0x0FFE), and four single flags
                // follow in bits 12 to 15.
                case RegisterAddress.TempDevSysStatus00:
                case RegisterAddress.TempDevSysStatus01:
                case RegisterAddress.TempDevSysStatus02:
                case RegisterAddress.TempDevSysStatus03:
                case RegisterAddress.TempDevSysStatus04:
                case RegisterAddress.TempDevSysStatus05:
                case RegisterAddress.TempDevSysStatus06:
                case RegisterAddress.TempDevSysStatus07:
                case RegisterAddress.TempDevSysStatus08:
                case RegisterAddress.TempDevSysStatus09:
                    init(ra, new string[] { "Error", "x", "TempDiffError", "TempPlausError", "SensorError", "InitError" },
                        new ulong[] { 1 << 0, 0x0FFE, 1 << 12, 1 << 13, 1 << 14, 1 << 15 },
                        new bool[] { false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1 });
                    break;
                // SlaveID is in bits 0 to 3 and SlaveCount in bits 4 to 7, so each ranges from 0
                // to 15; the high byte is unnamed.
                case RegisterAddress.PecoSlaveConfig:
                    init(ra, new string[] { "SlaveID", "SlaveCount", "x" },
                        new ulong[] { 0x00F, 0xF0, 0xFF00 },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;
                // The low byte has factor 1 and the high byte factor 10.
                case RegisterAddress.ProcessorStatus:
                    init(ra, new string[] { "LowWord", "HighWord" },
                        new ulong[] { 0xFF, 0xFF00 },
                        new bool[] { false, false },
                        new double[] { 1, 10 });
                    break;
                // A 5-6-5 packing: B in bits 0 to 4, G in bits 5 to 10 (six bits), R in bits 11 to
                // 15. Pure red is 0xF800, pure green 0x07E0 and white 0xFFFF.
                case RegisterAddress.RgbLedColor:
                    init(ra, new string[] { "B", "G", "R" },
                        new ulong[] { 0x001F, 0x07E0, 0xF800 },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;
                // UdpEnable is two bits (0xC, bits 2 and 3, values 0 to 3); Resolution takes bits
                // 4 to 7, Framerate bits 8 to 12 and RtpRaw bits 13 to 15.
                case RegisterAddress.ColorStreamParams:
                    init(ra, new string[] { "RtpEnable", "JpegEnable", "UdpEnable", "Resolution", "Framerate", "RtpRaw" },
                        new ulong[] { 1 << 0, 1 << 1, 0xc, 0x00F0, 0x1F00, 0xE000 },
                        new bool[] { false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1 });
                    break;
                case RegisterAddress.ColorSensorControl:
                    init(ra, new string[] { "AecAgcEnable", "AwbEnable", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 0xFFFC },
                        new bool[] { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;
                // Inputs are in bits 0 and 1 and outputs in bits 8 to 11; 0xFC and 0xF000 are the
                // unnamed gaps between and above them.
                case RegisterAddress.IoState0:
                    init(ra, new string[] { "In0", "In1", "x", "Out0", "Out1", "Out2", "Out3", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 0xFC, 1 << 8, 1 << 9, 1 << 10, 1 << 11, 0xF000 },
                        new bool[] { false, false, false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;
                // One flag in bit 0, with bits 1 to 15 unnamed.
                case RegisterAddress.TempSensorConfig:
                    init(ra, new string[] { "MainTempSensor", "x" },
                        new ulong[] { 1 << 0, 0xFFFE },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // OutputMode is three bits (7 << 0 = 0x7, values 0 to 7), single flags follow in
                // bits 3 to 6, and 0xFF80 takes the rest.
                case RegisterAddress.SensorMode:
                    init(ra, new string[] { "OutputMode", "MetaData2", "TestCols", "TestRows", "AdcTestRow", "x" },
                        new ulong[] { 7 << 0, 1 << 3, 1 << 4, 1 << 5, 1 << 6, 0xFF80 },
                        new bool[] { false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1 });
                    break;
                // Five test flags in bits 0 to 4, with 0xFFE0 holding bits 5 to 15.
                case RegisterAddress.TestConfig:
                    init(ra, new string[] { "CPLDtest", "WatchdogTest", "ColorSensorFailTest", "TofSensorFailTest", "UvloTest", "x" },
                        new ulong[] { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 1 << 4, 0xFFE0 },
                        new bool[] { false, false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1 });
                    break;
                // FileUpdateStatus is the low byte and Initialized is bit 8 (0x100).
                case RegisterAddress.FileUpdateStatus:
                    init(ra, new string[] { "FileUpdateStatus", "Initialized" },
                        new ulong[] { 0xFF, 0x100 },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;
                // Also reached for an int address that is not in the enum, where ra.ToString()
                // yields digits instead of a name.
                default:
                    init(ra, new string[] { ra.ToString() },
                        new ulong[] { 0xFFFF },
                        new bool[] { false },
                        new double[] { 1 });
                    break;
            }
        }


        /// <summary>
        /// Checks that all four arrays have one entry per field before storing them. A length
        /// mismatch throws a plain Exception naming the address, so an error in a case above fails
        /// on the first construction of that register rather than at type initialization. The final
        /// reset of rawValue_ to 0 means every constructor starts from 0.
        /// </summary>
        private void init(RegisterAddress registerAddress, string[] description, ulong[] masks, bool[] signed, double[] factors)
        {
            if (masks.Length != signed.Length || masks.Length != factors.Length || masks.Length != description.Length)
            {
                throw new Exception("Not a valid register configuration: " + registerAddress);
            }

            registerAddress_ = registerAddress;

            description_ = description;
            signed_ = signed;
            masks_ = masks;
            factors_ = factors;

            rawValue_ = 0;
        }

        /// <summary>
        /// True when a RegisterAddress member has the same name ignoring case; the static
        /// constructor's check ensures every such address also has a map entry.
        /// </summary>
        public static bool isSupported(RegisterName registerName)
        {
            return registerNameToRegisterAddress(registerName) >= 0;
        }

        /// <summary>
        /// Checks the number against the enum's defined values: 0x1E0 is true, while 0x1EE, which
        /// lies between SnapShotCorrTauSeq1 and ImgProcAdvanced, is false. Use it before the int
        /// constructors, which accept any number.
        /// </summary>
        public static bool isSupported(int registerAddress)
        {
            return Enum.IsDefined(typeof(RegisterAddress), registerAddress);
        }
        public override int getRegisterAddress()
        {
            return (int)registerAddress_;
        }
        /// <summary>
        /// Formats through registerAddressToString, for example "0x0001: Mode0".
        /// </summary>
        public override string getRegisterAddressString()
        {
            return registerAddressToString((int)registerAddress_);
        }

        /// <summary>
        /// Returns RegisterName.Invalid for any address absent from the map, undefined ints
        /// included; the cast itself never fails.
        /// </summary>
        public static RegisterName getRegisterName(int registerAddress)
        {
            if (registerAddressToName.ContainsKey((RegisterAddress)registerAddress))
            {
                return registerAddressToName[(RegisterAddress)registerAddress];
            }
            else
            {
                return RegisterName.Invalid;
            }
        }

        /// <summary>
        /// Same lookup for this instance's address, so an instance built from an undefined int
        /// address answers Invalid.
        /// </summary>
        public override RegisterName getRegisterName()
        {
            if (registerAddressToName.ContainsKey(registerAddress_))
            {
                return registerAddressToName[registerAddress_];
            }
            else
            {
                return RegisterName.Invalid;
            }
        }

        /// <summary>
        /// Four lowercase hex digits, zero padded, then the enum name: 0x1E0 gives "0x01e0:
        /// ImgProcConfig". An undefined number shows its decimal text instead of a name, as in
        /// "0x1234: 4660", and values above 0xFFFF print more than four digits.
        /// </summary>
        public static string registerAddressToString(int registerAddress)
        {
            return "0x" + registerAddress.ToString("x4") + ": " + ((RegisterAddress)registerAddress).ToString();
        }
        /// <summary>
        /// Lists every address in the same format as registerAddressToString, in the ascending
        /// numeric order that Enum.GetValues returns.
        /// </summary>
        public static List<string> getRegisterAddressStrings()
        {
            List<string> rv = new List<string>();

            foreach (RegisterAddress ra in Enum.GetValues(typeof(RegisterAddress)))
            {
                rv.Add("0x" + ((int)ra).ToString("x4") + ": " + ra.ToString());
            }

            return rv;
        }

        /// <summary>
        /// Copies the map's names into a new list, so callers may change it without touching the
        /// map, then sorts by name text rather than by address using string CompareTo, which is
        /// culture-sensitive.
        /// </summary>
        public static List<RegisterName> getRegisterNames()
        {
            List<RegisterName> rv = new List<RegisterName>(registerAddressToName.Values);
            rv.Sort(delegate(RegisterName x, RegisterName y) { return x.ToString().CompareTo(y.ToString()); });
            
            return rv;
        }

        /// <summary>
        /// Matches by text, ignoring case: RegisterName.Mode0 becomes "Mode0" and parses to
        /// RegisterAddress.Mode0, giving 1. A name with no matching member, such as Invalid,
        /// returns -1, which every caller here treats as unsupported; no address in the enum is
        /// negative, so -1 cannot be mistaken for one.
        /// </summary>
        public static int registerNameToRegisterAddress(RegisterName name)
        {
            RegisterAddress ra;
            if (Enum.TryParse(name.ToString(), true, out ra))
            {
                return (int)ra;
            }

            return -1;
        }

    }
}
