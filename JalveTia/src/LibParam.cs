using System;
using System.Collections.Generic;

namespace JalveTia
{
    /// <summary>
    /// Register of the library settings. The address is an index into a private enum, so a name
    /// resolves only if its text matches one of those enum members, ignoring case.
    /// </summary>
    public class LibParam : LorvedorTofRegister
    {
        private RegisterAddress registerAddress_;

        // a register in lorvedorTofApi that is not accessible via 0x2000 + register address
        private enum RegisterAddress
        {
            KeepAliveMsgInterval = 0x00,
            CrcControlEnabled = 0x01,
            StreamTotalFrameCount = 0x02,
            StreamRealTimePlayback = 0x03,
            StreamPos = 0x04,
            StreamPosIncrement = 0x05,
            TestPatternEnabled = 0x06
        }

        // a list of all register names and their addresses from 'RegisterAddress'
        // generated automatically from the 'RegisterName' by trying to interpret them with 'RegisterAddress.TryParse(RegisterName)'
        private static SortedList<RegisterAddress, RegisterName> registerAddressToName;

        // constructor
        static LibParam()
        {
            registerAddressToName = new SortedList<RegisterAddress, RegisterName>();

            // go through register names and try to interpret them with the 'RegisterAddress' enum
            foreach (RegisterName rn in Enum.GetValues(typeof(RegisterName)))
            {
                // A name with no matching member yields -1, and the sign test below drops it, so
                // only names that parse land in the table.
                RegisterAddress ra = (RegisterAddress)registerNameToRegisterAddress(rn);
                if ((int)ra >= 0)
                {
                    // An indexer assignment rather than Add, so two names that parse to the same
                    // address keep the last one instead of throwing.
                    registerAddressToName[ra] = rn;
                }
            }
        }

        // copy constructor to create a clone
        protected LibParam(LibParam register) : base(register)
        {
            // copy address and value
            this.registerAddress_ = register.registerAddress_;
        }

        // constructor that initializes via a register name and value
        public LibParam(LorvedorTofRegister.RegisterName registerName, double value)
        {
            // convert register name to address
            int registerAddress = registerNameToRegisterAddress(registerName);
            // A name that does not parse is still accepted if its text is a plain integer, which
            // can only happen for an enum value with no name; that number is then used as the
            // address.
            if ((registerAddress == -1) && (!Int32.TryParse(registerName.ToString(), out registerAddress)))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'LibParam'");
            }
            // The cast does not check the range, so an integer fallback reaches the default
            // configuration like any other address.
            init((RegisterAddress)registerAddress);

            // physical value
            this[0] = value;
        }

        // constructor that just initializes via a register name
        public LibParam(LorvedorTofRegister.RegisterName registerName)
        {
            // convert register name to address
            int registerAddress = registerNameToRegisterAddress(registerName);
            if ((registerAddress == -1) && (!Int32.TryParse(registerName.ToString(), out registerAddress)))
            {
                throw new NotSupportedException("Register " + registerName + " is not supported by 'LibParam'");
            }
            init((RegisterAddress)registerAddress);
        }

        // make a clone of self using the copy constructor
        public override LorvedorTofRegister Clone()
        {
            return new LibParam(this);
        }

        // initialize all available register configurations
        private void init(RegisterAddress ra)
        {
            // Every setting shares one configuration: a single signed field over the whole 64-bit
            // mask with factor 1/1000000. For example, a physical value of 2.5 stores as the raw
            // value 2500000.
            switch (ra)
            {
                default:
                    init(ra,
                        new string[] { ra.ToString() },
                        new UInt64[] { UInt64.MaxValue },
                        new bool[] { true },
                        new double[] { 1 / 1000000.0 });
                    break;
            }
        }

        // initialize a specific register: check if masks, signed, factors are valid
        private void init(RegisterAddress registerAddress, string[] description, UInt64[] masks, bool[] signed, double[] factors)
        {
            // check register configuration. keep in mind the sum of all factors is used in 'maskValueSigned(uint64,uint64,double)'
            if ((masks.Length != signed.Length) || (masks.Length != factors.Length))
            {
                // Concatenating an array prints its type name, not the field names.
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
        /// Only the enum match counts here, so a name that the constructors accept through the
        /// integer fallback still reports false.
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
