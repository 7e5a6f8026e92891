using System;
using System.Net.Sockets;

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

	/// <summary>
	/// What the connection knows of the server.
	/// </summary>
	public class SSHConnectionInfo
	{
		public string ServerVersionString;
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
		protected ISSHConnectionEventReceiver _eventReceiver;
		protected SSHConnectionInfo _info = new SSHConnectionInfo();
		protected bool _closed;

		public static SSHConnection Connect(SSHConnectionParameter param, ISSHConnectionEventReceiver receiver, Socket s)
		{
			throw new SSHException("SSH is not supported yet");
		}

		public abstract SSHChannel OpenShell(ISSHChannelEventReceiver receiver);

		public SSHConnectionInfo ConnectionInfo
		{
			get
			{
				return _info;
			}
		}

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
	}
}
