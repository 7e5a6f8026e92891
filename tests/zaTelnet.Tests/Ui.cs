using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using zaTelnet;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zaTelnet.Tests
{
	/// <summary>
	/// Forms are driven on the test's thread, which pumps messages while it waits.
	/// </summary>
	static class Ui
	{
		public static void Pump(Func<bool> done, int ms = 10000)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Calls a private member, as a click or a key press would.
		/// </summary>
		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static string Row(CharPanel cp, int y)
		{
			StringBuilder sb = new StringBuilder();
			for (int x = 0; x < CharPanel.iSizeX; x++) sb.Append(cp.Matrix[x, y].chr);
			return sb.ToString().TrimEnd();
		}
	}
}
