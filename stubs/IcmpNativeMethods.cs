// Stand-in for the device's ICMP echo call (icmp.dll on Windows CE), which this machine lacks:
// the echo goes through the framework's System.Net.NetworkInformation.Ping.
using System.Net;

namespace OpenNETCF.Net.NetworkInformation
{
    internal class IcmpNativeMethods
    {
        /// <summary>
        /// Sends one echo to the IPv4 address and fills the reply's address, status and time.
        /// </summary>
        internal static void IcmpSendEcho(uint destinationAddress, int timeout, IcmpEchoReply reply)
        {
            System.Net.NetworkInformation.PingReply r =
                new System.Net.NetworkInformation.Ping().Send(new IPAddress(destinationAddress), timeout);
            reply.address = r.Address == null ? destinationAddress
                : System.BitConverter.ToUInt32(r.Address.GetAddressBytes(), 0);
            reply.status = (uint)r.Status;
            reply.roundTripTime = (uint)r.RoundtripTime;
        }
    }
}
