/*
 * Keeps the program's single terminal in vt, which all menu handlers share. Connect tears down any
 * earlier terminal and builds a new one from the current field values. Terminal shows it again if
 * it still exists, ping runs a modal PingForm on the host text, and exit disconnects before
 * closing.
 */
using System;
using System.Windows.Forms;
using Ping;

namespace zaTelnet
{
	/// <summary>
	/// The settings of a session and the menu that starts it: connect opens a new VT100 with them,
	/// terminal shows again the one that was hidden, ping opens PingForm for the host.
	/// </summary>
	public class MainForm : Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		public System.Windows.Forms.TextBox tbHost;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.NumericUpDown nudPort;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.ComboBox cbProtocol;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.TextBox tbUser;
		private System.Windows.Forms.Label label4;
		public System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label label5;
		public System.Windows.Forms.ComboBox cbEnter;
		private System.Windows.Forms.Label label6;
		public System.Windows.Forms.NumericUpDown nudFontSize;
		private System.Windows.Forms.Label label7;
		public System.Windows.Forms.CheckBox chkLocalEcho;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		public VT100 vt;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.tbHost = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.nudPort = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this.cbProtocol = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.tbUser = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.cbEnter = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.nudFontSize = new System.Windows.Forms.NumericUpDown();
			this.label7 = new System.Windows.Forms.Label();
			this.chkLocalEcho = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			this.mainMenu1.MenuItems.Add(this.menuItem3);
			this.mainMenu1.MenuItems.Add(this.menuItem4);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "connect";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "terminal";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "ping";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "exit";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(3, 6);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(74, 20);
			this.label1.Text = "Host";
			// 
			// tbHost
			// 
			this.tbHost.Location = new System.Drawing.Point(80, 3);
			this.tbHost.Name = "tbHost";
			this.tbHost.Size = new System.Drawing.Size(157, 22);
			this.tbHost.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(3, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(74, 20);
			this.label2.Text = "Port";
			// 
			// nudPort
			// 
			this.nudPort.Maximum = new decimal(65535);
			this.nudPort.Value = new decimal(22);
			this.nudPort.Location = new System.Drawing.Point(80, 29);
			this.nudPort.Name = "nudPort";
			this.nudPort.Size = new System.Drawing.Size(157, 22);
			this.nudPort.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(3, 58);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(74, 20);
			this.label3.Text = "Protocol";
			// 
			// cbProtocol
			// 
			this.cbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbProtocol.Items.AddRange(new object[] {"Telnet", "SSH1", "SSH2"});
			this.cbProtocol.SelectedIndex = 2;
			this.cbProtocol.Location = new System.Drawing.Point(80, 55);
			this.cbProtocol.Name = "cbProtocol";
			this.cbProtocol.Size = new System.Drawing.Size(157, 22);
			this.cbProtocol.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(3, 84);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(74, 20);
			this.label4.Text = "User";
			// 
			// tbUser
			// 
			this.tbUser.Location = new System.Drawing.Point(80, 81);
			this.tbUser.Name = "tbUser";
			this.tbUser.Size = new System.Drawing.Size(157, 22);
			this.tbUser.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(3, 110);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(74, 20);
			this.label5.Text = "Password";
			// 
			// tbPassword
			// 
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Location = new System.Drawing.Point(80, 107);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.Size = new System.Drawing.Size(157, 22);
			this.tbPassword.TabIndex = 4;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(3, 136);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(74, 20);
			this.label6.Text = "Enter sends";
			// 
			// cbEnter
			// 
			this.cbEnter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbEnter.Items.AddRange(new object[] {"CR", "LF", "CR LF"});
			this.cbEnter.SelectedIndex = 0;
			this.cbEnter.Location = new System.Drawing.Point(80, 133);
			this.cbEnter.Name = "cbEnter";
			this.cbEnter.Size = new System.Drawing.Size(157, 22);
			this.cbEnter.TabIndex = 5;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(3, 162);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(74, 20);
			this.label7.Text = "Font size";
			// 
			// nudFontSize
			// 
			this.nudFontSize.Minimum = new decimal(4);
			this.nudFontSize.Maximum = new decimal(24);
			this.nudFontSize.Value = new decimal(6);
			this.nudFontSize.Location = new System.Drawing.Point(80, 159);
			this.nudFontSize.Name = "nudFontSize";
			this.nudFontSize.Size = new System.Drawing.Size(157, 22);
			this.nudFontSize.TabIndex = 6;
			// 
			// chkLocalEcho
			// 
			this.chkLocalEcho.Text = "Local echo";
			this.chkLocalEcho.Location = new System.Drawing.Point(3, 185);
			this.chkLocalEcho.Name = "chkLocalEcho";
			this.chkLocalEcho.Size = new System.Drawing.Size(234, 22);
			this.chkLocalEcho.TabIndex = 7;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tbHost);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.nudPort);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.cbProtocol);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.tbUser);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.tbPassword);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.cbEnter);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.nudFontSize);
			this.Controls.Add(this.chkLocalEcho);
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "zaTelnet";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Ends the session that is open, then connects a new terminal with the settings above.
		/// </summary>
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// A host made only of spaces counts as empty, and the trimmed text is what the
			// terminal gets.
			if (tbHost.Text.Trim() == "")
			{
				MessageBox.Show("Host name is empty !");
				return;
			}
			// Only one session runs at a time, so the old terminal is disconnected and disposed
			// before vt is replaced.
			if (vt != null)
			{
				vt.Disconnect();
				vt.Dispose();
			}
			vt = new VT100();
			vt._sServerName = tbHost.Text.Trim();
			vt._iPort = (int)nudPort.Value;
			vt._sUsername = tbUser.Text;
			vt._sPassword = tbPassword.Text;
			// The indexes follow the Items order: protocol 0 Telnet, 1 SSH1, 2 SSH2; Enter 0 CR, 1
			// LF, 2 CR LF.
			vt.SSHType = cbProtocol.SelectedIndex;
			vt.rsend = cbEnter.SelectedIndex;
			vt.isLocalEcho = chkLocalEcho.Checked;
			vt.TerminalControl.FontSize = (int)nudFontSize.Value;
			vt.Show();
			vt.Connect();
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			// The terminal form may have been disposed since connect, so a null check alone is not
			// enough.
			if (vt != null && !vt.IsDisposed)
				vt.Show();
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			PingForm pf = new PingForm();
			pf.tbIP.Text = tbHost.Text.Trim();
			pf.ShowDialog();
			// A form shown with ShowDialog is not disposed when it closes, hence the explicit
			// Dispose once it returns.
			pf.Dispose();
		}

		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			if (vt != null)
				vt.Disconnect();
			this.Close();
		}
	}
}
