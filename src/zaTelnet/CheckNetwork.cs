using System.Net.NetworkInformation;

namespace zaTelnet
{
	/// <summary>
	/// 0: no network; 1: a network is there but down and must be connected first; 2: it is up.
	/// </summary>
	public class CheckNetwork
	{
		public static int Check()
		{
			int i = 0;
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				if (ni.OperationalStatus == OperationalStatus.Up) return 2;
				i = 1;
			}
			return i;
		}
	}
}
