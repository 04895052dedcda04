namespace JalveTia
{
	using System;
	using System.Globalization;
	using System.Linq;
	/// <summary>
	/// Base class for a device register made up of one or more bit fields
	/// </summary>
	public abstract class LorvedorTofRegister
	{
		/// <summary>
		/// Supported register types for the register access
		/// </summary>
		public enum RegisterName
		{
			/// <summary>
			/// Invalid is -1 so that the first real register starts at 0.
			/// </summary>
			Invalid = -1,
			LfuMaxVelocity, //put them in alphabetical order for convenience 
			LfuPosition,
			LfuOffset,
			LfuMaxPosition,
			LfuMinPosition,
			LfuRampAcceleration,
			LfuRampDeceleration,
			LfuStatus,
			PtuInit,
			PtuMove,
			DummyRegister,
			KeepAliveMsgInterval,
			CrcControlEnabled,
			StreamTotalFrameCount,
			StreamRealTimePlayback,
			StreamPos,
			StreamPosIncrement,
			TestPatternEnabled,
			Accumulation,
			AGNDconfidenceThreshold,
			AecAmpTarget,
			AecAvgWeight0,
			AecAvgWeight1,
			AecAvgWeight2,
			AecAvgWeight3,
			AecAvgWeight4,
			AecAvgWeight5,
			AecAvgWeight6,
			AecKd,
			AecKi,
			AecKp,
			AecTintMax,
			AecTintStepMax,
			AcfPlausCheckAmpLimit,
			AnglePerSeg,
			ApplicationVersion,
			AxisOrientation,
			Binning,
			BootloaderStatus,
			BottomOpeningAngle,
			BottomRow,
			BuildDayHour,
			BuildMinuteSecond,
			BuildYearMonth,
			Buzzer,
			CPLDversion,
			CalculationTime,
			CalibCommand,
			CalibStatus,
			CalibStatus2,
			CalibTemperature,
			CamHeight,
			CamRoll,
			CamTilt,
			CmdEnablePassword,
			CmdExec,
			CmdExecResult,
			ConfidenceIdealAmpSeq0,
			ConfidenceIdealAmpSeq1,
			ConfidenceIdealAmpSeq2,
			ConfidenceIdealAmpSeq3,
			ConfidencePhase180_0,
			ConfidencePhase270_90,
			ConfidencePhaseThresholdForFrameFaulty,
			ConfidenceThresHigh, // conflidence flags for new (1.2) conflidence forked behaviour
			ConfidenceThresLow, // conflidence flags for new (1.2) conflidence forked behaviour
			ColorSensorControl,
			ColorSensorExposure,
			ColorSensorGain,
			ColorStreamParams,
			ColorTo3dDelayHigh,
			ColorTo3dDelayLow,
			DeadTime,
			DeviceInfo,
			DeviceType,
			DistCalibGradient,
			DistCorrConfig,
			DistOffset0,
			DistOffset1,
			DistOffset2,
			DistOffset3,
			DistOffset4,
			DistOffset5,
			DistOffset6,
			DistOffset7,
			DistOffset8,
			DistOffset9,
			DistOffset10,
			DistOffset11,
			DistOffset12,
			EndColumn,
			EndRow,
			Eth0Gateway0,
			Eth0Gateway1,
			Eth0Ip0,
			Eth0Ip1,
			Eth0Mac0,
			Eth0Mac1,
			Eth0Mac2,
			Eth0Snm0,
			Eth0Snm1,
			Eth0Config,
			Eth0TcpCtrlPort,
			Eth0TcpStreamPort,
			Eth0UdpColorStreamIp0,
			Eth0UdpColorStreamIp1,
			Eth0UdpColorStreamPort,
			Eth0UdpFrameStride,
			Eth0UdpPacketSize,
			Eth0UdpRtpStreamIp0,
			Eth0UdpRtpStreamIp1,
			Eth0UdpRtpStreamPort,
			Eth0UdpStreamIp0,
			Eth0UdpStreamIp1,
			Eth0UdpStreamPort,
			FactoryHourMinute,
			FactoryMacAddr_1_0,
			FactoryMacAddr_3_2,
			FactoryMacAddr_5_4,
			FactoryMonthDay,
			FactoryTimezone,
			FactoryYear,
			FileCRChigh,
			FileCRClow,
			FileFlashStartAddrHigh,
			FileFlashStartAddrLow,
			FileLastPacketNr,
			FileSizeHigh,
			FileSizeLow,
			FileUpdateConfig,
			FileUpdateStatus,
			FilterAverageConfig,
			FilterBilateralConfig,
			FilterBilateralConfig2,
			FilterFrameAverageConfig,
			FilterGaussConfig,
			FilterLocalAverageConfig,
			FilterMedianConfig,
			FilterSlafConfig,
			FirmwareInfo,
			FrameCounter,
			FrameTime,
			FrameRate,
			HardwareConfig,
			HdrIntegrationTimeStart,
			HdrIntTime0,
			HdrIntTime1,
			HdrIntTime2,
			HdrIntTime3,
			HorizontalFOV,
			HorizontalIllOffset,
			IllDutyCycle,
			IllDutyCycleAdj,
			IllPreheatingDelay,
			IllPreheatingDutyCycle,
			IllPreheatingFreq,
			IllPreheatingTime,
			IllPreheatingTimeConsecutive,
			IllPreheatingTimeSeq1,
			IllPreheatingTimeSeq2,
			IllPreheatingTimeSeq3,
			IllPower,
			ImageDataFormat,
			ImgProcAdvanced,
			ImgProcConfig,
			ImgProcConfig2,
			IntegrationTime,
			IntTimeSeq1,
			IntTimeSeq2,
			IntTimeSeq3,
			IntTimeSeq4,
			IntTimeSeq5,
			IntTimeSeq6,
			IntTimeSeq7,
			IoState0,
			IsmLowerLimit,
			IsmUpperLimit,
			LedBoardTemp,
			Lim1Status,
			Lim2Status,
			LimTempsInconsistentCounter,
			LinearizationAmplitude,
			LinearizationPhaseShift,
			MacrocellCount,
			Madr,
			MainBoardTemp,
			MaterialNumberHigh,
			MaterialNumberLow,
			MaxLedTemp,
			Mode0,
			Mode1,
			ModFreqSeq1,
			ModFreqSeq2,
			ModFreqSeq3,
			ModFreqSeq4,
			ModFreqSeq5,
			ModFreqSeq6,
			ModFreqSeq7,
			ModulationFrequency,
			NofSequ,
			PatternStepSize,
			PecoControlFrameTime,
			PecoCountIn,
			PecoCountOut,
			PecoDetectorFrameTime,
			PecoFlags,
			PecoFrameCount,
			PecoFrameMissing1,
			PecoFrameMissingLocal,
			PecoHeightMeasured,
			PecoHeightMounted,
			PecoHeightThreshold,
			PecoImgXend,
			PecoImgXstart,
			PecoImgYend,
			PecoImgYstart,
			PecoLastDeadPointsCount,
			PecoMinAvgMotionPts,
			PecoObjCurrTracking,
			PecoObjMaxWidth,
			PecoObjMinArea,
			PecoObjMinVisible,
			PecoObjMinWidth,
			PecoPointTimeToDie,
			PecoQueueLength,
			PecoSlaveConfig,
			PecoTrackerFrameTime,
			Phase0Diagnostics,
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
			PoeOverride,
			PoeStatus,
			ProcessorStatus,
			Pwm100Temp,
			Pwm50Temp,
			Ready,
			RealWorldXcoordinate,
			Revision,
			RgbLedColor,
			ScatteredLightCorrGradientSeq0,
			ScatteredLightCorrGradientSeq1,
			ScatteredLightCorrOffsetSeq0,
			ScatteredLightCorrOffsetSeq1,
			SegAvgDistance00,
			SegAvgDistance01,
			SegAvgDistance02,
			SegAvgDistance03,
			SegAvgDistance04,
			SegAvgDistance05,
			SegAvgDistance06,
			SegAvgDistance07,
			SegAvgDistance08,
			SegAvgDistance09,
			SegAvgDistance10,
			SegAvgDistance11,
			SegAvgDistance12,
			SegAvgDistance13,
			SegAvgDistance14,
			SegAvgDistance15,
			SegAvgDistance16,
			SegAvgDistance17,
			SegAvgDistance18,
			SegAvgDistance19,
			SegAvgDistance20,
			SegAvgDistance21,
			SegAvgDistance22,
			SegAvgDistance23,
			SegAvgDistance24,
			SegAvgDistance25,
			SegAvgDistance26,
			SegAvgDistance27,
			SegAvgDistance28,
			SegAvgDistance29,
			SegAvgDistance30,
			SegAvgDistance31,
			SegError,
			SegMaxCountThresh,
			SegMaxDistance00,
			SegMaxDistance01,
			SegMaxDistance02,
			SegMaxDistance03,
			SegMaxDistance04,
			SegMaxDistance05,
			SegMaxDistance06,
			SegMaxDistance07,
			SegMaxDistance08,
			SegMaxDistance09,
			SegMaxDistance10,
			SegMaxDistance11,
			SegMaxDistance12,
			SegMaxDistance13,
			SegMaxDistance14,
			SegMaxDistance15,
			SegMaxDistance16,
			SegMaxDistance17,
			SegMaxDistance18,
			SegMaxDistance19,
			SegMaxDistance20,
			SegMaxDistance21,
			SegMaxDistance22,
			SegMaxDistance23,
			SegMaxDistance24,
			SegMaxDistance25,
			SegMaxDistance26,
			SegMaxDistance27,
			SegMaxDistance28,
			SegMaxDistance29,
			SegMaxDistance30,
			SegMaxDistance31,
			SegMinCountThresh,
			SegMinDistance00,
			SegMinDistance01,
			SegMinDistance02,
			SegMinDistance03,
			SegMinDistance04,
			SegMinDistance05,
			SegMinDistance06,
			SegMinDistance07,
			SegMinDistance08,
			SegMinDistance09,
			SegMinDistance10,
			SegMinDistance11,
			SegMinDistance12,
			SegMinDistance13,
			SegMinDistance14,
			SegMinDistance15,
			SegMinDistance16,
			SegMinDistance17,
			SegMinDistance18,
			SegMinDistance19,
			SegMinDistance20,
			SegMinDistance21,
			SegMinDistance22,
			SegMinDistance23,
			SegMinDistance24,
			SegMinDistance25,
			SegMinDistance26,
			SegMinDistance27,
			SegMinDistance28,
			SegMinDistance29,
			SegMinDistance30,
			SegMinDistance31,
			SegMinSlidingMedianWindowSize,
			SensorMode,
			SerialNrHighWord,
			SerialNrLowWord,
			SnapShotCorrASeq0,
			SnapShotCorrASeq1,
			SnapShotCorrTauSeq0,
			SnapShotCorrTauSeq1,
			StartColumn,
			StartRow,
			Status,
			TempCompGradient1Lim,
			TempCompGradient2Lim,
			TempCompGradient3Lim,
			TempSensorConfig,
			TestConfig,
			TimSerialHigh,
			TimSerialLow,
			TopOpeningAngle,
			TopRow,
			TriggerConfig,
			TriggerDelay,
			UptimeHigh,
			UptimeLow,
			UserDefined0,
			UserDefined1,
			UserDefined2,
			UserDefined3,
			UserDefined4,
			UserDefined5,
			UserDefined6,
			UserDefined7,
			UserDefined8,
			UserDefined9,
			VerticalFOV,
			VerticalIllOffset,
			Eth0UdpConfigPort,
			SwitchConfig,
			SwitchState,
			SwitchThreshold1,
			SwitchThreshold2,
			HdrIntegrationTimeStop,
			HdrAmplitudeThreshold,
			TempDevMaxIllTempOffset,
			TempDevBusConfig00,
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
			TempDevTemperature0,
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
			TempDevStatus0,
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
			TempCompGradient1BaseBoard,
			TempCompGradient2BaseBoard,
			TempCompGradient3BaseBoard,
			BaseBoardTemp,
			TempCompGradient1Tim,
			TempCompGradient2Tim,
			TempCompGradient3Tim,
			TriggerOutDelay,
			CommKeepAliveTimeout,
			CommKeepAliveReset,
			SerialNumber,
			AdvancedFunctions,
			ChipsizeColumns,
			ChipsizeRows,
			DataInterfaceType,
			FrameSize,
			ModLedEnable,
			ModulationFrequency0,
			ModulationFrequency1,
			NumColumns,
			NumRows,
			ReleaseDate,
			Seq00AmplitudeMin,
			Seq00DistOffset,
			Seq00IntegrationTime,
			Seq00ModulationFreq,
			Seq00PllSelect,
			Seq01AmplitudeMin,
			Seq01DistOffset,
			Seq01IntegrationTime,
			Seq01ModulationFreq,
			Seq01PllSelect,
			Seq02AmplitudeMin,
			Seq02DistOffset,
			Seq02IntegrationTime,
			Seq02ModulationFreq,
			Seq02PllSelect,
			Seq03AmplitudeMin,
			Seq03DistOffset,
			Seq03IntegrationTime,
			Seq03ModulationFreq,
			Seq03PllSelect,
			Seq04AmplitudeMin,
			Seq04DistOffset,
			Seq04IntegrationTime,
			Seq04ModulationFreq,
			Seq04PllSelect,
			Seq05AmplitudeMin,
			Seq05DistOffset,
			Seq05IntegrationTime,
			Seq05ModulationFreq,
			Seq05PllSelect,
			Seq06AmplitudeMin,
			Seq06DistOffset,
			Seq06IntegrationTime,
			Seq06ModulationFreq,
			Seq06PllSelect,
			Seq07AmplitudeMin,
			Seq07DistOffset,
			Seq07IntegrationTime,
			Seq07ModulationFreq,
			Seq07PllSelect,
			Seq08AmplitudeMin,
			Seq08DistOffset,
			Seq08IntegrationTime,
			Seq08ModulationFreq,
			Seq08PllSelect,
			Seq09AmplitudeMin,
			Seq09DistOffset,
			Seq09IntegrationTime,
			Seq09ModulationFreq,
			Seq09PllSelect,
			Seq10AmplitudeMin,
			Seq10DistOffset,
			Seq10IntegrationTime,
			Seq10ModulationFreq,
			Seq10PllSelect,
			Seq11AmplitudeMin,
			Seq11DistOffset,
			Seq11IntegrationTime,
			Seq11ModulationFreq,
			Seq11PllSelect,
			SequenceLength,
			SoftwareTrigger,
			StatusLedEnable,
			TimestampIncrement,
			TriggerMode,
			WriteWigglingDataToFlash,
			IoState,
			FilterFavConfig,
			FilterLavConfig,
		};

		// passwort to enable writing register space that has normally been write-locked
		public const ushort REG_ENABLE_PASSWORD_REG_MAP_FLASH = 0x4877;
		// write this to the CmdExec register to clear the entire USER register space
		public const ushort REG_CMD_EXEC_CLEAR_USER_REG_MAP = 0xc2ae;
		// write this to the CmdExec register to write the content of the USER register space into the flash register data
		public const ushort REG_CMD_EXEC_SAVE_USER_REG_MAP = 0xdd9e;
		// write this to the CmdExec register to write the factory register space into the flash register data
		public const ushort REG_CMD_EXEC_SAVE_FACTORY = 0xa176;

		/// <summary>
		/// array that stores human readable descriptions for the register (BitField)
		/// </summary>
		protected String[] description_;
		/// <summary>
		/// array that stores what form of conversions are applicable to the specified bits in register,
		/// signed and unsigned
		/// </summary>
		protected Boolean[] signed_;
		/// <summary>
		/// array that masks relevant bits in the register
		/// </summary>
		protected UInt64[] masks_;
		/// <summary>
		/// array that converts raw value to meaningful user data
		/// </summary>
		protected Double[] factors_;
		/// <summary>
		/// raw data is stored in this variable
		/// </summary>
		protected UInt64 rawValue_;
		/// <summary>
		/// returns a deep copy of this object
		/// </summary>
		/// <returns>returns a deep copy of this object</returns>
		public abstract LorvedorTofRegister Clone();

		/// <summary>
		/// register address in numerical form
		/// </summary>
		/// <returns>register address in numerical form</returns>
		public abstract int getRegisterAddress();

		/// <summary>
		/// register address as string (for mixed Verbose type support)
		/// </summary>
		/// <returns>register address as string (for mixed Verbose type support)</returns>
		public abstract string getRegisterAddressString();

		/// <summary>
		/// register type descriptor
		/// </summary>
		/// <returns>register type descriptor</returns>
		public abstract LorvedorTofRegister.RegisterName getRegisterName();

		/// <summary>
		/// Constructor
		/// </summary>
		protected LorvedorTofRegister()
		{
		}

		/// <summary>
		/// copy constructor
		/// </summary>
		/// <param name="register">the object to copy</param>
		protected LorvedorTofRegister(LorvedorTofRegister register)
		{
			// The description array is sized from masks_, so description_ must have no more
			// entries than masks_, or the copy throws.
			description_ = new String[register.masks_.Length];
			Array.Copy(register.description_, description_, register.description_.Length);
			masks_ = new UInt64[register.masks_.Length];
			Array.Copy(register.masks_, this.masks_, register.masks_.Length);
			signed_ = new Boolean[register.signed_.Length];
			Array.Copy(register.signed_, this.signed_, register.signed_.Length);
			factors_ = new Double[register.factors_.Length];
			Array.Copy(register.factors_, this.factors_, register.factors_.Length);
			// The copy goes through the rawValue property. The stored value of the source is
			// returned unchanged, so no new range check is applied.
			rawValue_ = register.rawValue;
		}

		/// <summary>
		/// number of user data fields within the register
		/// </summary>
		public uint nofValuesInReg
		{
			get
			{
				// One field per mask entry. The arrays description_, signed_ and factors_ are
				// indexed in parallel and must be at least this long.
				return (uint)masks_.Length;
			}
		}

		/// <summary>
		/// returns the human readable description of field at a specific index of the register
		/// </summary>
		/// <param name="index">the index . For smaller fields (single bit flags)
		/// the index is the bit index.</param>
		/// <returns>the description of the data field at the specified index</returns>
		public String getDescription(uint index)
		{
			// An index out of range returns an empty string instead of throwing, unlike the value
			// accessors.
			if (index < nofValuesInReg)
			{
				return description_[index];
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// returns all the data fields contained in the register as a single human 
		/// readable string
		/// </summary>
		/// <returns>the descriptions for all data fields in this register as a human readable formatted string</returns>
		public String getDescription()
		{
			string result = "";
			uint bitwidthTotalCount = 0;
			for (uint i = 0; i < nofValuesInReg; i++)
			{
				// Descriptions are prepended, so the highest-index field appears first, which
				// matches the bit order. After every 4 accumulated bits, extra space is added to
				// mark a nibble boundary.
				result = description_[i] + " " + result;
				bitwidthTotalCount += getValueWidth(i);
				if ((bitwidthTotalCount % 4) == 0) //insert additional space for nibble serparation
				{
					result = "  " + result;
				}
			}
			return result.Trim();
		}

		/// <summary>
		/// raw value contained within the register
		/// </summary>
		public UInt64 rawValue
		{
			get
			{
				return rawValue_;
			}
			set
			{
				// getMaxValueRaw is the OR of all masks, so a raw value is rejected if it is
				// numerically larger than that OR. A value that sets a bit outside the masks can
				// still pass when it is smaller than that OR.
				if (value > getMaxValueRaw())
				{
					throw new System.ArgumentOutOfRangeException("Value " + value +
						" too big for register " + getDescription()
						+ "." + Environment.NewLine + "Max: " + "0x" + getMaxValueRaw().ToString("x"));
				}
				rawValue_ = value;
			}
		}

		/// <summary>
		/// returns the length of the register in bytes
		/// </summary>
		public int nofBytes
		{
			get
			{
				// ORing all masks gives the highest used bit. Gaps below it still count toward the
				// length.
				UInt64 IORMask_ = 0;
				foreach (UInt64 x in masks_)
				{
					IORMask_ |= x;
				}

				// A register with no mask bits reports zero bytes.
				if (IORMask_ == 0)
					return 0;

				int numBits_ = 0;
				while (IORMask_ != 0)
				{
					IORMask_ >>= 1;
					numBits_++;
				}

				// Bit count rounded up to whole bytes. A highest bit at position 11 gives 12 bits,
				// which is 2 bytes.
				return (int)Math.Ceiling((double)numBits_ / 8.0);
			}
		}

		/// <summary>
		/// get/set value at index. In case of multi dimensional register types first dimension
		/// is used, this is equivalent to arrayname[0][0][index].
		/// </summary>
		/// <param name="index">index in first dimension</param>
		/// <returns>value at the specified index </returns>
		public double this[uint index]
		{
			get
			{
				// Indexes run from 0 to nofValuesInReg-1. For single-bit flag registers the index
				// equals the bit index.
				if (index >= masks_.Length)
				{
					throw new IndexOutOfRangeException("Index out of bounds: "
						+ index + "(" + getDescription() + " has " + masks_.Length + " values)");
				}
				// Isolates the field's bits and moves them down to bit 0 before applying sign and
				// factor.
				UInt64 tmp = (rawValue_ & masks_[index]);
				tmp >>= getShift(index);
				if (signed_[index])
				{
					UInt64 am = masks_[index] >> getShift(index);
					if (tmp > (am >> 1))
					{
						// Signed fields are two's complement within the field width. A field value
						// above half the field mask is negative: with a 4-bit mask (am = 15), tmp
						// = 12 gives (16 - 12) * -factor = -4 * factor.
						return ((am + 1) - tmp) * -factors_[index];
					}
				}
				return (double)tmp * factors_[index];
			}
			set
			{
				if (index >= masks_.Length)
				{
					throw new IndexOutOfRangeException("Index out of bounds: "
						+ index + "(" + getDescription() + " has " + masks_.Length + " values)");
				}
				else if (value > getMaxValue(index))
				{
					throw new System.ArgumentOutOfRangeException("Value " + value + " too big for "
						+ description_[index] + "." + Environment.NewLine + "Max: " + getMaxValue(index));
				}
				else if (value < getMinValue(index))
				{
					throw new System.ArgumentOutOfRangeException("Value " + value + " too small for "
						+ description_[index] + "." + Environment.NewLine + "Min: " + getMinValue(index));
				}
				// Range checks run on the user-scale value before the division, so the limits from
				// getMaxValue and getMinValue are in the same units as the getter returns.
				value /= factors_[index];
				Boolean negative = (value < 0);
				// Convert.ToUInt64 rounds the scaled value to the nearest integer instead of
				// truncating. With factor 0.5, a value of 1.3 becomes 2.6 and is stored as 3.
				UInt64 tmp = Convert.ToUInt64(Math.Abs(value));
				if (negative)
				{
					// UInt64.MaxValue - tmp + 1 is the 64-bit two's complement of tmp. The mask
					// applied after the shift keeps only the field's own bits, so for a 4-bit
					// field a magnitude of 4 is stored as 12.
					tmp = Convert.ToUInt64(UInt64.MaxValue - tmp + 1);
				}
				tmp <<= getShift(index);
				// Masking after the shift drops any bits that would overflow into a neighbouring
				// field.
				tmp &= masks_[index];
				// Only this field's bits are cleared before the new bits are ORed in. The other
				// fields of rawValue_ keep their values.
				rawValue_ &= ~masks_[index];
				rawValue_ |= tmp;
			}
		}

		/// <summary>
		/// Constructs register from string argument
		/// </summary>
		/// <param name="value">space separated list of words or single 0x...</param>
		public void parse(String value)
		{
			if (value == null)
			{
				throw new ArgumentNullException();
			}
			value = value.Trim();
			// Runs of spaces are collapsed so that Split(' ') produces no empty tokens between
			// values.
			while (value.Contains("  "))
			{
				value = value.Replace("  ", " ");
			}
			String[] tokens = value.Split(' ');
			// In a single-field register, a lone token is either raw hex or a scaled field value.
			// Raw hex bypasses the factor.
			if (nofValuesInReg == 1 && tokens.Length == 1)
			{
				if (tokens[0].StartsWith("0x"))
				{
					rawValue = Convert.ToUInt64(tokens[0], 16);
				}
				else
				{
					this[0] = Convert.ToDouble(tokens[0]);
				}
			}
			else if (tokens.Length == nofValuesInReg)
			{
				for (uint i = 0; i < tokens.Length; i++)
				{
					if (tokens[i].StartsWith("0x"))
					{
						// Tokens are read from the highest field down. The first token fills index
						// nofValuesInReg-1 and the last fills index 0, the same order ToString
						// prints.
						this[nofValuesInReg - i - 1] = Convert.ToInt64(tokens[i], 16);
					}
					else
					{
						this[nofValuesInReg - i - 1] = Convert.ToDouble(tokens[i]);
					}
				}
			}
			else if (tokens.Length == 1 && tokens[0].StartsWith("0x"))
			{
				rawValue = Convert.ToUInt64(tokens[0], 16);
			}
			else
			{
				throw new ArgumentException("You provided " + tokens.Length +
					" values for Register " + getRegisterName() + "."
					+ Environment.NewLine + "Please provided a hexadecimal raw value (0x...) or "
					+ nofValuesInReg + " values.");
			}
		}

		/// <summary>
		/// returns the register value(s) formatted according to format
		/// </summary>
		/// <returns>the register value(s) formatted according to format (empty or x = raw value)</returns>
		public override string ToString()
		{
			// An empty format gives the default numeric format for each field, not the raw value.
			return ToString("");
		}

		/// <summary>
		/// returns the register value(s) formatted according to format
		/// </summary>
		/// <param name="format">format as defined by C#</param>
		/// <returns>the register value(s) formatted according to format</returns>
		public string ToString(string format)
		{
			String result = "";
			uint bitwidthTotalCount = 0;
			// Formats starting with x or X print the whole raw value in hex instead of per-field
			// values.
			if (format.StartsWith("x") || format.StartsWith("X"))
			{
				return rawValue.ToString(format);
			}
			else
			{
				for (uint i = 0; i < nofValuesInReg; i++)
				{
					// The values are built in the same highest-field-first order as
					// getDescription. The nibble spacing here adds one space where the description
					// adds two, so columns may not line up.
					result = this[i].ToString(format, CultureInfo.CurrentCulture) + " " + result;
					bitwidthTotalCount += getValueWidth(i);
					if ((bitwidthTotalCount % 4) == 0) //insert additional space for nibble serparation
					{
						result = " " + result;
					}
				}
				return result.Trim();
			}
		}

		/// <summary>
		/// get number of bits the data field at the specified index has
		/// </summary>
		/// <param name="index">the index . For smaller fields (single bit flags)
		/// the index is the bit index.</param>
		/// <returns>number of bits the data field at the specified index has</returns>
		public uint getValueWidth(uint index)
		{
			if (index >= masks_.Length)
			{
				throw new IndexOutOfRangeException("Index out of bounds: " + index + "(" + getDescription()
					+ " has " + masks_.Length + " values)");
			}
			UInt64 mask = masks_[index];
			uint numBits = 0;
			while (mask != 0)
			{
				// Counts every set bit, so a mask with gaps still gives its bit count. For
				// example, 0x0f0 gives 4.
				if ((mask & 1) > 0)
				{
					numBits++;
				}
				mask >>= 1;
			}
			return numBits;
		}

		/// <summary>
		///  the largest possible integer that is stored in a multi-value register
		/// </summary>
		/// <returns>the largest possible integer that is stored in a multi-value register</returns>
		public UInt64 getMaxValueRaw()
		{
			UInt64 result = 0;
			for (uint i = 0; i < masks_.Length; i++)
			{
				// The OR of all field masks is the largest raw value the rawValue setter accepts.
				result |= masks_[i];
			}
			return result;
		}

		/// <summary>
		/// the largest possible value that is stored in a multi-value register
		/// </summary>
		/// <param name="index">index in the array</param>
		/// <returns>the largest possible value at the specified index</returns>
		public double getMaxValue(uint index)
		{
			if (index >= masks_.Length)
			{
				throw new IndexOutOfRangeException("Index out of bounds: " + index + "("
					+ getDescription() + " has " + masks_.Length + " values)");
			}
			// The mask is shifted down to bit 0 so the maximum describes the field alone, not its
			// position in the register.
			UInt64 mask = masks_[index] >> getShift(index);
			if (signed_[index])
			{
				// A signed field's largest value is half the field mask. A 4-bit signed field with
				// factor 1 gives a maximum of 7.
				return (mask >> 1) * factors_[index];
			}
			return mask * factors_[index];
		}

		/// <summary>
		/// the smallest possible value that is stored in a multi-value register
		/// </summary>
		/// <param name="index">index in the array</param>
		/// <returns>the smalles possible value at the specified index</returns>
		public double getMinValue(uint index)
		{
			if (index >= masks_.Length)
			{
				throw new IndexOutOfRangeException("Index out of bounds: " + index + "("
					+ getDescription() + " has " + masks_.Length + " values)");
			}
			if (signed_[index])
			{
				// A signed field's smallest value is -(half mask + 1) times the factor. A 4-bit
				// signed field with factor 1 gives -8, which matches the getter's decoding.
				return (((masks_[index] >> getShift(index)) >> 1) + 1) * -factors_[index];
			}
			// Unsigned fields always have a minimum of 0.
			return 0.0;
		}

		/// <summary>
		/// helper function that calculates the bit position of a value within
		/// a multi value register
		/// </summary>
		/// <param name="index">index in the array </param>
		/// <returns>the number of trailing zero bits of the value's mask, e.g.: 
		/// mask = 0x0f0 -> shift = 4</returns>
		private int getShift(uint index)
		{
			UInt64 mask = masks_[index];
			// A mask of zero has no set bit and would keep the loop below from ending. It is
			// treated as shift 0.
			if (mask == 0)
			{
				return 0;
			}
			else
			{
				int numBits = 0;
				// Counts trailing zero bits. The zero-mask case above returns 0, so this loop
				// always ends.
				while ((mask & 1) == 0)
				{
					mask >>= 1;
					numBits++;
				}
				return numBits;
			}
		}
	}
}
