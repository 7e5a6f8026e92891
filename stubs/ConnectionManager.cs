// Stand-in for the device's connection manager, which can't dial here: Connect returns when a
// network interface other than loopback is up, and throws otherwise.
using System;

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
            if (zaTelnet.CheckNetwork.Check() == 2) return;
            throw new InvalidOperationException("No network to connect");
        }
    }
}
