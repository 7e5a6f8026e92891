using System;
using Tallelio.SSHC;

namespace zaTelnet
{
	/// <summary>
	/// Takes the events of an SSH session: channel data goes to VT100.Parsing, a closed
	/// connection or channel hides the terminal.
	/// </summary>
	public class Reader : ISSHConnectionEventReceiver, ISSHChannelEventReceiver
	{
		public SSHConnection _conn;
		public SSHChannel _pf;
		VT100 vt;

		public Reader(VT100 vt)
		{
			this.vt = vt;
		}

		public void OnData(byte[] data, int offset, int length)
		{
			byte[] b = new byte[length];
			Array.Copy(data, offset, b, 0, length);
			vt.Parsing(b);
		}

		public void OnChannelClosed()
		{
			OnConnectionClosed();
		}

		public void OnConnectionClosed()
		{
			try
			{
				vt.BeginInvoke(vt.hideDelegate);
			}
			catch
			{
			}
		}
	}
}
