using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Tallelio.SSHC
{
	public enum SSHProtocol
	{
		SSH1,
		SSH2
	}

	public enum AuthenticationType
	{
		Password
	}

	public class SSHException : Exception
	{
		public SSHException(string msg) : base(msg)
		{
		}
	}

	/// <summary>
	/// The settings of one connection.
	/// </summary>
	public class SSHConnectionParameter
	{
		public string UserName;
		public string Password;
		public SSHProtocol Protocol = SSHProtocol.SSH2;
		public AuthenticationType AuthenticationType;
		public int WindowSize = 4096;
		public int TerminalWidth = 80;
		public int TerminalHeight = 25;
	}

	public interface ISSHConnectionEventReceiver
	{
		void OnConnectionClosed();
	}

	public interface ISSHChannelEventReceiver
	{
		void OnData(byte[] data, int offset, int length);
		void OnChannelClosed();
	}

	/// <summary>
	/// The shell channel of a connection.
	/// </summary>
	public abstract class SSHChannel
	{
		public abstract void Transmit(byte[] data);
		public abstract void ResizeTerminal(int width, int height, int pixelWidth, int pixelHeight);
	}

	/// <summary>
	/// A logged-in SSH connection over a connected socket. Received packets are read on a thread
	/// of their own and handed to the receivers.
	/// </summary>
	public abstract class SSHConnection
	{
		public SSHConnectionParameter _param;
		protected Socket _socket;
		protected NetworkStream _stream;
		protected ISSHConnectionEventReceiver _eventReceiver;
		protected bool _closed;

		/// <summary>
		/// Talks the protocol of param over the connected socket and returns once logged in, or
		/// throws SSHException with the reason.
		/// </summary>
		public static SSHConnection Connect(SSHConnectionParameter param, ISSHConnectionEventReceiver receiver, Socket s)
		{
			SSHConnection c;
			if(param.Protocol == SSHProtocol.SSH1)
				c = new Tallelio.SSHCV1.SSH1Connection();
			else
				c = new Tallelio.SSHCV2.SSH2Connection();
			c._param = param;
			c._eventReceiver = receiver;
			c._socket = s;
			c._stream = new NetworkStream(s);
			c.Open();
			return c;
		}

		protected abstract void Open();

		/// <summary>
		/// Reads the server's version line, skipping the lines before it, and sends ours.
		/// </summary>
		protected string ExchangeVersion(string version)
		{
			string line;
			do
			{
				StringBuilder sb = new StringBuilder();
				int b;
				while((b = _stream.ReadByte()) != '\n')
				{
					if(b < 0)
						throw new SSHException("Server closed the connection");
					if(b != '\r')
						sb.Append((char)b);
				}
				line = sb.ToString();
			} while(!line.StartsWith("SSH-"));
			byte[] v = Encoding.ASCII.GetBytes(version + "\r\n");
			_stream.Write(v, 0, v.Length);
			return line;
		}

		protected abstract byte[] ReadPacket();

		protected abstract void Dispatch(byte[] p);

		/// <summary>
		/// Reads packets until one of the types comes; those that come before it are dispatched.
		/// </summary>
		protected byte[] Wait(params byte[] types)
		{
			while(true)
			{
				byte[] p = ReadPacket();
				if(Array.IndexOf(types, p[0]) >= 0)
					return p;
				Dispatch(p);
			}
		}

		/// <summary>
		/// From the shell on, a thread of its own reads the packets until the connection ends.
		/// </summary>
		protected void StartReading()
		{
			Thread t = new Thread(new ThreadStart(Run));
			t.IsBackground = true;
			t.Start();
		}

		void Run()
		{
			try
			{
				Wait();
			}
			catch
			{
			}
			Close();
		}

		protected byte[] Read(int n)
		{
			byte[] b = new byte[n];
			for(int i=0, r; i<n; i+=r)
				if((r = _stream.Read(b, i, n-i)) <= 0)
					throw new SSHException("Server closed the connection");
			return b;
		}

		public abstract SSHChannel OpenShell(ISSHChannelEventReceiver receiver);

		public bool IsClosed
		{
			get
			{
				return _closed;
			}
		}

		public bool Available
		{
			get
			{
				return !_closed && _socket.Available > 0;
			}
		}

		public void Close()
		{
			if(_closed)
				return;
			_closed = true;
			try
			{
				_socket.Close();
			}
			catch
			{
			}
			_eventReceiver.OnConnectionClosed();
		}
	}

	/// <summary>
	/// Base of the protocol utilities.
	/// </summary>
	public class SSHUtil
	{
		internal static byte[] Unsigned(byte[] b)
		{
			int i = 0;
			while(i < b.Length - 1 && b[i] == 0)
				i++;
			byte[] r = new byte[b.Length - i];
			Array.Copy(b, i, r, 0, r.Length);
			return r;
		}

		internal static RSACryptoServiceProvider RSAKey(byte[] exponent, byte[] modulus)
		{
			RSAParameters p = new RSAParameters();
			p.Exponent = Unsigned(exponent);
			p.Modulus = Unsigned(modulus);
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(p);
			return rsa;
		}
	}
}
