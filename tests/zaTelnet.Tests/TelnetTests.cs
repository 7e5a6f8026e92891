/*
 * Drives a telnet session from the main form against a Peer on a loopback port that scripts the
 * server's side byte by byte. Connect replays the opening option negotiation and checks each
 * reply, so each test starts with an open VT100 window whose later output is compared as exact
 * bytes. Key handlers, the on-screen keyboard and font changes are reached through Ui by
 * reflection. Dispose disconnects any session, then closes the peer and the form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;
using zaTelnet;

namespace zaTelnet.Tests
{
	public class TelnetTests : IDisposable
	{
		Peer peer = new Peer();
		MainForm f = new MainForm();

		/// <summary>
		/// Connects from the main form, as a user would, and answers the opening negotiation.
		/// </summary>
		VT100 Connect(int enter, bool echo)
		{
			f.tbHost.Text = "127.0.0.1";
			f.nudPort.Value = peer.Port;
			f.cbProtocol.SelectedIndex = 0;
			f.cbEnter.SelectedIndex = enter;
			f.chkLocalEcho.Checked = echo;
			Ui.Call(f, "menuItem1_Click", null, EventArgs.Empty);
			// The client speaks first with IAC WILL NAWS (option 31).
			peer.Expect(255, 251, 31);
			// The peer answers DO NAWS and DO TERMINAL-TYPE, offers WILL ECHO and WILL
			// SUPPRESS-GO-AHEAD, asks DO STATUS, and requests the terminal type with SB 24 SEND.
			peer.Send(255, 253, 31, 255, 253, 24, 255, 251, 1, 255, 251, 3, 255, 253, 5, 255, 250, 24, 1, 255, 240);
			// NAWS carries width and height as two bytes each, high byte zero, so this expectation
			// holds only while both sizes fit in one byte.
			peer.Expect(255, 250, 31, 0, (byte)CharPanel.iSizeX, 0, (byte)CharPanel.iSizeY, 255, 240);
			peer.Expect(255, 251, 24);
			peer.Expect(255, 253, 1);
			peer.Expect(255, 253, 3);
			// STATUS is refused with DONT, while echo and suppress-go-ahead are accepted with DO.
			peer.Expect(255, 252, 5);
			// The terminal type is answered with IS followed by the ASCII bytes of VT100.
			peer.Expect(255, 250, 24, 0, 86, 84, 49, 48, 48, 255, 240);
			return f.vt;
		}

		[Fact]
		public void SessionShowsTextAndSendsKeys()
		{
			VT100 vt = Connect(2, true);
			// ESC[2;3H is one-based row 2, column 3, hence Matrix[2, 1]; ESC[32m turns Z green and
			// ESC[m resets.
			peer.Send(System.Text.Encoding.ASCII.GetBytes("hello\r\n\x1b[2;3H\x1b[32mZ\x1b[m"));
			CharPanel cp = vt.TerminalControl.charPanel;
			Ui.Pump(() => cp.Matrix[2, 1].chr == 'Z');
			Assert.Equal("hello", Ui.Row(cp, 0));
			Assert.Equal(System.Drawing.Color.Green, cp.Matrix[2, 1].clrFg);

			Ui.Call(vt, "Form1_KeyPress", vt, new KeyPressEventArgs('q'));
			Ui.Call(vt, "Form1_KeyPress", vt, new KeyPressEventArgs('\r'));
			// 113 is q; with enter mode 2, Enter goes out as CR LF.
			peer.Expect(113, 13, 10);
			// Local echo drew q after Z, and Enter moved the cursor to the third row.
			Assert.Equal("  Zq", Ui.Row(cp, 1));
			Assert.Equal(2, cp.iCursorY);
			Ui.Call(vt, "Form1_KeyDown", vt, new KeyEventArgs(Keys.Up));
			peer.Expect(27, 79, 65);

			vt.TerminalControl.FontSize = 12;
			// A font change resends the NAWS size, followed by a zero byte.
			peer.Expect(255, 250, 31, 0, (byte)CharPanel.iSizeX, 0, (byte)CharPanel.iSizeY, 255, 240, 0);
			Assert.Equal(CharPanel.iSizeX, vt.TerminalControl.charPanel.Matrix.GetLength(0));
		}

		[Fact]
		public void EnterTranslation()
		{
			VT100 vt = Connect(1, false);
			// In enter mode 1, a lone CR is sent as LF.
			vt.SocketSend(new byte[] { 13 });
			peer.Expect(10);
			// After rsend is cleared, a CR LF pair reaches the peer unchanged.
			vt.rsend = 0;
			vt.SocketSend(new byte[] { 13, 10 });
			peer.Expect(13, 10);
		}

		[Fact]
		public void KeyboardSendsKeysAndSwitches()
		{
			VT100 vt = Connect(0, false);
			Kbrd k = vt.TerminalControl.kbrd1;
			// The VT100 menu's first item toggles the on-screen keyboard: first hidden, then shown
			// again.
			Ui.Call(vt, "menuItem1_Click", null, EventArgs.Empty);
			Assert.False(k.Visible);
			Ui.Call(vt, "menuItem1_Click", null, EventArgs.Empty);
			Assert.True(k.Visible);
			// Finds a button by caption in the private btnList and runs its press handler.
			Action<string> press = c => Ui.Call(k, "MyKeyPress", ((List<KeyBtn>)Ui.Field(k, "btnList")).Find(b => b.caption == c));
			press("a");
			press("ct");
			press("c");
			press("◄");
			// The bytes are a, then ct with c as Ctrl-C (3), then ◄ as backspace (8).
			peer.Expect(97, 3, 8);
			press("shf");
			press("A");
			peer.Expect(65);
			press("◊");
			Assert.False(k.isClear);
			press("↕");
			Assert.True(k.isSmall);
			press("↑");
			peer.Expect(27, 79, 65);

			k.Location = new System.Drawing.Point(0, 0);
			// Dragging from (1,1) to (21,11) moves the keyboard by the same (20,10).
			Ui.Call(k, "Kbrd_MouseDown", k, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
			Ui.Call(k, "Kbrd_MouseMove", k, new MouseEventArgs(MouseButtons.Left, 0, 21, 11, 0));
			Assert.Equal(new System.Drawing.Point(20, 10), k.Location);
			Ui.Call(k, "Kbrd_MouseMove", k, new MouseEventArgs(MouseButtons.Left, 0, 1000, 1000, 0));
			// A drag far to the right is clamped so the keyboard's right edge meets the
			// terminal's.
			Assert.Equal(vt.TerminalControl.Width - k.Width, k.Location.X);

			press("↕");
			// ⌂ hides the VT100 window, and the main form's second menu item shows it again.
			press("⌂");
			Assert.False(vt.Visible);
			Ui.Call(f, "menuItem2_Click", null, EventArgs.Empty);
			Assert.True(vt.Visible);
		}

		public void Dispose()
		{
			if (f.vt != null) f.vt.Disconnect();
			peer.Dispose();
			f.Dispose();
		}
	}
}
