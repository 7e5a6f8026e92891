/*
 * Runs end-to-end SSH logins against a server process on a free loopback port: either sshd,
 * launched with a generated config and host key, or the SSH1Server.exe stub under mono. Logins go
 * through the main form's connect handler and then the VT100 window's reader and connection.
 * Refusals skip the form and call SSHConnection.Connect directly on a raw socket. Start or
 * StartSsh1 must run first, since both set port and sshd, and Dispose disconnects and kills the
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Tallelio.SSHC;
using Xunit;
using zaTelnet;

namespace zaTelnet.Tests
{
	/// <summary>
	/// Logs in to Debian's sshd, started on 127.0.0.1 with its own config and host key, as a test
	/// user that it creates when missing; and to the SSH1 server of stubs/.
	/// </summary>
	public class SshTests : IDisposable
	{
		const string User = "zatelnet", Password = "zaTelnet-pw1";
		/// <summary>
		/// A fresh random folder for each test instance holds the host key, config and pid file.
		/// </summary>
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Process sshd;
		MainForm f = new MainForm();
		int port;

		static void Run(string cmd, string args)
		{
			Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false }).WaitForExit();
		}

		static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is read back and released for the
			// server to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Start(string keyType, string algorithm, string kex = "diffie-hellman-group14-sha256")
		{
			// id fails only when the user is missing, and only then does the subshell add it with
			// a home directory and set its password.
			Run("sh", "-c \"id " + User + " || (useradd -m -s /bin/sh " + User + " && echo " + User + ":" + Password + " | chpasswd)\"");
			Directory.CreateDirectory(dir);
			// The privilege separation directory that sshd expects is created here.
			Directory.CreateDirectory("/run/sshd");
			// -N "" gives the host key an empty passphrase, so sshd loads it without a prompt.
			Run("ssh-keygen", "-q -t " + keyType + " -N \"\" -f " + dir + "/key");
			port = FreePort();
			// The config allows exactly one host key algorithm, one key exchange, aes128-ctr and
			// hmac-sha1, with password login and no PAM, so each theory case forces the client
			// onto its chosen algorithms.
			File.WriteAllText(dir + "/config", "Port " + port + "\nListenAddress 127.0.0.1\nHostKey " + dir + "/key\nPidFile " + dir + "/pid\n" +
				"HostKeyAlgorithms " + algorithm + "\nKexAlgorithms " + kex + "\nCiphers aes128-ctr\nMACs hmac-sha1\nPasswordAuthentication yes\nUsePAM no\n");
			sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + dir + "/config") { UseShellExecute = false });
			// Polls with TCP connects until sshd listens, within Ui.Pump's default 10 seconds.
			Ui.Pump(() =>
			{
				try { new TcpClient("127.0.0.1", port).Close(); return true; }
				catch (SocketException) { return false; }
			});
		}

		void StartSsh1()
		{
			port = FreePort();
			sshd = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSH1Server.exe") + "\" " + port + " " + User + " " + Password) { UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the stub writes its first line, which is taken as its ready signal
			// before any login.
			sshd.StandardOutput.ReadLine();
		}

		/// <summary>
		/// Logs in from the main form, runs an echo, finds its output on the grid, and exits.
		/// </summary>
		void LoginAndRunCommand(int protocol)
		{
			f.tbHost.Text = "127.0.0.1";
			f.nudPort.Value = port;
			// Index 1 picks SSH1 and 2 picks SSH2, as the tests below pass them.
			f.cbProtocol.SelectedIndex = protocol;
			f.tbUser.Text = User;
			f.tbPassword.Text = Password;
			Ui.Call(f, "menuItem1_Click", null, EventArgs.Empty);
			VT100 vt = f.vt;
			Assert.NotNull(vt.reader._pf);
			// The remote shell expands $((6*7)), so finding zaword42 shows that the command ran
			// and not merely that the typed text was echoed.
			string command = "echo zaword$((6*7))\r", expected = "zaword42";
			if (protocol == 2)
			{
				// Output drawn on the reading thread while the font size rebuilds the grid ends the
				// session: the size changes once the prompt is in.
				Ui.Pump(() => Ui.Row(vt.TerminalControl.charPanel, vt.TerminalControl.charPanel.iCursorY).EndsWith("$"));
				vt.TerminalControl.FontSize = 12;
				command = "stty size\r";
				// stty size prints rows then columns, so after the font change the remote side
				// must report iSizeY then iSizeX.
				expected = CharPanel.iSizeY + " " + CharPanel.iSizeX;
			}
			vt.SocketSend(System.Text.Encoding.ASCII.GetBytes(command));
			Ui.Pump(() =>
			{
				// Every row is scanned because the output's row depends on where the prompt left
				// the cursor.
				for (int y = 0; y < CharPanel.iSizeY; y++)
					if (Ui.Row(vt.TerminalControl.charPanel, y).EndsWith(expected)) return true;
				return false;
			});
			vt.SocketSend(System.Text.Encoding.ASCII.GetBytes("exit\r"));
			// Waits for the VT100 window to hide after exit before checking that the connection is
			// closed.
			Ui.Pump(() => !vt.Visible);
			Assert.True(vt.reader._conn.IsClosed);
		}

		void ConnectFails(SSHProtocol protocol, string password, string reason)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.Connect(IPAddress.Loopback, port);
			SSHConnectionParameter param = new SSHConnectionParameter();
			param.Protocol = protocol;
			param.UserName = User;
			param.Password = password;
			// Connect must throw SSHException synchronously, and its message must name the
			// refusal.
			SSHException e = Assert.Throws<SSHException>(() => SSHConnection.Connect(param, new Reader(new VT100()), s));
			Assert.Contains(reason, e.Message);
		}

		[Theory]
		[InlineData("dsa", "ssh-dss")]
		[InlineData("rsa", "ssh-rsa")]
		public void Ssh2LogsInAndRunsACommand(string keyType, string algorithm)
		{
			Start(keyType, algorithm);
			LoginAndRunCommand(2);
		}

		/// <summary>
		/// With the wrong password, group14 gets as far as authentication, while curve25519-sha256
		/// as the server's only key exchange leaves no algorithm in common.
		/// </summary>
		[Theory]
		[InlineData("diffie-hellman-group14-sha256", "wrong", "Authentication failed")]
		[InlineData("curve25519-sha256", Password, "No common algorithm")]
		public void Ssh2Refusals(string kex, string password, string reason)
		{
			Start("rsa", "ssh-rsa", kex);
			ConnectFails(SSHProtocol.SSH2, password, reason);
		}

		[Fact]
		public void Ssh1LogsInAndRunsACommand()
		{
			StartSsh1();
			LoginAndRunCommand(1);
			// The SSH1 stub must accept a second connection after the first session has ended.
			ConnectFails(SSHProtocol.SSH1, "wrong", "Authentication failed");
		}

		public void Dispose()
		{
			if (f.vt != null) f.vt.Disconnect();
			if (sshd != null) sshd.Kill();
			f.Dispose();
		}
	}
}
