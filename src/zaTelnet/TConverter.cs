namespace zaTelnet
{
	/// <summary>
	/// Typed characters go out as single bytes, Latin-1, as CharPanel shows received bytes.
	/// </summary>
	public class TConverter
	{
		public static byte CharToByte(char c)
		{
			return c < 256 ? (byte)c : (byte)'?';
		}
	}
}
