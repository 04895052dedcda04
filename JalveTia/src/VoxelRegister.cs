/*
 * Describes the bit-field layout of each register address listed in RegisterAddress and translates
 * between those numeric addresses and the generic names in LorvedorTofRegister.RegisterName. A
 * static table, built once from registerNameToRegisterAddress, maps each address back to one
 * generic name, and the type refuses to load if any address has no name. Each constructor resolves
 * an address and calls init, which installs that register's parallel arrays of field names, masks,
 * sign flags and factors into the inherited fields. Only after that does the constructor set or
 * parse the raw value, because init resets it to 0. Static helpers report whether an address or
 * name is supported, list addresses and names, and format addresses for display.
 */
namespace JalveTia {
	using System.Collections.Generic;

	/// <summary>
	/// The field layout is chosen by address alone; the layout arrays and the raw value are held in
	/// fields inherited from LorvedorTofRegister.
	/// </summary>
	public class VoxelRegister : LorvedorTofRegister	{
		/// <summary>
		/// Numeric register addresses known to this class. The member names are also lookup keys:
		/// registerNameToRegisterAddress matches generic names to them case-insensitively. Renaming
		/// a member therefore changes which generic name maps to it, and can make the static
		/// constructor throw.
		/// </summary>
		private enum RegisterAddress {
			FirmwareInfo = 0x01,
			Reg02 = 0x02,
			DealiasedPhMask = 0x03,
			SinArray0Q0Coef = 0x04,
			SinArray0Q1Coef = 0x05,
			SinArray0Q2Coef = 0x06,
			SinArray0Q3Coef = 0x07,
			SinArray0Q4Coef = 0x08,
			SinArray0Q5Coef = 0x09,
			CosArray0Q0Coef = 0x0A,
			CosArray0Q1Coef = 0x0B,
			CosArray0Q2Coef = 0x0C,
			CosArray0Q3Coef = 0x0D,
			CosArray0Q4Coef = 0x0E,
			CosArray0Q5Coef = 0x0F,
			SinArray1Q0Coef = 0x10,
			SinArray1Q1Coef = 0x11,
			SinArray1Q2Coef = 0x12,
			SinArray1Q3Coef = 0x13,
			SinArray1Q4Coef = 0x14,
			SinArray1Q5Coef = 0x15,
			CosArray1Q0Coef = 0x16,
			CosArray1Q1Coef = 0x17,
			CosArray1Q2Coef = 0x18,
			CosArray1Q3Coef = 0x19,
			CosArray1Q4Coef = 0x1A,
			CosArray1Q5Coef = 0x1B,
			EvenQuadMap = 0x1C,
			OddQuadMap = 0x1D, // 29
			ConfigIqScale = 0x1F,
			OutputMode = 0x25,
			PixelDataSize = 0x27,
			IndFreqDataSel = 0x29,
			TempSlvAddr1 = 0x2D,
			TempSlvAddr2 = 0x2E,
			BinningRows = 0x2F,
			BinningCols = 0x30,
			Reg31 = 0x31,
			Reg32 = 0x32,
			Reg33 = 0x33,
			Modulation = 0x34,
			Reg35 = 0x35,
			Threshold = 0x36,
			PhaseCorr1 = 0x37,
			PhaseCorr2 = 0x38, // 56
			Reg39 = 0x39, // 57
			Reg3C = 0x3C,
			Reg3D = 0x3D,
			Reg3E = 0x3E,
			Reg3F = 0x3F,
			Reg40 = 0x40,
			CoeffIllum1 = 0x47,
			CoeffSensor1 = 0x48,
			CoeffIllum2 = 0x49, // 73
			CoeffSensor2 = 0x4A, // 74
			IntgDutyCycle = 0x4C, // 76
			Reg51 = 0x51,
			ConfidencePostScale = 0x52,
			TempOut1 = 0x61,
			TempOut2 = 0x62,
			Reg63 = 0x63,
			RowStartEnd = 0x11F,
			ColStart = 0x120,
			ColEnd = 0x121, // 289
			ReadOutDir = 0x122, // 290
			TgEn = 0x180,
			Reg181 = 0x181,
			PixCntMax = 0x182,
			Reg183 = 0x183, // 387
			FrameSyncDelay = 0x1D6, // 470
			IntegrationTime = 0x1000,
			FrameRate = 0x1001,
			ModulationFrequency = 0x1002,
			DeviceType = 0x1003,
		};
		/// <summary>
		/// -1 is not a member of RegisterAddress. registerNameToRegisterAddress returns it for a
		/// generic name with no match, and the name-based constructors test for it before calling
		/// init.
		/// </summary>
		private const RegisterAddress InvalidRegisterAddress = (RegisterAddress)(-1);
		/// <summary>
		/// Set only by init and by the copy constructor; getRegisterAddress returns it as an int.
		/// </summary>
		private RegisterAddress registerAddress_;

		/// <summary>
		/// Builds registerAddressToName by running every generic name through
		/// registerNameToRegisterAddress. If two generic names resolve to the same address, the one
		/// Enum.GetValues yields later overwrites the earlier entry, so getRegisterName reports
		/// only that one.
		/// </summary>
		static VoxelRegister () {
			registerAddressToName = new SortedList<RegisterAddress, LorvedorTofRegister.RegisterName>();
			foreach (LorvedorTofRegister.RegisterName value in System.Enum.GetValues(typeof(LorvedorTofRegister.RegisterName))) {
				RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(value);
				// Skips names that resolve to -1, the invalid sentinel; the comparison uses the
				// enum's underlying int.
				if (ra >= 0) {
					registerAddressToName[ra] = value;
				}
			}
			// Reverse check: every address in RegisterAddress must have a generic name. If one is
			// missing, the type initializer throws, so no VoxelRegister can be created at all
			// until the enum in LorvedorTofRegister is extended.
			foreach (RegisterAddress ra in System.Enum.GetValues(typeof(RegisterAddress))) {
				if (!registerAddressToName.ContainsKey(ra)) {
					throw new System.Exception("missing in LorvedorTofRegister: " + ra);
				}
			} // assert that LorvedorTofRegister contains all register names defined in this file
		}

		/// <summary>
		/// Used by Clone. The address is copied here, while the inherited fields are handed to the
		/// base copy constructor; init is not called, so the copy keeps the source's layout arrays.
		/// </summary>
		protected VoxelRegister(VoxelRegister register) : base(register) {
			registerAddress_ = register.registerAddress_;
		}

		/// <summary>
		/// The address is cast without any check. An address outside RegisterAddress falls through
		/// to init's default layout: one 24-bit field named by its decimal number. rawValue is
		/// assigned after init because init resets rawValue_ to 0.
		/// </summary>
		public VoxelRegister(int registerAddress, ulong rawValue) {
			init((RegisterAddress)registerAddress);
			this.rawValue = rawValue;
		}

		/// <summary>
		/// Throws NotSupportedException when registerNameToRegisterAddress yields -1, so only names
		/// with an address here produce an instance.
		/// </summary>
		public VoxelRegister(LorvedorTofRegister.RegisterName registerName, ulong rawValue) {
			RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
			if (ra == InvalidRegisterAddress) {
				throw new System.NotSupportedException("Register " + registerName + " is not supported by 'VoxelRegister'");
			}
			init(ra);
			this.rawValue = rawValue;
		}

		public override LorvedorTofRegister Clone() {
			return new VoxelRegister(this);
		}

		/// <summary>
		/// parse is called only after init has installed this address's masks and reset the raw
		/// value; swapping the two calls would let init zero the stored value.
		/// </summary>
		public VoxelRegister(int registerAddress, string value) {
			init((RegisterAddress)registerAddress);
			parse(value);
		}

		public VoxelRegister(LorvedorTofRegister.RegisterName registerName, string value) {
			RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
			if (ra == InvalidRegisterAddress) {
				throw new System.NotSupportedException("Register " + registerName + " is not supported by 'VoxelRegister'");
			}
			init(ra);
			parse(value);
		}

		/// <summary>
		/// No value is given, so the raw value stays at the 0 set by init.
		/// </summary>
		public VoxelRegister(LorvedorTofRegister.RegisterName registerName) {
			RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(registerName);
			if (ra == InvalidRegisterAddress) {
				throw new System.NotSupportedException("Register " + registerName + " is not supported by 'VoxelRegister'");
			}
			init(ra);
		}

		/// <summary>
		/// Like the other int constructors, this does not consult isSupported; an undefined address
		/// gets the default layout with raw value 0.
		/// </summary>
		public VoxelRegister(int registerAddress) {
			init((RegisterAddress)registerAddress);
		}

		/// <summary>
		/// Picks the field layout for an address. The four arrays passed on are parallel, one entry
		/// per field, listed from the low bits upward: a name, a mask within the 24-bit word, a
		/// signed flag and a factor. Every signed flag in this method is false. Fields named "x"
		/// label the bit ranges between named fields. Where a register's single value field takes
		/// the register's own name, ra+"" is used, which for an undefined address yields its
		/// decimal number.
		/// </summary>
		private void init(RegisterAddress ra) {
			switch (ra) {
				case RegisterAddress.FirmwareInfo:
					init(ra
                        , new string[] { "Minor", "Major", "x"}
						, new ulong[] { 0x00001F, 0x0000E0, 0xFFFF00 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.Reg02:
					init(ra
                        , new string[] { "K0", "x", "Ma", "x", "Mb", "x", "FixedWt", "x", "IndFreqDataEn", "DealiasEn" }
						, new ulong[] { 0x00000F, 0x000010, 0x0001E0, 0x000200, 0x003C00, 0x01C000 
							, 0x1E0000, 0x200000, 0x400000, 0x800000 }
						, new bool[] { false, false, false, false, false, false, false, false, false, false }
                        , new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.DealiasedPhMask:
					init(ra
                        , new string[] { "x", "dealiased_ph_mask", "x"}
						, new ulong[] { 0x0007FF, 0x007800, 0xFF8000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				// All coefficient registers except CosArray1Q5Coef share this layout: a 16-bit
				// value in bits 0-15, named after the register, and the top byte unnamed.
				case RegisterAddress.SinArray0Q0Coef:
				case RegisterAddress.SinArray0Q1Coef:
				case RegisterAddress.SinArray0Q2Coef:
				case RegisterAddress.SinArray0Q3Coef:
				case RegisterAddress.SinArray0Q4Coef:
				case RegisterAddress.SinArray0Q5Coef:
				case RegisterAddress.CosArray0Q0Coef:
				case RegisterAddress.CosArray0Q1Coef:
				case RegisterAddress.CosArray0Q2Coef:
				case RegisterAddress.CosArray0Q3Coef:
				case RegisterAddress.CosArray0Q4Coef:
				case RegisterAddress.CosArray0Q5Coef:
				case RegisterAddress.SinArray1Q0Coef:
				case RegisterAddress.SinArray1Q1Coef:
				case RegisterAddress.SinArray1Q2Coef:
				case RegisterAddress.SinArray1Q3Coef:
				case RegisterAddress.SinArray1Q4Coef:
				case RegisterAddress.SinArray1Q5Coef:
				case RegisterAddress.CosArray1Q0Coef:
				case RegisterAddress.CosArray1Q1Coef:
				case RegisterAddress.CosArray1Q2Coef:
				case RegisterAddress.CosArray1Q3Coef:
				case RegisterAddress.CosArray1Q4Coef:
					init(ra
                        , new string[] { ra + "", "x"}
						, new ulong[] { 0x00FFFF, 0xFF0000 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				// Same 16-bit coefficient as the group above, but bits 17-19 (mask 0x0E0000) carry
				// EvenQuadMap0. This is the first of the 3-bit quad-map fields that continue in
				// the EvenQuadMap and OddQuadMap registers.
				case RegisterAddress.CosArray1Q5Coef:
					init(ra
                        , new string[] { ra + "", "x", "EvenQuadMap0", "x"}
						, new ulong[] { 0x00FFFF, 0x010000, 0x0E0000, 0xF00000 }
						, new bool[] { false, false, false, false }
						, new double[] { 1, 1, 1, 1 });
					break;
				// Packs EvenQuadMap1 to EvenQuadMap5 and OddQuadMap0 as 3-bit fields, each
				// followed by a one-bit spacer. For example, mask 0x000070 is bits 4-6 and
				// 0x000080 is bit 7, continuing up to OddQuadMap0 at 0x700000, bits 20-22.
				case RegisterAddress.EvenQuadMap:
					init(ra
                        , new string[]{"EvenQuadMap1", "x", "EvenQuadMap2", "x", "EvenQuadMap3", "x", 
                            "EvenQuadMap4", "x", "EvenQuadMap5", "x", "OddQuadMap0", "x"}
						, new ulong[]{0x000007, 0x000008, 0x000070, 0x000080, 0x000700, 0x000800
                            , 0x007000, 0x008000, 0x070000, 0x080000, 0x700000, 0x800000 }
						, new bool[]{false,false, false,false, false,false, false,false, false,false, false,false}
						, new double[]{1,1, 1,1, 1,1, 1,1, 1,1, 1,1});
					break;
				// Continues the same 3-bit-plus-spacer pattern for OddQuadMap1 to OddQuadMap5.
				case RegisterAddress.OddQuadMap:
					init(ra
                        , new string[] { "OddQuadMap1", "x", "OddQuadMap2", "x", "OddQuadMap3", "x", 
                            "OddQuadMap4", "x", "OddQuadMap5", "x"}
						, new ulong[] { 0x000007, 0x000008, 0x000070, 0x000080, 0x000700, 0x000800
                            , 0x007000, 0x008000, 0x070000, 0xFF80000 }
						, new bool[] { false, false, false, false, false, false, false, false, false, false }
                        , new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.ConfigIqScale:
					init(ra
                        , new string[] { "x", ra+"", "x"}
						, new ulong[] { 0x0FFFFF, 0x700000, 0x800000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.OutputMode:
					init(ra
                        , new string[] { "x", ra+"", "x", "OpDataArrangeMode", "x"}
						, new ulong[] { 0x0000FF, 0x000F00, 0x03F000, 0x0C0000, 0xF00000 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.PixelDataSize:
					init(ra
                        , new string[] { "x", ra+"", "x"}
						, new ulong[] { 0x000700, 0x007800, 0xFF8000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.IndFreqDataSel:
					init(ra
                        , new string[] { "x", ra+"", "x"}
						, new ulong[] { 0x000007, 0x000008, 0xFFFFF0 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.TempSlvAddr1:
				case RegisterAddress.TempSlvAddr2:
					init(ra
                        , new string[] { ra+"", "x"}
						, new ulong[] { 0x00007F, 0xFFFF80 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				// RowsToMerge occupies bits 0-9 (0x0003FF), BinningEn bit 12 and BinRowCount bits
				// 14-23 (0xFFC000). BinningCols below uses the same masks with column names.
				case RegisterAddress.BinningRows:
					init(ra
                        , new string[] { "RowsToMerge", "x", "BinningEn", "x", "BinRowCount"}
						, new ulong[] { 0x0003FF, 0x000C00, 0x001000, 0x002000, 0xFFC000 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.BinningCols:
					init(ra
                        , new string[] { "ColsToMerge", "x", "HistogramEn", "x", "BinColCount"}
						, new ulong[] { 0x0003FF, 0x000C00, 0x001000, 0x002000, 0xFFC000 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg31:
					init(ra
                        , new string[] { "x", "RampPat", "AmpScale", "FreqScale", "x"}
						, new ulong[] { 0x000001, 0x00000E, 0x0001F0, 0x003E00, 0xFFC000 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg32:
					init(ra
                        , new string[] { "x", "AdcInputSel", "x"}
						, new ulong[] { 0x000001, 0x000006, 0xFFFC00 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.Reg33:
					init(ra
                        , new string[] { "SysClkFreq", "IllumDutyCycle1", "x"}
						, new ulong[] { 0x00003F, 0x0003C0, 0xFFFC00 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				// ModPllUpdate is bit 0, ModM bits 1-9 (0x0003FE) and ModN bits 11-19 (0x0FF800),
				// with one unnamed bit between ModM and ModN.
				case RegisterAddress.Modulation:
					init(ra
                        , new string[] { "ModPllUpdate", "ModM", "x", "ModN", "x"}
						, new ulong[] { 0x000001, 0x0003FE, 0x000400, 0x0FF800, 0xF00000 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg35:
					init(ra, new string[]
                        { "ModPs1", "ModPs2", "x", "IllumPDisPol", "IllumNDisPol", "x", "IllumDisable", "MxDisable", "x"}
						, new ulong[] { 0x00001F, 0x0003E0, 0x003C00, 0x004000, 0x008000, 0x010000, 
							0x020000, 0x040000, 0xF80000 }
						, new bool[] { false, false, false, false, false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				// Two 12-bit fields with no spacer: ConfidenceThreshold in bits 0-11 and
				// AmbientThreshold in bits 12-23.
				case RegisterAddress.Threshold:
					init(ra
                        , new string[] { "ConfidenceThreshold", "AmbientThreshold"}
						, new ulong[] { 0x000FFF, 0xFFF000 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				// Both registers share this layout, named per register via ra+"", with a 12-bit
				// value in bits 4-15 (0x00FFF0). The generic names DistOffset1 and DistOffset2
				// also resolve to these addresses through registerNameToRegisterAddress.
				case RegisterAddress.PhaseCorr1:
				case RegisterAddress.PhaseCorr2:
					init(ra
                        , new string[] { "x", ra+"", "x"}
						, new ulong[] { 0x00000F, 0x00FFF0, 0xFF0000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.Reg39:
					init(ra, new string[]
                        { "x", "OpClkFreq", "x", "OpClkEdge", "x", "OpMode", "OpSerialWidth", "x", "DebugFrameNumberEn", "x"}
						, new ulong[] { 0x000001, 0x000006, 0x000018, 0x000020, 0x0000C0, 0x000300, 0x000400
							, 0x000800, 0x001000, 0xFFE000}
						, new bool[] { false, false, false, false, false, false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg3C:
					init(ra
                        , new string[] { "PaddingEn", "FrmHeaderEn", "BlkHeaderEn", "FrmTrailerEn", "BlkSize"}
						, new ulong[] { 0x000001, 0x000002, 0x000004, 0x000008, 0xFFFFF0 }
						, new bool[] { false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg3D:
					init(ra
                        , new string[] { "BlkBlankSkip", "BlkBlankSize"}
						, new ulong[] { 0x00000F, 0xFFFFF0 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.Reg3E:
					init(ra
                        , new string[] { "x", "VdActive"}
						, new ulong[] { 0x00000F, 0xFFFFF0 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.Reg3F:
					init(ra
                        , new string[] { "FbReadyEn", "FbReadyPol", "x", "FrmBlankSize"}
						, new ulong[] { 0x000001, 0x000002, 0x00000C, 0xFFFFF0 }
						, new bool[] { false, false, false, false }
						, new double[] { 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg40:
					init(ra, new string[] 
                        { "x", "HdPol", "x", "VdPol", "x", "PhaseAuxEn", "x", "PhaseAuxPol", "x", "OpCsPol", "x"
							, "FePol", "x", "FeLastCycle", "x" }
						, new ulong[] { 0x000003, 0x000004, 0x000038, 0x000040, 0x000080, 0x000100, 0x000200, 0x000400
							, 0x003800, 0x004000, 0x038000, 0x040000, 0x080000, 0x100000, 0xE00000 }
						, new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false
							, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				// The four coefficient registers share one layout, with the named value in the top
				// seven bits (0xFE0000, bits 17-23).
				case RegisterAddress.CoeffIllum1:
				case RegisterAddress.CoeffSensor1:
				case RegisterAddress.CoeffIllum2:
				case RegisterAddress.CoeffSensor2:
					init(ra
                        , new string[] { "x", ra+"" }
						, new ulong[] { 0x001FFF, 0xFE0000 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.IntgDutyCycle:
					init(ra
                        , new string[] { "IntgDutyCycle", "x", "StandbyPinPol", "StandbyPinEn", "LumpedDeadTime", "EasyConfEn"}
						, new ulong[] { 0x00003F, 0x0FFFC0, 0x100000, 0x200000, 0x400000, 0x800000 }
						, new bool[] { false, false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.Reg51:
					init(ra, new string[] 
                        { "TillumCalib", "TsensorCalib", "DisableOffsetCorr", "DisableTempCorr", "x", "SubframeScaleDisable", "x" }
						, new ulong[]{ 0x0000FF, 0x00FF00, 0x010000, 0x020000, 0x040000, 0x080000, 0xF00000 }
						, new bool[] { false, false, false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1, 1 });
					break;
				case RegisterAddress.ConfidencePostScale:
					init(ra
                        , new string[] { "x", ra+"", "x"}
						, new ulong[] { 0x01FFFF, 0x1E0000, 0xE00000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.TempOut1:
				case RegisterAddress.TempOut2:
					init(ra
                        , new string[] { "x", ra+""}
						, new ulong[] { 0x0000FF, 0xFFFF00 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.Reg63:
					init(ra, new string[] 
                        { "AdcTestFail", "DdrControllerFlag", "DdrCalibrationFlag", "LvdsPllLock"
							, "MasterPllLock", "ModuladionPllLock", "x", "OpUnderflow", "PixCntMaxSetFailed"
							, "IntgDutyCycleSetFailed"}
						, new ulong[] { 0x000001, 0x000002, 0x000004, 0x000008, 0x000010, 0x000020, 0x1FFFC0, 0x200000, 0x400000
							, 0x800000 }
						, new bool[] { false, false, false, false, false, false, false, false, false, false }
						, new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
					break;
				// One register holds both limits: RowStart in the low byte, RowEnd in the top
				// byte, and the middle byte unnamed.
				case RegisterAddress.RowStartEnd:
					init(ra
                        , new string[] { "RowStart", "x", "RowEnd"}
						, new ulong[] { 0x0000FF, 0x00FF00, 0xFF0000 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				case RegisterAddress.ColStart:
				case RegisterAddress.ColEnd:
					init(ra
                        , new string[] { ra+"", "x" }
						, new ulong[] { 0x0000FF, 0xFFFF00 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.ReadOutDir:
					init(ra
                        , new string[] { "x", "ColRdOutDir", "RowRdOutDir", "x" }
						, new ulong[] { 0x00FFFF, 0x010000, 0x020000, 0xFC0000 }
						, new bool[] { false, false, false, false }
						, new double[] { 1, 1, 1, 1 });
					break;
				case RegisterAddress.TgEn:
					init(ra
                        , new string[] { ra+"", "x" }
						, new ulong[] { 0x000001, 0xFFFFFE }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.Reg181:
					init(ra, new string[]
                        { "SlaveMode", "x", "SyncMode", "x"}
						, new ulong[] { 0x000001, 0x000FFE, 0x001000, 0xFFE000 }
						, new bool[] { false, false, false, false }
						, new double[] { 1, 1, 1, 1 });
					break;
				// Both registers hold a 22-bit value in 0x3FFFFF and leave the top two bits
				// unnamed.
				case RegisterAddress.PixCntMax:
				case RegisterAddress.FrameSyncDelay:
					init(ra
                        , new string[] { ra+"", "x" }
						, new ulong[] { 0x3FFFFF, 0xC00000 }
						, new bool[] { false, false }
						, new double[] { 1, 1 });
					break;
				case RegisterAddress.Reg183:
					init(ra
                        , new string[] { "QuadCntMax", "SubFrameCntMax", "x"}
						, new ulong[] { 0x00000F, 0x0000F0, 0xFFFF00 }
						, new bool[] { false, false, false }
						, new double[] { 1, 1, 1 });
					break;
				// The only layout in this method whose factor is not 1: it carries 1/1000, that is
				// 0.001, for the single 24-bit field.
				case RegisterAddress.ModulationFrequency:
					init(ra
                        , new string[] { ra+"" }
						, new ulong[] { 0xFFFFFF }
						, new bool[] { false }
						, new double[] { 1.0/1000 });
					break;
				// Reached by IntegrationTime, FrameRate and DeviceType, which have no case of
				// their own, and by any address outside RegisterAddress. The whole 24-bit word
				// becomes one field named via ra+""; for example, address 0x50 gives the field
				// name "80".
				default:
					init(ra
						, new string[] { ra+"" }
						, new ulong[] { 0xFFFFFF }
						, new bool[] { false }
						, new double[] { 1 });
					break;
			}
		}

		/// <summary>
		/// Checks only that masks, signed and factors have equal lengths; description's length is
		/// not compared. It then stores the arrays into the inherited fields and resets rawValue_
		/// to 0, which is why every constructor assigns or parses the value afterwards.
		/// </summary>
		private void init(RegisterAddress registerAddress, string[] description, ulong[] masks, bool[] signed, double[] factors) {
			if (masks.Length != signed.Length || masks.Length != factors.Length) {
				throw new System.Exception("Not a valid register configuration: " + description);
			}
			this.registerAddress_ = registerAddress;
			this.description_ = description;
			this.signed_ = signed;
			this.masks_ = masks;
			this.factors_ = factors;
			this.rawValue_ = 0;
		}

		/// <summary>
		/// Returns true exactly when the name-based constructors would not throw
		/// NotSupportedException for this name.
		/// </summary>
		public static bool isSupported(LorvedorTofRegister.RegisterName registerAddress) {
			return registerNameToRegisterAddress(registerAddress) >= 0;
		}

		/// <summary>
		/// Tests membership in RegisterAddress. The int constructors do not call this, so they also
		/// accept undefined addresses and give them init's default layout.
		/// </summary>
		public static bool isSupported(int registerAddress) {
			return System.Enum.IsDefined(typeof(RegisterAddress), registerAddress);
		}

		public override int getRegisterAddress() {
			return (int)registerAddress_;
		}

		/// <summary>
		/// Lowercase hex padded to four digits plus the member name; for example, Modulation (0x34)
		/// gives "0x0034: Modulation".
		/// </summary>
		public override string getRegisterAddressString() {
			return registerAddressToString((int)registerAddress_);
		}

		/// <summary>
		/// Returns RegisterName.Invalid for an address outside RegisterAddress. Every defined
		/// address has an entry, since otherwise the static constructor throws.
		/// </summary>
		public static LorvedorTofRegister.RegisterName getRegisterName(int registerAddress) {
			if (registerAddressToName.ContainsKey((RegisterAddress)registerAddress)) {
				return registerAddressToName[(RegisterAddress)registerAddress];
			}
			return LorvedorTofRegister.RegisterName.Invalid;
		}
		/// <summary>
		/// Can only return Invalid for an instance built from an int address that is not in
		/// RegisterAddress.
		/// </summary>
		public override LorvedorTofRegister.RegisterName getRegisterName() {
			if (registerAddressToName.ContainsKey(registerAddress_)) {
				return registerAddressToName[registerAddress_];
			}
			return LorvedorTofRegister.RegisterName.Invalid;
		}

		/// <summary>
		/// For an undefined address the enum cast prints its decimal value; for example, 0x50 gives
		/// "0x0050: 80".
		/// </summary>
		public static string registerAddressToString(int registerAddress) {
			return "0x" + registerAddress.ToString("x4") + ": " + ((RegisterAddress)registerAddress);
		}

		/// <summary>
		/// Lists every RegisterAddress member in ascending numeric order, in the same format as
		/// registerAddressToString.
		/// </summary>
		public static List<string> getRegisterAddressStrings() {
			List<string> registerAddressStrings = new List<string>();
			foreach (RegisterAddress registerAddress in System.Enum.GetValues(typeof(RegisterAddress))) {
				registerAddressStrings.Add("0x" + ((int)registerAddress).ToString("x4") + ": " + registerAddress);
			}
			return registerAddressStrings;
		}

		/// <summary>
		/// Copies the generic names from registerAddressToName, one per address, and sorts them
		/// alphabetically by their ToString text rather than by address.
		/// </summary>
		public static List<LorvedorTofRegister.RegisterName> getRegisterNames() {
			List<LorvedorTofRegister.RegisterName> tmp = new List<LorvedorTofRegister.RegisterName>(registerAddressToName.Values);
			tmp.Sort((a,b) => a.ToString().CompareTo(b.ToString()));
			return tmp;
		}

		/// <summary>
		/// First matches the generic name to a RegisterAddress member of the same spelling,
		/// ignoring case; the switch then handles aliases such as DistOffset1 to PhaseCorr1, and
		/// anything else yields -1. This method must not read registerAddressToName, because the
		/// static constructor calls it while building that table.
		/// </summary>
		public static int registerNameToRegisterAddress(LorvedorTofRegister.RegisterName name) {
			RegisterAddress result;
			// A RegisterName value outside its enum prints as digits, which TryParse accepts as a
			// number and returns unchanged as an address.
			if (System.Enum.TryParse(name.ToString(), true, out result)) {
				return (int)result;
			}
			switch (name) {
				case RegisterName.FirmwareInfo:
					return (int)RegisterAddress.FirmwareInfo;
				case RegisterName.IntegrationTime:
					return (int)RegisterAddress.IntegrationTime;
				case RegisterName.FrameRate:
					return (int)RegisterAddress.FrameRate;
				case RegisterName.ModulationFrequency:
					return (int)RegisterAddress.ModulationFrequency;
				case RegisterName.DeviceType:
					return (int)RegisterAddress.DeviceType;
				case RegisterName.DistOffset1:
					return (int)RegisterAddress.PhaseCorr1;
				case RegisterName.DistOffset2:
					return (int)RegisterAddress.PhaseCorr2;
			}
			return (int)InvalidRegisterAddress;
		}

		/// <summary>
		/// Keyed and ordered by address. It is filled only by the static constructor and is only
		/// read afterwards.
		/// </summary>
		private static SortedList<RegisterAddress, LorvedorTofRegister.RegisterName> registerAddressToName;
	}
}
