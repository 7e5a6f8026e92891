/*
 * Carries the socket and a 4096-byte receive buffer between asynchronous reads.
 */
using System.Net.Sockets;

namespace zaTelnet
{
	public class ReadStateObject
	{
		public Socket socket;
		public const int BUFFER_SIZE = 4096; 
		public byte [] buffer = new byte[BUFFER_SIZE]; 
	}
}
