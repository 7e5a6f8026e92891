using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace zaTelnet.Tests
{
	/// <summary>
	/// The test's telnet server on 127.0.0.1: it collects what the client sends.
	/// </summary>
	class Peer : IDisposable
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		Socket s;
		List<byte> got = new List<byte>();

		public Peer()
		{
			listener.Start();
			new Thread(() =>
			{
				s = listener.AcceptSocket();
				byte[] b = new byte[4096];
				int n;
				try { while ((n = s.Receive(b)) > 0) lock (got) got.AddRange(new ArraySegment<byte>(b, 0, n)); }
				catch (SocketException) { }
			}) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		public void Send(params byte[] b)
		{
			s.Send(b);
		}

		/// <summary>
		/// Waits until the client has sent the bytes, then forgets what came before them.
		/// </summary>
		public void Expect(params byte[] seq)
		{
			Ui.Pump(() =>
			{
				lock (got)
				{
					int i = Text(got.ToArray()).IndexOf(Text(seq), StringComparison.Ordinal);
					if (i >= 0) got.RemoveRange(0, i + seq.Length);
					return i >= 0;
				}
			});
		}

		static string Text(byte[] b)
		{
			return new string(Array.ConvertAll(b, x => (char)x));
		}

		public void Dispose()
		{
			if (s != null) s.Close();
			listener.Stop();
		}
	}
}
