// Stand-in for the device's connection manager, which can't dial here: Connect returns when a
// network interface other than loopback is up, and throws otherwise.
using System;
using System.Net.NetworkInformation;

namespace OpenNETCF.Net
{
    public enum ConnectionMode
    {
        Synchronous,
        Asynchronous
    }

    public class ConnectionManager
    {
        public void Connect(bool exclusive, ConnectionMode mode)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && ni.OperationalStatus == OperationalStatus.Up) return;
            throw new InvalidOperationException("No network to connect");
        }
    }
}
