using System;
using System.Drawing;

namespace zaTelnet
{
	/// <summary>
	/// One cell of the screen grid.
	/// </summary>
	public struct CharCell
	{
		public char chr;
		public Color clrFg;
		public Color clrBg;
	}

	/// <summary>
	/// The screen grid: iSizeX columns by iSizeY rows of cells, the cursor, the scroll region and
	/// the dirty flags that tell Terminal.Redraw which rows to repaint.
	/// </summary>
	public class CharPanel
	{
		public static int iSizeX = 80;
		public static int iSizeY = 25;
		// DEC special graphics for 'j'..'x'.
		const string sLineDraw = "┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│";

		public CharCell[,] Matrix;
		public int iCursorX;
		public int iCursorY;
		public int iRegionTop;
		public int iRegionBottom;
		public bool isDirty;
		public bool[] isDirtyLine;
		public bool isG1;
		Color clrFg;
		Color clrBg;
		// The row whose last column was just written, while its wrap waits; -1 when none waits.
		int iWrapY = -1;

		public CharPanel(Color fg, Color bg)
		{
			clrFg = fg;
			clrBg = bg;
			Matrix = new CharCell[iSizeX, iSizeY];
			isDirtyLine = new bool[iSizeY];
			iRegionBottom = iSizeY-1;
			for(int y=0; y<iSizeY; y++)
				for(int x=0; x<iSizeX; x++)
					ClearChar(x, y);
			isDirty = true;
		}

		public void ClearChar(int x, int y)
		{
			Matrix[x, y].chr = ' ';
			Matrix[x, y].clrFg = clrFg;
			Matrix[x, y].clrBg = clrBg;
			isDirtyLine[y] = true;
		}

		public void AddChar(byte ch, Color fg, Color bg)
		{
			char c = (char)ch;
			if(isG1 && c >= 'j' && c <= 'x')
				c = sLineDraw[c - 'j'];
			if(iWrapY == iCursorY && iCursorX == iSizeX-1)
				SetCurPos(0, iCursorY+1);
			Matrix[iCursorX, iCursorY].chr = c;
			Matrix[iCursorX, iCursorY].clrFg = fg;
			Matrix[iCursorX, iCursorY].clrBg = bg;
			isDirtyLine[iCursorY] = true;
			// The last column keeps the cursor; the next character wraps, unless the cursor moved.
			if(iCursorX < iSizeX-1)
			{
				iCursorX++;
				iWrapY = -1;
			}
			else
				iWrapY = iCursorY;
		}

		public void LF()
		{
			SetCurPos(iCursorX, iCursorY+1);
		}

		/// <summary>
		/// One row down from the bottom of the region scrolls it up, one row up from its top scrolls it
		/// down; any other place is clamped to the grid.
		/// </summary>
		public void SetCurPos(int x, int y)
		{
			iWrapY = -1;
			if(iCursorY == iRegionBottom && y == iRegionBottom+1)
			{
				Scroll(iRegionTop, iRegionBottom);
				y = iRegionBottom;
			}
			else if(iCursorY == iRegionTop && y == iRegionTop-1)
			{
				Scroll(iRegionBottom, iRegionTop);
				y = iRegionTop;
			}
			if(iCursorY >= 0 && iCursorY < iSizeY)
				isDirtyLine[iCursorY] = true;
			iCursorX = Math.Max(0, Math.Min(x, iSizeX-1));
			iCursorY = Math.Max(0, Math.Min(y, iSizeY-1));
			isDirtyLine[iCursorY] = true;
		}

		// Moves the rows from 'from' toward 'to' by one and blanks row 'from'.
		void Scroll(int to, int from)
		{
			int step = from > to ? 1 : -1;
			for(int y=to; y!=from; y+=step)
				for(int x=0; x<iSizeX; x++)
					Matrix[x, y] = Matrix[x, y+step];
			for(int x=0; x<iSizeX; x++)
				ClearChar(x, from);
			isDirty = true;
		}

		public void ProcessBS()
		{
			if(iCursorX > 0)
				iCursorX--;
			isDirtyLine[iCursorY] = true;
		}

		public void ClearDirty()
		{
			isDirty = false;
			for(int y=0; y<iSizeY; y++)
				isDirtyLine[y] = false;
		}
	}
}
