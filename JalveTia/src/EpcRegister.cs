/*
 * Describes a fixed set of 16-bit registers by address and gives each one a layout of named bit
 * fields, each with a mask, a signed flag and a scale factor. Every constructor resolves a
 * RegisterName or a raw int to a RegisterAddress. init(RegisterAddress) then picks the layout for
 * that address, and the five-argument init stores it and zeroes the raw value. Only after that
 * does the constructor assign or parse a value. A static SortedList, filled once from
 * registerNameToRegisterAddress, maps addresses back to RegisterName values, and the static
 * helpers convert between names, addresses and display strings using that table and the enum.
 */
using System;
using System.Collections.Generic;

namespace JalveTia
{
    /// <summary>
    /// This is an example implementation of the LorvedorTofRegister.
    /// </summary>
    public class EpcRegister : LorvedorTofRegister
    {
        // the type of this register
        private enum RegisterAddress
        {
            /// <summary>
            /// Member names matter as well as values: registerNameToRegisterAddress first matches a
            /// RegisterName against these names, ignoring case. The static constructor requires
            /// every member to be reachable from some RegisterName, so a new member needs either a
            /// RegisterName with the same spelling or a case in that method's switch, or type
            /// initialization throws.
            /// </summary>
            Mode0 = 0x0001,
            Madr = 0x0002,
            Status = 0x0003,
            ImageDataFormat = 0x0004,
            IntegrationTime = 0x0005,
            DeviceType = 0x0006,
            FirmwareInfo = 0x0008,
            ModulationFrequency = 0x0009,
            Framerate = 0x000a,
            SerialNrLowWord = 0x000c,
            SerialNrHighWord = 0x000d,
            FrameCounter = 0x000e,
            CalibCmd = 0x000f,
            ConfidenceThresLow = 0x0010,
            ConfidenceThreshHigh = 0x0011,
            CalculationTime = 0x001a,
            LedBoardTemp = 0x001b,
            MainBoardTemp = 0x001c,
            LinAmplitude = 0x001d,
            LinPhaseShift = 0x001e,
            FrameTime = 0x001f,
            CalibStatus = 0x0021,
            CmdEnablePassword = 0x0022,
            MaxLedTemp = 0x0024,
            TriggerDelay = 0x002b,
            BootloaderStatus = 0x002c,
            TempCompGradient = 0x002d,
            ApplicationVersion = 0x002e,
            DistCalibGradient = 0x002f,
            TempCompGradient2 = 0x0030,
            CmdExec = 0x0033,
            CmdExecResult = 0x0034,
            FactoryYear = 0x0038,
            FactoryMonthDay = 0x0039,
            FactoryHourMinute = 0x003a,
            FactoryTimezone = 0x003b,
            TempCompGradient3 = 0x003c,
            BuildYearMonth = 0x003d,
            BuildDayHour = 0x003e,
            BuildMinuteSecond = 0x003f,
            AcfPlausCheckAmpLimit = 0x0042,
            /// <summary>
            /// No RegisterName is spelled like this member; the switch in
            /// registerNameToRegisterAddress reaches 0x00a0 through RegisterName.SegAvgDistance00.
            /// </summary>
            DistAvg = 0x00a0,
            /// <summary>
            /// The ten offsets occupy the consecutive addresses 0x00c1 to 0x00ca and share one
            /// layout in init.
            /// </summary>
            DistOffset0 = 0x00c1,
            DistOffset1 = 0x00c2,
            DistOffset2 = 0x00c3,
            DistOffset3 = 0x00c4,
            DistOffset4 = 0x00c5,
            DistOffset5 = 0x00c6,
            DistOffset6 = 0x00c7,
            DistOffset7 = 0x00c8,
            DistOffset8 = 0x00c9,
            DistOffset9 = 0x00ca,
            IoState = 0x00d0,
            AecAvgWeight0 = 0x01a9,
            AecAmpTarget = 0x01b0,
            AecTintStepMax = 0x01b1,
            AecTintMax = 0x01b2,
            AecKp = 0x01b3,
            AecKi = 0x01b4,
            AecKd = 0x01b5,
            ImgProcConfig = 0x01E0,
            FilterMedianConfig = 0x01E1,
            FilterSlafConfig = 0x01E5,
            FilterFavConfig = 0x01E6,
            FilterLavConfig = 0x01E7,
            SwitchConfig = 0x0260,
            SwitchState = 0x0261,
            SwitchThreshold1 = 0x0262,
            SwitchThreshold2 = 0x0263,
            HdrIntegrationTimeStart = 0x0270,
            HdrIntegrationTimeStop = 0x0271,
            HdrAmpThreshold = 0x0272,
            DistCorrConfig = 0x0280
        }

        // the register address of this register
        private RegisterAddress registerAddress_;

        /// <summary>
        /// Builds the address-to-name table once, before the first use of the type. It then
        /// verifies the table against the enum, so a mismatch between RegisterName and
        /// RegisterAddress surfaces at startup rather than as a missing name later.
        /// </summary>
        static EpcRegister()
        {
            // Initialize RegisterAddress to RegisterName dictionary
            registerAddressToName = new SortedList<RegisterAddress, RegisterName>();
            // Enum.GetValues returns the names ordered by their underlying values, so when two
            // names resolve to the same address, the one enumerated later is the one kept.
            foreach (RegisterName registerName in Enum.GetValues(typeof(RegisterName)))
            {
                // Names with no address come back as -1, which casts to an undefined
                // RegisterAddress value rather than failing.
                RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);
                // Skips the -1 sentinel, so unsupported names such as RegisterName.Invalid never
                // enter the table.
                if ((int)registerAddress >= 0)
                {
                    // Indexer assignment rather than Add, so a second name for the same address
                    // overwrites instead of throwing.
                    registerAddressToName[registerAddress] = registerName;
                }
            }

            // make sure that all valid register addresses are in the dictionary
            foreach (RegisterAddress registerAddress in Enum.GetValues(typeof(RegisterAddress)))
            {
                // Every enum member must have at least one name pointing at it.
                if (!registerAddressToName.ContainsKey(registerAddress))
                {
                    // Thrown from a static constructor, this surfaces as a
                    // TypeInitializationException on the first use of EpcRegister, and the type
                    // stays unusable for the rest of the process.
                    throw new Exception("missing in LorvedorTofRegister: " + registerAddress);
                }
            }
        }

        // a static dictionary to convert the RegisterAddress to RegisterName
        private static SortedList<RegisterAddress, RegisterName> registerAddressToName;

        // protected clone constructor
        protected EpcRegister(EpcRegister register) : base(register)
        {
            // Only the address is copied here; everything else comes from the base copy
            // constructor.
            registerAddress_ = register.registerAddress_;
        }

        /// <summary>
        /// This is the constructor for a typical EpcRegister (ushort).
        /// </summary>
        /// <param name="registerAddress">the register address of this EpcRegister (positive integer)</param>
        /// <param name="rawValue">the value of this register (positive integer)</param>
        public EpcRegister(int registerAddress, ulong rawValue)
        {
            // The int is cast without validation: an address outside the enum still gets the
            // default one-field layout, and getRegisterName returns Invalid for it. Use
            // isSupported(int) beforehand to reject such addresses.
            init((RegisterAddress)registerAddress);
            // Must follow init, because init resets rawValue_ to 0 and would otherwise discard
            // this value.
            this.rawValue = rawValue;
        }

        /// <summary>
        /// This is the constructor for a typical EpcRegister (ushort).
        /// </summary>
        /// <param name="registerName">the register address of this EpcRegister</param>
        /// <param name="rawValue">the value of this register (positive integer)</param>
        public EpcRegister(RegisterName registerName, ulong rawValue)
        {
            // registerNameToRegisterAddress returns -1 for names this register set does not
            // support; that sentinel is checked before init so no register is built for them.
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'EpcRegister'");
            }
            init(registerAddress);
            this.rawValue = rawValue;
        }

        /// <inheritdoc />
        public override LorvedorTofRegister Clone()
        {
            // Copies through the protected constructor so the clone keeps the same address as well
            // as the base state.
            return new EpcRegister(this);
        }

        /// <inheritdoc />
        public EpcRegister(int registerAddress, string value)
        {
            init((RegisterAddress)registerAddress);
            // parse runs after init so the field layout is in place and the zeroed raw value is
            // not applied afterwards.
            parse(value);
        }

        /// <inheritdoc />
        public EpcRegister(RegisterName registerName, string value)
        {
            // Same name-to-address resolution and -1 check as the (RegisterName, ulong)
            // constructor, followed by parsing instead of a direct assignment.
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'EpcRegister'");
            }
            init(registerAddress);
            parse(value);
        }

        /// <inheritdoc />
        public EpcRegister(RegisterName registerName)
        {
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'EpcRegister'");
            }
            // No value is set, so the register keeps the 0 that init assigned.
            init(registerAddress);
        }

        /// <inheritdoc />
        public EpcRegister(int registerAddress)
        {
            // As with the other int constructor, an address outside the enum gets the default
            // layout, and the raw value stays 0.
            init((RegisterAddress)registerAddress);

        }

        // Initialize this register with name, masks, signed information and factors
        private void init(RegisterAddress ra)
        {
            // Each case passes four parallel arrays where index i describes one field: its name
            // ("x" for an unnamed field), its bit mask, whether it is signed and its factor. The
            // array lengths must match or the five-argument init throws. Cases that share a layout
            // are stacked on one body.
            switch (ra)
            {
                // One field per bit: mask 1 is bit 0 (VideoMode) and mask 256 is bit 8
                // (RunBootloader). The remaining named bits run in order, and bits 7 and 9 to 15
                // are unnamed.
                case RegisterAddress.Mode0:
                    init(ra,
                        new[] { "VideoMode", "HDR", "Sleep", "PowerDown", "ManualTrigger", "HDRautoLimits", "ClearStatus", "x", "RunBootloader", "x", "x", "x", "x", "x", "x", "x" },
                        new ulong[] { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768 },
                        new bool[16],
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;

                // Three fields cover all 16 bits: 7 is bits 0–2, 2040 (0x07F8) is bits 3–10 for
                // OutputMode, and 63488 (0xF800) is bits 11–15.
                case RegisterAddress.ImageDataFormat:
                    init(ra,
                        new[] { "x", "OutputMode", "x" },
                        new ulong[] { 7, 2040, 63488 },
                        new bool[3],
                        new double[] { 1, 1, 1 });
                    break;

                // Splits the word into its two bytes: 0x00ff is the first field and 0xff00 the
                // second.
                case RegisterAddress.FactoryMonthDay:
                case RegisterAddress.FactoryHourMinute:
                    init(ra,
                        new[] { "LowWord", "HighWord" },
                        new ulong[] { 0x000ff, 0x0ff00 },
                        new bool[2],
                        new double[] { 1, 1 });
                    break;

                // 0x000f takes bits 0–3 and 0x7ff0 takes bits 4–14, so bit 15 belongs to no field.
                case RegisterAddress.BuildYearMonth:
                    init(ra,
                        new[] { "LowWord", "HighWord" },
                        new ulong[] { 0x0000f, 0x7ff0 },
                        new bool[2],
                        new double[] { 1, 1 });
                    break;

                // 0x001f takes bits 0–4 and 0x03e0 takes bits 5–9; bits 10–15 are outside both
                // fields.
                case RegisterAddress.BuildDayHour:
                    init(ra,
                        new[] { "LowWord", "HighWord" },
                        new ulong[] { 0x0001f, 0x3e0 },
                        new bool[2],
                        new double[] { 1, 1 });
                    break;

                // 0x003f takes bits 0–5 and 0x0fc0 takes bits 6–11; bits 12–15 are outside both
                // fields.
                case RegisterAddress.BuildMinuteSecond:
                    init(ra,
                        new[] { "LowWord", "HighWord" },
                        new ulong[] { 0x0003f, 0xfc0 },
                        new bool[2],
                        new double[] { 1, 1 });
                    break;

                // A single signed field spanning all 16 bits, with factor 0.001.
                case RegisterAddress.TempCompGradient:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.001 });
                    break;

                // Same single signed 16-bit field as TempCompGradient, but with the finer factor
                // 0.0001.
                case RegisterAddress.TempCompGradient2:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.0001 });
                    break;

                // Identical layout to TempCompGradient2: signed, 16 bits, factor 0.0001.
                case RegisterAddress.TempCompGradient3:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.0001 });
                    break;

                // Signed 16-bit field with factor 0.01; MainBoardTemp and MaxLedTemp use the same
                // layout.
                case RegisterAddress.LedBoardTemp:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.01 });
                    break;

                case RegisterAddress.MainBoardTemp:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.01 });
                    break;

                // One flag per bit: bits 0 to 7 are named in order (bit 0 BootloaderMode, bit 7
                // WDogRegMapRecovered) and bit 12 is FrameFaulty. Bits 8–11 and 13–15 are unnamed.
                case RegisterAddress.Status:
                    init(ra,
                        new[] { "BootloaderMode", "FrameReady", "OngoingCalib", "LedTempSensorError", "MainTempSensorError", "CalibrationError", "LoadedFactoryRegMap", "WDogRegMapRecovered", "x", "x", "x", "x", "FrameFaulty", "x", "x", "x" },
                        new ulong[] { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768 },
                        new bool[16],
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;

                // Unsigned 16-bit field with factor 0.01.
                case RegisterAddress.ModulationFrequency:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { false },
                        new[] { 0.01 });
                    break;

                // 63 (0x003F) is bits 0–5, 1984 (0x07C0) is bits 6–10 for Minor, and 63488
                // (0xF800) is bits 11–15 for Major; together they cover the whole word.
                case RegisterAddress.FirmwareInfo:
                    init(ra,
                        new[] { "NonFunctional", "Minor", "Major" },
                        new ulong[] { 63, 1984, 63488 },
                        new bool[3],
                        new double[] { 1, 1, 1 });
                    break;

                // Unsigned 16-bit field with factor 0.01.
                case RegisterAddress.CalculationTime:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { false },
                        new[] { 0.01 });
                    break;

                // Unsigned 16-bit field with factor 0.1.
                case RegisterAddress.FrameTime:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { false },
                        new[] { 0.1 });
                    break;

                // The low byte (0x00ff) is Status and 0x0300 gives ImgNr a two-bit range of 0–3.
                // Each of bits 10–15 is a separate flag, from Error at 0x0400 to TempCompError at
                // 0x8000.
                case RegisterAddress.CalibStatus:
                    init(ra,
                        new[] { "Status", "ImgNr", "Error", "NoFPNcalib", "NoFPPNcalib", "NoDistCalib", "NoLensCalib", "TempCompError" },
                        new ulong[] { 0x000ff, 0x00300, 0x00400, 0x00800, 0x01000, 0x02000, 0x04000, 0x08000 },
                        new bool[8],
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;

                // Signed 16-bit field with factor 0.01.
                case RegisterAddress.MaxLedTemp:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 0.01 });
                    break;

                // Unsigned 16-bit field whose factor is 1/2^14, that is 1/16384 =
                // 0.00006103515625.
                case RegisterAddress.DistCalibGradient:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { false },
                        new[] { 1.0 / (1 << 14) });
                    break;

                // All ten offsets are single signed 16-bit fields with factor 1.0; the field name
                // is the member name, for example "DistOffset3".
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
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new[] { true },
                        new[] { 1.0 });
                    break;

                // Four 4-bit fields, one per nibble: 15 = 0x000F, 240 = 0x00F0, 3840 = 0x0F00 and
                // 61440 = 0xF000.
                case RegisterAddress.AecAvgWeight0:
                    init(ra,
                        new[] { "Area1", "Area2", "Area3", "Area4" },
                        new ulong[] { 15, 240, 3840, 61440 },
                        new bool[4],
                        new double[] { 1, 1, 1, 1 });
                    break;

                // Bit 0 is LedOutput and the unnamed field 0xFFFE holds bits 1–15.
                case RegisterAddress.SwitchConfig:
                    init(ra,
                        new[] { "LedOutput", "x" },
                        new ulong[] { 0x00001, 0xFFFE },
                        new bool[2],
                        new double[] { 1, 1 });
                    break;

                // Each of the 16 fields is a single unsigned flag with factor 1; bits 10 and 15
                // are unnamed.
                case RegisterAddress.ImgProcConfig:
                    init(ra,   // 0                   1              2               3               4         5           6               7                 8                9               10          11              12                13           14             15
                        new[] { "Median",         "AVG",          "Gauss",        "Bilateral",    "SLAF",    "LUT",      "Wiggling",     "FPPN",         "ScaleModFreq",   "ScaleMm",      "x",        "TempComp",     "ScaleCustom",    "AddOffset", "PlausCheck",  "x"    },
                        new ulong[] { 0x00000001,    0x00000002,     0x00000004,     0x00000008,     0x00000010, 0x00000020, 0x00000040,     0x00000080,       0x00000100,      0x00000200,      0x00000400, 0x00000800,     0x00001000,   0x00002000,  0x00004000,    0x00008000 },
                        new bool[16],
                        new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
                    break;

                // Covers every address without its own case, including ints outside the enum. For
                // those, ra.ToString() yields the number itself, so address 0x0100 gets a single
                // field named "256".
                default:
                    init(ra,
                        new[] { ra.ToString() },
                        new ulong[] { 65535 },
                        new bool[1],
                        new double[] { 1 });
                    break;
            }
        }

        /// <summary>
        /// Enforces that masks, signed and factors have the same length; description is not
        /// compared with them. It overwrites the whole layout and zeroes the raw value, so the
        /// caller must set any value afterwards.
        /// </summary>
        private void init(RegisterAddress registerAddress, string[] description, ulong[] masks, bool[] signed, double[] factors)
        {
            if (masks.Length != signed.Length || masks.Length != factors.Length)
            {
                throw new Exception("Not a valid register configuration: " + description);
            }
            registerAddress_ = registerAddress;
            description_ = description;
            signed_ = signed;
            masks_ = masks;
            factors_ = factors;
            rawValue_ = 0;
        }

        /// <inheritdoc />
        public static bool isSupported(RegisterName registerAddress)
        {
            // True exactly when the name resolves to an address, that is, when
            // registerNameToRegisterAddress does not return its -1 sentinel.
            return registerNameToRegisterAddress(registerAddress) >= 0;
        }

        /// <inheritdoc />
        public static bool isSupported(int registerAddress)
        {
            // Only enum members count, unlike the int constructors, which accept any int.
            return Enum.IsDefined(typeof(RegisterAddress), registerAddress);
        }

        /// <inheritdoc />
        public override int getRegisterAddress()
        {
            return (int)registerAddress_;
        }

        /// <inheritdoc />
        public override string getRegisterAddressString()
        {
            // Formats this register's own address, for example "0x0003: Status".
            return registerAddressToString((int)registerAddress_);
        }

        /// <inheritdoc />
        public static RegisterName getRegisterName(int registerAddress)
        {
            // Addresses without a table entry, including ints outside the enum, fall back to
            // RegisterName.Invalid rather than throwing.
            if (registerAddressToName.ContainsKey((RegisterAddress)registerAddress))
            {
                return registerAddressToName[(RegisterAddress)registerAddress];
            }
            return RegisterName.Invalid;
        }

        /// <inheritdoc />
        public override RegisterName getRegisterName()
        {
            // Uses the same table as the static overload; a register created from an unknown int
            // address reports Invalid.
            if (registerAddressToName.ContainsKey(registerAddress_))
            {
                return registerAddressToName[registerAddress_];
            }
            return RegisterName.Invalid;
        }

        /// <inheritdoc />
        public static string registerAddressToString(int registerAddress)
        {
            // "x4" gives four lowercase hex digits, so 480 becomes "0x01e0: ImgProcConfig". An
            // undefined address shows its decimal number after the colon, as in "0x0100: 256".
            return "0x" + registerAddress.ToString("x4") + ": " + (RegisterAddress)registerAddress;
        }

        /// <inheritdoc />
        public static List<string> getRegisterAddressStrings()
        {
            List<string> registers = new List<string>();
            // The list follows the enum's value order, which is ascending address order.
            foreach (RegisterAddress registerAddress in Enum.GetValues(typeof(RegisterAddress)))
            {
                registers.Add("0x" + ((int)registerAddress).ToString("x4") + ": " + registerAddress);
            }
            return registers;
        }

        /// <inheritdoc />
        public static List<RegisterName> getRegisterNames()
        {
            // The table is keyed by address, so its values are in address order until the sort
            // below. Each name appears at most once, because a name resolves to only one address.
            List<RegisterName> registers = new List<RegisterName>(registerAddressToName.Values);
            // Reorders the names alphabetically by their text, using String.CompareTo, which
            // compares by the current culture.
            registers.Sort(delegate(RegisterName a, RegisterName b)
            {
                return a.ToString().CompareTo(b.ToString());
            });
            return registers;
        }

        /// <inheritdoc />
        public static int registerNameToRegisterAddress(RegisterName name)
        {
            RegisterAddress registerAddress;
            // Matches the RegisterName text against RegisterAddress member names, ignoring case,
            // so FrameRate finds Framerate. A RegisterName value without a name of its own turns
            // into a numeric string, which TryParse accepts and passes through as that number.
            if (Enum.TryParse(name.ToString(), true, out registerAddress))
            {
                return (int)registerAddress;
            }
            else
            {
                // Only reached for names spelled differently from the enum, such as CalibCommand
                // for CalibCmd (0x000f) or SegAvgDistance00 for DistAvg (0x00a0). Cases whose
                // names match, such as Mode0 or Status, are already handled by TryParse above and
                // never reach this switch.
                switch (name)
                {
                    case RegisterName.AecAmpTarget:
                        return 0x01b0;
                    case RegisterName.AecAvgWeight0:
                        return 0x01a9;
                    case RegisterName.AecKd:
                        return 0x01b5;
                    case RegisterName.AecKi:
                        return 0x01b4;
                    case RegisterName.AecKp:
                        return 0x01b3;
                    case RegisterName.AecTintMax:
                        return 0x01b2;
                    case RegisterName.AecTintStepMax:
                        return 0x01b1;
                    case RegisterName.AcfPlausCheckAmpLimit:
                        return 0x0042;
                    case RegisterName.ApplicationVersion:
                        return 0x002e;
                    case RegisterName.BootloaderStatus:
                        return 0x002c;
                    case RegisterName.BuildDayHour:
                        return 0x003e;
                    case RegisterName.BuildMinuteSecond:
                        return 0x003f;
                    case RegisterName.BuildYearMonth:
                        return 0x003d;
                    case RegisterName.CalculationTime:
                        return 0x001a;
                    case RegisterName.CalibStatus:
                        return 0x0021;
                    case RegisterName.CalibCommand:
                        return 0x000f;
                    case RegisterName.CmdEnablePassword:
                        return 0x0022;
                    case RegisterName.CmdExec:
                        return 0x0033;
                    case RegisterName.CmdExecResult:
                        return 0x0034;
                    case RegisterName.ConfidenceThresLow:
                        return 0x0010;
                    case RegisterName.ConfidenceThresHigh:
                        return 0x0011;
                    case RegisterName.DeviceType:
                        return 0x0006;
                    case RegisterName.DistCalibGradient:
                        return 0x002f;
                    case RegisterName.DistOffset0:
                        return 0x00c1;
                    case RegisterName.DistOffset1:
                        return 0x00c2;
                    case RegisterName.DistOffset2:
                        return 0x00c3;
                    case RegisterName.DistOffset3:
                        return 0x00c4;
                    case RegisterName.DistOffset4:
                        return 0x00c5;
                    case RegisterName.DistOffset5:
                        return 0x00c6;
                    case RegisterName.DistOffset6:
                        return 0x00c7;
                    case RegisterName.DistOffset7:
                        return 0x00c8;
                    case RegisterName.DistOffset8:
                        return 0x00c9;
                    case RegisterName.DistOffset9:
                        return 0x00ca;
                    case RegisterName.FactoryHourMinute:
                        return 0x003a;
                    case RegisterName.FactoryMonthDay:
                        return 0x0039;
                    case RegisterName.FactoryTimezone:
                        return 0x003b;
                    case RegisterName.FactoryYear:
                        return 0x0038;
                    case RegisterName.FilterMedianConfig:
                        return 0x01E1;
                    case RegisterName.FilterSlafConfig:
                        return 0x01E5;
                    case RegisterName.FirmwareInfo:
                        return 0x0008;
                    case RegisterName.FrameCounter:
                        return 0x000e;
                    case RegisterName.FrameRate:
                        return 0x000a;
                    case RegisterName.FrameTime:
                        return 0x001f;
                    case RegisterName.ImageDataFormat:
                        return 0x0004;
                    case RegisterName.ImgProcConfig:
                        return 0x01E0;
                    case RegisterName.IntegrationTime:
                        return 0x0005;
                    case RegisterName.LedBoardTemp:
                        return 0x001b;
                    case RegisterName.LinearizationAmplitude:
                        return 0x001d;
                    case RegisterName.LinearizationPhaseShift:
                        return 0x001e;
                    case RegisterName.Madr:
                        return 0x0002;
                    case RegisterName.MainBoardTemp:
                        return 0x001c;
                    case RegisterName.MaxLedTemp:
                        return 0x0024;
                    case RegisterName.Mode0:
                        return 0x0001;
                    case RegisterName.ModulationFrequency:
                        return 0x0009;
                    case RegisterName.SegAvgDistance00:
                        return 0x00a0;
                    case RegisterName.SerialNrHighWord:
                        return 0x000d;
                    case RegisterName.SerialNrLowWord:
                        return 0x000c;
                    case RegisterName.Status:
                        return 0x0003;
                    case RegisterName.TempCompGradient1Lim:
                        return 0x002d;
                    case RegisterName.TempCompGradient2Lim:
                        return 0x0030;
                    case RegisterName.TempCompGradient3Lim:
                        return 0x003c;
                    case RegisterName.TriggerDelay:
                        return 0x002b;
                    case RegisterName.SwitchConfig:
                        return 0x0260;
                    case RegisterName.SwitchState:
                        return 0x0261;
                    case RegisterName.SwitchThreshold1:
                        return 0x0262;
                    case RegisterName.SwitchThreshold2:
                        return 0x0263;
                    case RegisterName.HdrIntegrationTimeStart:
                        return 0x0270;
                    case RegisterName.HdrIntegrationTimeStop:
                        return 0x0271;
                    case RegisterName.HdrAmplitudeThreshold:
                        return 0x0272;
                    case RegisterName.DistCorrConfig:
                        return 0x0280;
                    default:
                        // -1 is the "not supported" sentinel checked by the constructors,
                        // isSupported and the static table builder.
                        return -1;
                }
            }
        }
    }
}
