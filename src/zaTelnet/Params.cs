using System.Collections.Generic;

namespace zaTelnet
{
	/// <summary>
	/// The numeric parameters of one CSI sequence. A parameter counts once a digit or a ';' starts
	/// it, so "ESC[H" has none and "ESC[5;10H" has 5 and 10.
	/// </summary>
	public class Params
	{
		List<int> list = new List<int>();
		int current;
		bool isStarted;

		public int CurrentParam
		{
			get
			{
				return current;
			}
			set
			{
				current = value;
				isStarted = true;
			}
		}

		public void NextParam()
		{
			list.Add(current);
			current = 0;
			isStarted = false;
		}

		public int Count
		{
			get
			{
				return list.Count + (isStarted ? 1 : 0);
			}
		}

		public int GetParam(int i)
		{
			if(i < list.Count)
				return list[i];
			return i == list.Count ? current : 0;
		}

		public void Clear()
		{
			list.Clear();
			current = 0;
			isStarted = false;
		}
	}
}
