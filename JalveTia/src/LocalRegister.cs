using System;
using System.Collections.Generic;


namespace JalveTia
{
    /// <summary>
    /// Register of the motion unit. Its addresses start at 0x40000000, so they cannot overlap the
    /// small device or library addresses.
    /// </summary>
    public class LocalRegister : LorvedorTofRegister
    {
        private RegisterAddress registerAddress_;

        // a register in lorvedorTofApi that is not accessible via 0x4000 + register address
        private enum RegisterAddress
        {
            LfuMaxVelocity = 0x40000000,
            LfuPosition = 0x40000001,
            LfuOffset = 0x40000002,
            LfuMaxPosition = 0x40000003,
            LfuMinPosition = 0x40000004,
            LfuRampAcceleration = 0x40000005,
            LfuRampDeceleration = 0x40000006,
            LfuStatus = 0x40000007,
            PtuInit = 0x40000008,
            PtuMove = 0x40000009,
            DummyRegister = 0x4000000A
        }

        // a list of all register names and their addresses from 'RegisterAddress'
        // generated automatically from the 'RegisterName' by trying to interpret them with 'RegisterAddress.TryParse(RegisterName)'
        private static SortedList<RegisterAddress, RegisterName> registerAddressToName;

        // constructor
        static LocalRegister()
        {
            registerAddressToName = new SortedList<RegisterAddress, RegisterName>();

            // go through register names and try to interpret them with the 'RegisterAddress' enum
            foreach (RegisterName rn in Enum.GetValues(typeof(RegisterName)))
            {
                // With the high bit clear, every valid address stays positive after the cast to
                // int, so the sign test only drops the -1 from a failed parse.
                RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(rn);
                if ((int)ra >= 0)
                {
                    // An indexer assignment rather than Add, so duplicate matches overwrite each
                    // other instead of throwing.
                    registerAddressToName[ra] = rn;
                }
            }
        }

        // copy constructor to create a clone
        protected LocalRegister(LocalRegister register) : base(register)
        {
            // copy address and value
            this.registerAddress_ = register.registerAddress_;
        }

        // constructor that initializes via a register name and value
        public LocalRegister(LorvedorTofRegister.RegisterName registerName, ulong value)
        {
            // convert register name to address
            RegisterAddress registerAddress = (RegisterAddress)registerNameToRegisterAddress(registerName);

            // register name not supported
            if (registerAddress == (RegisterAddress)(-1))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'LocalRegister'");
            }

            // initialize field '{masks, factors}'
            init(registerAddress);

            // set register raw value, reset relevant status flags
            this.rawValue = value;
        }

        public LocalRegister(LorvedorTofRegister.RegisterName registerName, string value)
        {
            // convert register name to address
            int registerAddress = registerNameToRegisterAddress(registerName);
            // Unlike the ulong constructor, this one also accepts a name whose text is a plain
            // integer and uses that number as the address.
            if ((registerAddress == -1) && (!Int32.TryParse(registerName.ToString(), out registerAddress)))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'LfuRegister'");
            }
            init((RegisterAddress)registerAddress);

            // set register value. reset relevant status flags
            parse(value);
        }

        // constructor that just initializes via a register name
        public LocalRegister(LorvedorTofRegister.RegisterName registerName)
        {
            // convert register name to address
            int registerAddress = registerNameToRegisterAddress(registerName);
            if ((registerAddress == -1) && (!Int32.TryParse(registerName.ToString(), out registerAddress)))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'LfuRegister'");
            }
            init((RegisterAddress)registerAddress);
        }

        // make a clone of self using the copy constructor
        public override LorvedorTofRegister Clone()
        {
            return new LocalRegister(this);
        }

        // initialize all available register configurations
        private void init(RegisterAddress ra)
        {
            switch (ra)
            {
                // Positions are signed 32-bit values in tenths. For example, a raw value of
                // 0xFFFFFFF6 reads as -10, which is -1.0.
                case RegisterAddress.LfuPosition:
                case RegisterAddress.LfuMaxPosition:
                case RegisterAddress.LfuMinPosition:
                    init(ra,
                        new string[] { ra.ToString() },
                        new UInt64[] { 0xffffffff },
                        new bool[] { true },
                        new double[] { 1.0 / 10 });
                    break;

                // Velocity and ramp values are unsigned tenths. For example, a raw value of 250
                // reads as 25.0.
                case RegisterAddress.LfuMaxVelocity:
                case RegisterAddress.LfuRampAcceleration:
                case RegisterAddress.LfuRampDeceleration:
                    init(ra,
                        new string[] { ra.ToString() },
                        new UInt64[] { 0xffffffff },
                        new bool[] { false },
                        new double[] { 1.0 / 10 });
                    break;

                // Bits 0 to 23 hold a signed offset in tenths. Bits 24, 25 and 26 are single
                // flags, and bits 27 to 31 are grouped under "x".
                case RegisterAddress.LfuOffset:
                    init(ra,
                        new string[] { "Offset", "Initialized", "Invert", "Calibrate", "x" },
                        new UInt64[] { 0x00ffffff, 0x01000000, 0x02000000, 0x04000000, 0xf8000000 },
                        new bool[] { true, false, false, false , false },
                        new double[] { 1.0 / 10, 1, 1, 1, 1 });
                    break;

                // Four signed 4-bit fields, one per nibble, in the order they are listed.
                case RegisterAddress.PtuMove:
                    init(ra,
                        new string[] { "RightNotLeft0", "UpNotDown0", "RightNotLeft1", "UpNotDown1" },
                        new UInt64[] { 0x0000000f, 0x000000f0, 0x00000f00, 0x0000f000 },
                        new bool[] { true, true, true, true },
                        new double[] { 1, 1, 1, 1 });
                    break;

                // The default covers LfuStatus, PtuInit and DummyRegister: one unsigned 32-bit
                // field with factor 1.
                default:
                    init(ra,
                        new string[] { ra.ToString() },
                        new UInt64[] { 0xffffffff },
                        new bool[] { false },
                        new double[] { 1 });
                    break;
            }
        }

        // initialize a specific register: check if masks, signed, factors are valid
        private void init(RegisterAddress registerAddress, string[] description, UInt64[] masks, bool[] signed, double[] factors)
        {
            // check register configuration. keep in mind the sum of all factors is used in 'maskValueSigned(uint64,uint64,double)'
            if ((masks.Length != signed.Length) || (masks.Length != factors.Length))
            {
                throw new Exception("Not a valid register configuration: " + description);
            }

            // set parameters
            this.registerAddress_ = registerAddress;
            this.description_ = description;
            this.signed_ = signed;
            this.masks_ = masks;
            this.factors_ = factors;

            // reset the raw value
            this.rawValue_ = 0;
        }

        /// <summary>
        /// A name accepted only through the integer fallback of the string constructors reports
        /// false here.
        /// </summary>
        public static bool isSupported(LorvedorTofRegister.RegisterName registerName)
        {
            return registerNameToRegisterAddress(registerName) >= 0;
        }

        public override int getRegisterAddress()
        {
            return (int)registerAddress_;
        }

        public override string getRegisterAddressString()
        {
            return registerAddress_.ToString();
        }

        /// <summary>
        /// Addresses reached through the integer fallback are not in the table and report Invalid.
        /// </summary>
        public override RegisterName getRegisterName()
        {
            if (registerAddressToName.ContainsKey(this.registerAddress_))
            {
                return registerAddressToName[this.registerAddress_];
            }
            else
            {
                return RegisterName.Invalid;
            }
        }

        public static List<RegisterName> getRegisterNames()
        {
            List<RegisterName> rnl = new List<RegisterName>();
            foreach (RegisterName rn in Enum.GetValues(typeof(RegisterName)))
            {
                if (registerNameToRegisterAddress(rn) >= 0)
                {
                    rnl.Add(rn);
                }
            }
            return rnl;
        }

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
