/*
 * Runs a terminal form that connects to a host over SSH1, SSH2 or Telnet, sends key presses to the
 * connection and feeds received bytes into a terminal control. Connect picks the transport from
 * SSHType. For SSH it opens a connection and a shell through a Reader. For Telnet it connects a
 * socket, announces window-size support and starts an asynchronous receive loop in OnReceive.
 * Received Telnet bytes go through Parsing, a state machine over mpState that removes IAC
 * sequences, answers option negotiation and passes plain data to the terminal. Errors go through
 * ShowErrorMessage, which also sets connectDone so that Disconnect, which waits on it, can return.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace zaTelnet
{
	public class VT100 : Form
	{
	
		/// <summary>
		/// Links the terminal back to this form, binds SendBytes to SocketSend and hideDelegate to
		/// OnHide, and leaves connectDone set so a Disconnect before any Telnet connect does not
		/// block.
		/// </summary>
		public VT100()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            terminal1.curParent = this;
			SendBytes=new SendBytesDelegate(SocketSend);
			hideDelegate=new HideDelegate(OnHide);
			// wait for connection to commplete by Set() method.
            connectDone.Set(); 
		}	
		
		/// <summary>
		/// ShowErrorMessage calls this through Invoke so that Hide runs on the form's UI thread.
		/// </summary>
		public HideDelegate hideDelegate;
		//Свойства================
		bool isFirstByte=true;
		public SendBytesDelegate SendBytes;
		public Reader reader;
		byte bSub;
		byte bSubValue;
		/// <summary>
		/// Static, so all instances share it; the constructor and ShowErrorMessage set it, Telnet
		/// Connect resets it, and Disconnect waits on it.
		/// </summary>
		static  ManualResetEvent connectDone = new ManualResetEvent(false);
      
		/// <summary>
		/// Static, so the state survives between Parsing calls and a command split across two
		/// receives carries on where it stopped.
		/// </summary>
		static MainParserState mpState=MainParserState.MAIN;
		public delegate void HideDelegate();
		public delegate void SendBytesDelegate(byte[] buf);
		/// <summary>
		/// Any value above 0 takes the SSH path everywhere; only 1 selects SSH1, so 2 and higher
		/// give SSH2.
		/// </summary>
		public int SSHType=2; // 0-No SSH
		// 1-SSH1
		// 2-SSH2
		Tallelio.SSHC.SSHConnection _conn;
		Tallelio.SSHC.SSHChannel ch;
		//--------------------------
		public void OnHide()
		{
			 this.Hide();
		}
		//----------------

		ArrayList arBuff= new ArrayList();

		/// <summary>
		/// Assigned only on the Telnet path.
		/// </summary>
		Socket sckt;
		//-----------------
		TelnetCommands tc;

		public Terminal TerminalControl
		{
			get
			{
				return terminal1;
			}
		}
		/// <summary>
		/// Set to true only on the Telnet path; the SSH path returns before reaching that
		/// assignment.
		/// </summary>
		public bool isConnected;
		/// <summary>
		/// Connect sets this; Telnet Disconnect clears it so errors raised by closing the socket
		/// show no message box.
		/// </summary>
		bool isShowMessage;
		/// <summary>
		/// When resolving, connecting or opening the session fails, the code closes the socket,
		/// reports through ShowErrorMessage and returns.
		/// </summary>
		public void Connect()
		{
			isShowMessage=true;
		
			if (SSHType>0) //SSH
			{ 
				Tallelio.SSHC.SSHConnectionParameter param=new Tallelio.SSHC.SSHConnectionParameter();
				param.UserName=_sUsername; 
				param.Password=_sPassword; 
			
				if (SSHType==1) param.Protocol=Tallelio.SSHC.SSHProtocol.SSH1;
				else param.Protocol=Tallelio.SSHC.SSHProtocol.SSH2;
				param.AuthenticationType=Tallelio.SSHC.AuthenticationType.Password;
				param.WindowSize = 4096;
				reader=new Reader(this);
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); 
				IPAddress ipa;
				try
				{ 
					// A literal address is used as is; otherwise Parse throws and DNS resolves the
					// name, taking the first address returned.
					ipa = IPAddress.Parse(_sServerName); 
				}
				catch	
				{	
					try 
					{
						ipa= Dns.GetHostEntry(_sServerName).AddressList[0]; 
					} 
					catch 
					{ 
						socket.Close();
						ShowErrorMessage("Unable to resolve HostName");
						// Only this SSH resolve failure hides the form directly; other failures
						// leave hiding to the user's answer in ShowErrorMessage.
						this.Hide();
						return; 	
					}
				}     				
				try 
				{
					socket.Connect(new IPEndPoint(ipa, _iPort));
				} 
				catch 
				{
					try 
					{
						socket.Close();
					} 
					catch 
					{
					}
					ShowErrorMessage("Can not to connect to host !");
					return; 	

				}


				try
				{

					_conn = Tallelio.SSHC.SSHConnection.Connect(param,reader,socket);
				} 
				catch (Tallelio.SSHC.SSHException ex)
				{
					try 
					{			
						socket.Close();
					} 
					catch
					{
					}
					ShowErrorMessage(ex.Message);
					return;
				}
				catch 
				{
					try 
					{			
						socket.Close();
					} 
					catch
					{
					}
					ShowErrorMessage("Unknown error while connection process !");
					return;
				}
				reader._conn=_conn;
				// The size of CharPanel's character grid is stored on the connection's parameters
				// before the shell is opened.
				_conn._param.TerminalHeight=CharPanel.iSizeY;
				_conn._param.TerminalWidth =CharPanel.iSizeX;

				try 
				{
					ch = _conn.OpenShell(reader);
				} 
				catch
				{
					try 
					{			
						socket.Close();
					} 
					catch
					{
					}
					ShowErrorMessage("Unknown error while create shell process");
					return;
				}

				reader._pf=ch; // refresh channel. It may be another than opened at first time

				return;
			}	// SSH
			//------------ TELNET ----------------------

			sckt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); 
			IPAddress ip;
			try
			{ ip = IPAddress.Parse(_sServerName); }
			catch	
			{	
				try {ip = Dns.GetHostEntry(_sServerName).AddressList[0]; } catch 
				{ sckt.Close(); ShowErrorMessage("Unable resolve Hostname !");return; 	}
			}     
			IPEndPoint ipe = new IPEndPoint(ip,_iPort);  
			
			try 
			{
				sckt.Connect(ipe);
			} 
			catch 
			{
				try 
				{
					sckt.Close();
				} 
				catch 
				{
				}
				ShowErrorMessage("Can not to connect to host !");
				return; 	
			}
		    
			// The state object carries the socket and buffer into each OnReceive callback.
			ReadStateObject ro = new ReadStateObject();
			ro.socket = sckt;

			try 
			{
				// Disconnect waits on connectDone until ShowErrorMessage sets it. The reset comes
				// before the first send and the receive, so an error they raise at once stays set.
				connectDone.Reset(); 
				// Do negoatiation:
				SpecialSocketSend(new byte[3]{255,251,31}); // WILL NAWS

				
				// Starts the receive loop; OnReceive posts the next receive after each non-empty
				// read.
				sckt.BeginReceive( ro.buffer, 0, ReadStateObject.BUFFER_SIZE,
					SocketFlags.None, new AsyncCallback(OnReceive), ro); //do async read;
			} 
			catch
			{
				try  
				{
					sckt.Close();
				} 
				catch 
				{
				}

				ShowErrorMessage("Can not to read data !");
				return;
			}

			isConnected=true;
			
		}
		public void SocketSend(byte[] msg)
		{    
			if (msg.Length>0)
			{
				// Only a 13 in the first byte is translated by rsend: 1 sends 10 instead, writing
				// into the caller's array, 2 sends the pair 13 10, and any other value sends 13
				// unchanged.
				if (msg[0]==13) // Newline
				{
					switch (rsend)
					{
						case 1: // by 13
							msg[0]=10;
							break;
						case 2: //13 to 13+10
							msg=new byte[2]{13,10};
							break;
					}
				}
			}
            // isLocalEcho
            if (isLocalEcho)
            {    
                // With local echo, the bytes are drawn after newline translation and before
                // sending, whether or not the send succeeds.
                for (int i=0;i<msg.Length;i++)
                {
                    terminal1.AddChar(msg[i]);
                }
                terminal1.Redraw();
            }
			// -----------

			if (SSHType>0) // SSH
			{ 
				if ((reader==null)||(reader._conn==null)||(reader._conn.IsClosed))
				{
					ShowErrorMessage("SSH connection closed !");
					return;
				}

				try 
				{
					// On SSH the bytes go to the shell channel stored in reader._pf.
					reader._pf.Transmit(msg);
				} 
				catch 
				{
					// A failed transmit reports the error and then closes the SSH connection,
					// ignoring any error from Close.
					ShowErrorMessage("SSH connection closed !");
					try 
					{
						reader._conn.Close();
					} 
					catch 
					{
					}
				}	
				return; // SSH
			}
				

			// TELNET
			if ((sckt!=null)&&(sckt.Connected))
			{
				try 
				{
					sckt.Send(msg);
				} 
				catch 
				{
					try 
					{
						sckt.Close();
					} 
					catch 
					{
					}	
					isConnected=false;
					
					ShowErrorMessage("Can not to send data !");
				}
			
			}
			else ShowErrorMessage("Connection is down !");
			
					
			
		}
		// for SGA command. Not use isLocalEcho
		void SpecialSocketSend(byte[] msg)
		{
			// Same Telnet send and failure handling as SocketSend, but with no newline
			// translation, no echo and no SSH path, so negotiation bytes go out exactly as given.
			if ((sckt!=null)&&(sckt.Connected))
			{
				try 
				{
					sckt.Send(msg);
				} 
				catch 
				{
					try 
					{
						sckt.Close();
					} 
					catch 
					{
					}	
					isConnected=false;
					
					ShowErrorMessage("Can not to send data !");
				}
			}
			else ShowErrorMessage("Connection is down !");
		}
		//------
    

		void OnReceive(IAsyncResult ar )
		{
			ReadStateObject ro = (ReadStateObject) ar.AsyncState;
			Socket s = ro.socket;
			int read  = 0;
			//--------------------
			try 
			{
				// EndReceive throws once Disconnect closes the socket, which ends the loop;
				// isShowMessage is already false then, so no box appears.
				read  = s.EndReceive(ar);
			} 
			catch 
			{
				try 
				{
					s.Close();
				} 
				catch 
				{
				}	
				isConnected=false;
				ShowErrorMessage("Connection lost !");
				return;
			}
			//------------------------
			if( read > 0 ) 
			{

				// Only the bytes actually read are copied, so Parsing gets the exact chunk, for
				// example 37 bytes out of the 4096-byte buffer.
				byte[] r = new byte[read];

				Array.Copy( ro.buffer, 0, r, 0, read );
				Parsing(r);

				{

				
					try 
					{
						// The same state object and buffer are reused, and the next receive is
						// posted only after Parsing returns, so chunks are parsed in arrival
						// order.
						s.BeginReceive( ro.buffer, 0, ReadStateObject.BUFFER_SIZE, SocketFlags.None, 
							new AsyncCallback(OnReceive), ro);
					} 
					catch 
					{
						try 
						{
							s.Close();
						} 
						catch 
						{
						}	
                        
						isConnected=false;
						
						ShowErrorMessage("Connection lost !");
					}
					
			
				}
			} 
			else 
			{
				// A zero-byte read means the server closed its side of the connection.
				try 
				{
					s.Close();
				} 
				catch 
				{
				}	
				isConnected=false;
				ShowErrorMessage("Server close connection !");
			}
		}
		public void Parsing(byte[] bData)
		{
			// A new list for each call; its data reaches the terminal in one AddBuffer call at the
			// end.
			arBuff=new ArrayList();
			for (int i=0;i<bData.Length;i++)
			{
				byte b=bData[i];
				switch (mpState)
				{
					case MainParserState.MAIN: // Main state
						// Example: for 65, 255, WILL, an option, 66, the 255 moves to IAC, WILL
						// moves to OPTIONS, the option is answered in OptionsParses, and only 65
						// and 66 become data.
						if (b==255) // Command
						{
							mpState=MainParserState.IAC; //Command recieved
							continue;
						}
						else
						{
							arBuff.Add(b); //Normal byte
							continue;
						}
					// This case does not reset the state; every branch of CommandParser sets
					// mpState itself.
					case MainParserState.IAC: // Wait after recieve 255.
						//Send it to CommandParser
						CommandParser((TelnetCommands)b);
						continue;
					case MainParserState.OPTIONS:
						OptionsParses((TelnetOptions)b);
						continue;
					// Inside a subnegotiation no byte becomes data; SubParser records the bytes
					// until an IAC.
					case MainParserState.SUB:
						SubParser((TelnetOptions)b);
						continue;
				}
			}
			
			terminal1.AddBuffer(arBuff);
						
			// Redraws only when no more input is waiting, so a burst split over several receives
			// is drawn once at its end.
			if (SSHType>0)
			{
				if (!reader._conn.Available) terminal1.Redraw(); 
			}
			else if (SSHType==0)
			{
				if (sckt.Available==0)terminal1.Redraw(); // recieve only part ?
			}
		}
		private void CommandParser(TelnetCommands cmd)
		{
			switch (cmd)
			{
				// The verb is kept in tc so OptionsParses, which gets the next byte, knows what to
				// answer.
				case TelnetCommands.WILL:
				case TelnetCommands.WONT:
				case TelnetCommands.DO:
				case TelnetCommands.DONT:
					tc=cmd;
					mpState=MainParserState.OPTIONS;
					break;
				case TelnetCommands.SB:
					
					mpState=MainParserState.SUB;
					break;
				case TelnetCommands.SE:
					// SE ends a subnegotiation; ProcessSE replies if needed and returns to MAIN.
					ProcessSE();
					break;
				// IAC IAC is one data byte 255: it goes to arBuff and the parser returns to MAIN.
				case TelnetCommands.IAC:
					arBuff.Add((byte)255);
					mpState=MainParserState.MAIN;
					return;
				default:
					//Minor Command - skip it
					mpState=MainParserState.MAIN;//skip !
					// Any other command is treated as a two-byte sequence and dropped.
					break;

			}
		}
      

		/// <summary>
		/// Only a subnegotiation whose stored first byte is 24 gets a reply; bSubValue is not read
		/// here.
		/// </summary>
		private void ProcessSE()
		{
			
			if (bSub==24) // terminal type
			{
				// report terminal type VT100
				SpecialSocketSend(new byte[11] {255,250,24,0,0x56,0x54,0x31,0x30,0x30,255,240});
			}

			mpState=MainParserState.MAIN;
		}

		/// <summary>
		/// connectDone is set first, even when no box is shown, so any reported error releases a
		/// waiting Disconnect.
		/// </summary>
		private void ShowErrorMessage(string msg)
		{
			connectDone.Set(); // this for wait for connection to commplete by Set() method.
							   // in Disconnect() - must be run in other thread because data reading
							   // can not stop and exit from RiseCloseByte(true) by this awaiting loop
			if (isShowMessage)
				if (MessageBox.Show(msg + "\r\nHide terminal ?","Error !",MessageBoxButtons.YesNo,MessageBoxIcon.Hand,MessageBoxDefaultButton.Button1)==DialogResult.Yes)
				{			
					this.Invoke(this.hideDelegate);
				}
		}

		public void Disconnect()
		{
			
			// For SSH only the connection is closed; there is no wait and isShowMessage stays
			// true.
			if (SSHType>0) //SSH
			{
				try 
				{
					reader._conn.Close();
				} 
				catch 
				{
				}
				
				
				return;
			}
			//------TELNET ------
			isShowMessage=false;// for not to show MessageBox
			isConnected=false;// terminate data recieving
			// Closing makes the pending EndReceive throw, OnReceive calls ShowErrorMessage and
			// that sets connectDone; if connectDone is already set, the wait below returns at
			// once.
			try 
			{
				sckt.Close(); // get excption - stop revieving exit from loop
			} 
			catch 
			{
				
			}
			// wait for connection to commplete - using ManualResetEvent.
			connectDone.WaitOne(); // do not end connection while last socket recieve an answer...
			
		}


		private void SubParser(TelnetOptions opt)
		{
			// A byte equal to EXOPL switches to IAC, so the next byte goes to CommandParser, and
			// for SE to ProcessSE.
			if (opt==TelnetOptions.EXOPL)
			{
				mpState=MainParserState.IAC;
				return;
			}

			// Example: for IAC SB 24 1 IAC SE, 24 goes to bSub and 1 to bSubValue, leaving
			// isFirstByte true for the next subnegotiation.
			if (isFirstByte)
			{
				bSub=(byte)opt;
				isFirstByte=false;
				return;
			}
			//not fist byte
			bSubValue=(byte)opt;
			isFirstByte=true;
			
		}
		private void OptionsParses(TelnetOptions opt)
		{
			// SGA and ECHO are accepted either way: DO gets 251 and WILL gets 253; WONT and DONT
			// for them fall through to the refusal below.
			if (opt==TelnetOptions.SGA)
			{
				if (tc==TelnetCommands.DO)
				{
					SpecialSocketSend(new byte[3]{255,251,(byte)opt}); 
					mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
					return ;
				}
				if (tc==TelnetCommands.WILL)
				{
					SpecialSocketSend(new byte[3]{255,253,(byte)opt});
					mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
					return ;
				}

			}

			// Server will echo our
			if (opt==TelnetOptions.ECHO)
			{
				if (tc==TelnetCommands.DO)
				{
					SpecialSocketSend(new byte[3]{255,251,(byte)opt});
					mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
					return ;
				}
				if (tc==TelnetCommands.WILL)
				{
					SpecialSocketSend(new byte[3]{255,253,(byte)opt});
					mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
					return ;
				}

			}
			// Under DO, TYPE gets a 251 reply, and NAWS is answered with the window size at once
			// as a subnegotiation.
			if (tc==TelnetCommands.DO)
			{
				// terminal type
				if (opt==TelnetOptions.TYPE)
				{
					SpecialSocketSend(new byte[3]{255,251,(byte)opt});
					mpState=MainParserState.MAIN;
					return;
				}
				//https://www.ietf.org/rfc/rfc1073.txt
				if (opt==TelnetOptions.NAWS)
				{
					byte[] a=new byte[9]{255,250,31,0,0,0,0,255,240};
						
					// Width and height go in the low bytes of two 16-bit fields; 80 by 24 gives
					// 255 250 31 0 80 0 24 255 240, and Convert.ToByte throws above 255.
					a[4]=Convert.ToByte(CharPanel.iSizeX);// char size
					a[6]=Convert.ToByte(CharPanel.iSizeY);// char size
					SpecialSocketSend (a); 
					mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
					return ;
				}
			}
			// All other options are refused: DO and DONT get 252, WILL and WONT get 254.
			if (tc==TelnetCommands.DO || tc==TelnetCommands.DONT)
			{
				SpecialSocketSend(new byte[3]{255,252,(byte)opt});
			}
			else
			{
				SpecialSocketSend(new byte[3]{255,254,(byte)opt});
			}
			mpState=MainParserState.MAIN;// all WILL send, no need to wait cmd
		}

		/// <summary>
		/// Negotiation about window size
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public void NAWS(int x,int y)
		{
			// For SSH the channel gets CharPanel's size, not x and y, followed by a single zero
			// byte.
			if (SSHType>0) 
			{
				reader._pf.ResizeTerminal(CharPanel.iSizeX,CharPanel.iSizeY,0,0);
				reader._pf.Transmit(new byte[1]);
			}
			else if (sckt.Connected)
			{

				// Same layout as the NAWS reply in OptionsParses plus a trailing zero byte, then
				// one more zero byte is sent on its own.
				byte[] msg=new byte[10]{255,250,31,0,0,0,0,255,240,0};
							
				msg[4]=Convert.ToByte(x);// char size
				msg[6]=Convert.ToByte(y);// char size
				SpecialSocketSend(msg);
			
				SpecialSocketSend(new byte[1]);
			}
		}
		//------------------------

		#region Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private System.ComponentModel.IContainer  components = null;
		private Terminal terminal1;
        private ContextMenu contextMenu1;
        private MenuItem menuItem1;
        private MenuItem menuItem2;


		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this. terminal1 = new zaTelnet.Terminal();
			this.SuspendLayout();
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.Add(this.menuItem1);
			this.contextMenu1.MenuItems.Add(this.menuItem2);
			this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Show keyboard";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "To main form";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// terminal1
			// 
			this.terminal1.ContextMenu = this.contextMenu1;
			this.terminal1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.terminal1.Location = new System.Drawing.Point(0, 0);
			this.terminal1.Name = "terminal1";
			this.terminal1.Size = new System.Drawing.Size(240, 320);
			this.terminal1.TabIndex = 0;
			// 
			// VT100
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.ContextMenu = this.contextMenu1;
			this.Controls.Add(this.terminal1);
			this.KeyPreview = true;
			this.Location = new System.Drawing.Point(0, 0);
			this.Name = "VT100";
			this.Text = "vt100";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Form1_KeyPress);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Connect reads these settings, so they must be set before it is called.
		/// </summary>
		public string _sServerName;
		public int _iPort;
		public string _sPassword;
		public string _sUsername;
		public int rsend;

		

		/// <summary>
		/// Each typed character becomes one byte through TConverter and goes through SocketSend, so
		/// newline translation and local echo apply.
		/// </summary>
		private void Form1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{			
			byte[] b=new byte[1];
			b[0]=TConverter.CharToByte(e.KeyChar);
			SocketSend(b);
			e.Handled=true;
		}

		/// <summary>
		/// Up, Down, Right and Left send ESC O followed by A, B, C or D; e.Handled is set for every
		/// key, including keys with no case.
		/// </summary>
		private void Form1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{

			switch (e.KeyCode)
			{
				case System.Windows.Forms.Keys.Up:
					SocketSend(new byte [3]{27,79,65});
					break;
				case System.Windows.Forms.Keys.Down:
					SocketSend(new byte [3]{27,79,66});
					break;
				case System.Windows.Forms.Keys.Right:
					SocketSend(new byte [3]{27,79,67});
					break;
				case System.Windows.Forms.Keys.Left:
					SocketSend(new byte [3]{27,79,68});
					break;
				
			}
			e.Handled=true;
		}

		public bool isLocalEcho;
		/// <summary>
		/// The menu text follows whether the on-screen keyboard is visible, and menuItem1_Click
		/// toggles it.
		/// </summary>
		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
			if (terminal1.kbrd1.Visible)
				menuItem1.Text="Hide keyboard";
			else
				menuItem1.Text="Show keyboard";
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			if (terminal1.kbrd1.Visible)
				terminal1.kbrd1.Visible=false;
			else
				terminal1.kbrd1.Visible=true;
		}

		/// <summary>
		/// Only hides the form; the connection stays open.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}
	}
}
