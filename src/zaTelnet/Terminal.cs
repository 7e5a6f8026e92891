/*
 * Renders a VT100-style terminal inside a Windows Forms control. Incoming bytes pass through
 * AddChar, a state machine over TerminalState that either writes characters into the CharPanel
 * grid or collects escape and CSI parameters in prm and sends them to the cursor, erase, region
 * and colour handlers. The current colours are static, so every Terminal instance shares them, and
 * each constructor resets them. Redraw paints the dirty lines of the grid into the off-screen
 * bitmap bmp, copies it to the screen and clears the dirty flags, while OnPaint repaints from bmp
 * alone. OnResize and the FontSize setter recompute the cell size, grid dimensions and centring
 * margins, rebuild bmp and CharPanel, and report the new size to a VT100 parent through NAWS.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;


namespace zaTelnet
{
	/// <summary>
	/// Terminal states
	/// </summary>
	public enum TerminalState : int
	{
		/// <summary>
		/// REGULAR is 0, so a new Terminal's ts field starts in it without being assigned.
		/// </summary>
		REGULAR	=0
		, ESC
		, CSI
		, G0
		, G1
		, MODE
	}


	/// <summary>
	/// The Kbrd child control is created in InitializeComponent and repositioned when either
	/// control is resized.
	/// </summary>
	public class Terminal : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Holds the character grid, cursor, scroll region and dirty flags; it is replaced by a new
		/// instance whenever the geometry changes.
		/// </summary>
		public CharPanel charPanel;
		public VT100 curParent;
		private Font fnt;
		public Bitmap bmp;
		private TerminalState ts;
		private Graphics gr;
		/// <summary>
		/// Pixel width and height of one character cell, measured from "W" in the current font and
		/// truncated to int.
		/// </summary>
		public int iFntX;
		public int iFntY;
		/// <summary>
		/// Margins that centre the bitmap in the client area, each half of the pixels left over
		/// after fitting whole cells.
		/// </summary>
		public int OffsetX;
		public int OffsetY;
		/// <summary>
		/// Static, so shared by all instances: these are the colours given to each newly written
		/// character, set by SetColor and by the CSI 'm' and ESC c handlers.
		/// </summary>
		public static Color clrBgCurrent;
		public static Color clrFgCurrent;
		public Kbrd kbrd1;

		// Дефолтовые цвета
		public static Color clrBgDef = Color.Black;
		public static Color clrFgDef = Color.LightGray;

		/// <summary>
		/// Numeric parameters of the CSI sequence being parsed; ProcessMode fills it and clears it
		/// after each final byte.
		/// </summary>
		Params prm = new Params();
		// Для рисования курсора
		Brush brLime = new SolidBrush(Color.Lime);
		// Для рисования цветов текста
		int fontSize = 6;
		public Brush brBlack	= new SolidBrush(Color.Black );
		public Brush brRed		= new SolidBrush(Color.Red	 );
		public Brush brGreen	= new SolidBrush(Color.Green );
		public Brush brYellow	= new SolidBrush(Color.Yellow);
		public Brush brBlue		= new SolidBrush(Color.Blue	 );
		public Brush brViolet	= new SolidBrush(Color.Violet);
		public Brush brCyan		= new SolidBrush(Color.Cyan	 );
		public Brush brWhite	= new SolidBrush(Color.LightGray	 );

		public Kbrd KeyBoard
		{
			get
			{
				return this.kbrd1;
			}
		}

		public int FontSize
		{
			get
			{
				return fontSize;
			}
			set
			{
				// Only a real change rebuilds the font and geometry; setting the same value leaves
				// everything as it is.
				if(fontSize != value)
				{
					fontSize = value;
					fnt.Dispose();
					fnt = new Font(FontFamily.GenericMonospace, fontSize, FontStyle.Regular);

					// This graphics object is only for measuring and is released at once; gr is
					// pointed at bmp, where Redraw draws.
					Graphics g = this.CreateGraphics();
					SizeF sf = g.MeasureString("W", fnt);
					g.Dispose();
					iFntX = (int)sf.Width;
					iFntY = (int)sf.Height;
					// For example, a 246-pixel-wide client with 7-pixel cells gives 35 columns,
					// and the single leftover pixel makes OffsetX 1/2 = 0.
					CharPanel.iSizeX = this.ClientSize.Width/iFntX;
					CharPanel.iSizeY = this.ClientSize.Height/iFntY;

					this.OffsetX = (this.ClientSize.Width - CharPanel.iSizeX*iFntX)/2;
					this.OffsetY = (this.ClientSize.Height - CharPanel.iSizeY*iFntY)/2;

					bmp = new Bitmap(iFntX*CharPanel.iSizeX, iFntY*CharPanel.iSizeY);
					gr = Graphics.FromImage(bmp);

					// A fresh CharPanel replaces the old one, so the old grid's contents are not
					// carried over to the new size.
					charPanel = new CharPanel(clrFgCurrent, clrBgCurrent);

					// The new column and row counts go to a VT100 parent through NAWS; any
					// exception from it is ignored so the resize still completes.
					try
					{
						if(this.Parent is VT100)
							((VT100)this.Parent).NAWS(CharPanel.iSizeX, CharPanel.iSizeY);
					}
					catch
					{}
				}
			}
		}

		public delegate void InvalidateDelegate();
		/// <summary>
		/// Bound to Inval in the constructor.
		/// </summary>
		public InvalidateDelegate invalDelegate;

		private System.ComponentModel.IContainer components;

		public Terminal()
		{
			fnt			= new Font(FontFamily.GenericMonospace, fontSize, FontStyle.Regular);

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// gr is used here only to measure the font; below it is pointed at the bitmap's
			// graphics, where Redraw draws.
			gr = this.CreateGraphics();
			SizeF sf = gr.MeasureString("W", fnt);
			iFntX = (int)sf.Width;
			iFntY = (int)sf.Height;
			CharPanel.iSizeX = this.ClientSize.Width/iFntX;
			CharPanel.iSizeY = this.ClientSize.Height/iFntY;

			this.OffsetX = (this.ClientSize.Width - CharPanel.iSizeX*iFntX)/2;
			this.OffsetY = (this.ClientSize.Height - CharPanel.iSizeY*iFntY)/2;

			// This 100x100 bitmap is used until OnResize or FontSize builds one the size of the
			// grid.
			bmp = new Bitmap(100, 100);
			gr = Graphics.FromImage(bmp);

			invalDelegate = new InvalidateDelegate(this.Inval);
			// Because these fields are static, creating a Terminal also resets the colours of any
			// other instance.
			clrBgCurrent = clrBgDef;
			clrFgCurrent = clrFgDef;

			charPanel = new CharPanel(clrFgCurrent, clrBgCurrent);
		}

		/// <summary>
		/// Does the same geometry rebuild as the FontSize setter, using the current font, and calls
		/// the base handler last so that Resize handlers such as Terminal_Resize see the new grid.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			Graphics g = this.CreateGraphics();
			SizeF sf = g.MeasureString("W", fnt);
			g.Dispose();
			iFntX = (int)sf.Width;
			iFntY = (int)sf.Height;
			CharPanel.iSizeX = this.ClientSize.Width/iFntX;
			CharPanel.iSizeY = this.ClientSize.Height/iFntY;

			this.OffsetX = (this.ClientSize.Width - CharPanel.iSizeX*iFntX)/2;
			this.OffsetY = (this.ClientSize.Height - CharPanel.iSizeY*iFntY)/2;

			bmp = new Bitmap(iFntX*CharPanel.iSizeX, iFntY*CharPanel.iSizeY);
			gr = Graphics.FromImage(bmp);

			charPanel = new CharPanel(clrFgCurrent, clrBgCurrent);

			try
			{
				if(this.Parent is VT100)
					((VT100)this.Parent).NAWS(CharPanel.iSizeX, CharPanel.iSizeY);
			}
			catch
			{}

			base.OnResize (e);
		}

		public void AddBuffer(ArrayList ar)
		{
			// Each element must be a boxed byte; an element that fails the cast, or a byte whose
			// handling throws, is dropped and the loop continues with the next one.
			for(int idx=0; idx<ar.Count; idx++)
			{
				try
				{
					this.AddChar((byte)ar[idx]);
				}
				catch
				{}
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="ch"></param>
		public void AddChar(byte ch)
		{
			// A byte's meaning depends on ts: in REGULAR it is printed or treated as a control
			// code, and in the other states it continues an escape sequence.
			switch(this.ts)
			{
				case TerminalState.REGULAR:
					// CR returns to column 0 of the same row; LF, VT and FF all call LF; NUL and
					// BEL are ignored; 27 enters ESC and 155 enters CSI directly; any byte not
					// listed is written with the current colours.
					if(ch == 13)
					{
						charPanel.SetCurPos(0, charPanel.iCursorY);
					}
					else if(ch == 10)
						charPanel.LF();
					else if(ch == 0)
					{
					}
					else if(ch == 7)
					{}
					else if(ch == 9)
					{
						// Tab goes to the next multiple of 8 and is clamped to the last column,
						// e.g. column 13 gives (13/8+1)*8 = 16.
						int x = (charPanel.iCursorX / 8 + 1) * 8;
						if(x >= CharPanel.iSizeX) x = CharPanel.iSizeX-1;
						charPanel.iCursorX = x;
						charPanel.isDirtyLine[charPanel.iCursorY] = true;
					}
					else if(ch == 0x0f)
						//SI Shift in
						charPanel.isG1 = false;
					else if(ch == 0x0e)
						//SO Shift out
						charPanel.isG1 = true;
					else if(ch == 0x0c || ch == 0x0b)
						charPanel.LF();
					else if(ch == 27)
						this.ts = TerminalState.ESC;
					else if(ch == 155)
						this.ts = TerminalState.CSI;
					else if(ch == 8)
						charPanel.ProcessBS();
					else
						charPanel.AddChar(ch, clrFgCurrent, clrBgCurrent);
					break;
				case TerminalState.ESC:
					this.ProcessESC(ch);
					break;
				case TerminalState.CSI:
					// A '?' right after CSI switches to MODE, whose parameters are parsed the same
					// way but whose final byte goes to CommandMode.
					if(ch == '?')
						this.ts = TerminalState.MODE;
					else
						this.ProcessMode(ch);
					break;
				// The byte after ESC ( or ESC ) selects the set, and the state always returns to
				// REGULAR afterwards.
				case TerminalState.G0:
					this.CommandG0(ch);
					this.ts = TerminalState.REGULAR;
					break;
				case TerminalState.G1:
					this.CommandG1(ch);
					this.ts = TerminalState.REGULAR;
					break;
				// MODE persists across digits and ';' until a final byte arrives.
				case TerminalState.MODE:
					ProcessMode(ch);
					break;
			}
		}

		private void ProcessMode(byte ch)
		{
			// Digits build the current parameter in decimal; for ESC [ 1 2 ; 5 H, '1' gives 1, '2'
			// gives 1*10+2 = 12, ';' starts a new parameter, '5' gives 5, and 'H' is the final
			// byte.
			if (ch >= 0x30 && ch <= 0x39) {
				this.prm.CurrentParam = this.prm.CurrentParam*10 + (ch-0x30);
			} else if (ch == 0x3B) {
				this.prm.NextParam();
			} else {
				try {
					switch (ts) {
						case TerminalState.CSI:
							CommandCSI(ch);
							break;
						case TerminalState.MODE:
							CommandMode(ch);
							break;
					}
				} finally {
					// Clearing must come after dispatch because the command reads the parameters,
					// and it is done even when the command throws.
					prm.Clear();
					ts = TerminalState.REGULAR;
				}
			}
		}

		/// <summary>
		/// Private-mode sequences are parsed and then discarded here.
		/// </summary>
		private void CommandMode(byte ch)
		{
		}

		private void CommandG0(byte ch)
		{
			// '0' turns the G1 flag on; 'B' and any other byte turn it off.
			switch(ch)
			{
				case 0x30:	//0
					this.charPanel.isG1 = true;
					break;
				case 0x42:
					this.charPanel.isG1 = false;
					break;
				default:
					this.charPanel.isG1 = false;
					break;
			}
		}

		private void CommandG1(byte ch)
		{
			// Any byte after ESC ) turns the G1 flag on.
			this.charPanel.isG1 = true;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="ch"></param>
		private void CommandCSI(byte ch)
		{
			switch(ch)
			{
				// A missing or zero count moves one row, so ESC [ A and ESC [ 0 A both move up 1
				// and ESC [ 3 A moves up 3; the row then stops at the region top. Both the old and
				// the new row are marked dirty so Redraw repaints each of them.
				case 0x41:
				{//'A'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
						this.charPanel.iCursorY -= 1;
					else
						if(prm.GetParam(0) == 0)
						this.charPanel.iCursorY -= 1;
					else
						this.charPanel.iCursorY -= prm.GetParam(0);

					if(this.charPanel.iCursorY < this.charPanel.iRegionTop)
						this.charPanel.iCursorY = this.charPanel.iRegionTop;

					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;

					break;
				}
				case 0x42:
				{//'B'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
						this.charPanel.iCursorY += 1;
					else
						if(prm.GetParam(0) == 0)
						this.charPanel.iCursorY += 1;
					else
						this.charPanel.iCursorY += prm.GetParam(0);

					// Downward moves stop at iRegionBottom.
					if(this.charPanel.iCursorY >= this.charPanel.iRegionBottom)
						this.charPanel.iCursorY = this.charPanel.iRegionBottom;

					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					break;
				}
				case 0x43:
				{//'C'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
						this.charPanel.iCursorX += 1;
					else
						if(prm.GetParam(0) == 0)
						this.charPanel.iCursorX += 1;
					else
						this.charPanel.iCursorX += prm.GetParam(0);

					// Rightward moves stop at the last column and leftward moves at column 0; the
					// row does not change, so only one line is marked dirty.
					if(this.charPanel.iCursorX >= CharPanel.iSizeX)
						this.charPanel.iCursorX = CharPanel.iSizeX-1;
					break;
				}
				case 0x44:
				{//'D'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
						this.charPanel.iCursorX -= 1;
					else
						if(prm.GetParam(0) == 0)
						this.charPanel.iCursorX -= 1;
					else
						this.charPanel.iCursorX -= prm.GetParam(0);

					if(this.charPanel.iCursorX < 0)
						this.charPanel.iCursorX = 0;
					break;
				}
				// Parameters are a 1-based row and column, each clamped to 1..size and then made
				// 0-based: with 24 rows, 5 gives row 4, 0 gives 0 and 99 gives 23. A single
				// parameter moves only the row and keeps the column.
				case 0x48:
				{//'H'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
					{
						this.charPanel.iCursorX = 0;
						this.charPanel.iCursorY = 0;
						break;
					}
					else
					{
						if(this.prm.Count >= 1)
							this.charPanel.iCursorY = Math.Max(Math.Min(this.prm.GetParam(0), CharPanel.iSizeY), 1)-1;
						if(this.prm.Count >= 2)
							this.charPanel.iCursorX = Math.Max(Math.Min(this.prm.GetParam(1), CharPanel.iSizeX), 1)-1;
					}

					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					break;
				}
				case 0x63:
				{//'c'
				#region Query Device Code (DA)
					// The fixed reply is sent through the parent VT100's SendBytes on the
					// control's thread via Invoke, so curParent must be set before this sequence
					// arrives.
					this.Invoke(curParent.SendBytes, new object[]{new byte[]{0x1b, 0x5b, 0x3f, 0x31, 0x3b, 0x30, 0x63}});
				#endregion
					break;
				}
				// Handled exactly like 'H'.
				case 0x66:
				{//'f'
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0)
					{
						this.charPanel.iCursorX = 0;
						this.charPanel.iCursorY = 0;
						break;
					}
					else
					{
						if(this.prm.Count >= 1)
							this.charPanel.iCursorY = Math.Max(Math.Min(this.prm.GetParam(0), CharPanel.iSizeY), 1)-1;
						if(this.prm.Count >= 2)
							this.charPanel.iCursorX = Math.Max(Math.Min(this.prm.GetParam(1), CharPanel.iSizeX), 1)-1;
					}

					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					break;
				}
				case 0x72:
				{//'r'
					// With no parameters the region spans the whole screen; otherwise the 1-based
					// top and bottom are stored 0-based without clamping.
					if(this.prm.Count == 0)
					{
						this.charPanel.iRegionTop = 0;
						this.charPanel.iRegionBottom = CharPanel.iSizeY-1;
					}
					else
					{
						this.charPanel.iRegionTop = this.prm.GetParam(0)-1;
						this.charPanel.iRegionBottom = this.prm.GetParam(1)-1;
					}
					break;
				}
				case 0x6d:
				{//'m'
				#region Terminal Color
					// With no parameters both colours reset; otherwise at most the first three go
					// to SetColor in order, and later ones override earlier ones, e.g. ESC [ 0 ;
					// 31 ; 44 m resets and then sets red on blue.
					if(this.prm.Count == 0)
					{
						clrBgCurrent = clrBgDef;
						clrFgCurrent = clrFgDef;
					}
					else 
					{
						if(this.prm.Count > 0)
							this.SetColor(this.prm.GetParam(0));
						if(this.prm.Count > 1)
							this.SetColor(this.prm.GetParam(1));
						if(this.prm.Count > 2)
							this.SetColor(this.prm.GetParam(2));
					}
				#endregion
					break;
				}
				// Accepted, but nothing is done.
				case 0x6e:
				{//'n'
					break;
				}
				#region Erase
				case 0x4A:
				{//'J'
					// The whole screen is marked dirty. A value of 0 or none clears from the
					// cursor to the end of the screen, 1 clears from the top through the cursor, 2
					// clears everything, and other values clear nothing.
					this.charPanel.isDirty = true;
					if(this.prm.Count == 0 || this.prm.GetParam(0) == 0)
					{
						for(int x=this.charPanel.iCursorX; x<CharPanel.iSizeX; x++)
							this.charPanel.ClearChar(x, this.charPanel.iCursorY);
						for(int y=this.charPanel.iCursorY+1; y<CharPanel.iSizeY; y++)
							for(int x=0; x<CharPanel.iSizeX; x++)
								this.charPanel.ClearChar(x, y);
					}
					else if(this.prm.GetParam(0) == 1)
					{
						for(int y=0; y<this.charPanel.iCursorY; y++)
							for(int x=0; x<CharPanel.iSizeX; x++)
								this.charPanel.ClearChar(x, y);
						for(int x=0; x<=this.charPanel.iCursorX; x++)
							this.charPanel.ClearChar(x, this.charPanel.iCursorY);
					}
					else if(this.prm.GetParam(0) == 2)
					{
						for(int y=0; y<CharPanel.iSizeY; y++)
							for(int x=0; x<CharPanel.iSizeX; x++)
								this.charPanel.ClearChar(x, y);
					}
					break;
				}
				case 0x4B:
				{//'K'
					// Uses the same 0, 1 and 2 meanings as 'J', limited to the cursor's line.
					this.charPanel.isDirtyLine[this.charPanel.iCursorY] = true;
					if(this.prm.Count == 0 || this.prm.GetParam(0) == 0)
					{
						for(int x=this.charPanel.iCursorX; x<CharPanel.iSizeX; x++)
							this.charPanel.ClearChar(x, this.charPanel.iCursorY);
					}
					else if(this.prm.GetParam(0) == 1)
					{
						for(int x=0; x<=this.charPanel.iCursorX; x++)
							this.charPanel.ClearChar(x, this.charPanel.iCursorY);
					}
					else if(this.prm.GetParam(0) == 2)
					{
						for(int x=0; x<CharPanel.iSizeX; x++)
							this.charPanel.ClearChar(x, this.charPanel.iCursorY);
					}
					break;
				}
				#endregion
			}
		}

		/// <summary>
		/// Values 0 to 6 and any unlisted value restore the default colours, 7 swaps foreground and
		/// background, 30 to 37 set the foreground and 40 to 47 the background, all from the same
		/// eight colours GetBrush has brushes for.
		/// </summary>
		private void SetColor(int prm)
		{
			switch(prm)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
				case 6:
					clrFgCurrent = clrFgDef;
					clrBgCurrent = clrBgDef;
					break;
				case 7:
				{	// Режим Ч / Б
					// Swapping again with a second 7 restores the previous pair.
					Color clr = clrFgCurrent;
					clrFgCurrent = clrBgCurrent;
					clrBgCurrent = clr;
					break;
				}
				case 30:
					clrFgCurrent = Color.Black;
					break;
				case 31:
					clrFgCurrent = Color.Red;
					break;
				case 32:
					clrFgCurrent = Color.Green;
					break;
				case 33:
					clrFgCurrent = Color.Yellow;
					break;
				case 34:
					clrFgCurrent = Color.Blue;
					break;
				case 35:
					clrFgCurrent = Color.Violet;
					break;
				case 36:
					clrFgCurrent = Color.Cyan;
					break;
				case 37:
					clrFgCurrent = Color.LightGray;
					break;
				case 40:
					clrBgCurrent = Color.Black;
					break;
				case 41:
					clrBgCurrent = Color.Red;
					break;
				case 42:
					clrBgCurrent = Color.Green;
					break;
				case 43:
					clrBgCurrent = Color.Yellow;
					break;
				case 44:
					clrBgCurrent = Color.Blue;
					break;
				case 45:
					clrBgCurrent = Color.Violet;
					break;
				case 46:
					clrBgCurrent = Color.Cyan;
					break;
				case 47:
					clrBgCurrent = Color.LightGray;
					break;
				default:
					clrFgCurrent = clrFgDef;
					clrBgCurrent = clrBgDef;
					break;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="ch"></param>
		private void ProcessESC(byte ch)
		{
			// '(' and ')' wait for one set-selection byte and '[' starts a CSI sequence; every
			// other case returns to REGULAR, so an unknown byte after ESC is dropped.
			switch(ch)
			{
				case 0x28://'('	// ESC ( IC // Designate G0 Character Set
				{
					this.ts = TerminalState.G0;
				}break;
				case 0x29://')'	// ESC ) IC // Designate G1 Character Set
				{
					this.ts = TerminalState.G1;
				}break;
				// '7', '8', 'E' and 'I' are consumed without moving the cursor or changing the
				// screen.
				case 0x37://'7'
				{
					this.ts = TerminalState.REGULAR;
				}break;
				case 0x38://'8'
				{
					this.ts = TerminalState.REGULAR;
				}break;
				// 'D' and 'M' move one row down or up through SetCurPos and mark the whole screen
				// dirty.
				case 0x44://'D'
				{	// Linefeed
					charPanel.isDirty = true;
					charPanel.SetCurPos(charPanel.iCursorX, charPanel.iCursorY+1);
					this.ts = TerminalState.REGULAR;
				}break;
				case 0x45:
				{//'E'
					ts = TerminalState.REGULAR;
				}break;
				case 0x4D://'M'
				{	// ReverseLinefeed
					charPanel.isDirty = true;
					charPanel.SetCurPos(charPanel.iCursorX, charPanel.iCursorY-1);
					this.ts = TerminalState.REGULAR;
				}break;
				// Homes the cursor, marking both the old row and row 0 dirty.
				case 0x48://'H'
				{
					charPanel.isDirtyLine[charPanel.iCursorY] = true;
					charPanel.iCursorX = 0;
					charPanel.iCursorY = 0;
					charPanel.isDirtyLine[0] = true;
					ts = TerminalState.REGULAR;
				}break;
				case 0x49:
				{//'I'
					ts = TerminalState.REGULAR;
				}break;
				case 0x5B:
				{//'['
					ts = TerminalState.CSI;
				}break;
				// ESC c (99) clears every cell and restores the default colours, the home cursor
				// and a full-screen region.
				case 99:
				{
					charPanel.isDirty = true;
					for(int y=0; y<CharPanel.iSizeY; y++)
						for(int x=0; x<CharPanel.iSizeX; x++)
							charPanel.ClearChar(x, y);

					clrBgCurrent = clrBgDef;
					clrFgCurrent = clrFgDef;
					charPanel.iCursorX = 0;
					charPanel.iCursorY = 0;
					charPanel.iRegionBottom = CharPanel.iSizeY-1;
					charPanel.iRegionTop = 0;
					ts = TerminalState.REGULAR;
				}break;
				default:
				{
					ts = TerminalState.REGULAR;
				}break;
			}
		}

		/// <summary>
		/// Only invalidates; OnPaint then repaints from bmp, so it shows whatever the last Redraw
		/// drew.
		/// </summary>
		public void Inval()
		{
			this.Invalidate();
		}

		/// <summary>
		/// For each dirty line, or every line when the whole panel is dirty, cells are grouped into
		/// runs of equal foreground and background. Each run gets its background filled and its
		/// text drawn in one DrawString call, so a line with three colour changes takes four draws.
		/// </summary>
		public void Redraw()
		{
			for(int line=0; line<CharPanel.iSizeY; line++)
			{
				if(this.charPanel.isDirty || this.charPanel.isDirtyLine[line])
				{
					// Распознавание и рисование строки
					// Запоминание цвета фона и текста первой буквы
					int curPos					= 0;
					// The first run starts with the colours of the line's first cell.
					Color clrBgLocal			= charPanel.Matrix[curPos,line].clrBg;
					Color clrFgLocal			= charPanel.Matrix[curPos,line].clrFg;
					int posStart				= 0;
					int posLength				= 0;
					string outstr				= "";

					// Проход по всей строке
					while(curPos < CharPanel.iSizeX)
					{
						// Если цвет фона и текста не изменился, прибавляем знак в
						// выходную строку и продолжаем цикл

						if(	(charPanel.Matrix[curPos,line].clrBg == clrBgLocal) 
							&& (charPanel.Matrix[curPos,line].clrFg == clrFgLocal))
						{
							outstr += charPanel.Matrix[curPos,line].chr;
							curPos++;
							posLength++;
						}
						else
						{
							// Если цвет фона и текста поменялся, выводим строку с одним и тем 
							// же фоном и цветом текста
							gr.FillRectangle(GetBrush(clrBgLocal),
								posStart * iFntX, line * iFntY,
								(posLength + 1) * iFntX, iFntY);
							gr.DrawString(outstr, fnt, GetBrush(clrFgLocal),
								posStart * iFntX, line * iFntY);

							// Прибавляем в пустую строку новый символ и идем дальше
							outstr = charPanel.Matrix[curPos,line].chr.ToString();
							// The cell that broke the run starts the next run with its own
							// colours.
							posStart = curPos;
							posLength = 0;
							clrBgLocal = charPanel.Matrix[curPos,line].clrBg;
							clrFgLocal = charPanel.Matrix[curPos,line].clrFg;
							curPos++;
						}
					}
					// Нарисовать оставшуюся строку, если она успела немного накопиться
					// Может просто символ в конце строки
					if(outstr != string.Empty)
					{
						// The last run is drawn after the loop; for any line with at least one
						// column it holds at least one character.
						gr.FillRectangle(GetBrush(clrBgLocal),
							posStart * iFntX, line * iFntY,
							outstr.Length * iFntX, iFntY);
						gr.DrawString(outstr, fnt, GetBrush(clrFgLocal),
							posStart * iFntX, line * iFntY);
					}
				}

				// Рисуем курсор
				gr.FillRectangle(brLime,
					charPanel.iCursorX * iFntX,							// X 
					charPanel.iCursorY * iFntY + (iFntY - 2),			// Y
					iFntX, 2);	// Width, Height
			}

			// The finished bitmap is copied straight to the screen at the centring offsets, then
			// the dirty flags are cleared so the next Redraw repaints only lines changed since,
			// and the keyboard's OnDraw runs on the control's thread.
			using(Graphics g = this.CreateGraphics()) g.DrawImage(bmp, this.OffsetX, this.OffsetY);

			charPanel.ClearDirty();
			this.Invoke(this.kbrd1.OnDraw);
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			// The four black strips cover the margins around bmp, which the empty
			// OnPaintBackground leaves unpainted, and then bmp is drawn as Redraw last left it.
			Graphics gr = pe.Graphics;

			gr.FillRectangle(brBlack, 
				0, 0, 
				this.Size.Width, this.OffsetY);
			gr.FillRectangle(brBlack, 
				0, this.OffsetY + bmp.Height,
				this.Size.Width, this.Size.Height - (bmp.Height + this.OffsetY));

			gr.FillRectangle(brBlack, 
				0, 0,
				this.OffsetX, this.Size.Height);
			gr.FillRectangle(brBlack, 
				this.OffsetX + bmp.Width, 0, 
				this.Size.Width - (this.OffsetX + bmp.Width), this.Size.Height);

			gr.DrawImage(bmp, this.OffsetX, this.OffsetY);
		}


		/// <summary>
		/// Returns a cached brush for the eight palette colours; any other colour paints with
		/// black. Color equality also compares how the colour was created, so only the named values
		/// SetColor assigns will match, and LightGray maps to brWhite.
		/// </summary>
		private Brush GetBrush(Color clr)
		{
			Brush br = brBlack;
			if(clr == Color.Red)
				br = brRed;
			else
				if(clr == Color.Green)
				br = brGreen;
			else
				if(clr == Color.Yellow)
				br = brYellow;
			else
				if(clr == Color.Blue)
				br = brBlue;
			else
				if(clr == Color.Violet)
				br = brViolet;
			else
				if(clr == Color.Cyan)
				br = brCyan;
			else
				if(clr == Color.LightGray)
				br = brWhite;

			return br;
		}

		/// <summary>
		/// Left empty so the base class does not erase the control; OnPaint fills the margins
		/// itself.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer container is disposed here; components stays null unless the
			// designer adds to it.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.kbrd1 = new zaTelnet.Kbrd();
			this.SuspendLayout();
			// 
			// kbrd1
			// 
			this.kbrd1.BackColor = System.Drawing.Color.Maroon;
			this.kbrd1.FontSize = 10;
			this.kbrd1.Location = new System.Drawing.Point(4, 73);
			this.kbrd1.Name = "kbrd1";
			this.kbrd1.Size = new System.Drawing.Size(239, 58);
			this.kbrd1.TabIndex = 0;
			this.kbrd1.Resize += new System.EventHandler(this.kbrd1_Resize);
			// 
			// Terminal
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.Controls.Add(this.kbrd1);
			this.Name = "Terminal";
			this.Size = new System.Drawing.Size(246, 249);
			this.Resize += new System.EventHandler(this.Terminal_Resize);
			this.ResumeLayout(false);

		}

		private void kbrd1_Resize(object sender, System.EventArgs e)
		{
			// maxX and maxY are treated as inclusive coordinates, hence the +1 on each side before
			// CorrectLocation repositions the keyboard.
			this.kbrd1.Size = new Size(this.kbrd1.maxX+1, this.kbrd1.maxY+1);
			this.kbrd1.CorrectLocation();
		}

		private void Terminal_Resize(object sender, System.EventArgs e)
		{
			// The keyboard is repositioned only once a curParent has been assigned.
			if(this.curParent != null)
			{
				this.kbrd1.CorrectLocation();
			}
		}

	}
}
