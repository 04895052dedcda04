/*
 * Keeps a table of named settings as text and converts entries to typed values, lists or nested
 * lists whenever they are read. Key names the known entries. Each method that takes a Key turns it
 * into its name and calls the string overload, and tag maps every name, aliases included, onto one
 * stored name. parseConfigFile builds an instance from a file of tag and value lines, set and
 * setList write entries as invariant-culture text, and the get family parses them through
 * stringToType. The get overloads with a default turn a missing or malformed entry into that
 * default. set, setList, the string getters, clone, insert and remove all take one per-instance
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalveTia {

    /********************************************************************************/

    public class Extras {
        /// <summary>
        /// Every value is kept as text; typed getters convert on each read, so a malformed value is
        /// only reported when it is read, not when it is stored.
        /// </summary>
        private Dictionary<string, string> data_;
        /// <summary>
        /// Being per instance, this lock orders only calls made on this object; a clone, or another
        /// instance built on the same dictionary, has a lock of its own.
        /// </summary>
        private readonly object dataLock_ = new object();

        /********************************************************************************/

        public enum Key {
            /// <summary>
            /// Members are addressed by name through ToString, so renaming one changes the tag it
            /// reads from and writes to the settings file.
            /// </summary>
            None = -1,
            /// <summary>
            /// As the zero member, Unitialized is what an unassigned Key field holds, and the
            /// members after it take 1, 2, 3 and so on in the order listed. The Key overloads of
            /// this class pass names, not these numbers, to the stored data.
            /// </summary>
            Unitialized = 0,
            WindowState,
            PosX,
            PosY,
            Height,
            Width,
            ProgramMode,
            DeviceType,
            UdpDataIpAddr,
            UdpDataPort,
            UdpControlOutIpAddr,
            UdpControlOutPort,
            UdpControlInIpAddr,
            UdpControlInPort,
            DeviceIpAddr,
            TcpDataPort,
            TcpControlPort,
            UartPortName,
            UartBaudRate,
            UartDataBits,
            UartStopBits,
            UartParity,
            UartTransmitterAddress,
            UartReceiverAddress,
            BltstreamFilename,
            Pon,
            SequentialNr,
            FrameMode,
            FrameQueueLength,
            FrameQueueMode,
            AverageWindowLength,
            LensCalibrationFilename,
            ZFactorsFilename,
            Verbosity,
            LogFilename,
            InfoEventFilename,
            FrameRetrieval,
            LfuPortName,
            ConnectAtStartup,
            dlFlashTarget,
            dlFilename,
            dlFlashAddress,
            OpenGlPosX,
            OpenGlPosY,
            OpenGlPosZ,
            OpenGlAngleX,
            OpenGlAngleY,
            RoiStartX,
            RoiEndX,
            RoiStartY,
            RoiEndY,
            SlidingAverageCount,
            ViewType,
            ChannelId,
            SequenceNumber,
            ColorMode,
            ColorMappingType,
            ColorMappingName,
            ColorMapMax,
            ColorMapMin,
            ColorMapAdaption,
            ShowHistogram,
            OnlyShowRoi,
            EnlargeToFit,
            ShrinkToFit,
            RegisterName,
            RegisterAutoGetInterval,
            RegisterHex,
            Job,
            WorkingDirectory,
            ResultsDirectory,
            FacilityVersion,
            DeviceRevision,
            ProductName,
            BetriebMandant,
            VisualizerPosX,
            VisualizerPosY,
            VisualizerWidth,
            VisualizerHeight,
            PrinterName,
            FilenameLabel,
            PowerSupply1,
            PowerSupply2,
            SequentialNrMin,
            SequentialNrMax,
            ModulationFrequencies,
            PixelErrorCountLimit,
            FocusAdjusted,
            FocusTofIntegrationTime,
            FocusTofFrameRate,
            FocusTofSharpnessTarget,
            FocusTofSharpnessTolerance,
            FocusRgbFrameRate,
            FocusRgbSharpnessTarget,
            FocusRgbSharpnessTolerance,
            LightProofTestFrameRate,
            LightProofTestIntegrationTime,
            LightProofTestAmplitude,
            LightProofTestAmplitudeTolerance,
            SensorTestModulationFrequency,
            SensorTestIntegrationTime,
            SensorTestFrameRate,
            SensorTestDistance,
            SensorTestDistanceTolerance,
            SensorTestAmplitude,
            SensorTestAmplitudeAvg,
            SensorTestAmplitudeAvgTolerance,
            SensorTestAmplitudeTolerance,
            DoFpnCalibration,
            FpnModulationFrequency,
            FpnIntegrationTime,
            FpnFrameRate,
            FpnVerificationIntensity,
            FpnVerificationTolerance,
            FppnIntegrationTimes,
            FppnFrameRate,
            FppnRealWorldDistance,
            FppnVerificationTolerance,
            WigglingFilename,
            WigglingFilenames,
            OffsetIntegrationTimes,
            OffsetFrameRate,
            OffsetRealWorldDistance,
            OffsetVerificationTolerance,
            VerifyZFrameRate,
            VerifyZIntegrationTimes,
            VerifyZRefPoints,
            VerifyZTolerances,
            VerifyBoxesZFrameRate,
            VerifyBoxesZIntegrationTimes,
            VerifyBoxesZMidpointZ,
            VerifyBoxesZBoxesZMin,
            VerifyBoxesZBoxesZMax,
            VerifyBoxesZPositions,
            VerifyBoxesZPositionsTolerance,
            VerifyBoxesZSampleCount,
            VerifyBoxesZSampleCountTolerance,
            LensCalibrationFilenames,
            FirmwareVersionMin,
            FirmwareVersionMajor,
            FirmwareVersionMinor,
            RegisterMapFilename,
            FactoryConfigFilename,
            FactoryConfigAdditionFilename,
            FirmwareFilename,
            OtpMacAddress,
            OtpMaterialNumber,
            OtpRevision,
            RegisterCheckNames,
            RegisterCheckValueNames,
            RegisterCheckMins,
            RegisterCheckMaxes,
            RegisterCheckRawAddresses,
            RegisterCheckRawMins,
            RegisterCheckRawMaxes,
            RegisterCheckStartAddresses,
            RegisterCheckStartMasks,
            RegisterCheckStartValuesRaw,
            RegisterCheckEndAddresses,
            RegisterCheckEndMasks,
            RegisterCheckEndValuesRaw,
            RegisterCheckStatusNames,
            RefFrameCheckEndIntegrationTime,
            RefFrameCheckEndFrameRate,
            RefFrameCheckEndFilename,
            RefFrameCheckEndTolerance,
            ExternalProcessFilename,
            ExternalProcessArgument,
            XilinxImpactFilename,
            XilinxImpactArgument,
            CypressToolFilename,
            LatticePgrcmdFilename,
            LatticeXcfFilename,
            AdCldpFilename,
            AdCldpDxeFilename,
            AdCldpLdrFilename,
            TftpServerExe,
            SerialPortsToExclude,
            SecondsPowerup,
            SecondsBootTime,
            PoeAvailable,
            SamplingPointScriptFilename,
            SamplingPointIllumination,
            SkipPositionOneAndTwo,
            comPortPanTilt,
            IntrinsicFrameRate,
            IntrinsicModulationFrequency,
            IntrinsicIntegrationTime,
            ExtrinsicFrameRate,
            ExtrinsicModulationFrequency,
            ExtrinsicIntegrationTime,
            EdgeCountHor,
            EdgeCountHorIntrinsic,
            EdgeCountHorExtrinsic,
            EdgeCountVert,
            EdgeCountVertIntrinsic,
            EdgeCountVertExtrinsic,
            SquareSizeIntrinsic,
            LensId,
            LensIdTof,
            LensIdRgb,
            Resolution,
            ResolutionForOverlay,
            IntrinsicColorPtFilename,
            AmplitudeTarget,
            BrightenRadialFactor,
            UseFisheyeModel,
            ObjectPointCorner1,
            ObjectPointCorner2,
            ObjectPointCorner3,
            ObjectPointCorner4,
            AutoProcessLorvedorStream,
            IntrinsicDataFilename,
            ExtrinsicDataFilename,
            IntrinsicDataFilenameTof,
            ExtrinsicDataFilenameTof,
            IntrinsicDataFilenameRgb,
            ExtrinsicDataFilenameRgb,

            DirectoryAppendix,
            LimHardwareVersion,
            TesterDoInitialPowerCheck,
            TesterDoFirmwareChange,
            TesterDoFirmwareFlash,
            TesterDoConfigurationCheck,
            TesterDoCommunicationCheck,
            TesterDoPowerCheckOff,
            TesterDoLightCheckOff,
            TesterDoPowerCheckModulating,
            TesterDoLightCheckAllSegments,
            TesterDoLightCheckSegment1,
            TesterDoLightCheckSegment2,
            TesterDoLightCheckPowerOff,
            TesterDoLightCheckLaserPower,
            TesterDoFanSignalCheck,
            TesterDoTemperatureCheck,
            TesterDoContinuousModulationCheck,
            TesterDoPowerCheckOld,
            LimFirmwareName,
            LimDeviceType,
            LimNofSegments,
            ContinuousModulationTimeoutMin,
            ContinuousModulationTimeoutMax,
            IllPower100,
            IllPower50,
            ContinuousModulationOnThreshold,
            ContinuousModulationMeasureTime,
            CurrentPauseBeforeMeasurements,
            CurrentNumMeasurements,
            CurrentPauseBetweenMeasurements,
            PHDPauseBeforeMeasurements,
            PHDNumMeasurements,
            PHDPauseBetweenMeasurements,
            CurrentSenseAmpOffset,
            PhotodiodeOffset,
            PhotodiodeMin1Segment,
            PhotodiodeMax1Segment,
            PhotodiodeMin2Segment,
            PhotodiodeMax2Segment,
            PhotodiodeMin50Power,
            PhotodiodeMax50Power,
            PhotodiodeOff,
            LimPowerOffMin,
            LimPowerOffMax,
            LimPowerOnMin,
            LimPowerOnMax,
            LimVoltageMin,
            LimVoltageMax,
            TemperatureTolerance,
            FanTestTime,
            FanTimeMin,
            FanTimeMax,
            StatusRegisterContent,

            // Window placement keys of VelviDor, NorneRex and the EVK75123 tools.
            WindowLeft,
            WindowTop,
            WindowWidth,
            WindowHeight,
            dlWindowState,
            dlPosX,
            dlPosY,
            dlWidth,
            dlHeight,
            obsWindowState,
            obsPosX,
            obsPosY,
            obsWidth,
            obsHeight,

            /// <summary>
            /// The members from here on are event keys for lens calibration and triggers, not
            /// settings read from the file.
            /// </summary>
            LensCalibCapture,           // string event key for lensCalibration
            LensCalibCaptureAndCalibrate,
            LensCalibNextRgbResolution,
            LensCalibCalibrateIntrinsic,
            LensCalibCalibrateExtrinsic,

            Trigger1,
            Trigger2,
            Trigger3,
            Trigger4,
            Trigger5,
            Trigger6,
            // Keys of TelbeNix: batch worker command line, job configuration files and the
            // visualizer settings its jobs hand over.
            AllowedIntegrationTimeDeviation,
            BasicsFrameRate,
            BasicsIntegrationTime,
            BasicsModulationFrequency,
            CanSaveImagesAndConfigurations,
            CatchFrame,
            CatchPsi,
            ChannelIdVideoStream,
            ComPortNamesDut,
            ConfigFlashIntern,
            Corner1,
            Corner2,
            Corner3,
            Corner4,
            CypressFirmwarePath,
            Db_PonChangeDateTime,
            DeviceInTest,
            DeviceInitilizationTimeout,
            DeviceMacAddress,
            DeviceSerialNumber,
            DeviceStartupModeConfig,
            Device_FirmwareVersionMin,
            Device_HasPoe,
            Device_HwInfoType,
            Device_Mac,
            Device_ModulationFrequency,
            Dut_XMm,
            Dut_YMm,
            Dut_YRotDegree,
            Dut_ZMm,
            EdgeCountHorizontal,
            EdgeCountVertical,
            Empty,
            EndFramePeriodMs,
            EndIntegrationTimeUs,
            Extrinsic_IntegrationTime,
            F1_RegisterFilename,
            F1_RegisterFilename2,
            FactoryConfig_LoadedFiletype,
            FactoryConfig_UbootWithEnvPath,
            Fg,
            FileNameConfigDummy1,
            FileNameFrmWrk,
            FilePathNameFlashBlackfinDriver,
            FilePathNameFlashBlackfinImage,
            FilePathNameFlashCpld,
            FilenameExeFfash,
            FilenameFirmware,
            FilenameLensCalibBin,
            FilenameRegisterCheckEnd,
            FilenameRegisterCheckStart,
            FilenameWigglingBin,
            Flags,
            Flash_Filenames,
            Flash_PowerOnDelay,
            FocusOperationDepthOfFocus,
            FocusOperationOffsetMax,
            FocusOperationOffsetMin,
            FocusOperationStepSize,
            FocusRgb_Distance,
            FocusRgb_IntegrationTime,
            FocusRgb_Tolerance,
            FocusTof_Distance,
            FocusTof_IntegrationTime,
            FocusTof_QrCode,
            FocusTof_Tolerance,
            Focus_Distance,
            Focus_IntegrationTimeRgb,
            Focus_IntegrationTimeTof,
            Focus_Tolerance,
            FpnCalibrationDesiredValue,
            FpnCalibrationFramePeriodMs,
            FpnCalibrationIntegrationTimeUs,
            FpnCalibrationMaxError,
            FpnFrameModeRegisterMask,
            FpnFrameModeRegisterName,
            FpnFrameModeRegisterValue,
            FpnpCalib_Enable,
            Fpnp_FrameRateNominal,
            FppnCalib_DistanceMax,
            FppnCalib_DistanceMin,
            FppnCalib_EffectiveIntegrationTime,
            FppnCalib_FpnIntegrationTime,
            FppnCalib_FppnTolerance,
            FppnCalib_MaxFrameRate,
            FppnCalib_NrOfFrames,
            FppnCalib_TargetDistance,
            FppnCalib_Tolerance,
            FppnCalib_UniformityLimit,
            FppnCalibrationDistancePixelError,
            FppnCalibrationFramePeriodMs,
            FppnCalibrationIntegrationTimeUs,
            FppnDevConfig1,
            FppnFrameModeRegisterMask,
            FppnFrameModeRegisterName,
            FppnFrameModeRegisterValue,
            FppnIntegrationTime,
            FppnTargetBottomPos,
            FppnTargetLeftPos,
            FppnTargetRightPos,
            FppnTargetTopPos,
            FrameRateFocus,
            FromSequentialNumber,
            GeomModel_RgbLensId,
            GeomModel_TofLensId,
            HeatMapColorMapName,
            HotKeyAction1,
            HotKeyAction2,
            HotKeyAction3,
            HotKeyAction4,
            Hw_Revision,
            Hw_Version,
            IdentQrCode,
            IdentString,
            IluTestChangeFirmwareFile,
            IluTestContinuousModulationOffTime,
            IluTestContinuousModulationOnTime,
            IluTestDeviceType,
            IluTestDoContinuousModulationTest,
            IluTestDoDefaultPowerCheck,
            IluTestDoFanSignalCheck,
            IluTestDoFirmwareVersionCheck,
            IluTestDoFlashing,
            IluTestDoI2CCheck,
            IluTestDoInitialPowerCheck,
            IluTestDoLaserPowerCheck,
            IluTestDoOffIlluminationCheck,
            IluTestDoOffPowerCheck,
            IluTestDoOldTesterPowerCheck,
            IluTestDoOnSegmentsCheck,
            IluTestDoPENoffCheck,
            IluTestDoSeg1Check,
            IluTestDoSeg2Check,
            IluTestDoTemperatureSensorCheck,
            IluTestFirmwareFileName,
            IluTestMaxContinuousModulationTimeout,
            IluTestMaxCurrentLimit,
            IluTestMaxCurrentPoff,
            IluTestMaxCurrentPon,
            IluTestMaxFanOnTime,
            IluTestMaxInitVoltage,
            IluTestMaxNoModCurrent,
            IluTestMaxNoModVoltage,
            IluTestMaxPhotodiodeAll,
            IluTestMaxPhotodiodeLaserPower,
            IluTestMaxPhotodiodePoff,
            IluTestMaxPhotodiodeSeg,
            IluTestMaxTemperatureDifference,
            IluTestMaxVoltage,
            IluTestMaxVoltageLimit,
            IluTestMinContinuousModulationTimeout,
            IluTestMinCurrentPoff,
            IluTestMinCurrentPon,
            IluTestMinFanOnTime,
            IluTestMinInitCurrent,
            IluTestMinInitVoltage,
            IluTestMinNoModCurrent,
            IluTestMinNoModVoltage,
            IluTestMinPhotodiodeAll,
            IluTestMinPhotodiodeLaserPower,
            IluTestMinPhotodiodeSeg,
            IluTestMinVoltage,
            IluTestSegmentAmount,
            IluTestSerialNumberInt,
            IluTestSetLaserPower,
            IluTestSetReducedLaserPower,
            IluTestStatusRegister,
            InProductionNumber,
            InputDir,
            IntegrationTimeFocus,
            IntegrationTimeFocusRgb,
            IntrinsicIsFisheye,
            IntrinsicResultFilename,
            Intrinsic_BoardHeight,
            Intrinsic_BoardWidth,
            Intrinsic_SquareSizeMm,
            JobIdentPon,
            Lenscalib_Version,
            LogDirStation1,
            LorvedorColorPalette,
            LorvedorStreamNotNullUsedChannels,
            MacAddress,
            MaskValue,
            MaxAllowedOffsetDispersion,
            MaxDistanceMm,
            MinDistanceMm,
            MockingJob6adjustFocus,
            ModulationFrequency,
            MskRegResultCoding,
            OffsetCalibrationDesiredOffsetGrayscale,
            OffsetCalibrationDesiredOffsetGrayscaleMaxError,
            OffsetCalibrationFrameCount,
            OffsetCalibrationFramePeriodMs,
            OffsetCalibrationIntegrationTimeUs,
            OffsetDevConfig1,
            OffsetFrequencyFactor,
            OffsetTargetDistance,
            Offsetvalue_FrameRate,
            Offsetvalue_IntegrationTimes,
            Offsetvalue_NumFrames,
            Offsetvalue_RefDistance,
            OperatorId,
            PanTilt_CalibAddr,
            PanTilt_ExtrinsicLeftDestAddr,
            PanTilt_ExtrinsicRightDestAddr,
            PanTilt_ExtrinsicTargetAPosMm,
            PanTilt_ExtrinsicTargetBPosMm,
            PanTilt_ExtrinsicTargetCPosMm,
            PanTilt_ExtrinsicTargetDPosMm,
            PanTilt_FarDistanceObjMm,
            PanTilt_NearDistanceObjMm,
            PhaseGainNormalShifts,
            PixelGroup_Whole,
            ProdBatchId,
            ProgrammierungBf537KlRunCr,
            ProgrammierungKlRunCr,
            REV,
            RareCamColorMapAdaption,
            RareCamColorPaletteHeatMap,
            RareCamCropBottom,
            RareCamCropLeft,
            RareCamCropRight,
            RareCamCropTop,
            RareCamDisplayTargetGrid,
            RegCheckEndAddresses,
            RegCheckEndMasks,
            RegCheckEndValuesRaw,
            RegCheckStartAddresses,
            RegCheckStartMasks,
            RegCheckStartValuesRaw,
            RegMapEndFile,
            RegToMask,
            Regcheckend_Addresses,
            Regcheckend_Masks,
            Regcheckend_ValueRaws,
            Regcheckstart_Addresses,
            Regcheckstart_Masks,
            Regcheckstart_ValueRaws,
            RegisterCheckAddresses,
            RegisterCheckAreaAddresses,
            RegisterCheckEndValueRaws,
            RemoteFlashBinary,
            RgbExtrinsicFilename,
            RgbIntrinsicFilename,
            RgbLensId,
            RgbResolutionIndex,
            SensorAvgFrameCount,
            SensorFramePeriodMs,
            SensorIntegrationTimeUs,
            SensorMaxAmplitude,
            SensorMaxAmplitudeDeviation,
            SensorMinAmplitude,
            SensorTest_Brightness_AmplitudeDeviationMax,
            SensorTest_Brightness_AmplitudeMid,
            SensorTest_Cleanliness_AmplitudeDeviationMax,
            SensorTest_Cleanliness_AmplitudeMin,
            SensorTest_LightProof_AmplitudeMax,
            SensorTest_LightProof_AmplitudeMin,
            SensorTest_LightProof_FrameRate,
            SensorTest_LightProof_Roi_Y_16,
            SensorTest_Uniform_DistanceDeviationMax,
            SensorTest_Uniform_DistanceMid,
            SensorTest_Uniform_FrameRate,
            SensorTest_Uniform_Roi_X_0,
            SensorTest_Uniform_Roi_X_128,
            SharpnessTargetRgb,
            SharpnessTargetRgbFactor,
            SharpnessTargetTof,
            SharpnessTargetTofFactor,
            SortOfVisualizer,
            Spartan6File,
            Spartan6PathWrite,
            SquareSizeMm,
            TargetDistance,
            TemperatureValue,
            TesterRev,
            ToFHwBoard,
            ToSequentialNumber,
            TofExtrinsicFilename,
            TofIntrinsicfilename,
            TofLensId,
            TriggerCalibrate,
            TriggerCaptureAndCalibrate,
            TriggerSaveBltstreamInput,
            Uboot_BinFileName,
            Uboot_ComPort,
            Uboot_Mac,
            Uboot_PowerOnHoldOff,
            Uboot_TerminalPath,
            UseBltstreamAsInput,
            UseSmallXyTarget,
            VerifyBoxesZCenters,
            VerifyBoxesZIntegrationTimeList,
            VerifyBoxesZLowerBound,
            VerifyBoxesZMaxOutliers,
            VerifyBoxesZNumMinPerSide,
            VerifyBoxesZTolerance,
            VerifyBoxesZUpperBound,
            VerifyFppnInnerRoi,
            VerifyFppnTolerance,
            VerifyOffsetIntendedDistance,
            VerifyOffsetTolerance,
            VisualizerBrightenFlag,
            VisualizerBrightenHist,
            VisualizerChannelId,
            VisualizerColorPalette,
            VisualizerDrawAsRectangle,
            VisualizerFilterFlags,
            VisualizerPalette,
            VisualizerPaletteSource,
            VisualizerResizingMethod,
            VisualizerViewChannel,
            VisualizerViewIp,
            VisualizerViewSub,
            Visualizer_ChannelId,
            Visualizer_ChannelName,
            Visualizer_ColorMap,
            Visualizer_ColorMapAdaption,
            Visualizer_ColorMapAutoAdapt,
            Visualizer_ColorMapLimits,
            Visualizer_ColormapAdaption,
            Visualizer_ColormapKeys,
            Visualizer_ExtraInfo,
            Visualizer_Logarithmic,
            Visualizer_Palette,
            Visualizer_StreamName,
            Visualizer_Title,
            Visualizer_ViewName,
            WaitForDistanceDriftExe,
            WigglingFile,
            coadding,
            colorMapAutoColor,
            colorPalette,
            colorPaletteFilename,
            db2_facilityVersion,
            defaultCoadding,
            defaultExposure,
            defaultIntegrationTime,
            defaultTriggerDelay,
            defaultWindowHeight,
            defaultWindowLeftPosition,
            defaultWindowTopPosition,
            defaultWindowWidth,
            distalFilter,
            exposure,
            imageFilter,
            inputDirectory,
            integrationTime,
            job,
            macAddress,
            origDataMode,
            origFilename,
            origMaxAmpl,
            origMaxZ,
            origMinAmpl,
            origMinZ,
            resultDirectoryGeneral,
            trigger,
            triggerDelay,
            txCurrents,
            // Second names of keys above: each sets and reads the value of the key it names.
            CustomerFrameRate = BasicsFrameRate,
            CustomerIntegrationTime = BasicsIntegrationTime,
            CustomerModulationFrequency = BasicsModulationFrequency,
            ModulationFrequencyList = ModulationFrequencies,
            FppnIntegrationTimeList = FppnIntegrationTimes,
            OffsetIntegrationTimeList = OffsetIntegrationTimes,
            Regcheck_Names = RegisterCheckNames,
            Regcheck_ValueNames = RegisterCheckValueNames,
            Regcheck_Minimums = RegisterCheckMins,
            Regcheck_Maximums = RegisterCheckMaxes,
            prodConf_productName = ProductName,
            IntegrationTimeT = IntegrationTimeFocus,
            FrameRateT = FrameRateFocus,
            SharpnessRef = SharpnessTargetTof,
            SharpnessRgbTarget = SharpnessTargetRgb,
        }

        /********************************************************************************/

        public Extras() {
            // The default string comparer is ordinal and case-sensitive, so the members job and
            // Job, or macAddress and MacAddress, are kept as separate entries.
            data_ = new Dictionary<string, string>();
        }

        /// <summary>
        /// The dictionary passed in is used directly, not copied, so later changes by the caller
        /// show up here.
        /// </summary>
        public Extras(Dictionary<string, string> data) {
            // Lookups then follow the comparer of the dictionary passed in, so a case-insensitive
            // dictionary would merge entries such as job and Job.
            data_ = data;
        }

        /// <summary>
        /// Reads a file of "tag value" lines into a new instance. For example, the line "
        /// PosX\t100  # left" is trimmed, loses its comment, has its tab turned into a space and is
        /// stored as tag PosX with value 100. Blank lines and comment-only lines are skipped. A
        /// line without a separator, or a repeated tag, throws and no instance is returned.
        /// </summary>
        public static Extras parseConfigFile(string filename) {
            // Entries are gathered in a fresh instance, which is discarded with any exception
            // thrown below.
            Extras extras = new Extras();
            string[] lines;
            try {
                lines = File.ReadAllLines(filename);
            }
            catch (Exception) {
                // Any read failure, missing file or access problem, is reported as one general
                // exception carrying the file name.
                throw new Exception($"Can't read from configuration file {filename}");
            }

            int lineCount = 0;
            // Lines are taken in file order, so a repeated tag is reported at its second
            // occurrence.
            while (lineCount < lines.Length) {
                string lineString = lines[lineCount].Trim();
                // lineCount is incremented before any check so that error messages carry the
                // 1-based line number.
                lineCount++;

                // Remove comments
                if (lineString.Contains("#")) {
                    // Everything from the first '#' on is dropped, so a value can never itself
                    // contain '#'.
                    lineString = lineString.Substring(0, lineString.IndexOf("#"));
                }
                // Trimming again removes the spaces left in front of a stripped comment, e.g.
                // "PosX 100   # left" becomes "PosX 100".
                lineString = lineString.Trim();
                // A comment-only line such as "# ports" is empty here and skipped, but "PosX #
                // left" leaves "PosX", which then fails the whitespace check below.
                if (lineString == "") { continue; }
                // Tabs become spaces so either one may separate tag and value; only the first
                // separator counts and the rest of the line, inner spaces included, is the value.
                lineString = lineString.Replace("\t", " ");

                // Check if format is valid
                if (!lineString.Contains(" ")) { throw new Exception($"Parse error: no whitespace to separate tag and value! {filename}, line {lineCount}"); }
                // IndexOf finds the first space, so for "Job   run all" the tag is "Job" and the
                // trimmed value is "run all".
                string tag = lineString.Substring(0, lineString.IndexOf(" ")).Trim();
                string value = lineString.Substring(lineString.IndexOf(" ") + 1).Trim();

                // Store it
                if (extras.containsKey(tag)) {
                    // Each tag may appear only once in the file; a repeat stops the whole parse
                    // instead of overwriting the first value.
                    throw new Exception($"Parameter {tag} is defined a second time! {filename}, line {lineCount}");
                }
                // The duplicate check above goes through tag, so an alias and its target, such as
                // CustomerFrameRate and BasicsFrameRate, count as one tag. Tags outside Key are
                // stored exactly as written.
                extras.set(tag, value);
            }
            return extras;
        }

        /********************************************************************************/

        /// <summary>
        /// A key name given as text (config-file tag, command line) is stored and looked up under
        /// the name Key.ToString gives for its value, so two names of one key reach one value.
        /// </summary>
        static readonly Dictionary<string, string> tags_ =
            Enum.GetNames(typeof(Key)).ToDictionary(n => n, n => Enum.Parse(typeof(Key), n).ToString());
        /// <summary>
        /// A name outside Key falls through unchanged, so any tag from a file still gets its own
        /// entry. The match is case-sensitive, so "posx" is not mapped to PosX and is stored
        /// separately. tags_ is built once, when the class is first used.
        /// </summary>
        static string tag(string key) => tags_.TryGetValue(key, out string t) ? t : key;

        /// <summary>
        /// Passes the member's name. For an alias, the name is whichever one ToString yields, and
        /// tag maps it back to the same entry.
        /// </summary>
        public void set<T>(Key key, T value) {
            set(key.ToString(), value);
        }
        /// <summary>
        /// With the invariant culture, a double 0.5 is written as "0.5", a bool as "True" and an
        /// enum value as its member name, and stringToType reads all of them back. A value whose
        /// type does not implement IConvertible makes Convert.ChangeType throw InvalidCastException
        /// before data_ is touched, so the old entry stays.
        /// </summary>
        public void set<T>(string key, T value) {
            lock (dataLock_) {
                // The value is stored through its string conversion; setList joins items with ";"
                // so getList and getListOfList can split them again.
                data_[tag(key)] = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
            }
        }

        /********************************************************************************/

        public void setList<T>(Key key, IEnumerable<T> values) {
            setList(key.ToString(), values);
        }
        /// <summary>
        /// An empty sequence stores an empty string. getList reads that back as an empty list,
        /// while getListOfList throws on it for any non-string T.
        /// </summary>
        public void setList<T>(string key, IEnumerable<T> values) {
            lock (dataLock_) {
                // Every item is converted before data_ is written, so an item that fails
                // conversion leaves the previous value of the key in place.
                List<string> stringList = new List<string>();
                foreach (var value in values) {
                    stringList.Add((string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture));
                }
                // Items that contain ";" themselves cannot be read back as separate items.
                data_[tag(key)] = string.Join(";", stringList);
            }
        }

        /********************************************************************************/

        /// <summary>
        /// Converter string to type T.
        /// string is temporarily converted to UInt64 in case of hex string. (or throws an exception)
        /// </summary>
        /// <typeparam name="T">Destination type.</typeparam>
        /// <param name="value">String value to be converted.</param>
        /// <param name="key">Something that can be called within the FormatException</param>
        private T stringToType<T>(string value, string key) {
            // if the String contains 0x and the Value is requested as a string, we do not remove the 0x-part
            if (value.StartsWith("0x") && (typeof(T)) != typeof(string)) {
                // A "0x" prefix is read as base 16 into a ulong and rewritten in decimal before
                // the conversion to T, e.g. "0x1F" becomes "31" for get<int>. Only the lowercase
                // prefix is recognised; "0X1F" goes to the normal conversion unchanged.
                ulong newValue = Convert.ToUInt64(value, 16);
                // Reaching this line means ToUInt64 accepted the text. A malformed or too-large
                // hex number throws there, outside the try blocks below, so that exception comes
                // from the library and lacks the key. The decimal text written here holds only
                // digits, so the conversion below reads it in any culture.
                value = newValue.ToString();
            }

            T returnValue;
            // Enums go through Enum.Parse because Convert.ChangeType cannot turn a string into an
            // enum.
            if (typeof(T).IsEnum) {
                // Enum.Parse here is case-sensitive and also accepts numbers outside the declared
                // members, e.g. "99" read as Key yields the undeclared value 99 without error.
                try {
                    // Enum.Parse takes member names or their numeric text; hex values have been
                    // turned into decimal above, so "0x2" also selects member 2.
                    returnValue = (T)Enum.Parse(typeof(T), value);
                }
                catch (Exception) {
                    // Wrapping every parse failure as FormatException lets the get overloads with
                    // a default catch it along with a missing key.
                    throw new FormatException($"getExtra<{typeof(T).Name}>: {value} can't be parsed as {typeof(T).Name} ({key})");
                }
            }
            else
            {
                // For example, "0xFFFFFFFF" becomes "4294967295", which overflows int: get<int>
                // fails here with FormatException, while get<uint> returns 4294967295. A bool
                // accepts only "true" or "false", in any letter case, so "1" or "0x1" fails here.
                try {
                    // Numbers are stored and read with a decimal point, whatever the machine's
                    // culture, as config files write them.
                    returnValue = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) {
                    throw new FormatException($"getExtra<{typeof(T).Name}>: {value} can't be parsed as {typeof(T).Name} ({key})");
                }
            }
            return returnValue;
        }

        /********************************************************************************/


        public T get<T>(Key key) {
            return get<T>(key.ToString());
        }

        /// <summary>
        /// containsKey and get run as two separate steps, so a key removed between them also ends
        /// in the catch and yields defaultValue.
        /// </summary>
        public T get<T>(Key key, T defaultValue) {
            // A missing key or a value that fails to convert both yield defaultValue; conversion
            // errors are swallowed here.
            if (containsKey(key)) {
                // With PosX stored as "abc", get<int>(Key.PosX, 0) returns 0 instead of throwing.
                // A stored null ends here as well, because containsKey sees the key but get throws
                // KeyNotFoundException.
                try {
                    return get<T>(key);
                }
                catch { }
            }
            return defaultValue;
        }

        /// <summary>
        /// Lookup and conversion both run under the lock. Error messages carry the key as the
        /// caller spelled it, not the name tag maps it to.
        /// </summary>
        public T get<T>(string key) {
            lock (dataLock_) {
                // A stored null counts as absent, so the getter throws KeyNotFoundException rather
                // than trying to convert it.
                if (data_.TryGetValue(tag(key), out string v) && v != null) {
                    return stringToType<T>(v, key);
                }
                throw new KeyNotFoundException($"getExtra<{typeof(T).Name}>: '{key}' not found");
            }
        }

        /********************************************************************************/

        public List<T> getList<T>(Key key) {
            return getList<T>(key.ToString());
        }

        /// <summary>
        /// A missing key, or any item that fails conversion, returns defaultValue. That is the very
        /// list object the caller passed in, not a copy.
        /// </summary>
        public List<T> getList<T>(Key key, List<T> defaultValue) {
            if (containsKey(key)) {
                try {
                    return getList<T>(key);
                }
                catch { }
            }
            return defaultValue;
        }

        /// <summary>
        /// Items are trimmed before conversion, so "1; 2 ;3" reads as [1,2,3]. Each item may use
        /// the 0x form, so "0x10;0x20" gives [16,32] for int. A value without ";" gives a one-item
        /// list.
        /// </summary>
        public List<T> getList<T>(string key) {
            lock (dataLock_) {
                if (data_.TryGetValue(tag(key), out string v) && v != null) {
                    // Empty entries are dropped, so "1;;2" gives [1,2] and an empty value gives an
                    // empty list rather than an error.
                    string[] vArr = v.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    List<T> lst = new List<T>();
                    foreach (string s in vArr) {
                        // One item that fails conversion fails the whole call, and no partial list
                        // is returned.
                        lst.Add(stringToType<T>(s.Trim(), key));
                    }
                    return lst;
                }
                // Unlike the single-value getter, this exception carries no message naming the
                // key.
                throw new KeyNotFoundException();
            }
        }

        /********************************************************************************/

        public List<List<T>> getListOfList<T>(Key key) {
            return getListOfList<T>(key.ToString());
        }

        /// <summary>
        /// As with getList, defaultValue comes back as the same object whenever the key is missing
        /// or any item fails.
        /// </summary>
        public List<List<T>> getListOfList<T>(Key key, List<List<T>> defaultValue) {
            if (containsKey(key)) {
                try {
                    return getListOfList<T>(key);
                }
                catch { }
            }
            return defaultValue;
        }

        /// <summary>
        /// The outer split on ";;" runs first, so "1;;;2" splits into "1" and ";2". The inner split
        /// then yields an empty first item, which fails conversion for non-string T and becomes ""
        /// for string. Neither pattern holds a regex metacharacter, so Regex.Split divides on the
        /// literal text.
        /// </summary>
        public List<List<T>> getListOfList<T>(string key) {
            lock (dataLock_) {
                if (data_.TryGetValue(tag(key), out string v) && v != null) {
                    List<List<T>> values = new List<List<T>>();
                    // Two semicolons separate the inner lists, one semicolon separates the items,
                    // e.g. "1;2;;3" gives [[1,2],[3]]. Empty pieces are not dropped here, unlike
                    // getList, so a trailing ";" or an empty value makes stringToType see "" and
                    // throw.
                    string[] vos = Regex.Split(v, ";;");
                    foreach (string vo in vos) {
                        List<T> innerValues = new List<T>();
                        string[] vis = Regex.Split(vo, ";");
                        foreach (string vi in vis) {
                            // Items are trimmed, so "1 ; 2 ;; 3" gives [[1,2],[3]].
                            innerValues.Add(stringToType<T>(vi.Trim(), key));
                        }
                        values.Add(innerValues);
                    }
                    return values;
                }
                throw new KeyNotFoundException();
            }
        }

        /********************************************************************************/

        public Extras clone() {
            lock (dataLock_) {
                // The copy gets its own dictionary and lock; the strings are shared, which is
                // harmless because strings are immutable.
                Extras clone = new Extras(new Dictionary<string, string>(data_));
                // From here on, set, remove or clear on either instance changes only that
                // instance.
                return clone;
            }
        }

        /// <summary>
        /// Copies every entry of the other instance into this one and keeps any entry here whose
        /// key the other lacks. Keys are copied as they are stored, without passing through tag.
        /// </summary>
        public void insert(Extras extras) {
            lock (dataLock_) {
                // Entries from the other instance overwrite ones with the same key. Only this
                // instance's lock is taken, so the other one must not be changed meanwhile.
                foreach (var key in extras.data_.Keys) {
                    data_[key] = extras.data_[key];
                }
            }
        }

        /// <summary>
        /// Afterwards isEmpty is true, and every getter without a default throws
        /// KeyNotFoundException until new entries are set.
        /// </summary>
        public void clear() {
            // This runs without the lock, unlike set and remove.
            data_.Clear();
        }

        public void remove(Key key) {
            remove(key.ToString());
        }

        /// <summary>
        /// Removing an absent key does nothing. Because lookups go through tag,
        /// remove(Key.CustomerFrameRate) also removes the value set under BasicsFrameRate.
        /// </summary>
        public void remove(string key) {
            lock (dataLock_) {
                if (data_.Keys.Contains(tag(key))) {
                    data_.Remove(tag(key));
                }
            }
        }

        /********************************************************************************/

        public bool isEmpty() {
            // isEmpty, Keys and containsKey read the dictionary without the lock.
            return (data_.Count == 0);
        }

        public IEnumerable<string> Keys {
            // This returns the live key collection; enumerating it while another thread writes can
            // throw.
            get { return data_.Keys; }
        }

        public bool containsKey(Key key) {
            return containsKey(key.ToString());
        }

        /// <summary>
        /// containsKey("CustomerFrameRate") is true after set(Key.BasicsFrameRate, 5), since both
        /// names map to one entry. This reports only that an entry exists: an entry holding null
        /// still counts, although get throws for it.
        /// </summary>
        public bool containsKey(string key) {
            return data_.ContainsKey(tag(key));
        }
    }
}
