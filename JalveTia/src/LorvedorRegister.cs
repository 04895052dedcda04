/*
 * Packs annotation data into tagged byte payloads and models registers whose raw 64-bit value is
 * split into bit fields. LorvedorRegisterConfiguration validates one register layout made of
 * descriptions, signedness, masks and scale factors. LorvedorRegister takes that layout and
 * converts between the raw value and scaled per-field numbers, by field description, as a single
 * value, or by parsing text and arrays. A register with an empty name allows only raw access,
 * while a negative address forbids raw access. LorvedorMetadata serializes crosshair,
 * chessboard-corner and rectangle annotations into a color-prefixed byte array and can copy it
 * into unmanaged memory for the native API.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Globalization;

namespace JalveTia
{
    /// <summary>
    /// Holds one metadata item: an id and a byte payload whose layout is set by the from... factory
    /// that built it and read back by the matching parse... method.
    /// </summary>
    public class LorvedorMetadata
    {
        public readonly MetadataId id;
        /// <summary>
        /// Raw payload. The constructor stores the caller's array itself, so later changes to that
        /// array show through here and through data.
        /// </summary>
        private byte[] data_;
        public IReadOnlyCollection<byte> data
        {
            // Wraps the array in a read-only view on each access, so callers cannot write into the
            // payload through this property.
            get { return Array.AsReadOnly(data_); }
        }

        public LorvedorMetadata(MetadataId id, byte[] data)
        {
            this.id = id;
            this.data_ = data;
        }

        /// <summary>
        /// Allocates an unmanaged MetadataC struct and a separate unmanaged buffer of dataLen
        /// bytes, then copies the payload in. Both blocks come from AllocHGlobal, so the garbage
        /// collector does not release them; whoever receives the pointer owns both the struct and
        /// its data buffer.
        /// </summary>
        internal unsafe LorvedorTofApi.MetadataC* toMetadataC()
        {
            LorvedorTofApi.MetadataC* metaDataC = (LorvedorTofApi.MetadataC*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(LorvedorTofApi.MetadataC));
            metaDataC->id = id;
            metaDataC->dataLen = (uint)data_.Length;
            metaDataC->data = (byte*)System.Runtime.InteropServices.Marshal.AllocHGlobal(data_.Length);
            System.Runtime.InteropServices.Marshal.Copy(data_, 0, (IntPtr)metaDataC->data, data_.Length);

            return metaDataC;
        }

        internal unsafe void freeMetaDataC(LorvedorTofApi.MetadataC* metaDataC)
        {
        }

        /// <summary>
        /// Layout is R, G, B, A as one byte each, then X and Y as 4-byte floats in the machine's
        /// byte order, giving 12 bytes. parseCrosshair reads exactly this layout.
        /// </summary>
        public static LorvedorMetadata fromCrossHair(PointF point, Color color)
        {
            List<byte> data = new List<byte>();
            data.Add(color.R);
            data.Add(color.G);
            data.Add(color.B);
            data.Add(color.A);
            data.AddRange(BitConverter.GetBytes(point.X));
            data.AddRange(BitConverter.GetBytes(point.Y));
            return new LorvedorMetadata(MetadataId.CrossHair, data.ToArray());
        }

        /// <summary>
        /// Reads back the fromCrossHair layout. The payload must hold at least 12 bytes, otherwise
        /// the indexing or BitConverter.ToSingle throws; bytes past the twelfth are ignored.
        /// </summary>
        public void parseCrosshair(out PointF point, out Color color)
        {
            int index = 0;
            byte r = data_[index++];
            byte g = data_[index++];
            byte b = data_[index++];
            byte a = data_[index++];
            // FromArgb takes alpha first, so the stored R, G, B, A order is rearranged here.
            color = Color.FromArgb(a, r, g, b);
            float x = BitConverter.ToSingle(data_, index);
            index += 4;
            float y = BitConverter.ToSingle(data_, index);
            index += 4;
            point = new PointF(x, y);
        }

        /// <summary>
        /// Uses the same 4-byte color header, followed by 8 bytes per point. For 3 points the
        /// payload is 4 + 3*8 = 28 bytes, and an empty list yields only the 4-byte header.
        /// </summary>
        public static LorvedorMetadata fromChessboardCorners(List<PointF> points, Color color)
        {
            List<byte> data = new List<byte>();
            data.Add(color.R);
            data.Add(color.G);
            data.Add(color.B);
            data.Add(color.A);
            for (int i = 0; i < points.Count; i++)
            {
                data.AddRange(BitConverter.GetBytes(points[i].X));
                data.AddRange(BitConverter.GetBytes(points[i].Y));
            }
            return new LorvedorMetadata(MetadataId.ChessboardCorners, data.ToArray());
        }

        public void parseChessboardCorners(out List<PointF> points, out Color color)
        {
            int index = 0;
            byte r = data_[index++];
            byte g = data_[index++];
            byte b = data_[index++];
            byte a = data_[index++];
            color = Color.FromArgb(a, r, g, b);
            points = new List<PointF>();
            // Reads only whole X/Y pairs. With a 31-byte payload, pairs start at 4, 12 and 20, and
            // the 3 trailing bytes are skipped.
            while (index + 8 <= data_.Length)
            {
                float x = BitConverter.ToSingle(data_, index);
                index += 4;
                float y = BitConverter.ToSingle(data_, index);
                index += 4;
                points.Add(new PointF(x, y));
            }
        }

        /// <summary>
        /// Writes exactly the first four points, giving 4 + 4*8 = 36 bytes. Extra points are
        /// dropped, and fewer than four makes the list indexer throw.
        /// </summary>
        public static LorvedorMetadata fromRectangle(List<PointF> points, Color color)
        {
            List<byte> data = new List<byte>();
            data.Add(color.R);
            data.Add(color.G);
            data.Add(color.B);
            data.Add(color.A);
            data.AddRange(BitConverter.GetBytes(points[0].X));
            data.AddRange(BitConverter.GetBytes(points[0].Y));
            data.AddRange(BitConverter.GetBytes(points[1].X));
            data.AddRange(BitConverter.GetBytes(points[1].Y));
            data.AddRange(BitConverter.GetBytes(points[2].X));
            data.AddRange(BitConverter.GetBytes(points[2].Y));
            data.AddRange(BitConverter.GetBytes(points[3].X));
            data.AddRange(BitConverter.GetBytes(points[3].Y));
            return new LorvedorMetadata(MetadataId.Rectangle, data.ToArray());
        }

        /// <summary>
        /// Always reads four points after the color, so the payload must be at least 36 bytes long.
        /// </summary>
        public void parseRectangle(out List<PointF> points, out Color color)
        {
            int index = 0;
            byte r = data_[index++];
            byte g = data_[index++];
            byte b = data_[index++];
            byte a = data_[index++];
            color = Color.FromArgb(a, r, g, b);
            points = new List<PointF>();
            for (int i = 0; i < 4; i++)
            {
                float x = BitConverter.ToSingle(data_, index);
                index += 4;
                float y = BitConverter.ToSingle(data_, index);
                index += 4;
                points.Add(new PointF(x, y));
            }
        }
    }
    /// <summary>
    /// Register value split into fields by bit masks. Field i is read as (rawValue &amp; masks[i])
    /// shifted down to bit 0, optionally treated as two's complement, and multiplied by factors[i].
    /// Fields are ordered by ascending mask, so index 0 holds the lowest bits. Text output and
    /// parsing list fields from the highest index down.
    /// </summary>
    public class LorvedorRegister
    {
        private int address_;
        private string name_;
        private string[] description_;
        private bool[] signed_;
        private ulong[] masks_;
        private double[] factors_;

        /// <summary>
        /// Holds the whole register content. Field values are derived from it on demand, and field
        /// writes patch only their masked bits.
        /// </summary>
        private ulong rawValue_;

        protected LorvedorRegister()
        {
        }

        /// <summary>
        /// Copies the layout arrays, so the new register does not share them with the source. It
        /// takes the source's raw value unless rawValue is given. A passed rawValue is stored
        /// without checking it against the masks.
        /// </summary>
        public LorvedorRegister(LorvedorRegister register, ulong? rawValue = null)
        {
            if (register == null)
            {
                throw new Exception("LorvedorRegister((LorvedorRegister)null) was called!");
            }
            address_ = register.address_;
            name_ = register.name_;
            // description_ and masks_ are sized by the field count, which is the masks length,
            // while signed_ and factors_ follow their own source lengths.
            description_ = new string[register.nofValuesInReg];
            Array.Copy(register.description_, this.description_, register.description_.Length);
            signed_ = new bool[register.signed_.Length];
            Array.Copy(register.signed_, this.signed_, register.signed_.Length);
            masks_ = new ulong[register.nofValuesInReg];
            Array.Copy(register.masks_, this.masks_, register.nofValuesInReg);
            factors_ = new double[register.factors_.Length];
            Array.Copy(register.factors_, this.factors_, register.factors_.Length);
            if(rawValue == null)
            {
                rawValue_ = register.rawValue_;
            }
            else
            {
                rawValue_ = (ulong)rawValue;
            }
        }

        /// <summary>
        /// Shares the configuration's arrays by reference rather than copying them, so changing
        /// those arrays later also changes how this register decodes values. The raw value starts
        /// at 0.
        /// </summary>
        public LorvedorRegister(LorvedorRegisterConfiguration configuration)
        {
            address_ = configuration.address;
            name_ = configuration.name;
            description_ = configuration.description;
            signed_ = configuration.signed;
            masks_ = configuration.masks;
            factors_ = configuration.factors;
            rawValue_ = 0;
        }

        /// <summary>
        /// Builds an unconfigured register: one unsigned 32-bit field with factor 1 and an empty
        /// name. The empty name makes the description methods return null and limits text parsing
        /// and the string indexer to raw access.
        /// </summary>
        public LorvedorRegister(int address, ulong rawValue = 0)
        {
            address_ = address;
            name_ = "";
            description_ = new string[] { "" };
            signed_ = new bool[1];
            masks_ = new ulong[] { 0xFFFFFFFF };
            factors_ = new double[] { 1.0 };
            rawValue_ = rawValue;
        }
        /// <summary>
        /// Takes the field count from masks_, which the copy constructor and the configuration
        /// check treat as the governing length.
        /// </summary>
        public int nofValuesInReg
        {
            get
            {
                return masks_.Length;
            }
        }
        /// <summary>
        /// An index beyond the field count returns an empty string instead of throwing.
        /// </summary>
        public String getDescription(uint index)
        {
            if (index < nofValuesInReg)
            {
                return description_[index];
            }
            return "";
        }
        /// <summary>
        /// Prepends each description, so the field with the highest index comes first and index 0
        /// ends up on the right. Two extra spaces are prepended each time the summed field widths
        /// reach a multiple of 4 bits. Example with two 4-bit fields A (index 0) and B: after A the
        /// text is "  A ", after B it is "  B   A ", which trims to "B   A".
        /// </summary>
        public String getDescription()
        {
            if (String.IsNullOrWhiteSpace(name_))
            {
                return null;
            }
            String output = "";
            int bitCount = 0;
            for (int i = 0; i < this.nofValuesInReg; i++)
            {
                output = description_[i] + " " + output;
                bitCount += getValueWidth(i);
                if (bitCount % 4 == 0)
                {
                    output = "  " + output;
                }
            }
            return output.Trim();
        }
        /// <summary>
        /// Uses the same ordering and spacing as getDescription, but each entry reads
        /// description=value, with the scaled value taken from getValue.
        /// </summary>
        public String getDescriptionWithValues()
        {
            if (String.IsNullOrWhiteSpace(name_))
            {
                return null;
            }
            String output = "";
            int bitCount = 0;
            for (int i = 0; i < this.nofValuesInReg; i++)
            {
                output = description_[i] + "=" + getValue(i) + " " + output;
                bitCount += getValueWidth(i);
                if (bitCount % 4 == 0)
                {
                    output = "  " + output;
                }
            }
            return output.Trim();
        }
        /// <summary>
        /// Extracts the field's bits, shifts them to bit 0 and scales them. For a signed field
        /// whose top bit is set, the result is -(fieldMax + 1 - bits) * factor. Example: 4-bit
        /// signed field, mask 0xF0, raw 0xE3 gives bits = 0xE = 14 and fieldMax = 15; since 14 &gt;
        /// 7, the result is -(16 - 14) = -2 times the factor.
        /// </summary>
        private double getValue(int index)
        {
            if (index < 0 || index > nofValuesInReg - 1)
            {
                throw new IndexOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + "): Index out of bounds: " + index + "(" + name_ + " has " + nofValuesInReg + " values)");
            }
            ulong value = rawValue_ & masks_[index];
            value >>= getShift(index);
            if (signed_[index])
            {
                ulong maxUnsigned = masks_[index] >> getShift(index);
                if (value > maxUnsigned >> 1)
                {
                    return (maxUnsigned + 1.0 - value) * -factors_[index];
                }
            }
            return value * factors_[index];
        }
        /// <summary>
        /// Inverse of getValue. It divides by the factor, rounds the magnitude to an integer, turns
        /// negatives into 64-bit two's complement, then shifts and masks so only this field's bits
        /// change. Example: -2 into mask 0xF0 gives 0xFF..FE, shifted to 0xFF..E0, masked to 0xE0.
        /// There is no range check here; bits beyond the field are cut off by the mask, so callers
        /// that need limits check getMaxValue and getMinValue first.
        /// </summary>
        private void setValue(int index, double value)
        {
            if (index < 0 || index > nofValuesInReg - 1)
            {
                throw new IndexOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + "): Index out of bounds: " + index + "(" + name_ + " has " + nofValuesInReg + " values)");
            }
            value /= factors_[index];
            // Convert.ToUInt64 rounds to the nearest integer, sending halves to the even
            // neighbour, rather than truncating.
            ulong conv = Convert.ToUInt64(Math.Abs(value));
            if (value < 0)
            {
                conv = UInt64.MaxValue - conv + 1;
            }
            conv <<= getShift(index);
            conv &= masks_[index];
            // Clears the field first so the OR below replaces its old bits instead of merging with
            // them.
            rawValue_ &= ~masks_[index];
            rawValue_ |= conv;
        }
        /// <summary>
        /// Matches case-insensitively, like the indexer.
        /// </summary>
        public bool hasValue(string desc)
        {
            return !(descToIndex(desc) == -1);
        }
        /// <summary>
        /// Shortcut for single-field registers. With more than one field, both get and set throw
        /// instead of guessing which field is meant.
        /// </summary>
        public double value
        {
            get
            {
                if (nofValuesInReg == 1)
                {
                    return getValue(0);
                }
                throw new Exception("Register " + name_ + " (0x" + address_.ToString("x4") + ") has " + nofValuesInReg + " values, please specify which by its description.");
            }
            set
            {
                if (nofValuesInReg == 1)
                {
                    setValue(0, value);
                }
                else
                {
                    throw new Exception("Register " + name_ + " (0x" + address_.ToString("x4") + ") has " + nofValuesInReg + " values, please specify which by its description.");
                }
            }
        }
        public ulong rawValue
        {
            get
            {
                return rawValue_;
            }
            // Accepts any value not numerically above the union of all masks. For masks 0x0F and
            // 0xF0 the limit is 0xFF, so 0x100 throws.
            set
            {
                if (value > getMaxValueRaw())
                {
                    throw new ArgumentOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + "): Value " + value + " too big for register " + name_ + "." + Environment.NewLine + "Max: 0x" + getMaxValueRaw().ToString("x"));
                }
                else
                {
                    rawValue_ = value;
                }
            }
        }
        /// <summary>
        /// Counts the bytes needed to hold the highest set bit of any mask. Example: masks 0x0F and
        /// 0xF0 give 0xFF, which is 8 bits and 1 byte; a union of 0x1FF gives 9 bits and rounds up
        /// to 2 bytes. All-zero masks give 0.
        /// </summary>
        public int nofBytes
        {
            get
            {
                ulong allMasks = 0;
                foreach (var mask in masks_)
                {
                    allMasks |= mask;
                }
                if (allMasks == 0)
                {
                    return 0;
                }
                int bits = 0;
                while (allMasks != 0)
                {
                    allMasks >>= 1;
                    bits++;
                }

                return (int)Math.Ceiling((double)bits / 8);
            }
        }
        /// <summary>
        /// Field access by description. The getter reports an unconfigured register or an unknown
        /// description by breaking into an attached debugger and returning NaN. The setter throws
        /// in those cases and also enforces the field's scaled min and max before writing.
        /// </summary>
        public double this[string desc]
        {
            get
            {
                if (String.IsNullOrWhiteSpace(name_))
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    return Double.NaN;
                }
                int index = descToIndex(desc);
                if (index < 0)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    return Double.NaN;
                }
                return getValue(index);
            }
            set
            {
                if (String.IsNullOrWhiteSpace(name_))
                {
                    throw new Exception("Register " + name_ + " (0x" + address_.ToString("x4") + "): Interpretation of register forbidden, registers without configuration must be accessed by their raw value");
                }
                int index = descToIndex(desc);
                if (index < 0)
                {
                    throw new IndexOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + ") doesn't have a value called " + desc);
                }
                if (value > getMaxValue(index))
                {
                    throw new ArgumentOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + "): Value " + value + " too big for " + desc + "." + Environment.NewLine + "Max: " + getMaxValue(index));
                }
                if (value < getMinValue(index))
                {
                    throw new ArgumentOutOfRangeException("Register " + name_ + " (0x" + address_.ToString("x4") + "): Value " + value + " too small for " + desc + "." + Environment.NewLine + "Min: " + getMinValue(index));
                }
                setValue(index, value);
            }
        }
        /// <summary>
        /// Non-throwing wrapper around the indexer setter. Unknown descriptions and out-of-range
        /// values map to InvalidParameter; any other exception, such as writing to an unconfigured
        /// register, maps to IllegalOperation.
        /// </summary>
        public Status set(String desc, double value)
        {
            try
            {
                this[desc] = value;
            }
            catch (IndexOutOfRangeException)
            {
                return Status.InvalidParameter;
            }
            catch (ArgumentOutOfRangeException)
            {
                return Status.InvalidParameter;
            }
            catch (Exception)
            {
                return Status.IllegalOperation;
            }
            return Status.Ok;
        }
        /// <summary>
        /// Case-insensitive linear search. If two fields share a description the lower index wins,
        /// and -1 means not found.
        /// </summary>
        private int descToIndex(String desc)
        {
            for (int i = 0; i < description_.Length; i++)
            {
                if (description_[i].ToLowerInvariant() == desc.ToLowerInvariant())
                {
                    return (int)i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Accepts either one hex token starting with 0x, which replaces the whole raw value after
        /// a range check, or exactly one number per field. Runs of spaces are collapsed first, so
        /// "1   2" splits into two tokens. Returns this so the call can be chained.
        /// </summary>
        public LorvedorRegister parse(String value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }
            value = value.Trim();
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }
            String[] chopped = value.Split(new char[] { ' ' });
            // Unconfigured registers accept only raw hex, and registers with a negative address
            // accept only field values.
            if (String.IsNullOrWhiteSpace(name_) && !chopped[0].StartsWith("0x"))
            {
                throw new Exception("Register address 0x" + address_.ToString("x4") + ": Interpretation of register forbidden, registers without configuration must be accessed by their raw value (0x...)");
            }
            if (address_ < 0 && chopped[0].StartsWith("0x"))
            {
                throw new Exception("Register " + name_ + ": Raw value access forbidden");
            }
            if (chopped.Length == 1 && chopped[0].StartsWith("0x"))
            {
                // Convert.ToUInt64 with base 16 accepts the 0x prefix, so the token can be
                // converted as it stands.
                ulong rawVal = Convert.ToUInt64(chopped[0], 16);
                if (rawVal > getMaxValueRaw())
                {
                    throw new ArgumentOutOfRangeException("Value " + value + " too big for register " + name_ + "." + Environment.NewLine + "Max: 0x" + getMaxValueRaw().ToString("x"));
                }
                else
                {
                    rawValue_ = rawVal;
                }
            }
            else if (chopped.Length == nofValuesInReg)
            {
                // Tokens are written from the highest field index down, matching the order
                // toString prints them. For a register with fields A (index 0) and B, "3 5" sets
                // B=3 and A=5. A single decimal token on a one-field register also lands here.
                // Numbers are parsed with the current culture and are not range-checked, so excess
                // bits are dropped by the field mask.
                for (int i = 0; i < chopped.Length; i++)
                {
                    setValue(nofValuesInReg - i - 1, Convert.ToDouble(chopped[i]));
                }
            }
            else
            {
                throw new ArgumentException("Register 0x" + address_.ToString("x4") + ": You provided " + chopped.Length + " values for Register " + name_ + "." + Environment.NewLine + "Please provide a hexadecimal raw value (0x...) or " + nofValuesInReg + " values.");
            }
            return this;
        }
        /// <summary>
        /// Array counterpart of the text parser, using the same highest-index-first order. Null
        /// clears the raw value to 0 instead of throwing, and a length mismatch throws.
        /// </summary>
        public void parse(double[] values)
        {
            if (String.IsNullOrWhiteSpace(name_))
            {
                throw new Exception("Register address 0x" + address_.ToString("x4") + ": Interpretation of register forbidden, registers without configuration must be accessed by their raw value (0x...)");
            }
            if (values == null)
            {
                rawValue_ = 0;
                return;
            }
            if (nofValuesInReg != values.Length)
            {
                throw new ArgumentException("You provided " + values.Length + " values for Register " + name_ + "." + Environment.NewLine + "Please provide " + nofValuesInReg + " values.");
            }
            for (int i = 0; i < values.Length; i++)
            {
                setValue(nofValuesInReg - i - 1, values[i]);
            }
        }
        public int address
        {
            get
            {
                return address_;
            }
        }
        [Obsolete("getRegisterAddress is deprecated, please use address instead.")]
        public int getRegisterAddress()
        {
            return address_;
        }
        public string name
        {
            get
            {
                return name_;
            }
        }
        [Obsolete("getName is deprecated, please use name instead.")]
        public String getName()
        {
            return name_;
        }
        /// <summary>
        /// A negative address marks a register known only by name, so the hex address is left out.
        /// An empty name gives the address alone.
        /// </summary>
        public String addressNameString
        {
            get
            {
                if (address_ >= 0)
                {
                    if (String.IsNullOrWhiteSpace(name_))
                    {
                        return "0x" + address_.ToString("x4");
                    }
                    return "0x" + address_.ToString("x4") + ": " + name_;
                }
                return name_;
            }
        }
        [Obsolete("getAddressNameString is deprecated, please use addressNameString instead.")]
        public String getAddressNameString()
        {
            if (address_ >= 0)
            {
                if (String.IsNullOrWhiteSpace(name_))
                {
                    return "0x" + address_.ToString("x4");
                }
                return "0x" + address_.ToString("x4") + ": " + name_;
            }
            return name_;
        }


        public override String ToString()
        {
            return this.toString("");
        }
        /// <summary>
        /// Chooses between raw hex and per-field output. Hex is forced for unconfigured registers
        /// and refused for negative addresses. A bare "x" is widened to two digits per byte, so a
        /// 2-byte register with raw 0xAB prints as 0x00ab. Otherwise each scaled field is formatted
        /// with the current culture, highest index first, with one extra space at every 4-bit
        /// boundary.
        /// </summary>
        public String toString(String format)
        {
            int bitCount = 0;
            if (address_ < 0)
            {
                // Registers with a negative address may not expose raw values, so a hex request
                // falls back to the default field formatting.
                if (format.StartsWith("x") || format.StartsWith("X"))
                {
                    format = "";
                }
            }
            if ((String.IsNullOrWhiteSpace(name_)) && !(format.StartsWith("x") || format.StartsWith("X")))
            {
                format = "x" + nofBytes * 2;
            }
            if (format.StartsWith("x") || format.StartsWith("X"))
            {
                if (format.Length == 1)
                {
                    format += nofBytes * 2;
                }
                return "0x" + rawValue_.ToString(format);
            }
            String output = "";
            for (int i = 0; i < this.nofValuesInReg; i++)
            {
                output = getValue(i).ToString(format, CultureInfo.CurrentCulture) + " " + output;
                bitCount += getValueWidth(i);
                if (bitCount % 4 == 0)
                {
                    output = " " + output;
                }
            }
            return output.Trim();
        }

        /// <summary>
        /// Counts the set bits in the field's mask, so gaps inside a mask do not add to the width.
        /// </summary>
        private int getValueWidth(int index)
        {
            if (index >= nofValuesInReg)
            {
                throw new IndexOutOfRangeException("Register 0x" + address_.ToString("x4") + ": Index out of bounds: " + index + "(" + name_ + " has " + nofValuesInReg + " values)");
            }
            ulong mask = masks_[index];
            int bits = 0;
            while (mask != 0)
            {
                if ((mask & 1) > 0)
                {
                    bits++;
                }
                mask >>= 1;
            }
            return bits;
        }
        /// <summary>
        /// ORs all field masks together. The result serves as the numeric upper bound for raw
        /// writes.
        /// </summary>
        public ulong getMaxValueRaw()
        {
            ulong maxValueRaw = 0;
            for (int i = 0; i < nofValuesInReg; i++)
            {
                maxValueRaw |= masks_[i];
            }
            return maxValueRaw;
        }
        /// <summary>
        /// Returns the largest scaled value the field can hold. Example: an 8-bit signed field with
        /// factor 0.5 has fieldMax 255 and returns 127 * 0.5 = 63.5; unsigned, it would return
        /// 127.5.
        /// </summary>
        private double getMaxValue(int index)
        {
            if (index >= nofValuesInReg)
            {
                throw new IndexOutOfRangeException("Register 0x" + address_.ToString("x4") + ": Index out of bounds: " + index + "(" + name_ + " has " + nofValuesInReg + " values)");
            }
            ulong maxUnsigned = masks_[index] >> getShift(index);
            if (signed_[index])
            {
                return (maxUnsigned >> 1) * factors_[index];
            }
            else
            {
                return maxUnsigned * factors_[index];
            }
        }
        /// <summary>
        /// Returns the smallest scaled value: 0 for unsigned fields, and -(fieldMax/2 + 1) * factor
        /// for signed ones, so the 8-bit, factor 0.5 example gives -64.
        /// </summary>
        private double getMinValue(int index)
        {
            if (index >= nofValuesInReg)
            {
                throw new IndexOutOfRangeException("Register 0x" + address_.ToString("x4") + ": Index out of bounds: " + index + "(" + name_ + " has " + nofValuesInReg + " values)");
            }
            if (signed_[index])
            {
                ulong maxUnsigned = masks_[index] >> getShift(index);
                return ((maxUnsigned >> 1) + 1) * -factors_[index];
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Counts the trailing zero bits of the mask, which is how far the field sits above bit 0;
        /// mask 0x0F00 gives 8. A zero mask returns 0, so the loop cannot spin forever.
        /// </summary>
        private int getShift(int index)
        {
            ulong mask = masks_[index];
            if (mask == 0)
            {
                return 0;
            }
            int shift = 0;
            while ((mask & 1) == 0)
            {
                mask >>= 1;
                shift++;
            }
            return shift;
        }
    }

    /// <summary>
    /// Validated description of one register layout, handed to the LorvedorRegister constructor.
    /// The four arrays are parallel: entry i of each belongs to field i.
    /// </summary>
    public class LorvedorRegisterConfiguration
    {
        public int address;
        public string name;
        public string[] description;
        public bool[] signed;
        public ulong[] masks;
        public double[] factors;
        /// <summary>
        /// Negative addresses show as an empty string.
        /// </summary>
        public string addressString
        {
            get
            {
                if (address >= 0)
                {
                    return "0x" + address.ToString("x4");
                }
                else
                {
                    return "";
                }
            }
        }
        public string descriptionString
        {
            get
            {
                return String.Join("  ", description);
            }
        }
        /// <summary>
        /// Gives one symbol per field, "+" for signed and "-" for unsigned, separated by two
        /// spaces.
        /// </summary>
        public string signedString
        {
            get
            {
                string str = "";
                foreach(bool s in signed)
                {
                    if(!String.IsNullOrEmpty(str))
                    {
                        str += "  ";
                    }
                    if(s)
                    {
                        str += "+";
                    }
                    else
                    {
                        str += "-";
                    }
                }
                return str;
            }
        }
        /// <summary>
        /// Starts with the word hex, then lists each mask in lowercase hex without a 0x prefix.
        /// </summary>
        public string masksString
        {
            get
            {
                string str = "hex";
                foreach(ulong m in masks)
                {
                    str += "  " + m.ToString("x");
                }
                return str;
            }
        }
        public string factorsString
        {
            get
            {
                return String.Join("  ", factors);
            }
        }

        /// <summary>
        /// Rejects a layout unless all of these hold: the four arrays have equal length; each mask
        /// shares no bit with the one before it and is numerically larger than it; the highest set
        /// bit across all masks lands on a byte boundary; and there is a name or a non-negative
        /// address. An attached debugger is broken into before most of these throws.
        /// </summary>
        public LorvedorRegisterConfiguration(int address, string name, string[] description, bool[] signed, ulong[] masks, double[] factors)
        {
            if(description.Length != signed.Length ||
                description.Length != masks.Length ||
                description.Length != factors.Length)
            {
                throw new Exception("Can't instantiate register 0x" + address.ToString("x4") + " " + name + ", because description, signed, masks or factors differ in length!");
            }

            // masks[0] is read unconditionally, so at least one field is required.
            ulong allMasks = masks[0];
            for (uint i = 1; i < masks.Length; i++)
            {
                if ((masks[i] & masks[i-1]) > 0)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    throw new Exception("Can't instantiate register 0x" + address.ToString("x4") + " " + name + ", because masks overlap!");
                }
                if (masks[i] <= masks[i - 1])
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    throw new Exception("Can't instantiate register 0x" + address.ToString("x4") + " " + name + ", because masks order wrong!");
                }
                allMasks |= masks[i];
            }
            uint bits = 0;
            // Counts up to the highest set bit, not the number of set bits. A union of 0xFFF gives
            // 12 and is rejected, while 0xFF00 gives 16 and passes.
            while (allMasks != 0)
            {
                allMasks >>= 1;
                bits++;
            }
            if (bits % 8 != 0)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                throw new Exception("Can't instantiate register 0x" + address.ToString("x4") + " " + name + ", because masks must add up to 16bit, 32bit or 64bit!");
            }
            if (String.IsNullOrWhiteSpace(name))
            {
                if (address < 0)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    throw new Exception("Can't instantiate a register without a name or an address!");
                }
            }
            // The arrays are stored as given, not copied, and registers built from this
            // configuration share them.
            this.address = address;
            this.name = name;
            this.description = description;
            this.signed = signed;
            this.masks = masks;
            this.factors = factors;
        }
    }
}
