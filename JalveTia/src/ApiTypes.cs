using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace JalveTia
{
    public struct DiscoveryConfig
    {
        /// <summary>
        /// A new DiscoveryConfig has deviceType Unknown, both addresses null, ports 0 and a null
        /// port name until set.
        /// </summary>
        public DeviceType deviceType;
        public IPAddress broadcastIpAddr;
        public ushort broadcastPort;
        public IPAddress callbackIpAddr;
        public ushort callbackPort;
        public string uartPortName;
        public uint uartBaudRate;
        public byte uartDataBits;
        public StopBits uartStopBits;
        public Parity uartParity;
        public byte uartTransmitterAddress;
    }

    /// <summary>
    /// Stored as int. NotConnected = -1 sits below Unknown = 0, and a default-initialised field
    /// (for example in Config) is Unknown, not NotConnected. Obsolete members keep their values so
    /// stored ids still map to a name.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Device is not connected
        /// </summary>
        [Description("NotConnected")]
        NotConnected = -1,
        /// <summary>
        /// Unknown device type, an empty Config data structure
        /// </summary>
        [Description("Unknown")]
        Unknown = 0,
        /// <summary>
        /// Generic ethernet device
        /// </summary>
        [Description("Ethernet")]
        GenericEth = 1,
        /// <summary>
        /// Generic USB device
        /// </summary>
        [Description("USB")]
        GenericUsb = 2,
        /// <summary>
        /// Generic UART device
        /// </summary>
        [Description("UART")]
        GenericUart = 3,
        /// <summary>
        /// Bltstream device, reads measurements from a Bltstream file
        /// </summary>
        [Description("Bltstream file")]
        Bltstream = 15,
        /// <summary>
        /// EPC610 ToF module
        /// </summary>
        [Description("EPC610 ToF module")]
        EPC610TofModule = 0x7A3D,
        /// <summary>
        /// Argos3D - P310
        /// </summary>
        [Description("Argos3D - P310")]
        [Obsolete("DeviceType no longer in use")]
        Argos3dP310 = 0x9BA6,
        /// <summary>
        /// Argos3D - P320
        /// </summary>
        [Description("Argos3D - P32x")]
        Argos3dP320 = 0xB320,
        
        /// <summary>
        /// Argos3D - P321
        /// </summary>
        [Obsolete("DeviceType no longer in use")]
        [Description("Argos3D - P321")]
        Argos3dP321 = 0xB321,
        /// <summary>
        /// Argos3D - P33x
        /// </summary>
        [Description("Argos3D - P33x")]
        Argos3dP33x = 0x3FC,
        /// <summary>
        /// Sentis3D - M100
        /// </summary>
        [Description("Sentis3D - M100")]
        Sentis3dM100 = 0xA9C1,
        /// <summary>
        /// Sentis3D - P509
        /// </summary>
        [Description("Sentis3D - P509")]
        Sentis3dP509 = 0x4859,
        /// <summary>
        /// Sentis3D - P510
        /// </summary>
        [Description("Sentis3D - P510")]
        Sentis3dP510 = 0x5032,
        /// <summary>
        /// Sentis3D - M530
        /// </summary>
        [Description("Sentis3D - M530")]
        Sentis3dM530 = 0x5110,
        /// <summary>
        /// TIM-UP-19k-S3 Eth (P)
        /// </summary>
        [Obsolete("DeviceType no longer in use")]
        [Description("TIM-UP-19K-S3 Eth (P)")]
        TimUp19kS3PEth = 0xB620,
        /// <summary>
        /// TIM-UP-19k-S3 Eth
        /// </summary>
        [Description("TIM-UP-19k-S3 Eth")]
        TimUp19kS3Eth = 0x795C,
        /// <summary>
        /// TIM-UP-19k-S3 Usb
        /// </summary>
        [Description("TIM-UP-19k-S3 Usb")]
        TimUp19kS3Usb = 0x13AB,
        /// <summary>
        /// Argos3D - P100
        /// </summary>
        [Description("Argos3D - P100")]
        Argos3dP100 = 0xA3C4,
        /// <summary>
        /// Threshold, not a device: generic ids lie below, real devices above
        /// </summary>
        DefTofTBx = 0x10,
        [Description("Sentis3D - M520")]
        Sentis3dM520 = 0x5120,
        [Description("Sentis3D - P513")]
        Sentis3dP513 = 0x4513,
        [Description("TIM-UP-Nano-S3 Eth")]
        TimUpNanoS3Eth = 0x7960,
        [Description("TIM-UP-Nano-S3 Eth (P)")]
        TimUpNanoS3PEth = 0x7961,
        [Description("TIM-UP-19k-S3 Eth (S)")]
        TimUp19kS3SEth = 0x7962,
        [Description("TIM-UP-19k-S3 Eth (SP)")]
        TimUp19kS3SPEth = 0x7963,
        [Description("TIM-UP-Nano-S3 Eth (S)")]
        TimUpNanoS3SEth = 0x7964,
        [Description("TIM-UP-Nano-S3 Eth (SP)")]
        TimUpNanoS3SPEth = 0x7965,
        [Description("TIM-UP-Nano-S3 Eth (TS)")]
        TimUpNanoS3TSEth = 0x7966,
        [Description("TIM-UP-Nano-S3 Eth (TSP)")]
        TimUpNanoS3TSPEth = 0x7967,
        [Description("Argos3D - P10x")]
        Argos3dP10x = 0xA3C5,
        [Description("HRT1")]
        Hrt1 = 0x4801,
        [Description("HRT5")]
        Hrt5 = 0x4805,
        [Description("TIM02")]
        Tim02 = 0x5402,
        [Description("TIM04")]
        Tim04 = 0x5404,
        [Description("LIM-Tester V2")]
        TofLimTesterNew = 0x4C54,
        [Description("EVK7512x")]
        MelexisViso = 0x31EE,
        [Description("P8 Multi")]
        DaimlerP8_Multi = 0xD801,
        [Description("P8 Gated Multi")]
        DaimlerP8Gated_Multi = 0xD802,
        [Description("3D ToF 1")]
        VW3DToF1 = 0x3D01,
    }

    /// <summary>
    /// Types of devices which are not explicitly in use, but are still functional.
    /// </summary>
    public enum DeviceTypeHidden
    {
        /// <summary>
        /// IF-Melexis + TIM-U-MLX75123
        /// </summary>
        [Description("IF-Melexis + TIM-U-MLX75123")]
        Mlx75123ValidationPlatform = 0x1E3C,
        /// <summary>
        /// P320S
        /// </summary>
        [Description("P320S")]
        P320S = 0x3DE4,
        /// <summary>
        /// TIM-UP IRS1125
        /// </summary>
        [Description("TIM-UP IRS1125")]
        TimUpIrs1125 = 0x5A79,
        /// <summary>
        /// LIM-Tester V2
        /// </summary>
        [Description("LIM-Tester V2")]
        LimTesterV2 = 0x4C54,
        /// <summary>
        /// Valvivia grabber board
        /// </summary>
        [Description("Valvivia grabber board")]
        ValviviaGrabberBoard = 0x4762,
        /// <summary>
        /// MLX75023 ToF eval
        /// </summary>
        [Description("MLX75023 ToF eval")]
        Mlx75023TofEval = 0x7502,
        /// <summary>
        /// EVK7512x
        /// </summary>
        [Description("EVK7512x")]
        Mlx75123Eval = 0x31EE,
        /// <summary>
        /// Sentis3D - P509 + IRS1020
        /// </summary>
        [Description("Sentis3D - P509 + IRS1020")]
        Sentis3dP509Irs1020 = 0xB509,
        /// <summary>
        /// Argos3D - P510 SKT
        /// </summary>
        [Description("Argos3D - P510 SKT")]
        Argos3dP510SKT = 0xB510,
    }

    /// <summary>
    /// Pre-structure for a new ToF session, i.e. points to device configuration and results of a measurement.
    /// </summary>
    public struct Config
    {
        /// <summary>
        /// A default Config has null addresses and file names, zero ports, deviceType Unknown,
        /// frameMode CurrentConfig and frameQueueMode DoNotQueue, because each of those enums has 0
        /// for that member.
        /// </summary>
        public IPAddress udpDataIpAddr;
        public ushort udpDataPort;
        public IPAddress udpControlOutIpAddr;
        public ushort udpControlOutPort;
        public IPAddress udpControlInIpAddr;
        public ushort udpControlInPort;
        public IPAddress tcpDeviceIpAddr;
        public ushort tcpDataPort;
        public ushort tcpControlPort;
        public string uartPortName;
        public uint uartBaudRate;
        public byte uartDataBits;
        public StopBits uartStopBits;
        public Parity uartParity;
        public byte uartTransmitterAddress;
        public byte uartReceiverAddress;
        public DeviceType deviceType;
        public string pon;
        public uint sequentialNumber;
        public string calibrationFilename;
        public string zFactorsFileName;
        public string wigglingFileName;
        public FrameMode frameMode;
        public byte verbosity;
        /// <summary>
        /// ushort, so the queue length ranges from 0 to 65535.
        /// </summary>
        public ushort frameQueueLength;
        public QueueMode frameQueueMode;
        public ushort averageWindowLength;
        /// <summary>
        /// internal, so these callbacks can only be set from inside this assembly; outside callers
        /// see a Config where they stay null.
        /// </summary>
        internal LorvedorTofApi.InfoEventExFunctionPointer infoEventEx;
        internal LorvedorTofApi.FrameArrivedExFunctionPointer frameArrivedEx;
        public bool useFrameArrived;
        public bool pollViaGetFrame;
        public string bltstreamFilename;
        public string infoEventFilename;
    }

    public struct GrabbingConfig
    {
        public string filename;
    }

    public enum ProgramMode
    {
        /// <summary>
        /// Program mode: demo
        /// </summary>
        Demo = 0,
        /// <summary>
        /// Program mode: simple
        /// </summary>
        Simple = 1,
        /// <summary>
        /// Program mode: advanced
        /// </summary>
        Expert = 2,
        /// <summary>
        /// Program mode: live, registers read-only to the stream
        /// </summary>
        Live = 3,
        /// <summary>
        /// Program mode: production
        /// </summary>
        Production = 4,
    }

    /// <summary>
    /// Not a pure flag set. RawPhase, RawQ and RawI reuse bit 7 (Phase0) together with bits 0 and
    /// 1, so RawPhase contains the Distance and Phase0 bits and RawQ contains the Amplitude and
    /// Phase0 bits; a bitwise or HasFlag test for Phase0 also matches all three. Compare these
    /// values for equality rather than masking them.
    /// </summary>
    public enum ChannelId
    {
        /// <summary>
        /// Unknown channel id
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Distance channel
        /// </summary>
        Distance = 1,
        /// <summary>
        /// Amplitude channel
        /// </summary>
        Amplitude = 1 << 1,
        /// <summary>
        /// X channel
        /// </summary>
        X = 1 << 2,
        /// <summary>
        /// Y channel
        /// </summary>
        Y = 1 << 3,
        /// <summary>
        /// Z channel
        /// </summary>
        Z = 1 << 4,
        /// <summary>
        /// Confidence channel
        /// </summary>
        Confidence = 1 << 5,
        /// <summary>
        /// Flags channel
        /// </summary>
        Flags = 1 << 6,
        /// <summary>
        /// Phase0 channel
        /// </summary>
        Phase0 = 1 << 7,
        /// <summary>
        /// Phase90 channel
        /// </summary>
        Phase90 = 1 << 8,
        /// <summary>
        /// Phase180° channel
        /// </summary>
        Phase180 = 1 << 9,
        /// <summary>
        /// Phase270 channel
        /// </summary>
        Phase270 = 1 << 10,
        /// <summary>
        /// Raw phase channel
        /// </summary>
        RawPhase = (1 << 7) | (1 << 0),
        /// <summary>
        /// Raw premodulator Q channel
        /// </summary>
        RawQ = (1 << 7) | (1 << 1),
        /// <summary>
        /// Raw premodulator I channel
        /// </summary> 
        RawI = (1 << 7) | (1 << 1) | (1 << 0),
        /// <summary>
        /// Test channel
        /// </summary>
        Test = 1 << 11,
        /// <summary>
        /// Color channel
        /// </summary>
        Color = 1 << 12,
        /// <summary>
        /// Ambient channel
        /// </summary>
        Ambient = 1 << 13,
        /// <summary>
        /// Phase channel
        /// </summary>
        Phase = 1 << 14,
        /// <summary>
        /// Grayscale channel
        /// </summary>
        GrayScale = 1 << 15,
        /// <summary>
        /// Balance channel
        /// </summary>
        Balance = 1 << 16,
        IntensityLin = 1 << 17,
        /// <summary>
        /// Custom channel - Custom01
        /// </summary>
        Custom01 = 1 << 24,
        /// <summary>
        /// Custom channel - Custom02
        /// </summary>
        Custom02 = 1 << 25,
        /// <summary>
        /// Custom channel - Custom03
        /// </summary>
        Custom03 = (1 << 25) | (1 << 24),
        /// <summary>
        /// Custom channel - Custom04
        /// </summary>
        Custom04 = 1 << 26,
        /// <summary>
        /// Custom channel - Custom05
        /// </summary>
        Custom05 = (1 << 26) | (1 << 24),
        /// <summary>
        /// Custom channel - Custom06
        /// </summary>
        Custom06 = (1 << 26) | (1 << 25),
        /// <summary>
        /// Custom channel - Custom07
        /// </summary>
        Custom07 = (1 << 26) | (1 << 25) | (1 << 24),
        /// <summary>
        /// Custom channel - Custom08
        /// </summary>
        Custom08 = 1 << 27,
        /// <summary>
        /// Custom channel - Custom09
        /// </summary>
        Custom09 = (1 << 27) | (1 << 24),
        /// <summary>
        /// Custom channel - Custom10
        /// </summary>
        Custom10 = (1 << 27) | (1 << 25),
        /// <summary>
        /// No channel - used to remove all channels
        /// </summary>
        None = int.MaxValue,
        // Channel names of TelbeNix. The ToF image its focus and chessboard jobs read is
        // the amplitude (the image at index 1 of a distance/amplitude/colour frame).
        Pixels = Amplitude,
        TOF = Amplitude,
        Tof_Distance = Amplitude,
        PostprocessedTof = Amplitude,
        Rgb = Color,
        RGB = Color,
        Colour = Color,
        // Own ids: Sum marks the channel verifyBoxesZ builds itself; Factory is what the Spartan6
        // FPN job keeps of a CalibrationFpn frame, which no JalveTia channel names.
        Sum = 1 << 20,
        Factory = 1 << 21,
    }

    public enum Unit
    {
        /// <summary>
        /// There is no member with value 2, and Unknown is -1, so an enum value of 0 means
        /// unitless, not unknown.
        /// </summary>
        UnitLess = 0, // e.g. for Raw Phase or intensity using the full 12 bits scaled to 15, no unit, no offset data scaling
        Meter = 1,  // general unit for e.g. distance channels, if offset data scaling = 0
        Millimeter = 3,
        Unknown = -1,
        Amplitude = 4,
    }

    public enum DataFormat
    {
        /// <summary>
        /// These values are not contiguous or ordered by size. Compare them by member name, not by
        /// range or arithmetic.
        /// </summary>
        UInt8 = 17,
        UInt16 = 18,
        UInt16Mlx12S = 114,
        UInt16Mlx1C11S = 98,
        UInt16Mlx12U = 146,
        UInt16Mlx1C11U = 130,
        UInt32 = 20,
        SInt16 = 34,
        SInt32 = 36,
        Float32 = 52,
        Float64 = 56,
        Rgb565 = 66,
        Rgb24 = 67,
        Jpeg = 80
    }

    /// <summary>
    /// Sign carries the severity: below zero is failure, zero is Ok, above zero is information or a
    /// warning. A check written as status &lt; 0 treats every failure group here as failed,
    /// including Uninitialized.
    /// </summary>
    public enum Status
    {
        // FAILED, negative
        InvalidParameter = -0x8000,
        /// <summary>
        /// The generic failures count up from InvalidParameter = -0x8000 (-32768) to Unknown =
        /// -0x7ff6 (-32758); new generic codes must stay below -0x3e80 to avoid the bridge-specific
        /// block.
        /// </summary>
        IllegalOperation = -0x7fff,
        Timeout = -0x7ffe,
        DeviceUnreachable = -0x7ffd,
        NotConnected = -0x7ffc,
        InvalidVersion = -0x7ffb,
        RuntimeError = -0x7ffa,
        OutOfMemory = -0x7ff9,
        NotSupported = -0x7ff8,
        CrcError = -0x7ff7,
        Unknown = -0x7ff6,
        UnDefinedError = -0x7ff5,
        DeviceTypeNotAllowed = -0x7ff4,
        /// <summary>
        /// A register address past the last register of the device.
        /// </summary>
        OutOfRange = -0x7ff3,
        // OK
        Ok = 0,
        // WARN, positive
        Information = 0x1,
        Warning = 0x2,
        // SIN_BLTIMG_BRIDGE specific, negative
        NotConfigured = -0x3e80,
        RegisterLocalError = -0x3e7f,
        // SIC_TOFAPI_SYS specific, negative
        Uninitialized = -1,
        OkNag = 0x3,
        DebugOn = 0x4,
        Reserved_15 = 0xF,
    }

    /// <summary>
    /// Event ids as the native library reports them with an info event; they share the values of
    /// Status, to which the receiver casts them.
    /// </summary>
    public enum EventId
    {
        Ok = Status.Ok,
        Information = Status.Information,
        Warning = Status.Warning,
    }

    /// <summary>
    /// Members have implicit sequential values: KeepAliveMsgInterval = 0, LibParamsEnd = 15,
    /// RegisterLocalStart = 16, RegisterLocalEnd = 53. Inserting or removing a member shifts every
    /// later value and moves these boundary markers, so add new names only where their range is
    /// meant to grow.
    /// </summary>
    public enum LorvedorRegisterName
    {
        KeepAliveMsgInterval,
        CrcControlEnabled,
        StreamTotalFrameCount,
        StreamAutoPlaybackSpeed,
        StreamPos,
        StreamPosIncrement,
        EnableTestPattern,
        PauseCaptureThread,
        DisableDataScaling,
        UndistortRgb,
        InfoEventVerbosity,
        EnableJpgDecoding,
        BytesReceivedStream,
        FramesParsedCount,
        FramesParsedPerSec,
        /// <summary>
        /// Boundary marker between the library parameters above and the local registers below; it
        /// is a name, not a register of its own.
        /// </summary>
        LibParamsEnd,
        RegisterLocalStart,
        LfuMaxVelocity,
        LfuPosition,
        LfuOffset,
        LfuMaxPosition,
        LfuMinPosition,
        LfuRampAcceleration,
        LfuRampDeceleration,
        LfuStatus,
        PanTiltPortname,
        PanTilt,
        PanTiltResponse,
        CrkPortname,
        CrkInit,
        CrkMove,
        LabJackF0,
        LabJackF1,
        LabJackF2,
        LabJackF3,
        LabJackF4,
        LabJackF5,
        LabJackF6,
        LabJackF7,
        LabJackE0,
        LabJackE1,
        LabJackE2,
        LabJackE3,
        LabJackE4,
        LabJackE5,
        LabJackE6,
        LabJackE7,
        LabJackC0,
        LabJackC1,
        LabJackC2,
        LabJackC3,
        LabJackCommon,
        DummyRegister,
        /// <summary>
        /// Closes the local range opened at RegisterLocalStart; the names after it lie outside both
        /// marked ranges.
        /// </summary>
        RegisterLocalEnd,
        BuildDayHour,
        BuildMinuteSecond,
        BuildYearMonth,
        CpldVersion,
        CalibCommand,
        CalibStatus,
        CmdEnablePassword,
        CmdExec,
        CmdExecResult,
        ConfidenceThresLow,
        ColorStreamParams,
        DeviceInfo,
        Eth0Ip0,
        Eth0Ip1,
        Eth0Mac0,
        Eth0Mac1,
        Eth0Mac2,
        FactoryHourMinute,
        FactoryMacAddr_1_0,
        FactoryMacAddr_3_2,
        FactoryMacAddr_5_4,
        FactoryMonthDay,
        FactoryTimezone,
        FactoryYear,
        HorizontalFOV,
        ImgProcConfig,
        Mode0,
        RealWorldXcoordinate,
        Status,
        VerticalFOV,
        ModLedEnable,
        DISTANCE_METRIC,
        patch_curr_ptr,
        patch_ctrl,
        patch_check_reg,
        // Device registers named by TelbeNix.
        AFE_HDR_CTRL,
        Cfg,
        ClearBufferStatus,
        D8_MEM_PATCH_VPH_CFG0,
        D8_MEM_PATCH_VPH_CFG1,
        DevConfig,
        DevConfig01,
        FrameCtrl,
        FreezeRegisters,
        HostEventFlags,
        JpegMiscSetting,
        ModeInfo,
        RgbProperty,
        RoiAttributes,
        Trigger0,
        // Bench pins of the P3xx (F_*) and P2xx jobs, names of the LabJack lines they wire: a role
        // the 19k-S3 jobs also wire keeps its line there, the other roles take free lines (pins
        // read as analog on lines 0-15, the trigger-out counter on lines 4-8), and P2xx takes the
        // P3xx line of the same role. Keep them last: a member after them would count on from them.
        F_111_ElnovexTofCmn_Ch0011_Wert = LabJackF0,
        F_100_ElnovexTofCmn_Ch0000_Wert = LabJackF1,
        F_105_ElnovexTofCmn_Ch0005_Wert = LabJackF2,
        F_104_ElnovexTofCmn_Ch0004_Wert = LabJackF3,
        F_99_ElnovexTofCmn_Ch0009_Wert = LabJackF4,
        F_103_ElnovexTofCmn_Ch0003_Wert = LabJackF5,
        F_97_ElnovexTofCmn_Ch0007_Wert = LabJackF6,
        F_96_ElnovexTofCmn_Ch0006_Wert = LabJackF7,
        F_95_ElnovexTofCmn_Ch0005_Wert = LabJackE0,
        F_94_ElnovexTofCmn_Ch0004_Wert = LabJackE1,
        F_98_ElnovexTofCmn_Ch0008_Wert = LabJackE2,
        F_106_ElnovexTofCmn_Ch0006_Wert = LabJackE4,
        F_107_ElnovexTofCmn_Ch0007_Wert = LabJackE5,
        F_108_ElnovexTofCmn_Ch0008_Wert = LabJackE6,
        IMX_LEFT_OUT_ENABLE_EDGE_Rising = LabJackF0,
        DAC1_BIN_STUFE = LabJackF2,
        MOD_DRV_T_V1_REG = LabJackF3,
        MOD_DRV_V_R = LabJackF5,
        IMX_GP_OUT = LabJackF6,
        IMX_GP_IN = LabJackE0,
        IMX_FRAME_TRIGGER = LabJackE2,
        IMX_FRAME_TO = LabJackE4,
        IMX_FRAME_HDR = LabJackE5,
        IMX_FRAME_HEIGHT = LabJackE6,
    }

    public enum FlashTarget
    {
        Bootloader,
        Application,
        Generic,
        PixelList,
        LensCalibration,
        Otp,
        FactoryConfig,
        Wiggling,
        IntrinsicTof,
        IntrinsicColor,
        Extrinsic,
        AmpCompensation,
        Fpn,
        Fppn,
        GeometricModelParameters,
        OverlayCalibration,
        PredefinedConfig,
        FlashBlock00,
        FlashBlock02,
        FlashBlock03,
        FlashBlock05,
        FlashBlock06,
        FlashBlock07,
        FlashBlock08,
        FlashBlock09,
        FlashBlock10,
        FlashBlock11,
        FlashBlock12,
        FlashBlock13,
        FlashBlock14,
        FlashBlock15,
        FlashSector67,
        All,
        FactoryFpn,
        FactoryFppn,
        Firmware,
        Fpnp,
        LorvedorTofBlackfinFrmwrk,
        PerMain,
        SensCal,
        Uboot,
    }

    public enum FlashId
    {
        Spi,
        Parallel,
        Emmc,
        Sd,
        Tim,
        Lim
    }

    public struct FlashConfig
    {
        public FlashTarget target;
        public FlashId flashId;
        public uint address;
        public byte[] data;
    }

    /// <summary>
    /// Constants, not an enum, so they pass straight into ushort register writes without a cast.
    /// The values are not contiguous (1, 13, 15, 16, 18, 19).
    /// </summary>
    public static class CalibCommand
    {
        public const ushort CalibFpn = 1;
        public const ushort CalibFppn = 13;
        public const ushort ClearFpn = 15;
        public const ushort ClearFppn = 16;
        public const ushort ClearLens = 18;
        public const ushort CalibOffset = 19;
    }

    /// <summary>
    /// Implicit numbering continues after each explicit value: FpnCalibration = 1,
    /// DistOffsetCalibration = 21. Values 7 and 12 are skipped on purpose by the explicit 8 and 13,
    /// and the error codes count down from 0xff. An inserted member changes every later implicit
    /// value.
    /// </summary>
    public enum CalibStatus
    {
        Idle,
        FpnCalibration,
        DistCalibExposure,
        DistCalibCapturingImg,
        DistCalibSavingImgToFlash,
        DistCalibLoadingImgFromFlash,
        DistCalibCalculationSavingResult,
        LensCalibCapturingImg = 8,
        LensCalibSavingImgToFlash,
        LensCalibLoadingImgFromFlash,
        LensCalibCalculationSavingResult,
        DistLensCalibCapturingImg = 13,
        DistLensCalibSavingImgToFlash,
        DistLensCalibLoadingImgFromFlash,
        DistLensCalibCalculationSavingResult,
        CenterDistCalibLoadingImgFromFlash,
        CenterDistCalibCalculationSavingResult,
        FppnCalibration,
        ErasingFlash,
        DistOffsetCalibration,
        /// <summary>
        /// 0xa1 sits apart from both the progress states (0 to 21) and the error block (0xf6 to
        /// 0xff).
        /// </summary>
        OperationDone = 0xa1,
        GenericError = 0xff,
        NvmError = 0xfe,
        DistCalibCalcError = 0xfd,
        OutOfMemory = 0xfc,
        LensCalibPatternNotRecognized = 0xfb,
        WrongVersionOfDataInNvm = 0xfa,
        LedBoardFailure = 0xf9,
        InvalidModulationFrequency = 0xf8,
        HardwareFault = 0xf7,
        WrongImageMode = 0xf6,
    }

    /// <summary>
    /// ushort constants with no order among them; each one is a separate command value.
    /// </summary>
    public static class CmdExec
    {
        public const ushort ClearUserRegMap = 0xc2ae;
        public const ushort ReadUserRegMap = 0x9e20;
        public const ushort ReadFactoryRegMap = 0x909a;
        public const ushort SaveUserRegMap = 0xdd9e;
        public const ushort SaveFactoryEpc = 0xa176;
        public const ushort WriteFactoryConfig = 0x19d6;
        public const ushort ClearFactoryConfig = 0x31f5;
    }

    public enum QueueMode
    {
        /// <summary>
        /// Zero, so a default-initialised queue mode disables queuing.
        /// </summary>
        DoNotQueue = 0, // disable queue
        DropOldest, // drop the frame that has been in the queue the longest
        DropCurrent, // drop the current frame, to keep older frames in the queue
    }

    public enum ColorMapAdaption
    {
        AutoSmooth = 0,
        Auto,
        AutoOnce,
        Manually,
        AutoOnceRoi,
        KeepRatio,
        Linear,
        MinMax,
        Off,
        auto_,
        fixedOnZero_,
    }

    /// <summary>
    /// The enum is based on uint because several ids (for example 0xab8471f9 and 0xc0234af8) exceed
    /// int.MaxValue and would not compile as int members.
    /// </summary>
    public enum MetadataId : uint
    {
        /// <summary>
        /// Id for chess board corners (e.g. for distance data) as metadata. Data stored e.g. in Wiggling.
        /// </summary>
        ChessboardCorners = 0xab8471f9,  //!< Id for chess board corners (e.g. for distance data) as metadata
        /// <summary>
        /// Id for regions of interest as metadata. Data type: 8 bit structured specifying the channels atop.
        /// </summary>
        Rectangle = 0x64fe96a1,  //!< Id for list of rectangles (roi) as metadata
        /// <summary>
        /// Id for a list of points (like manual distortion centers) as metadata
        /// </summary>
        CrossHair = 0xc0234af8,
        /// <summary>
        /// Id for Melexis Framemeta1 as metadata. Data type: MLX_Framemeta1_t.
        /// </summary>
        MlxMeta1 = 0xa720b906,
        /// <summary>
        /// Id for additional melexis data as metadata. Data type: MLX_Framemeta2_t.
        /// </summary>
        MlxMeta2 = 0xa720b907,
        /// <summary>
        /// Id for Test-data as metadata. Data type: MLX_TestData_t.
        /// </summary>
        MlxTest = 0xa720b908,
        /// <summary>
        /// Id for ADC data as metadata. Data type: MLX_ADCData_t.
        /// </summary>
        MlxAdcData = 0xa720b909,
        /// <summary>
        /// EVK75123 communication diagnostics blocks; the ids are picked, no file gives them.
        /// </summary>
        communication_diagnostics1 = 0xa720b90a,
        communication_diagnostics2 = 0xa720b90b,
        communication_diagnostics_end_cycles = 0xa720b90c,
        communication_diagnostics_independent = 0xa720b90d,
    }

    public interface ILorvedorTofApi
    {
        bool isConnected { get; }
        bool isRunning { get; }

        event LorvedorTofApiBase.ConnectionModeChangedEventHandler connectionModeChangedEvent;

        float producedFrameRate { get; }
        float receivedFrameRate { get; }

        /// <summary>
        /// Various channels can have values that are to be ignored in their data, e.g. -1 for Confidence. The respective channel data will then be stored in the frame as invalid. These values can be set per channel.
        /// </summary>
        /// <returns> The values that will be ignored for the particular channel are to be stored in a double[], which is stored in a Dictionary.<ChannelId, double[]></returns>
        Dictionary<ChannelId, double[]> valuesToIgnore { get; }

        event LorvedorTofApiBase.FrameArrivedHandler frameArrived;

        bool calcPhaseAmplitude { get; set; }
        
        IntrinsicData intData { get; set; }
        bool alignWhiteWall { get; set; }
        LorvedorFrame getCurrentFrame();
        /// <summary>
        /// trigger is optional and defaults to null.
        /// </summary>
        LorvedorFrame getNextFrame(int millisecondsTimeout, Action trigger = null);
        /// <summary>
        /// count and millisecondsTimeout are plain ints; the list is typed for any number of
        /// frames, including fewer than count.
        /// </summary>
        List<LorvedorFrame> getNextFrames(int count, int millisecondsTimeout, Action trigger = null);

        DeviceType deviceType { get; }

        DeviceInfo getDeviceInfo();

        string pon { get; }
        uint sequentialNr { get; }
        uint firmwareVersionMajor { get; }
        uint firmwareVersionMinor { get; }
        uint firmwareVersionNonFunc { get; }
        PhysicalAddress deviceMacAddr { get; }

        Status getFrameRate(out float frameRate);
        Status getGlobalOffset(out float offset);
        /// <summary>
        /// Unlike the other getters this takes ref, so the caller must initialise the value before
        /// the call.
        /// </summary>
        Status getIntegrationTime(ref uint integrationTime);
        Status getModulationFrequency(out uint modulationFrequency);
        LorvedorRegister newLorvedorRegister(string nameOrAddress);
        LorvedorRegister newLorvedorRegister(int address);
        List<LorvedorRegister> parseBltregFile(string filename);
        Status readRegister(LorvedorRegisterName nameOrAddress, out LorvedorRegister register);
        Status readRegister(string nameOrAddress, out LorvedorRegister register);
        Status readRegister(int address, out LorvedorRegister register);
        Status writeRegister(uint address, ulong rawValue);
        Status writeRegister(LorvedorRegister register);
        /// <summary>
        /// values are given as doubles; the rawValue overloads take the unconverted ulong instead.
        /// </summary>
        Status writeRegister(LorvedorRegisterName registerName, double[] values);
        Status writeRegister(string registerName, double[] values);
        Status writeRegister(LorvedorRegisterName registerName, ulong rawValue);
        Status writeRegister(string registerName, ulong rawValue);
        Status readRegisters(int address, int count, out LorvedorRegister[] registers);
        Status writeRegisters(LorvedorRegister[] registers);
        Status restoreDefaultRegMap();
        Status sendReset();
        Status setFrameMode(FrameMode frameMode);
        Status setFrameRate(float frameRate);
        Status setGlobalOffset(float offset);
        Status setIntegrationTime(uint integrationTime);
        Status setModulationFrequency(uint modulationFrequency);
        Status wigglingUpdate(string filename);
        Status writeRegMapToNvm();
        /// <summary>
        /// FlashConfig is a struct, so it is passed by ref so that data read from flash reaches the
        /// caller's copy. flashUpdate takes it by value, so changes made inside it never reach the
        /// caller.
        /// </summary>
        Status flashRead(ref FlashConfig flashUpdateConfig, JalveTia.ProgressReport progressReport);
        Status flashUpdate(FlashConfig flashUpdateConfig, JalveTia.ProgressReport progressReport);
        Status fpnUpdate(string filename);
        Status fppnUpdate(string filename);
        Status flashUpdateFactoryConfigBf537(IEnumerable<LorvedorRegister> registers, JalveTia.ProgressReport progressReport);
        Status getLensParameters(out List<IntrinsicData> intData, out List<ExtrinsicData> extData);
        Status startGrabbing(GrabbingConfig config);
        Status stopGrabbing();

        /// <summary>
        /// Add frame generated when e.g. reading a Bltstream file. Can be used for test purposes, too.
        /// </summary>
        /// <param name="frame">The frame to feed to the frame processing handler.</param>
        void feed(LorvedorFrame frame);
    }

    public enum FrameMode
    {
        /// <summary>
        /// Zero, so a default Config keeps the device's current frame mode.
        /// </summary>
        CurrentConfig = 0,
        DistAmp = 1,
        ZAmp = 2,
        DistAmpFlags = 3,
        XYZ = 4,
        XYZAmp = 5,
        DistAmpColor = 6,
        XYZAmpFlags = 7,
        RawPhases = 8,
        Intensities = 9,
        DistColor = 10,
        DistAmpBalance = 11,
        XYZColor = 12,
        Business = 13,
        BwClockMask_SoftTrigger = 14,
        Calibration = 15,
        CalibrationFpn = 16,
        CalibrationFppn = 17,
        ContinouesMax = 18,
        Mode2 = 19,
        Normal = 20,
        Off = 21,
        OnDemand = 22,
        RawSoftband = 23,
        Rgb0Nir1 = 24,
        Rgb1 = 25,
        SingleCapture = 26,
        VertexAndRgbSum = 27,
    }

    /// <summary>
    /// Format codes of the ImageDataFormat register's Format field (EVK75123). The codes are
    /// picked in the order the window lists them; no file gives them.
    /// </summary>
    public enum LorvedorDataFormat
    {
        DistAmp,
        DistAmpConf,
        Test,
        DistAmpBalance,
        XYZ,
        XYZAmp,
        DistXYZ,
        XAmp,
        Raw,
        Dist,
        RawdistAmp,
        RawQi,
    }

    /// <summary>
    /// Pan-tilt head commands as TelbeNix writes them into the PanTilt register's Command field. The
    /// values are those of JalveTia.PanTiltCommand, which reads that field; a pan and a tilt
    /// command can be ORed into one diagonal move.
    /// </summary>
    [Flags]
    public enum PanTiltCommand
    {
        STOP_PAN_TILT = 0,
        PANRIGHT = 2,
        PANLEFT = 4,
        TILTUP = 8,
        TILTDOWN = 16,
    }
}
