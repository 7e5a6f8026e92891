/*
 * Holds the fields of one ICMP echo reply: sender address, status, round-trip time, data and
 * options pointers, TTL, TOS and flags.
 */
using System;
using System.Security.Permissions;

namespace OpenNETCF.Net.NetworkInformation
{
	internal class IcmpEchoReply
	{
		internal uint address;
		internal uint status;
		internal uint roundTripTime;
		internal ushort dataSize;
		internal ushort reserved;
		internal IntPtr data = IntPtr.Zero;
		internal byte ttl;
		internal byte tos;
		internal byte flags;
		internal byte optionsSize;
		internal IntPtr optionsData = IntPtr.Zero;
	}
}
