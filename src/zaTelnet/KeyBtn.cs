using System.Drawing;

namespace zaTelnet
{
	/// <summary>
	/// REGULAR keys send the characters of val, SPECIAL keys send msg, STATE keys switch the keyboard.
	/// </summary>
	public enum KeyKind
	{
		REGULAR,
		SPECIAL,
		STATE
	}

	/// <summary>
	/// One key of the on-screen keyboard.
	/// </summary>
	public class KeyBtn
	{
		public Rectangle rect;
		public string caption;
		public string val;
		public byte[] msg;
		public KeyKind state;

		public KeyBtn(int x, int y, int w, int h, byte[] msg, string caption) : this(x, y, w, h, caption)
		{
			this.msg = msg;
			state = KeyKind.SPECIAL;
		}

		public KeyBtn(int x, int y, int w, int h, string val, string caption) : this(x, y, w, h, caption)
		{
			this.val = val;
			state = KeyKind.REGULAR;
		}

		public KeyBtn(int x, int y, int w, int h, string caption)
		{
			rect = new Rectangle(x, y, w, h);
			this.caption = caption;
			state = KeyKind.STATE;
		}
	}
}
