/*
 * Feeds escape sequences straight into a Terminal as byte lists, with no connection, and reads
 * back the CharPanel grid it draws into. Each test calls Feed several times on one Terminal, so
 * cursor, colours, scroll region and character set carry over. Every assertion therefore depends
 * on the steps fed before it.
 */
using System.Collections;
using System.Drawing;
using System.Text;
using Xunit;
using zaTelnet;

namespace zaTelnet.Tests
{
	public class TerminalTests
	{
		Terminal t = new Terminal();

		CharPanel Feed(string s)
		{
			ArrayList ar = new ArrayList();
			// Each char is cast to a byte, so only characters below 256 arrive unchanged.
			foreach (char c in s) ar.Add((byte)c);
			t.AddBuffer(ar);
			return t.charPanel;
		}

		[Fact]
		public void CursorMovesEraseAndColours()
		{
			// abcdef fills row 0, ESC[3;5H puts X at column 4 of row 2, ESC[2A goes up to row 0
			// and ESC[3D goes back from column 5 to 2, so Y overwrites c.
			CharPanel cp = Feed("abcdef\x1b[3;5HX\x1b[2A\x1b[3DY");
			Assert.Equal('X', cp.Matrix[4, 2].chr);
			Assert.Equal("abY", Ui.Row(cp, 0).Substring(0, 3));
			// ESC[31;44m colours only R red on blue, ESC[m restores defaults for S, and ESC[K from
			// column 4 cuts RSYdef to RSYd.
			Feed("\x1b[H\x1b[31;44mR\x1b[mS\x1b[1;5H\x1b[K");
			Assert.Equal(Color.Red, cp.Matrix[0, 0].clrFg);
			Assert.Equal(Color.Blue, cp.Matrix[0, 0].clrBg);
			Assert.Equal(Terminal.clrFgDef, cp.Matrix[1, 0].clrFg);
			Assert.Equal("RSYd", Ui.Row(cp, 0));
			// ESC[1K erases row 0 through column 1, and ESC[J erases from row 2 down.
			Feed("\x1b[1;2H\x1b[1K\x1b[3;1H\x1b[J");
			Assert.Equal("  Yd", Ui.Row(cp, 0));
			Assert.Equal("", Ui.Row(cp, 2));
			Feed("\x1b[2J");
			Assert.Equal("", Ui.Row(cp, 0));
			int last = CharPanel.iSizeY - 1;
			// Row last+2 is clamped to the last row, where CR LF scrolls, so end moves up one and
			// z takes the last row.
			Feed("\x1b[" + (last + 1) + ";1Hend\x1b[" + (last + 2) + ";1H\r\nz");
			Assert.Equal(new[] { "end", "z" }, new[] { Ui.Row(cp, last - 1), Ui.Row(cp, last) });
			// Row 0 and column 0 act as the first row and column, and column 999 stops at the last
			// column.
			Feed("\x1b[0;0HA\x1b[3;999HB");
			Assert.Equal('A', cp.Matrix[0, 0].chr);
			Assert.Equal('B', cp.Matrix[CharPanel.iSizeX - 1, 2].chr);
		}

		[Fact]
		public void ScrollRegionLineFeedAndReverseLineFeed()
		{
			// Rows 0 to 4 hold 0 to 4 and ESC[2;4r limits scrolling to rows 1 to 3, so LF on row 3
			// drops 1 and blanks row 3 while row 4 keeps 4.
			CharPanel cp = Feed("0\r\n1\r\n2\r\n3\r\n4\x1b[2;4r\x1b[4;1H\n");
			Assert.Equal(new[] { "0", "2", "3", "", "4" }, new[] { Ui.Row(cp, 0), Ui.Row(cp, 1), Ui.Row(cp, 2), Ui.Row(cp, 3), Ui.Row(cp, 4) });
			// Two ESC M at the region top scroll it down twice, pushing 2 to row 3 and losing 3.
			Feed("\x1b[2;1H\x1bM\x1bM");
			Assert.Equal(new[] { "0", "", "", "2", "4" }, new[] { Ui.Row(cp, 0), Ui.Row(cp, 1), Ui.Row(cp, 2), Ui.Row(cp, 3), Ui.Row(cp, 4) });
			Feed("\x1b[4;1H\x1b" + "D");
			Assert.Equal(new[] { "", "2", "" }, new[] { Ui.Row(cp, 1), Ui.Row(cp, 2), Ui.Row(cp, 3) });
			// CR returns to column 0, so z and w overwrite the first y and x; ESC[r then resets
			// the region to the whole screen.
			Feed("\x1b[5;1Hyy\rz\x1b[1;1Hxx\rw\x1b[r");
			Assert.Equal(new[] { "wx", "", "2", "", "zy" }, new[] { Ui.Row(cp, 0), Ui.Row(cp, 1), Ui.Row(cp, 2), Ui.Row(cp, 3), Ui.Row(cp, 4) });
			int last = CharPanel.iSizeY - 1;
			// ESC M at the top scrolls everything down and writes top on row 0, then ESC D on the
			// last row scrolls it back up, pushing top off, so end lands on a blank last row.
			Feed("\x1b[H\x1bMtop\x1b[" + (last + 1) + ";1H\x1b" + "Dend");
			Assert.Equal(new[] { "wx", "2", "end" }, new[] { Ui.Row(cp, 0), Ui.Row(cp, 2), Ui.Row(cp, last) });
		}

		[Fact]
		public void LineDrawingSetAndWrap()
		{
			// ESC(0 maps l, q and k to ┌─┐, and ESC(B makes the last q plain; iSizeX+1 w's fill
			// row 1 and wrap one w to row 2.
			CharPanel cp = Feed("\x1b(0lqk\x1b(Bq\r\n" + new string('w', CharPanel.iSizeX + 1));
			Assert.Equal("┌─┐q", Ui.Row(cp, 0));
			Assert.Equal("w", Ui.Row(cp, 2));
			int last = CharPanel.iSizeY - 1;
			// Writing b into the last column does not move to the next row, since after lands on
			// row 1, and x in the bottom-right corner stays there without scrolling.
			Feed("\x1b[2J\x1b[H" + new string('0', CharPanel.iSizeX) + "\x1b[1;1Ha\x1b[1;" + CharPanel.iSizeX + "Hb\r\nafter\x1b[" + (last + 1) + ";" + CharPanel.iSizeX + "Hx");
			Assert.Equal(new[] { "a" + new string('0', CharPanel.iSizeX - 2) + "b", "after" }, new[] { Ui.Row(cp, 0), Ui.Row(cp, 1) });
			Assert.Equal('x', cp.Matrix[CharPanel.iSizeX - 1, last].chr);
		}
	}
}
