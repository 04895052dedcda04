/*
 * Maps the shared RegisterName values to this camera model's numeric register addresses and gives
 * each address a bit-field layout of descriptions, masks, signedness and scale factors, stored in
 * the inherited fields. Name lookup goes through registerNameToRegisterAddress, which first tries
 * a case-insensitive name match against the private address enum and then a fixed translation
 * table. The static constructor runs that lookup over every RegisterName to build the
 * address-to-name map read by getRegisterName and getRegisterNames. Each constructor resolves an
 * address, calls init(ra) to pick the layout, which calls the checking init, and only then sets
 * the raw value or parses the string, because init zeroes the raw value.
 */
using System;
using System.Collections.Generic;

namespace JalveTia
{
    // This class helps you to 
    // 1. convert register addresses into register names
    // 2. interpret a register raw value, which is a 32 bit signed or unsigned integer value, as
    //    a physical value, which may be a float value, bit fields (where each field is unsigned or signed),
    //    or even a value which is composed as a sum of multiple bit fields

    public class P100Register : LorvedorTofRegister
    {
        /// <summary>
        /// Address this instance describes; set only by init, so it can hold a number that is not
        /// an enum member when an int constructor is given such a value.
        /// </summary>
        private RegisterAddress registerAddress_;

        /// <summary>
        /// Every member must be reachable from some RegisterName, either by an identical name (case
        /// ignored) or through the switch in registerNameToRegisterAddress, or the static
        /// constructor throws.
        /// </summary>
        private enum RegisterAddress
        {
            Status = 0,                         // 0x0000
            SerialNumber = 1,
            ReleaseDate = 2,
            FrameSize = 3,

            NumRows = 4,
            NumColumns = 5,

            SequenceLength = 0xB,
            TempMainboard = 0x10,
            TempIllumination = 0x11,

            ChipsizeColumns = 0x16,
            ChipsizeRows = 0x17,
            TimestampIncrement = 0x18,
            TriggerMode = 0x19,

            TempIlluminationGain1 = 0x1B,
            TempIlluminationGain2 = 0x1C,
            TempIlluminationGain3 = 0x1D,

            TempMainboardGain1 = 0x1E,
            TempMainboardGain2 = 0x1F,
            TempMainboardGain3 = 0x20,

            TempLimit = 0x21,
            SoftwareTrigger = 0x22,

            ModLedEnable = 0x30,                // 0x2030
            StatusLedEnable = 0x31,             // 0x2031

            AdvancedFunctions = 0x36,           // 0x2036
            DataInterfaceType = 0x37,           // 0x2037

            FirmwareInfo = 0x38,                // 0x2038

            ModulationFrequency0 = 0x76,
            ModulationFrequency1 = 0x77,
            DistOffset5000kHz = 0x78,
            DistOffset7500kHz = 0x79,
            DistOffset10000kHz = 0x7A,
            DistOffset15000kHz = 0x7B,
            DistOffset20000kHz = 0x7C,
            DistOffset25000kHz = 0x7D,
            DistOffset30000kHz = 0x7E,

            FramesPerSecond = 0x7F,

            Seq00PllSelect = 0x80,
            Seq00IntegrationTime = 0x81,
            Seq00ModulationFreq = 0x82,

            Seq00DistOffset = 0x86,
            Seq00AmplitudeMin = 0x87,

            Seq01PllSelect = 0x8A,
            Seq01IntegrationTime = 0x8B,
            Seq01ModulationFreq = 0x8C,

            Seq01DistOffset = 0x90,
            Seq01AmplitudeMin = 0x91,

            Seq02PllSelect = 0x94,
            Seq02IntegrationTime = 0x95,
            Seq02ModulationFreq = 0x96,

            Seq02DistOffset = 0x9A,
            Seq02AmplitudeMin = 0x9B,

            Seq03PllSelect = 0x9E,
            Seq03IntegrationTime = 0x9F,
            Seq03ModulationFreq = 0xA0,

            Seq03DistOffset = 0xA4,
            Seq03AmplitudeMin = 0xA5,

            Seq04PllSelect = 0xA8,
            Seq04IntegrationTime = 0xA9,
            Seq04ModulationFreq = 0xAA,

            Seq04DistOffset = 0xAE,
            Seq04AmplitudeMin = 0xAF,

            Seq05PllSelect = 0xB2,
            Seq05IntegrationTime = 0xB3,
            Seq05ModulationFreq = 0xB4,

            Seq05DistOffset = 0xB8,
            Seq05AmplitudeMin = 0xB9,

            Seq06PllSelect = 0xBC,
            Seq06IntegrationTime = 0xBD,
            Seq06ModulationFreq = 0xBE,

            Seq06DistOffset = 0xC2,
            Seq06AmplitudeMin = 0xC3,

            Seq07PllSelect = 0xC6,
            Seq07IntegrationTime = 0xC7,
            Seq07ModulationFreq = 0xC8,

            Seq07DistOffset = 0xCC,
            Seq07AmplitudeMin = 0xCD,

            Seq08PllSelect = 0xD0,
            Seq08IntegrationTime = 0xD1,
            Seq08ModulationFreq = 0xD2,

            Seq08DistOffset = 0xD6,
            Seq08AmplitudeMin = 0xD7,

            Seq09PllSelect = 0xDA,
            Seq09IntegrationTime = 0xDB,
            Seq09ModulationFreq = 0xDC,

            Seq09DistOffset = 0xE0,
            Seq09AmplitudeMin = 0xE1,

            Seq10PllSelect = 0xE4,
            Seq10IntegrationTime = 0xE5,
            Seq10ModulationFreq = 0xE6,

            Seq10DistOffset = 0xEA,
            Seq10AmplitudeMin = 0xEB,

            Seq11PllSelect = 0xEE,
            Seq11IntegrationTime = 0xEF,
            Seq11ModulationFreq = 0xF0,

            Seq11DistOffset = 0xF4,
            Seq11AmplitudeMin = 0xF5,


            WriteWigglingDataToFlash = 0x0101,

            ImgProcConfig = 0x01e0,

            FilterBilateralConfig2 = 0x01e6
        }

        // a list of all register names and their addresses from 'RegisterAddress'
        // generated automatically from the 'RegisterName' by trying to interpret them with 'RegisterAddress.TryParse(RegisterName)'
        private static SortedList<RegisterAddress, RegisterName> registerAddressToName;

        // all addresses that are defined in this enumeration must have a corresponding name in 'LorvedorTofRegister.RegisterName'
        // raising an exception, because this is a fault on compile time.
        static P100Register()
        {
            registerAddressToName = new SortedList<RegisterAddress, RegisterName>();

            // go through register names and try to interpret them with the 'RegisterAddress' enum
            foreach (RegisterName rn in Enum.GetValues(typeof(RegisterName)))
            {
                // A name that resolves to nothing yields -1, which the cast keeps as an
                // out-of-range enum value that the check below rejects. When two names resolve to
                // the same address, the one later in RegisterName's value order overwrites the
                // earlier, so that name is what getRegisterName reports.
                RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(rn);
                if ((int)ra >= 0)
                {
                    registerAddressToName[ra] = rn;
                }
            }

            // An exception here fails the type initializer, so the first use of P100Register
            // raises TypeInitializationException instead of later returning Invalid for a defined
            // address.
            foreach (RegisterAddress ra in Enum.GetValues(typeof(RegisterAddress)))
            {
                if (!registerAddressToName.ContainsKey(ra))
                {
                    throw new Exception("missing in LorvedorTofRegister: " + ra);
                }
            }
        }

        // copy constructor to create a clone
        protected P100Register(P100Register register) : base(register)
        {
            // copy address and value
            this.registerAddress_ = register.registerAddress_;
        }

        // constructor that initializes via a register address and value
        public P100Register(int registerAddress, UInt64 value)
        {
            // No validation here: a number outside the enum still reaches the default layout, a
            // single unsigned 32-bit field, and getRegisterName then returns Invalid; call
            // isSupported(int) first to reject such input.
            init((RegisterAddress)registerAddress);

            // set register raw value, reset relevant status flags
            this.rawValue = value;
        }

        // constructor that initializes via a register name and value
        public P100Register(RegisterName registerName, UInt64 value)
        {
            // convert register name to address
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);

            // register name not supported
            if (registerAddress == (RegisterAddress)(-1))
            {
                // -1 from the lookup, cast to the enum, is the only unsupported marker; no member
                // has that value.
                throw new NotSupportedException("Register " + registerName + " is not supported by 'PxxRegister'");
            }

            // initialize field '{masks, factors}'
            init(registerAddress);

            // set register raw value, reset relevant status flags
            this.rawValue = value;
        }

        // constructor that initializes via a register address and value
        public P100Register(int registerAddress, string value)
        {
            // Same unchecked cast as the (int, UInt64) constructor. init must come before parse,
            // because init zeroes the raw value and running it afterwards would discard the parsed
            // result.
            init((RegisterAddress)registerAddress);

            // set register value, reset relevant status flags
            parse(value);
        }

        // constructor that initializes via a register name and value
        public P100Register(RegisterName registerName, string value)
        {
            // convert register name to address
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);

            // register name not supported
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'PxxRegister'");
            }

            // initialize field '{masks, factors}'
            init(registerAddress);

            // set register value, reset relevant status flags
            parse(value);
        }

        // constructor that just initializes via a register name
        public P100Register(RegisterName registerName)
        {
            // convert register name to address
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);

            // register name not supported
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'PxxRegister'");
            }

            // initialize field '{masks, factors}'
            init(registerAddress);
        }

        // constructor that just initializes via a register address
        public P100Register(int registerAddress)
        {
            // The raw value stays at the 0 written by init.
            init((RegisterAddress)registerAddress);
        }

        // make a clone of self using the copy constructor
        public override LorvedorTofRegister Clone()
        {
            // Returns a new object of the same concrete type, so callers holding a
            // LorvedorTofRegister keep the P100 address and layout in the copy.
            return new P100Register(this);
        }

        // initialize all available register configurations
        private void init(RegisterAddress ra)
        {
            // The four arrays passed to init are parallel: entry i describes one field by its
            // description, mask, signedness and factor. Addresses without a case get one unsigned
            // 32-bit field with factor 1.
            switch (ra)
            {
                // Eight single-bit flags plus an "x" field spanning bits 3 to 7 (mask 0xf8); bits
                // above bit 12 belong to no field.
                case RegisterAddress.Status:
                    init(ra,
                        new string[] { "CalcFifoOverflow", "FrameDropped", "WatchdogCausedReset", "x", "FPNverified", "FPPNverified",
                            "StoredRegisterMapLoaded", "MainboardTempSensorFound", "LedboardTempSensorFound" },
                        new UInt64[] { 0x00000001, 0x00000002, 0x00000004, 0x000000f8, 0x00000100, 0x00000200,
                            0x00000400, 0x00000800, 0x00001000 },
                        new bool[]   { false, false, false, false, false, false,
                            false, false, false },
                        new double[] { 1, 1, 1, 1, 1, 1,
                            1, 1, 1 });
                    break;

                // Splits the word into the low 20 bits and the high 12 bits; for raw 0x12345678
                // the SerialNumber mask keeps 0x00045678 and the PonCode mask keeps 0x12300000.
                case RegisterAddress.SerialNumber:
                    init(ra,
                        new string[]   { "SerialNumber", "PonCode" },
                        new UInt64[]   { 0x000fffff, 0xfff00000 },
                        new bool[]     { false, false },
                        new double[]   { 1, 1 });
                    break;

                // Five single-bit fields covering bits 0 to 4; only bits 1 and 2 carry names other
                // than "x".
                case RegisterAddress.ModLedEnable:
                    init(ra,
                        new string[] { "x", "EnableDifferentialLedModSignal", "EnableSingleEndedLedModSignal", "x", "x" },
                        new UInt64[] { 0x00000001, 0x00000002, 0x00000004, 0x00000008, 0x00000010 },
                        new bool[] { false, false, false, false, false },
                        new double[] { 1, 1, 1, 1, 1 });
                    break;

                // Bit 0 is the named flag; the "x" mask covers bits 1 to 31.
                case RegisterAddress.StatusLedEnable:
                    init(ra,
                        new string[] { "StatusLedEnabled", "x" },
                        new UInt64[] { 0x00000001, 0xfffffffe },
                        new bool[] { false, false },
                        new double[] { 1, 1 });
                    break;

                // Four-bit-wide fields: WatchdogEnabled is bits 0 to 3, ResetToFactoryRegisters
                // bits 24 to 27 and ResetModule bits 28 to 31, while "x" fills bits 4 to 23.
                case RegisterAddress.AdvancedFunctions:
                    init(ra,
                        new string[] { "WatchdogEnabled", "x", "ResetToFactoryRegisters", "ResetModule" },
                        new UInt64[] { 0x0000000f, 0x00fffff0, 0x0f000000, 0xf0000000},
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;

                case RegisterAddress.DataInterfaceType:
                    init(ra,
                        new string[] { "IsmNotUsbDataInterface", "x"},
                        new UInt64[] { 0x00000001, 0xfffffffe },
                        new bool[] { false, false },
                        new double[] { 1, 1});
                    break;

                // Split as bits 0 to 5, 6 to 10 and 11 to 15; for raw 0x0841 the set bits fall at
                // bit 0, bit 6 and bit 11, so each of NonFunctional, Minor and Major holds only
                // the lowest bit of its own range.
                case RegisterAddress.FirmwareInfo:
                    init(ra,
                        new string[] { "NonFunctional", "Minor", "Major", "x" },
                        new UInt64[] { 0x0000003f, 0x000007c0, 0x0000f800, 0xffff0000 },
                        new bool[] { false, false, false, false },
                        new double[] { 1, 1, 1, 1 });
                    break;

                // Every distance offset, both the per-frequency ones and the per-sequence slots,
                // shares one signed full-width field with factor 1; the description gets the unit
                // suffix " [mm]".
                case RegisterAddress.DistOffset5000kHz:
                case RegisterAddress.DistOffset7500kHz:
                case RegisterAddress.DistOffset10000kHz:
                case RegisterAddress.DistOffset15000kHz:
                case RegisterAddress.DistOffset20000kHz:
                case RegisterAddress.DistOffset25000kHz:
                case RegisterAddress.DistOffset30000kHz:
                case RegisterAddress.Seq00DistOffset:
                case RegisterAddress.Seq01DistOffset:
                case RegisterAddress.Seq02DistOffset:
                case RegisterAddress.Seq03DistOffset:
                case RegisterAddress.Seq04DistOffset:
                case RegisterAddress.Seq05DistOffset:
                case RegisterAddress.Seq06DistOffset:
                case RegisterAddress.Seq07DistOffset:
                case RegisterAddress.Seq08DistOffset:
                case RegisterAddress.Seq09DistOffset:
                case RegisterAddress.Seq10DistOffset:
                case RegisterAddress.Seq11DistOffset:
                    init(ra,
                        new string[] { ra.ToString() + " [mm]"},
                        new UInt64[] { 0xffffffff },
                        new bool[]   { true },
                        new double[] { 1 });
                    break;

            
                // A three-bit "x" field at bits 0 to 2, Bilateral at bit 3 and "x" at bits 4 to
                // 31; for raw 0x0000000C the Bilateral mask keeps 0x8 and the low field keeps 0x4.
                case RegisterAddress.ImgProcConfig:
                    init(ra,
                        new string[] { "x", "Bilateral", "x" },
                        new UInt64[] { 0b00000111, 0b00001000, 0xfffffff0 },
                        new bool[]   { false, false, false },
                        new double[] { 1, 1, 1 });
                    break;


                // SquareSize occupies bits 0 to 5, so its raw range is 0 to 63; "x" covers bits 6
                // to 31.
                case RegisterAddress.FilterBilateralConfig2:
                    init(ra,
                        new string[] { "SquareSize", "x" },
                        new UInt64[] { 0b00111111, 0xffffffc0 },
                        new bool[]   { false, false },
                        new double[] { 1, 1 });
                    break;

                // Also reached by numbers cast from an int that are not enum members;
                // ra.ToString() then yields the decimal number, e.g. "4660" for 0x1234.
                default:
                    init(ra,
                        new string[] { ra.ToString() },
                        new UInt64[] { 0xffffffff },
                        new bool[] { false },
                        new double[] { 1 });
                    break;
            }
        }

        // initialize a specific register: check if masks, signed, factors and descriptions are valid
        private void init(RegisterAddress registerAddress,
            string[] description, UInt64[] masks, bool[] signed, double[] factors)
        {
            // check register configuration. keep in mind the sum of all factors is used in 'maskValueSigned(uint64,uint64,double)'
            if ((masks.Length != signed.Length) || (masks.Length != factors.Length) || (masks.Length != description.Length))
            {
                // A mismatch is a programming error in the switch above and is raised on every
                // construction of that register, naming the address.
                throw new Exception("Not a valid register configuration: " + registerAddress);
            }

            // set parameters
            this.registerAddress_ = registerAddress;
            // description_ holds the field names, index-aligned with masks_, signed_ and factors_.
            this.description_ = description;

            this.signed_ = signed;
            this.masks_ = masks;
            this.factors_ = factors;

            // reset the raw value
            this.rawValue_ = 0;
        }

        // ------------------------------ public functions  -------------------------------- //

        public static bool isSupported(RegisterName registerName)
        {
            // Accepts names matched either directly or through the translation switch, since both
            // paths return a value of at least 0.
            return registerNameToRegisterAddress(registerName) >= 0;
        }

        public static bool isSupported(int registerAddress)
        {
            // Checks the raw number against the enum members only, e.g. 0x10 is supported and 0x12
            // is not; the int constructors do not call this themselves.
            return Enum.IsDefined(typeof(RegisterAddress), registerAddress);
        }

        public override int getRegisterAddress()
        {
            return (int)registerAddress_;
        }

        public override string getRegisterAddressString()
        {
            // For address 0x7F this gives "0x007f: FramesPerSecond"; "x4" is a minimum width, so
            // addresses above 0xffff print more digits.
            return registerAddressToString((int)registerAddress_);
        }

        public static RegisterName getRegisterName(int registerAddress)
        {
            // Invalid comes back only for numbers outside the enum, because the static constructor
            // guarantees a name for every member.
            if (registerAddressToName.ContainsKey((RegisterAddress)registerAddress))
            {
                return registerAddressToName[(RegisterAddress)registerAddress];
            }
            else
            {
                return RegisterName.Invalid;
            }
        }

        public override RegisterName getRegisterName()
        {
            // Same lookup for this instance's own address; Invalid only when the instance was
            // built from an int that is not a member.
            if (registerAddressToName.ContainsKey(this.registerAddress_))
            {
                return registerAddressToName[this.registerAddress_];
            }
            else
            {
                return RegisterName.Invalid;
            }
        }

        public static string registerAddressToString(int registerAddress)
        {
            return "0x" + registerAddress.ToString("x4") + ": " + ((RegisterAddress)registerAddress).ToString();
        }

        public static List<string> getRegisterAddressStrings()
        {
            List<string> ras = new List<string>();
            // Listed in the enum's value order, starting with "0x0000: Status".
            foreach (RegisterAddress ra in Enum.GetValues(typeof(RegisterAddress)))
            {
                ras.Add("0x" + ((int)ra).ToString("x4") + ": " + ra.ToString());
            }
            return ras;
        }

        public static List<RegisterName> getRegisterNames()
        {
            // One entry per address, so a name whose address was already claimed by a later name
            // is not listed; the result is sorted by name text, not by address.
            List<RegisterName> rnl = new List<RegisterName>(registerAddressToName.Values);
            rnl.Sort(new Comparison<RegisterName>((a,b) =>
                a.ToString().CompareTo(b.ToString())));
            return rnl;
        }

        public static int registerNameToRegisterAddress(RegisterName name)
        {
            // try with the 'RegisterAddress' enum class
            RegisterAddress ra;
            // Case-insensitive match of the name text against this model's members. It is tried
            // first, so a member with the same name wins over any case in the switch below.
            if (Enum.TryParse(name.ToString(), true, out ra))
            {
                return (int)ra;
            }

            // translate camera specific 'RegisterName' into a 'RegisterAddress'
            switch (name)
            {
                // Fallback for shared names whose text differs from this model's member names;
                // e.g. MainBoardTemp resolves to TempMainboard (0x10) and ConfidenceThresLow to
                // Seq10AmplitudeMin (0xEB).
                case LorvedorTofRegister.RegisterName.Status:
                    return (int)P100Register.RegisterAddress.Status;
                case LorvedorTofRegister.RegisterName.MainBoardTemp:
                    return (int)P100Register.RegisterAddress.TempMainboard;
                case LorvedorTofRegister.RegisterName.LedBoardTemp:
                    return (int)P100Register.RegisterAddress.TempIllumination;

                // The three Lim names map onto the illumination gains 0x1B to 0x1D, and the three
                // Tim names below onto the mainboard gains 0x1E to 0x20.
                case LorvedorTofRegister.RegisterName.TempCompGradient1Lim:
                    return (int)P100Register.RegisterAddress.TempIlluminationGain1;
                case LorvedorTofRegister.RegisterName.TempCompGradient2Lim:
                    return (int)P100Register.RegisterAddress.TempIlluminationGain2;
                case LorvedorTofRegister.RegisterName.TempCompGradient3Lim:
                    return (int)P100Register.RegisterAddress.TempIlluminationGain3;

                case LorvedorTofRegister.RegisterName.TempCompGradient1Tim:
                    return (int)P100Register.RegisterAddress.TempMainboardGain1;
                case LorvedorTofRegister.RegisterName.TempCompGradient2Tim:
                    return (int)P100Register.RegisterAddress.TempMainboardGain2;
                case LorvedorTofRegister.RegisterName.TempCompGradient3Tim:
                    return (int)P100Register.RegisterAddress.TempMainboardGain3;

                case LorvedorTofRegister.RegisterName.MaxLedTemp:
                    return (int)P100Register.RegisterAddress.TempLimit;

                case LorvedorTofRegister.RegisterName.FirmwareInfo:
                    return (int)P100Register.RegisterAddress.FirmwareInfo;
                case LorvedorTofRegister.RegisterName.FrameRate:
                    return (int)P100Register.RegisterAddress.FramesPerSecond;
                case LorvedorTofRegister.RegisterName.SerialNumber:
                    return (int)P100Register.RegisterAddress.SerialNumber;

                // DistOffset0 to DistOffset6 map in order onto the seven per-frequency offsets at
                // 0x78 to 0x7E.
                case LorvedorTofRegister.RegisterName.DistOffset0:
                    return (int)P100Register.RegisterAddress.DistOffset5000kHz;
                case LorvedorTofRegister.RegisterName.DistOffset1:
                    return (int)P100Register.RegisterAddress.DistOffset7500kHz;
                case LorvedorTofRegister.RegisterName.DistOffset2:
                    return (int)P100Register.RegisterAddress.DistOffset10000kHz;
                case LorvedorTofRegister.RegisterName.DistOffset3:
                    return (int)P100Register.RegisterAddress.DistOffset15000kHz;
                case LorvedorTofRegister.RegisterName.DistOffset4:
                    return (int)P100Register.RegisterAddress.DistOffset20000kHz;
                case LorvedorTofRegister.RegisterName.DistOffset5:
                    return (int)P100Register.RegisterAddress.DistOffset25000kHz;
                case LorvedorTofRegister.RegisterName.DistOffset6:
                    return (int)P100Register.RegisterAddress.DistOffset30000kHz;
                
                case LorvedorTofRegister.RegisterName.ConfidenceThresLow:
                    return (int)P100Register.RegisterAddress.Seq10AmplitudeMin;

                case LorvedorTofRegister.RegisterName.ImgProcConfig:
                    return (int)P100Register.RegisterAddress.ImgProcConfig;

                case LorvedorTofRegister.RegisterName.FilterBilateralConfig2:
                    return (int)P100Register.RegisterAddress.FilterBilateralConfig2;
            }
            // -1 marks an unsupported name; callers test it with >= 0 or by comparing the cast
            // enum with (RegisterAddress)(-1).
            return -1;
        }
    }
}
