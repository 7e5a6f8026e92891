/*
 * Drives the ping form through its private menu handlers and reads the results from its private
 * list box once the private isRunning flag drops. Each test builds its own form, and the second
 * test reuses it for three runs in a row. Dispose closes the form through the third menu handler
 * and expects an OK dialog result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Ping;
using Xunit;

namespace zaTelnet.Tests
{
	public class PingTests : IDisposable
	{
		PingForm pf = new PingForm();

		string[] Run(string host, bool stop)
		{
			pf.Show();
			pf.tbIP.Text = host;
			ListBox lb = (ListBox)Ui.Field(pf, "listBox1");
			Ui.Call(pf, "menuItem1_Click", null, EventArgs.Empty);
			if (stop) Ui.Call(pf, "menuItem2_Click", null, EventArgs.Empty);
			// Waits up to 20 seconds for isRunning to turn false, twice Ui.Pump's default, so the
			// summary lines are in the list before it is read.
			Ui.Pump(() => !(bool)Ui.Field(pf, "isRunning"), 20000);
			return lb.Items.Cast<string>().ToArray();
		}

		[Fact]
		public void LocalhostRepliesSixTimes()
		{
			string[] l = Run("localhost", false);
			Assert.Equal(6, l.Count(s => s.StartsWith("127.0.0.1  ") && s.EndsWith(" ms")));
			Assert.Contains("Sent 6, Rcvd 6, Loss 0", l);
			Assert.StartsWith("Avg ", l.Last());
		}

		[Fact]
		public void UnknownHostAndStop()
		{
			string[] l = Run("no-such-host.invalid", false);
			Assert.Equal(8, l.Length);
			// Index 6 holds the summary, with one more line after it, eight lines in all.
			Assert.Equal("Sent 0, Rcvd 0, Loss 0", l[6]);
			l = Run("localhost", true);
			Assert.Contains("Canceled by user", l);
			Ui.Call(pf, "menuItem1_Click", null, EventArgs.Empty);
			// Closing while a new run is under way must also leave isRunning false.
			Ui.Call(pf, "menuItem3_Click", null, EventArgs.Empty);
			Assert.False((bool)Ui.Field(pf, "isRunning"));
		}

		public void Dispose()
		{
			Ui.Call(pf, "menuItem3_Click", null, EventArgs.Empty);
			Assert.Equal(DialogResult.OK, pf.DialogResult);
			pf.Dispose();
		}
	}
}
