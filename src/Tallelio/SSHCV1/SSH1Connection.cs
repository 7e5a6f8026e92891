/*
 * Implements the SSH 1.5 client side: version exchange, then the server's public keys, then a
 * random session key sent under both RSA keys, a switch of both directions to inner-CBC 3DES,
 * login by user name and then password, and a pty shell. Packets are framed with random padding
 * and a CRC-32 in SendPacket under a lock, because both the caller's thread and the reader thread
 * send.
 */
using System;
using System.Security.Cryptography;
using Tallelio.SSHC;
using Tallelio.SSHCV2;

namespace Tallelio.SSHCV1
{
	/// <summary>
	/// SSH1's 3DES: three DES stages, encrypt, decrypt, encrypt, each in CBC mode with its own IV
	/// (inner CBC).
	/// </summary>
	internal class TripleDESInnerCBC
	{
		ICryptoTransform[] _stages = new ICryptoTransform[3];

		public TripleDESInnerCBC(byte[] key, bool encrypt)
		{
			for(int i=0; i<3; i++)
			{
				DES des = DES.Create();
				des.Mode = CipherMode.CBC;
				des.Padding = PaddingMode.None;
				byte[] k = new byte[8];
				// With a 24-byte key k1|k2|k3, encryption runs E(k1), D(k2), E(k3) and decryption
				// runs the reverse, D(k3), E(k2), D(k1). That is why the key offset counts down
				// when decrypting.
				Array.Copy(key, encrypt ? i * 8 : 16 - i * 8, k, 0, 8);
				_stages[i] = (i == 1) == encrypt ? des.CreateDecryptor(k, new byte[8]) : des.CreateEncryptor(k, new byte[8]);
			}
		}

		public void Transform(byte[] data, int offset, int length)
		{
			foreach(ICryptoTransform t in _stages)
				t.TransformBlock(data, offset, length, data, offset);
		}
	}

	internal class SSH1Channel : SSHChannel
	{
		internal SSH1Connection _conn;

		public override void Transmit(byte[] data)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteString(data);
			_conn.SendPacket(16, w);
		}

		public override void ResizeTerminal(int width, int height, int pixelWidth, int pixelHeight)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteInt32(height);
			w.WriteInt32(width);
			w.WriteInt32(pixelWidth);
			w.WriteInt32(pixelHeight);
			_conn.SendPacket(11, w);
		}
	}

	/// <summary>
	/// SSH 1.5 over a connected socket: the session key sent under the server and host RSA keys,
	/// 3DES, CRC-32 and password login.
	/// </summary>
	internal class SSH1Connection : SSHConnection
	{
		static RandomNumberGenerator _rng = RandomNumberGenerator.Create();
		static uint[] _crcTable;
		object _sendLock = new object();
		TripleDESInnerCBC _enc;
		TripleDESInnerCBC _dec;
		ISSHChannelEventReceiver _receiver;

		/// <summary>
		/// Table-driven reflected CRC-32 with polynomial 0xEDB88320, initial value 0 and no final
		/// inversion. The table is built on the first call.
		/// </summary>
		static uint CRC32(byte[] data, int offset, int length)
		{
			if(_crcTable == null)
			{
				uint[] t = new uint[256];
				for(uint i=0; i<256; i++)
				{
					uint c = i;
					for(int k=0; k<8; k++)
						c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
					t[i] = c;
				}
				_crcTable = t;
			}
			uint crc = 0;
			for(int i=offset; i<offset+length; i++)
				crc = _crcTable[(crc ^ data[i]) & 0xff] ^ (crc >> 8);
			return crc;
		}

		static byte[] ReadMPInt(SSH2DataReader r)
		{
			byte[] bits = r.Read(2);
			// An SSH1 mpint is a 16-bit big-endian bit count followed by the bytes that hold it,
			// so 1023 and 1024 bits both read 128 bytes.
			return r.Read(((bits[0] << 8 | bits[1]) + 7) / 8);
		}

		protected override void Open()
		{
			string serverVersion = ExchangeVersion("SSH-1.5-Tallelio");
			if(!serverVersion.StartsWith("SSH-1."))
				throw new SSHException("The server does not speak SSH1: " + serverVersion);
			// Type 2 is the server public key message. The integers skipped below are the key bit
			// sizes and the protocol flags, and the masks are tested at bit 3, value 8.
			SSH2DataReader r = new SSH2DataReader(Wait(2), 1);
			byte[] cookie = r.Read(8);
			r.ReadInt32();
			byte[] serverE = ReadMPInt(r), serverN = ReadMPInt(r);
			r.ReadInt32();
			byte[] hostE = ReadMPInt(r), hostN = ReadMPInt(r);
			r.ReadInt32();
			if((r.ReadInt32() & 1 << 3) == 0)
				throw new SSHException("The server does not offer 3DES");
			if((r.ReadInt32() & 1 << 3) == 0)
				throw new SSHException("The server does not offer password authentication");

			byte[] sessionKey = new byte[32];
			_rng.GetBytes(sessionKey);
			byte[] id = new byte[hostN.Length + serverN.Length + 8];
			hostN.CopyTo(id, 0);
			serverN.CopyTo(id, hostN.Length);
			cookie.CopyTo(id, hostN.Length + serverN.Length);
			// The session id is MD5 of the host modulus, the server modulus and the cookie. Its 16
			// bytes are XORed into the front of the session key before RSA.
			id = MD5.Create().ComputeHash(id);
			byte[] key = (byte[])sessionKey.Clone();
			for(int i=0; i<16; i++)
				key[i] ^= id[i];
			// The key is encrypted first under whichever key has the shorter modulus, then under
			// the longer one, both with PKCS#1 v1.5 padding, and leading zero bytes are stripped
			// between steps.
			RSACryptoServiceProvider small = SSHUtil.RSAKey(serverE, serverN), large = SSHUtil.RSAKey(hostE, hostN);
			if(serverN.Length > hostN.Length)
			{
				large = small;
				small = SSHUtil.RSAKey(hostE, hostN);
			}
			key = SSHUtil.Unsigned(large.Encrypt(SSHUtil.Unsigned(small.Encrypt(SSHUtil.Unsigned(key), false)), false));

			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteByte(3);
			w.Write(cookie);
			int bits = key.Length * 8;
			// The bit count drops the leading zero bits of the first byte. Example: 0x35 needs two
			// shifts to reach 0x80, so a 128-byte key reports 1022 bits.
			for(int top = key[0]; top < 0x80; top <<= 1)
				bits--;
			w.WriteByte((byte)(bits >> 8));
			w.WriteByte((byte)bits);
			w.Write(key);
			w.WriteInt32(0);
			SendPacket(3, w);
			// Encryption starts only after the session key packet, so the success reply (14)
			// awaited next already arrives encrypted. Only the first 24 of the 32 session key
			// bytes feed 3DES.
			_enc = new TripleDESInnerCBC(sessionKey, true);
			_dec = new TripleDESInnerCBC(sessionKey, false);
			Wait(14);

			w = new SSH2DataWriter();
			w.WriteString(_param.UserName);
			SendPacket(4, w);
			if(Wait(14, 15)[0] == 14)
				return;
			w = new SSH2DataWriter();
			w.WriteString(_param.Password);
			SendPacket(9, w);
			if(Wait(14, 15)[0] == 15)
				throw new SSHException("Authentication failed: the server refused the user name or password");
		}

		internal void SendPacket(byte type, SSH2DataWriter w)
		{
			byte[] data = w.ToByteArray();
			// The length counts the type byte, the data and the 4-byte CRC but not the padding,
			// which is 1 to 8 bytes. Example: 10 data bytes give length 15, pad 1 and a 20-byte
			// packet.
			int length = data.Length + 5;
			int pad = 8 - length % 8;
			byte[] packet = new byte[4 + pad + length];
			_rng.GetBytes(packet);
			w = new SSH2DataWriter();
			w.WriteInt32(length);
			w.ToByteArray().CopyTo(packet, 0);
			packet[4 + pad] = type;
			data.CopyTo(packet, 5 + pad);
			w = new SSH2DataWriter();
			w.WriteInt32((int)CRC32(packet, 4, pad + length - 4));
			w.ToByteArray().CopyTo(packet, packet.Length - 4);
			// Encryption and the write stay under one lock so the CBC chain follows the byte order
			// on the wire. The 4-byte length field stays unencrypted.
			lock(_sendLock)
			{
				if(_enc != null)
					_enc.Transform(packet, 4, packet.Length - 4);
				_stream.Write(packet, 0, packet.Length);
			}
		}

		protected override byte[] ReadPacket()
		{
			int length = new SSH2DataReader(Read(4), 0).ReadInt32();
			if(length < 5 || length > 0x40000)
				throw new SSHException("Bad packet length");
			int pad = 8 - length % 8;
			byte[] body = Read(pad + length);
			if(_dec != null)
				_dec.Transform(body, 0, body.Length);
			if(new SSH2DataReader(body, body.Length - 4).ReadInt32() != (int)CRC32(body, 0, body.Length - 4))
				throw new SSHException("CRC error");
			byte[] payload = new byte[length - 4];
			Array.Copy(body, pad, payload, 0, payload.Length);
			return payload;
		}

		protected override void Dispatch(byte[] p)
		{
			SSH2DataReader r = new SSH2DataReader(p, 1);
			// Type 1 (disconnect) ends the reader by throwing; 17 and 18 carry stdout and stderr
			// data; 20 (exit status) is answered with 33 before closing. Other types are ignored.
			switch(p[0])
			{
				case 1:
					throw new SSHException(r.ReadText());
				case 17:
				case 18:
					byte[] data = r.ReadString();
					_receiver.OnData(data, 0, data.Length);
					break;
				case 20:
					SendPacket(33, new SSH2DataWriter());
					_receiver.OnChannelClosed();
					Close();
					break;
			}
		}

		/// <summary>
		/// Asks for a "vt100" pty of TerminalHeight rows and TerminalWidth columns and starts the
		/// shell; from then on a thread of its own reads the packets.
		/// </summary>
		public override SSHChannel OpenShell(ISSHChannelEventReceiver receiver)
		{
			_receiver = receiver;
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteString("vt100");
			w.WriteInt32(_param.TerminalHeight);
			w.WriteInt32(_param.TerminalWidth);
			w.WriteInt32(0);
			w.WriteInt32(0);
			w.WriteByte(0);
			SendPacket(10, w);
			if(Wait(14, 15)[0] == 15)
				throw new SSHException("The server refused the pty");
			SendPacket(12, new SSH2DataWriter());
			StartReading();
			SSH1Channel ch = new SSH1Channel();
			ch._conn = this;
			return ch;
		}
	}
}
