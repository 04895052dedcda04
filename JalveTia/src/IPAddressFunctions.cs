/*
 * Extension methods on IPAddress that compute subnet values by combining the address bytes with a
 * subnet mask byte by byte. The network address is the address ANDed with the mask, and the
 * broadcast address is the address ORed with the inverted mask. The first and last host adjust the
 * final byte of those two results, getNextHostAddress counts upward with carry and stops at the
 * broadcast address, and IsInSameSubnet compares network addresses. Every mask-based calculation
 * throws when the address and the mask have byte arrays of different lengths, as with an IPv4
 * address and an IPv6 mask.
 */
using System;
using System.Net;


namespace JalveTia
{
	/// <summary>
	/// IP Address utilities
	/// </summary>
	public static class IPAddressFunctions
	{
		public static IPAddress GetBroadcastAddress( this IPAddress address, IPAddress subnetMask )
		{
			byte[] ipAdressBytes    = address.GetAddressBytes();
			byte[] subnetMaskBytes  = subnetMask.GetAddressBytes();

			if ( ipAdressBytes.Length != subnetMaskBytes.Length ) {
				throw new ArgumentException( "Lengths of IP address and subnet mask do not match." );
			}

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for ( int i = 0; i < broadcastAddress.Length; i++ ) {
				broadcastAddress[i] = (byte)
					( ipAdressBytes[i] | ( subnetMaskBytes[i] ^ 255 ) );
			}
			return new IPAddress( broadcastAddress );
		}

		public static IPAddress GetNetworkAddress( this IPAddress address, IPAddress subnetMask )
		{
			byte[] ipAdressBytes    = address.GetAddressBytes();
			byte[] subnetMaskBytes  = subnetMask.GetAddressBytes();

			if ( ipAdressBytes.Length != subnetMaskBytes.Length ) {
				throw new ArgumentException( "Lengths of IP address and subnet mask do not match." );
			}

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for ( int i = 0; i < broadcastAddress.Length; i++ ) {
				broadcastAddress[i] = (byte)
					( ipAdressBytes[i] & ( subnetMaskBytes[i] ) );
			}
			return new IPAddress( broadcastAddress );
		}

		public static IPAddress getFirstHostAddress( this IPAddress address, IPAddress subnetMask )
		{
			byte[] ipAdressBytes    = address.GetAddressBytes();
			byte[] subnetMaskBytes  = subnetMask.GetAddressBytes();

			if ( ipAdressBytes.Length != subnetMaskBytes.Length ) {
				throw new ArgumentException( "Lengths of IP address and subnet mask do not match." );
			}

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for ( int i = 0; i < broadcastAddress.Length; i++ ) {
				broadcastAddress[i] = (byte)
					( ipAdressBytes[i] & subnetMaskBytes[i] );
			}
			broadcastAddress[broadcastAddress.Length - 1]++;

			return new IPAddress( broadcastAddress );
		}

		public static IPAddress getLastHostAddress( this IPAddress address, IPAddress subnetMask )
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if ( ipAdressBytes.Length != subnetMaskBytes.Length ) {
				throw new ArgumentException( "Lengths of IP address and subnet mask do not match." );
			}

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for ( int i = 0; i < broadcastAddress.Length; i++ ) {
				broadcastAddress[i] = (byte)
					( ipAdressBytes[i] | ( subnetMaskBytes[i] ^ 255 ) );
			}
			broadcastAddress[broadcastAddress.Length - 1]--;

			return new IPAddress( broadcastAddress );
		}

		public static IPAddress getNextHostAddress( this IPAddress address, IPAddress subnetMask )
		{
			byte[] ipAdressBytes = address.GetAddressBytes();

			byte[] nextAddress = null;
			for ( int i = ipAdressBytes.Length - 1; i >= 0; i-- ) {
				if ( ipAdressBytes[i] < 255 ) {
					ipAdressBytes[i]++;
					break;
				} else {
					ipAdressBytes[i] = 0;
				}
			}
			nextAddress = ipAdressBytes;

			IPAddress ipAdd = new IPAddress( nextAddress );
			return ipAdd.Equals( GetBroadcastAddress( address, subnetMask ) ) ? null : ipAdd;
		}

		/// <summary>
		/// The extended address is address2; the two addresses share a subnet when masking both
		/// with subnetMask yields equal network addresses.
		/// </summary>
		public static bool IsInSameSubnet( this IPAddress address2, IPAddress address, IPAddress subnetMask )
		{
			IPAddress network1 = address.GetNetworkAddress( subnetMask );
			IPAddress network2 = address2.GetNetworkAddress( subnetMask );

			return network1.Equals( network2 );
		}
	}
}
