/*
 * Maps product order numbers to display names, holds the register configuration loaded from a JSON
 * file, and supplies color mappings, RGB packing helpers and a checksummed OTP byte stream for ToF
 * devices. init locates registerConfiguration.json next to the running program and passes it to
 * loadRegisterConfiguration, which fills two static dictionaries: one maps a device type to group
 * names, the other maps a group name to registers. getRegisterNames and the name-based
 * getRegisterConfiguration take a copy of a device's group list, append the Local and LibParam
 * groups, and walk the groups in that order. The address-based lookup walks only the device's own
 * groups. All these lookups find nothing until a load has succeeded. getColorMapping picks the
 * preset or the default table, and each table is chosen by channel and then by device type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace JalveTia
{
	public static partial class LorvedorTofApiHelper
	{

		/// <summary>
		/// Names of the two groups that getRegisterNames and the name-based
		/// getRegisterConfiguration search after a device's own groups; the loaded file must use
		/// these exact keys under groups for their registers to be found.
		/// </summary>
		public const string Local = "Local";
		public const string LibParam = "LibParam";

		/// <summary>
		/// PON to product Name dictionary
		/// </summary>
		public static Dictionary<string, string> ponToProductName = new Dictionary<string, string>()
		{
			// argos
			{"150-2030", "Argos3D - P310"},
			{"150-2031", "Argos3D - P310"},
			{"150-2032", "Argos3D - P320"},
			{"150-2033", "Argos3D - P320"},
			{"150-2051", "Argos3D - P323"},
			{"150-2052", "Argos3D - P332"},
			{"150-2050", "Argos3D - P220"},

			// sentis M100
			{"150-3001", "Sentis3D - M100"},

			// sentis P509
			{"150-2063", "Sentis3D - P509"},
			{"150-3042", "Sentis3D - P509"},

			// sentis M5xx
			{"150-2020", "Sentis3D - M520"},
			{"150-3045", "Sentis3D - M530"},

			// tim up 19k s3 Ethernet
			{"170-2206", "TIM-UP-19k-S3 Eth"},
			{"150-2207", "TIM-UP-19k-S3 P Eth"},

			// P510
			{"150-2060", "Argos3D - P510 SKT"},
			 
			// grabber board
			{"909-2166", "Grabber Board"},

			// Evaluation Boards
			{"909-2169", "EVK75023"},
			{"909-2229", "EVK75027"},

			{"909-2173", "Argos3D - P320S"},

			// legacy
			{"150-2001", "Argos3D - P100"},
			{"160-0001", "Argos3D - P100"},


			// multi tof
			{"150-3050", "Multi-ToF-Platform"},
			
			// tim up s3
			{"150-2201", "TIM-UP-19k-S3 USB"},
			{"170-2201", "TIM-UP-19k-S3 USB"},

			// EPC610
			{"150-2220", "EPC610 ToF module"},
		};

		/// <summary>
		/// A full PON with a revision, such as "150-2030-02", is cut to its first eight characters,
		/// "150-2030", and looked up, giving "Argos3D - P310". A PON-shaped value not in the table,
		/// such as "150-9999", and any text that is not PON-shaped are returned unchanged, and null
		/// gives null. The patterns are not anchored, so they match anywhere inside the string.
		/// </summary>
		public static  string getProductName(string pon) {

			if (pon == null) {
				return null;
			}

			// extract name from PON
			if (System.Text.RegularExpressions.Regex.IsMatch (pon, @"\d{3}-\d{4}-\d")) {
				// remove revision
				pon = pon.Substring(0,8);
			}

			// PON like "150-2030"
			if (System.Text.RegularExpressions.Regex.IsMatch (pon, @"\d{3}-\d{4}")) {
				// in dictionary?
				if (ponToProductName.Keys.Contains (pon)) {
					return ponToProductName [pon];
				}
				else {
					return pon;
				}
			}
			else {
				return pon;
			}

		}

		/// <summary>
		/// Returns the message from loadRegisterConfiguration, which is an empty string on success,
		/// so callers test for empty text rather than a bool. A failed load leaves the
		/// configuration held before the call in place.
		/// </summary>
		public static string init() {

			// Configuration file is expected beside the entry assembly, or beside this library when
			// there is none (hosted from unmanaged code or a test runner).
			string driversDir = Directory.GetParent((System.Reflection.Assembly.GetEntryAssembly() ?? typeof(LorvedorTofApiHelper).Assembly).Location).ToString();
	
			string ret;

			loadRegisterConfiguration(driversDir + Path.DirectorySeparatorChar + "registerConfiguration.json", out ret);


			return ret;

		}

		/// <summary>
		/// Get all register names for device type
		/// </summary>
		/// <param name="deviceType"></param>
		/// <returns></returns>
		public static List<string> getRegisterNames (DeviceType deviceType) {

			// Each register adds its bare name and, when its address is zero or more, a second
			// entry such as "0x0012: Mode" for address 18, using four lowercase hex digits. Names
			// that repeat across groups are all kept, so the list can hold duplicates.
			List<string> ret = new List<string>();

			// Works on a copy so that appending Local and LibParam never grows the list stored for
			// this device type. An unknown device type still yields those two groups.
			List<string> groups = getRegisterConfiguratiosGroupsClone(deviceType);
			groups.Add(LorvedorTofApiHelper.Local);
			groups.Add(LorvedorTofApiHelper.LibParam);

			// iterate groups
		
			foreach (string group in groups) {

				List<LorvedorRegisterConfiguration> rcfUtilLst;

				// A group named for the device but absent from the file's groups section is
				// skipped without error.
				if (getRegisterConfigurations(group, out rcfUtilLst)) {

					foreach (var rl in rcfUtilLst) {
						ret.Add(rl.name);

						if (rl.address >= 0) {
							ret.Add("0x" + rl.address.ToString("x4") + ": " + rl.name);
						}
					}

				}
			}

			// Compares lowercase forms so that "Mode" and "mode" sort next to each other; the
			// order itself comes from the current culture's string comparison.
			ret.Sort((a, b) => a.ToLowerInvariant().CompareTo(b.ToLowerInvariant()));

			return ret;
		}

		// clone needed otherwise collection changed exception might occur
		private static List<string> getRegisterConfiguratiosGroupsClone(DeviceType deviceType) {

			// Returns an empty list when the device type has no entry, so callers can always
			// append to and iterate the result.
			List<string> ret = new List<string>();

			List<string> groups;

			if (registerConfigurationsGroupsByDeviceType_.TryGetValue(deviceType, out groups)) {
				ret = new List<string>(groups.ToArray());
			}

			return ret;
		}

		/// <summary>
		/// Thin wrapper over TryGetValue; registerConfigurations is null when it returns false.
		/// </summary>
		private static bool getRegisterConfigurations(string group, out List<LorvedorRegisterConfiguration> registerConfigurations) {

			bool ret = registerConfigurationsByGroup_.TryGetValue(group, out registerConfigurations);

			return ret;
		}

		/// <summary>
		/// Returns the key collection of the dictionary held now. A later load swaps in a new
		/// dictionary, so a collection kept from an earlier call still shows the old keys.
		/// </summary>
		public static IEnumerable<DeviceType> getRegisterConfigurationDeviceTypes() {

			return registerConfigurationsGroupsByDeviceType_.Keys;
		}

		/// <summary>
		/// Unlike the private copy helper, this returns the stored list itself, so a caller's
		/// changes alter the loaded configuration. An unknown device type throws
		/// KeyNotFoundException.
		/// </summary>
		public static List<string> getRegisterConfigurationGroups(DeviceType deviceType) {

			return registerConfigurationsGroupsByDeviceType_[deviceType];
		}

		public static IEnumerable<string> getRegisterConfigurationGroups() {

			return registerConfigurationsByGroup_.Keys;
		}

		/// <summary>
		/// Uses the indexer, so an unknown group throws KeyNotFoundException instead of returning
		/// null.
		/// </summary>
		public static List<LorvedorRegisterConfiguration> getRegisterConfigurations(string group) {

			return registerConfigurationsByGroup_[group];	
		}

		/// <summary>
		/// Both dictionaries start empty and are replaced as a whole by loadRegisterConfiguration,
		/// so every lookup finds nothing before a successful load.
		/// </summary>
		private static Dictionary<DeviceType, List<string>> registerConfigurationsGroupsByDeviceType_ = new Dictionary<DeviceType, List<string>>();
		private static Dictionary<string, List<LorvedorRegisterConfiguration>> registerConfigurationsByGroup_ = new Dictionary<string, List<LorvedorRegisterConfiguration>>();

		/// <summary>
		/// Loads the register configuration file: "deviceTypes" maps each device type to its
		/// register groups, "groups" maps each group (including Local and LibParam) to its
		/// registers. msg is empty on success and tells the error otherwise.
		/// </summary>
		public static bool loadRegisterConfiguration(string path, out string msg) {
			// The anonymous template fixes the expected JSON shape. Its two property names are the
			// top-level keys, and the dictionary types make Newtonsoft.Json read the deviceTypes
			// keys as DeviceType values.
			try {
				var file = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(File.ReadAllText(path), new {
					deviceTypes = new Dictionary<DeviceType, List<string>>(),
					groups = new Dictionary<string, List<LorvedorRegisterConfiguration>>() });
				// The dictionaries are assigned only after the whole file has been read and
				// parsed, so a read or parse error leaves the earlier configuration untouched.
				registerConfigurationsGroupsByDeviceType_ = file.deviceTypes;
				registerConfigurationsByGroup_ = file.groups;
				msg = "";
				return true;
			}
			catch (Exception e) {
				// Any exception, from a missing file to malformed JSON, becomes a message holding
				// the path and the exception text, and the method returns false.
				msg = "LorvedorTofApiHelper: register configuration " + path + " could not be loaded: " + e.Message;
				return false;
			}
		}


		/// <summary>
		/// A null or unrecognised type falls to the default table. "preset" with the name "Red
		/// green blue" gives the preset table, and any other preset name gives null. "fromFile" and
		/// "none" both return null here.
		/// </summary>
		public static LorvedorChannel.ColorValuePair[] getColorMapping(ChannelId channelId, DeviceType deviceType, string type = null, string name = null)
		{

			LorvedorChannel.ColorValuePair[] cvpa = null;

			switch (type)
			{
				case "preset":
					// not custom color mapping
					switch (name)
					{
						case "Red green blue":
							cvpa = getRedGreenBlueColorMapping(channelId, deviceType);
							return cvpa;
					}
					break;
				case "fromFile":
					return cvpa;
				case "none":
					cvpa = null;
					return cvpa;
				default:
					cvpa = getDefaultColorMapping(channelId, deviceType);
					return cvpa;
			}

			return cvpa;

		}

		/// <summary>
		/// Chooses a table by channel and then by device type. Each entry pairs a raw channel value
		/// with an RGB color; for Distance on the long Argos, Sentis and TimUp list, 0 maps to
		/// white, 65535 to black and 1 to gray. Unlisted device types get null, as do IntensityLin
		/// and any channel other than Distance, Z and Phase.
		/// </summary>
		private static LorvedorChannel.ColorValuePair[] getDefaultColorMapping(ChannelId channelId, DeviceType deviceType)
		{

			// distance coloring
			if (channelId == ChannelId.Distance)
			{

				switch (deviceType)
				{

					case DeviceType.Argos3dP33x:
					case DeviceType.Argos3dP310:
					case DeviceType.Argos3dP320:
					case DeviceType.Argos3dP321:
					case DeviceType.Sentis3dM100:
					case DeviceType.Sentis3dP509:
					case DeviceType.Sentis3dP510:
					case DeviceType.Sentis3dM530:
					case DeviceType.TimUp19kS3Eth:
					case DeviceType.TimUp19kS3PEth:
					case DeviceType.TimUpNanoS3Eth:
					case DeviceType.TimUpNanoS3PEth:
					case DeviceType.TimUp19kS3SEth:
					case DeviceType.TimUp19kS3SPEth:
					case DeviceType.TimUpNanoS3SEth:
					case DeviceType.TimUpNanoS3SPEth:
					case DeviceType.TimUpNanoS3TSEth:
					case DeviceType.TimUpNanoS3TSPEth:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 255, b = 255 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 1, r = 128, g = 128, b = 128 }
						};
					// EPC610TofModule keeps only the 0 and 65535 entries. TimUp19kS3Usb and
					// Argos3dP100 get a single entry that maps 0 to black.
					case DeviceType.EPC610TofModule:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 255, b = 255 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 0, b = 0 },
		};
					case DeviceType.TimUp19kS3Usb:
					case DeviceType.Argos3dP100:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 0, g = 0, b = 0 },
						};
					default:
						return null;
				}
			}
			else if (channelId == ChannelId.IntensityLin) {
				// use default
				return null;
			}
			else if (channelId == ChannelId.Z)
			{
				// Z tables hold signed values: 32767 and -1 both map to black, alongside 0 to
				// white and 1 to gray. EPC610TofModule is not listed here, so it gets null.
				switch (deviceType)
				{

					case DeviceType.Argos3dP33x:
					case DeviceType.Argos3dP310:
					case DeviceType.Argos3dP320:
					case DeviceType.Argos3dP321:
					case DeviceType.Sentis3dM100:
					case DeviceType.Sentis3dP509:
					case DeviceType.Sentis3dP510:
					case DeviceType.Sentis3dM530:
					case DeviceType.TimUp19kS3Eth:
					case DeviceType.TimUp19kS3PEth:
					case DeviceType.TimUpNanoS3Eth:
					case DeviceType.TimUpNanoS3PEth:
					case DeviceType.TimUp19kS3SEth:
					case DeviceType.TimUp19kS3SPEth:
					case DeviceType.TimUpNanoS3SEth:
					case DeviceType.TimUpNanoS3SPEth:
					case DeviceType.TimUpNanoS3TSEth:
					case DeviceType.TimUpNanoS3TSPEth:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 255, b = 255 },
															 new LorvedorChannel.ColorValuePair() { value = 32767, r = 0, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = -1, r = 0, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 1, r = 128, g = 128, b = 128 }
					};
					case DeviceType.TimUp19kS3Usb:
					case DeviceType.Argos3dP100:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 0, g = 0, b = 0 },
						};
					default:
						return null;
				}
			}
			// phase amplitude coloring
			else if (channelId == ChannelId.Phase)
			{
				// Phase uses the same two-entry table for every device type.
				return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 255, b = 255 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 0, b = 0 }
														 };
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Packs the bytes as 0xRRGGBB in an int and stores the result as a double. For example,
		/// r=0x12, g=0x34, b=0x56 gives 0x123456, which is 1193046. Shifts bind tighter than |, so
		/// no parentheses are needed.
		/// </summary>
		public static void toRgb24(byte r, byte g, byte b, out double rgb24)
		{
			rgb24 = r << 16 | g << 8 | b;
		}

		/// <summary>
		/// Reverses toRgb24. The double is truncated toward zero to an int and each byte is then
		/// masked out, so 1193046.9 yields 0x12, 0x34 and 0x56. Bits above the lowest 24 are
		/// ignored.
		/// </summary>
		public static void toRgb(double rgb24, out byte r, out byte g, out byte b)
		{
			// double to int
			int ri = (int)rgb24;

			r = (byte)((ri & 0xff0000) >> 16);
			g = (byte)((ri & 0xff00) >> 8);
			b = (byte)(ri & 0xff);
		}


		/// <summary>
		/// Get preset color mapping
		/// </summary>
		/// <param name="channelId"></param>
		/// <param name="deviceType"></param>
		/// <returns></returns>
		private static LorvedorChannel.ColorValuePair[] getRedGreenBlueColorMapping(ChannelId channelId, DeviceType deviceType)
		{


			// distance colors 
			if (channelId == ChannelId.Distance)
			{

				// Has the same layout as the default tables with the colors changed. For Distance,
				// the entries at 0, 65535 and 1 become red, green and blue, so switching between
				// the two mappings does not change which values are colored.
				switch (deviceType)
				{

					case DeviceType.Argos3dP33x:
					case DeviceType.Argos3dP310:
					case DeviceType.Argos3dP320:
					case DeviceType.Argos3dP321:
					case DeviceType.Sentis3dM100:
					case DeviceType.Sentis3dP509:
					case DeviceType.Sentis3dP510:
					case DeviceType.Sentis3dM530:
					case DeviceType.TimUp19kS3Eth:
					case DeviceType.TimUp19kS3PEth:
					case DeviceType.TimUpNanoS3Eth:
					case DeviceType.TimUpNanoS3PEth:
					case DeviceType.TimUp19kS3SEth:
					case DeviceType.TimUp19kS3SPEth:
					case DeviceType.TimUpNanoS3SEth:
					case DeviceType.TimUpNanoS3SPEth:
					case DeviceType.TimUpNanoS3TSEth:
					case DeviceType.TimUpNanoS3TSPEth:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 255, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 1, r = 0, g = 0, b = 255 }
														 };
					case DeviceType.EPC610TofModule:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 255, b = 0 },
														 };
					case DeviceType.TimUp19kS3Usb:
					case DeviceType.Argos3dP100:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
						};
					default:
						return null;
				}
			}
			// z coloring
			else if (channelId == ChannelId.Z)
			{
				switch (deviceType)
				{
					case DeviceType.Argos3dP33x:
					case DeviceType.Argos3dP310:
					case DeviceType.Argos3dP320:
					case DeviceType.Argos3dP321:
					case DeviceType.Sentis3dM100:
					case DeviceType.Sentis3dP509:
					case DeviceType.Sentis3dP510:
					case DeviceType.Sentis3dM530:
					case DeviceType.TimUp19kS3Eth:
					case DeviceType.TimUp19kS3PEth:
					case DeviceType.TimUpNanoS3Eth:
					case DeviceType.TimUpNanoS3PEth:
					case DeviceType.TimUp19kS3SEth:
					case DeviceType.TimUp19kS3SPEth:
					case DeviceType.TimUpNanoS3SEth:
					case DeviceType.TimUpNanoS3SPEth:
					case DeviceType.TimUpNanoS3TSEth:
					case DeviceType.TimUpNanoS3TSPEth:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 32767, r = 0, g = 255, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = -1, r = 0, g = 255, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 1, r = 0, g = 0, b = 255 }
														 };
					// EPC610TofModule breaks out of the switch and reaches the final null return,
					// which is the same result unlisted types get.
					case DeviceType.EPC610TofModule:
						break;
					case DeviceType.Argos3dP100:
					case DeviceType.TimUp19kS3Usb:
						return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
															 
						};
					default:
						return null;
				}
			}
			// phase amplitude colors
			else if (channelId == ChannelId.Phase)
			{
				return new LorvedorChannel.ColorValuePair[] { new LorvedorChannel.ColorValuePair() { value = 0, r = 255, g = 0, b = 0 },
															 new LorvedorChannel.ColorValuePair() { value = 65535, r = 0, g = 255, b = 0 }
														 };
			}

			return null;
		}
		/// <summary>
		/// Get RegisterConfiguration to access register by nameOrAddress
		/// </summary>
		/// <param name="deviceType"></param>
		/// <param name="nameOrAddress"></param>
		/// <returns></returns>
		public static LorvedorRegisterConfiguration getRegisterConfiguration (DeviceType deviceType, string nameOrAddress) {

			// Searches the device's groups in stored order, then Local and LibParam. It returns
			// the first register whose name equals the trimmed input ignoring case, so "  MODE "
			// finds a register named "Mode". Only names are compared, so text such as "0x0012"
			// matches only a register with that exact name.
			List<string> groups = getRegisterConfiguratiosGroupsClone(deviceType);
			groups.Add(LorvedorTofApiHelper.Local);
			groups.Add(LorvedorTofApiHelper.LibParam);

			// iterate groups
			try {
				foreach (string group in groups) {

					List<LorvedorRegisterConfiguration> rcfUtilLst;

					if (getRegisterConfigurations(group, out rcfUtilLst)) {

						foreach (LorvedorRegisterConfiguration rcf in rcfUtilLst) {

							if (rcf.name.ToLowerInvariant() == nameOrAddress.Trim().ToLowerInvariant()) {
								return rcf;
							}

						}

					}
				}
			}
			catch {
				// Any exception during the search, such as a null nameOrAddress or a register
				// without a name, ends it with null, which is the same result as not found.
				return null;
				// in case there is no register configuratins for this device
			}

			// not found
			return null;
		}

		/// <summary>
		/// Get RegisterConfiguration to access register by nameOrAddress
		/// </summary>
		/// <param name="deviceType"></param>
		/// <param name="registerAddress"></param>
		/// <returns></returns>
		public static LorvedorRegisterConfiguration getRegisterConfiguration (DeviceType deviceType, int registerAddress) {

			// Compares the integer address with each register and returns the first match. Only
			// the device's own groups are searched, not Local or LibParam.
			List<string> groups = getRegisterConfiguratiosGroupsClone(deviceType);

			// iterate groups
			try {
				foreach (string group in groups) {

					List<LorvedorRegisterConfiguration> rcfUtilLst;

					if (getRegisterConfigurations(group, out rcfUtilLst)) {

						foreach (LorvedorRegisterConfiguration rcf in rcfUtilLst) {

							if (rcf.address == registerAddress) {
								return rcf;
							}

						}

					}

				}
			}
			catch {
				return null;
				// in case there is no register configuratins for this device type
			}


			return null;
		}

		// CRC OTP Stream https://stackoverflow.com/questions/37950752/how-to-calculate-a-dynamic-crc16-in-c-sharp
		public static byte[] createOtpStream(ushort deviceType, ulong macAddr, uint sequentialNr, uint materialNumber = 0, ushort revision = 0)
		{
			// Builds a big-endian byte stream in this order: a 2-byte format marker, the info
			// type, a 2-byte device type, a 6-byte MAC and a 3-byte sequential number. Then come a
			// 2-byte year, month, day, hour, minute and UTC offset, the optional material number
			// and revision, and finally a 2-byte CRC. The stream is 23 bytes for info type 1, 27
			// for type 2 and 29 for type 3.
			ushort formatVersion4Bytes = 0xA583;

			// set timestamp
			DateTime now = DateTime.Now;
			// get current offset
			sbyte nowOffset = (sbyte)TimeZoneInfo.Local.GetUtcOffset(now.ToUniversalTime()).Hours;

			// define infotype
			byte infoType = 0x01;

			// The info type is 1 by default and 2 with a nonzero material number. It is 3 only
			// when both the material number and the revision are nonzero, so a revision without a
			// material number is not written.
			if (materialNumber != 0)
			{
				infoType = 0x02;
			}

			if ((materialNumber != 0) && (revision != 0))
			{
				infoType = 0x03;
			}

			List<byte> data = new System.Collections.Generic.List<byte>();

			data.Add((byte)(formatVersion4Bytes >> 8));
			data.Add((byte)formatVersion4Bytes);
			data.Add(infoType);
			data.Add((byte)(deviceType >> 8));
			data.Add((byte)deviceType);

			// mac address 6 bytes
			data.Add((byte)(macAddr >> 40));
			// Only the low 48 bits of macAddr are written; the byte casts discard the top 16 bits.
			data.Add((byte)(macAddr >> 32));
			data.Add((byte)(macAddr >> 24));
			data.Add((byte)(macAddr >> 16));
			data.Add((byte)(macAddr >> 8));
			data.Add((byte)macAddr);

			// sequential number 3 bytes
			data.Add((byte)(sequentialNr >> 16));
			// Only the low 24 bits of sequentialNr go into the stream, so 0x01ABCDEF is written as
			// AB CD EF.
			data.Add((byte)(sequentialNr >> 8));
			data.Add((byte)sequentialNr);

			// All timestamp fields come from the single local time read at the start, so they
			// describe the same instant.
			data.Add((byte)(now.Year >> 8));
			data.Add((byte)now.Year);
			data.Add((byte)now.Month);
			data.Add((byte)now.Day);
			data.Add((byte)now.Hour);
			data.Add((byte)now.Minute);
			// The offset is the whole-hour part of the local UTC offset stored as a signed byte.
			// For example, -5 is written as 0xFB, and the 30 minutes of a +5:30 zone are not
			// stored.
			data.Add((byte)nowOffset);

			if (infoType == 0x02 || infoType == 0x03)
			{
				data.Add((byte)(materialNumber >> 24));
				data.Add((byte)(materialNumber >> 16));
				data.Add((byte)(materialNumber >> 8));
				data.Add((byte)materialNumber);
			}

			if (infoType == 0x03)
			{
				data.Add((byte)(revision >> 8));
				data.Add((byte)revision);
			}

			// calculate crc16
			Communication.IO.Tools.CRCTool crcTool = new Communication.IO.Tools.CRCTool();

			// The checksum covers every byte added so far. Its two bytes are appended high byte
			// first only after it is computed, so the CRC is not part of its own input.
			crcTool.Init(Communication.IO.Tools.CRCTool.CRCCode.CRC16);

			ushort crc = crcTool.crctable16(data.ToArray(), 0, data.Count);

			data.Add((byte)(crc >> 8));
			data.Add((byte)crc);

			return data.ToArray();
		}

		/// <summary>
		/// Right-aligns each channel to width 3 and prints a brightness with one decimal. The
		/// channel sum is divided by 3 in integer arithmetic and again by 3 when printed: r=30,
		/// g=60, b=90 gives 180/3 = 60, shown as "brt 20.0".
		/// </summary>
		public static string toString(byte r, byte g, byte b) {

			double brt = (r + g + b) / 3;

			return "r" + r.ToString().PadLeft(3) + " g" + g.ToString().PadLeft(3) + " b" + b.ToString().PadLeft(3) + "  brt" + ((brt / 3).ToString("F1").PadLeft(5));

		}


		/// <summary>
		/// Static lists that sort device types into the Generic, Eth, Usb, Uart and stream sets.
		/// They are public and mutable, so any code can change these sets at run time.
		/// </summary>
		public static List<DeviceType> deviceTypesGeneric = new List<DeviceType>(new DeviceType[]
																				{
DeviceType.GenericEth,
																					DeviceType.GenericUsb,
DeviceType.GenericUart,
																				});

		public static List<DeviceType> deviceTypesEth = new List<DeviceType>(new DeviceType[] { 

			DeviceType.GenericEth,
			DeviceType.Argos3dP310,
DeviceType.Argos3dP320,
DeviceType.Argos3dP321,
DeviceType.Argos3dP33x,
DeviceType.Sentis3dM100,
DeviceType.Sentis3dP509,
DeviceType.Sentis3dP510,
DeviceType.Sentis3dM530,
DeviceType.TimUp19kS3Eth,
DeviceType.TimUp19kS3PEth,
DeviceType.TimUpNanoS3PEth,
DeviceType.TimUpNanoS3Eth,
DeviceType.TimUpNanoS3SPEth,
DeviceType.TimUpNanoS3SEth,
DeviceType.TimUpNanoS3TSPEth,
DeviceType.TimUpNanoS3TSEth,
DeviceType.TimUp19kS3SEth,
DeviceType.TimUp19kS3SPEth
		});


		public static List<DeviceType> deviceTypesUsb = new List<DeviceType>(new DeviceType[] {
																					DeviceType.GenericUsb,
DeviceType.Argos3dP100,
																					DeviceType.TimUp19kS3Usb,
	DeviceType.TimUpNanoS3TSEth
																				});

		public static List<DeviceType> deviceTypesUart = new List<DeviceType>(new DeviceType[] {
																					DeviceType.GenericUart,
																					DeviceType.EPC610TofModule,
																					DeviceType.Argos3dP10x,
                                                                        });

		public static List<DeviceType> deviceTypesStream = new List<DeviceType>(new DeviceType[] {
																					DeviceType.Bltstream
																				});

	}
}
