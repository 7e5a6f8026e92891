/*
 * Entry point: runs MainForm on the single-threaded apartment thread that Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace zaTelnet
{
	public class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
