/*
 * Turns a host name or address literal into an IPv4 address, sends one ICMP echo to it through
 * IcmpNativeMethods, and copies the native reply's status, responding address and round-trip time
 * into a PingReply. Name lookup comes first and throws before anything is sent.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace OpenNETCF.Net.NetworkInformation
{
    /// <summary>
    /// ICMP status codes of an echo reply.
    /// </summary>
    public enum IPStatus
    {
        Success = 0,
        BufferTooSmall = 11001,
        DestinationNetworkUnreachable = 11002,
        DestinationHostUnreachable = 11003,
        DestinationProtocolUnreachable = 11004,
        DestinationPortUnreachable = 11005,
        NoResources = 11006,
        BadOption = 11007,
        HardwareError = 11008,
        PacketTooBig = 11009,
        TimedOut = 11010,
        BadRoute = 11012,
        TtlExpired = 11013,
        TtlReassemblyTimeExceeded = 11014,
        ParameterProblem = 11015,
        SourceQuench = 11016,
        BadDestination = 11018,
        DestinationUnreachable = 11040,
        TimeExceeded = 11041,
        BadHeader = 11042,
        UnrecognizedNextHeader = 11043,
        IcmpError = 11044,
        DestinationScopeMismatch = 11045,
        Unknown = -1
    }

    public class PingReply
    {
        public IPStatus Status;
        public IPAddress Address;
        public long RoundTripTime;
    }

    /// <summary>
    /// Sends one ICMP echo and waits for its reply.
    /// </summary>
    public class Ping
    {
        /// <summary>
        /// A host that can't be resolved throws.
        /// </summary>
        public PingReply Send(string host, int timeout)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip))
            {
                ip = null;
                foreach (IPAddress a in Dns.GetHostEntry(host).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                // Reached when the lookup succeeds but yields no IPv4 address.
                if (ip == null) throw new SocketException((int)SocketError.HostNotFound);
            }
            IcmpEchoReply reply = new IcmpEchoReply();
            IcmpNativeMethods.IcmpSendEcho(BitConverter.ToUInt32(ip.GetAddressBytes(), 0), timeout, reply);
            PingReply r = new PingReply();
            // The cast keeps any numeric status, even one that IPStatus does not name.
            r.Status = (IPStatus)reply.status;
            r.Address = new IPAddress(reply.address);
            r.RoundTripTime = reply.roundTripTime;
            return r;
        }
    }
}
