/*
 * Holds one device's identity, firmware version, raw mode and status values, uptime and network
 * addresses and ports as public fields, with two properties that build named register objects from
 * the device type.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace JalveTia {
	public class DeviceInfo {
		public DeviceType deviceType;
		public string pon;
		public uint sequentialNr;
		public uint firmwareVersionMajor;
		public uint firmwareVersionMinor;
		public uint firmwareVersionNonFunc;
		public uint mode0;
		public uint status;
		public TimeSpan uptime;
		public PhysicalAddress deviceMacAddr;
		public IPAddress deviceIpAddr;
		public IPAddress subnetMask;
		public IPAddress gatewayIpAddr;
		public ushort tcpControlPort;
		public ushort tcpDataPort;
		public IPAddress udpDataIpAddr;
		public ushort udpDataPort;
		public ushort udpControlPort;
		/// <summary>
		/// Expression-bodied, so every read calls the factory again with the current deviceType;
		/// set deviceType before reading regMode0 or regStatus.
		/// </summary>
		public LorvedorRegister regMode0 => JalveTia.newLorvedorRegister("Mode0", this.deviceType);
		public LorvedorRegister regStatus => JalveTia.newLorvedorRegister("Status", this.deviceType);
	}
}
