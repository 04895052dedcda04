using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Drawing;

namespace JalveTia
{
    /// <summary>
    /// Class with utility function
    /// </summary>
    public class Utils
    {
        public static string nl = Environment.NewLine;
        /// <summary>
        /// One shared generator, because Random instances created in quick succession are seeded
        /// from the clock and can repeat the same sequence.
        /// </summary>
        private static Random rnd_ = new Random();
        public static double rndNextDouble() { return rnd_.NextDouble(); }

        /// <summary>
        /// Convert a mac string to a 64 bit integer.
        /// </summary>
        /// <param name="macString"></param>
        /// <returns></returns>
        public static UInt64 parseMac(string macString)
        {
            // Needs at least six colon-separated hex tokens, and extra tokens are ignored. A null
            // string throws before the try is reached.
            string[] tokens;
            tokens = macString.Split(':');
            try
            {
                // Tokens go in reversed so the first token becomes the most significant byte on a
                // little-endian host. Example: "01:02:03:04:05:06" gives 0x010203040506, with the
                // top two bytes zero.
                return BitConverter.ToUInt64(new byte[8] {
                    Convert.ToByte(tokens[5], 16),
                    Convert.ToByte(tokens[4], 16),
                    Convert.ToByte(tokens[3], 16),
                    Convert.ToByte(tokens[2], 16),
                    Convert.ToByte(tokens[1], 16),
                    Convert.ToByte(tokens[0], 16),
                    0, 0
                }, 0);
            }
            catch (Exception)
            {
                // Any parse or index failure, including fewer than six tokens, ends up as this
                // plain Exception.
                throw new Exception("MAC address invalid: " + macString);
            }
        }

        public static string macToString(UInt64 macAddress)
        {
            // Reversing puts the most significant byte first. The byte[] overload then keeps the
            // last six bytes, dropping the two top ones, which makes this the inverse of parseMac.
            return macToString(BitConverter.GetBytes(macAddress).Reverse().ToArray());
        }
        /// <summary>
        /// Convert .NET mac address object to our string representation.
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        public static string macToString(PhysicalAddress macAddress)
        {
            if (macAddress == null)
            {
                return "N.a.";
            }
            return macToString(macAddress.GetAddressBytes());
        }

        /// <summary>
        /// Parses the last six bytes of a physical address and return a 64 bit
        /// integer representing this address.
        /// </summary>
        /// <param name="macAddress">The physical address to convert.</param>
        /// <returns>A reasonably unique uint64 representing the last six bytes
        /// of a physical address.</returns>
        public static UInt64 macToUint64(PhysicalAddress macAddress)
        {
            if (macAddress == null)
            {
                return 0;
            }
            // Goes through the string form, so only the last six bytes of a longer address count.
            var mac = parseMac(macToString(macAddress));
            return mac;
        }

        /// <summary>
        /// Convert array with 6 bytes to our string representation.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string macToString(byte[] bytes)
        {
            // Arrays shorter than six bytes are printed as given, and an empty array gives an
            // empty string.
            if (bytes.Length > 6)
            {   // use last 6 bytes for 64bit address
                bytes = bytes.Skip(bytes.Length - 6).ToArray();
            }
            string macString = "";
            foreach (byte entry in bytes)
            {
                if (macString != "")
                {
                    macString += ":";
                }
                // Upper-case two-digit hex, so {0x0A, 0x1B} becomes "0A:1B".
                macString += entry.ToString("X2");
            }
            return macString;
        }

        /// <summary>
        /// Play audio file
        /// </summary>
        /// <param name="res">i.e. Properties.Resources.speech</param>
        public static void play(Stream res)
        {
            SoundPlayer player = new SoundPlayer(res);
            // Play returns at once and plays on another thread.
            player.Play();
        }

        /// <summary>
        /// Play beep signal
        /// </summary>
        /// <param name="frequency">sinal frequency. i.e 2000</param>
        /// <param name="duration">duration in ms</param>
        public static void beep(int frequency, int duration)
        {
            // Console.Beep blocks for the whole duration, so it runs through the delegate's
            // BeginInvoke on the thread pool and the caller returns at once. Delegate BeginInvoke
            // exists on .NET Framework only.
            Action act = () => Console.Beep(frequency, duration);
            act.BeginInvoke(null, null);
        }

        /// <summary>
        /// Casts a List<List<float>> to List<PointF>
        /// </summary>
        /// <param name="listOfList">The list of lists</param>
        /// <returns>A list of points, where each list in listOfList should contain exactly 2 entries: x- and y-value</returns>
        public static List<PointF> toPointF(IEnumerable<IEnumerable<float>> listOfList)
        {
            var result = new List<PointF>();
            // Each element is copied into a List<float>, so any sequence type is accepted.
            // Every item needs exactly two entries.
            foreach (List<float> item in listOfList.Select(e => e.ToList()))
            {
                if (item.Count != 2)
                {
                    throw new ArgumentException("CaCo: convert: please provide a list of triples");
                }
                result.Add(new PointF(item[0], item[1]));
            }
            return result;
        }

        /// <summary>
        /// Get device type or lens type names.
        /// </summary>
        /// <typeparam name="T">The type to use.</typeparam>
        /// <param name="toLower">Set to true to get a lower case variant of the name.</param>
        /// <returns>The names of the enumeration values T.</returns>
        public static List<string> getNames<T>(bool toLower = false)
        {
            List<string> names = new List<string>();
            Type arg = typeof(T);
            // Only DeviceType is handled. Any other T returns null rather than an empty list.
            if (arg == typeof(DeviceType))
            {
                foreach (DeviceType itr in Enum.GetValues(arg))
                {
                    if (toLower)
                    {
                        names.Add(ExtensionMethods.getName(itr).ToLowerInvariant());
                    }
                    else
                    {
                        names.Add(ExtensionMethods.getName(itr));
                    }
                }
                return names;
            }
            return null;
        }

        /// <summary>
        /// Get a device type by its name.
        /// </summary>
        /// <param name="name">The name of the device type</param>
        /// <returns>The device type for the given named device type.</returns>
        public static DeviceType getDeviceType(string name)
        {
            foreach (DeviceType itr in Enum.GetValues(typeof(DeviceType)))
            {
                // The comparison is case-insensitive. A null name throws, and no match returns
                // DeviceType.Unknown.
                if (ExtensionMethods.getName(itr).ToLowerInvariant() == name.ToLowerInvariant())
                {
                    return itr;
                }
            }
            return DeviceType.Unknown;
        }

        /// <summary>
        /// Read a line from an already open file stream.
        /// </summary>
        /// <param name="fs">The file stream.</param>
        /// <returns>The line from the file stream.</returns>
        internal static string readLine(FileStream fs)
        {
            // Reads one byte at a time and takes each byte as the character with that code, so
            // multi-byte encodings are not decoded.
            byte[] buf = new byte[1];
            string result = "";
            bool skip = false;
            while (true)
            {
                if (fs.Read(buf, 0, 1) == 0)
                {
                    // At end of stream the partial line is returned, so an empty string means
                    // nothing was left.
                    return result;
                }
                // After the first \r or \n, every further \r and \n is skipped. This means \r\n,
                // \n and runs of blank lines all end a single line.
                if (!skip)
                {
                    if ((buf[0] == '\n') || (buf[0] == '\r'))
                    {
                        skip = true;
                    }
                    else
                    {
                        result += Convert.ToChar(buf[0]);
                    }
                }
                else
                {
                    if ((buf[0] != '\n') && (buf[0] != '\r'))
                    {
                        break;
                    }
                }
            }
            // Steps back over the first byte of the next line so the following call starts there.
            // The stream must be seekable.
            fs.Position -= 1;
            return result;
        }

        /// <summary>
        /// Write a string to an (already open) file stream.
        /// </summary>
        /// <param name="fs">The file stream to work with.</param>
        /// <param name="text">The text to write to the file stream.</param>
        internal static void write(FileStream fs, string text)
        {
            for (int i = 0; i < text.Length; ++i)
            {
                // Each char is cut to its low byte, so characters above U+00FF do not survive, and
                // no line break is added.
                fs.Write(new byte[] { (byte)text.ToCharArray()[i] }, 0, 1);
            }
        }
    }
}
