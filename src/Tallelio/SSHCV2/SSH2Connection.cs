/*
 * Implements the SSH2 client side: version exchange, algorithm negotiation, a Diffie-Hellman
 * exchange signed by the host key, a switch to AES counter mode with HMAC-SHA1, password login,
 * and one session channel running a shell. SSH2DataWriter and SSH2DataReader build and parse the
 * message bodies. SendPacket runs under a lock because the caller's thread (Transmit,
 * ResizeTerminal) and the reader thread (replies from Dispatch) both send. The peer's window is
 * shared with SSH2Channel under a lock on the channel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Tallelio.PKI;
using Tallelio.SSHC;

namespace Tallelio.SSHCV2
{
	/// <summary>
	/// Writes SSH2 data: bytes, uint32, strings and mpints.
	/// </summary>
	internal class SSH2DataWriter : IKeyWriter
	{
		MemoryStream _strm = new MemoryStream();

		public void Write(byte[] data)
		{
			_strm.Write(data, 0, data.Length);
		}

		public void WriteByte(byte b)
		{
			_strm.WriteByte(b);
		}

		public void WriteInt32(int n)
		{
			Write(new byte[] {(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n});
		}

		public void WriteString(byte[] data)
		{
			WriteInt32(data.Length);
			Write(data);
		}

		public void WriteString(string s)
		{
			WriteString(Encoding.UTF8.GetBytes(s));
		}

		/// <summary>
		/// Keys and DH values go out as mpint strings: a length, then the big-endian bytes from
		/// BigInteger.GetBytes.
		/// </summary>
		public void Write(BigInteger data)
		{
			WriteString(data.GetBytes());
		}

		public byte[] ToByteArray()
		{
			return _strm.ToArray();
		}
	}

	internal class SSH2DataReader
	{
		byte[] _data;
		int _offset;

		public SSH2DataReader(byte[] data, int offset)
		{
			_data = data;
			_offset = offset;
		}

		public int ReadInt32()
		{
			_offset += 4;
			// Big-endian. A set top bit gives a negative int, which callers cast to uint where
			// they need the full range.
			return _data[_offset-4] << 24 | _data[_offset-3] << 16 | _data[_offset-2] << 8 | _data[_offset-1];
		}

		public byte[] Read(int length)
		{
			byte[] b = new byte[length];
			Array.Copy(_data, _offset, b, 0, length);
			_offset += length;
			return b;
		}

		public byte[] ReadString()
		{
			return Read(ReadInt32());
		}

		public string ReadText()
		{
			return Encoding.UTF8.GetString(ReadString());
		}

		public BigInteger ReadBigInteger()
		{
			return new BigInteger(ReadString());
		}

		public bool ReadBool()
		{
			return _data[_offset++] != 0;
		}
	}

	/// <summary>
	/// AES in counter mode, from the framework's AES in ECB mode.
	/// </summary>
	internal class CtrCipher
	{
		ICryptoTransform _aes;
		byte[] _counter;
		byte[] _stream = new byte[16];
		int _used = 16;

		public CtrCipher(byte[] key, byte[] iv)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			// ECB encryption of the counter yields 16 keystream bytes. The zero IV passed here
			// plays no part in ECB.
			_aes = aes.CreateEncryptor(key, new byte[16]);
			_counter = iv;
		}

		public void Transform(byte[] data, int offset, int length)
		{
			for(int i=offset; i<offset+length; i++)
			{
				if(_used == 16)
				{
					_aes.TransformBlock(_counter, 0, 16, _stream, 0);
					// Increments the counter as a 128-bit big-endian number: a byte carries into
					// the one before it only when it wraps to 0, so ...00FF becomes ...0100. The
					// counter is the iv array itself, changed in place.
					for(int j=15; j>=0 && ++_counter[j]==0; j--)
					{
					}
					_used = 0;
				}
				// Unused keystream bytes carry over to the next call, so the first block and the
				// rest of a packet can be transformed separately.
				data[i] ^= _stream[_used++];
			}
		}
	}

	internal class SSH2Channel : SSHChannel
	{
		internal SSH2Connection _conn;
		internal ISSHChannelEventReceiver _receiver;
		internal int _remoteID;
		internal long _remoteWindow;
		internal int _localWindow;

		public override void Transmit(byte[] data)
		{
			lock(this)
			{
				// Waits until the peer's window covers the whole buffer. It is woken by Dispatch
				// on a window adjust, or every second to recheck IsClosed. The window is debited
				// before the data is sent as type 94.
				while(_remoteWindow < data.Length && !_conn.IsClosed)
					Monitor.Wait(this, 1000);
				_remoteWindow -= data.Length;
			}
			SSH2DataWriter w = _conn.NewPacket(94, _remoteID);
			w.WriteString(data);
			_conn.SendPacket(w);
		}

		public override void ResizeTerminal(int width, int height, int pixelWidth, int pixelHeight)
		{
			SSH2DataWriter w = _conn.NewPacket(98, _remoteID);
			w.WriteString("window-change");
			w.WriteByte(0);
			w.WriteInt32(width);
			w.WriteInt32(height);
			w.WriteInt32(pixelWidth);
			w.WriteInt32(pixelHeight);
			_conn.SendPacket(w);
		}
	}

	/// <summary>
	/// SSH2 over a connected socket (RFC 4253, 4252, 4254): Diffie-Hellman group 14 key exchange
	/// with an ssh-dss or ssh-rsa host key, aes128-ctr, hmac-sha1 and password login.
	/// </summary>
	internal class SSH2Connection : SSHConnection
	{
		const string ClientVersion = "SSH-2.0-Tallelio";
		const string Kex = "diffie-hellman-group14-sha256";
		const string Cipher = "aes128-ctr";
		const string Mac = "hmac-sha1";
		static readonly BigInteger P = new BigInteger(Hex(
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
			"EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
			"83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
			"E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
			"15728E5A8AACAA68FFFFFFFFFFFFFFFF"));
		static readonly BigInteger G = new BigInteger(new byte[] {2});
		static RandomNumberGenerator _rng = RandomNumberGenerator.Create();

		object _sendLock = new object();
		CtrCipher _enc;
		CtrCipher _dec;
		HMAC _macOut;
		HMAC _macIn;
		int _seqOut;
		int _seqIn;
		SSH2Channel _channel;

		static byte[] Hex(string s)
		{
			byte[] b = new byte[s.Length / 2];
			for(int i=0; i<b.Length; i++)
				b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
			return b;
		}

		protected override void Open()
		{
			string serverVersion = ExchangeVersion(ClientVersion);
			if(!serverVersion.StartsWith("SSH-2.0-") && !serverVersion.StartsWith("SSH-1.99-"))
				throw new SSHException("The server does not speak SSH2: " + serverVersion);

			string hostKeys = SSH2Util.PublicKeyAlgorithmName(PublicKeyAlgorithm.DSA) + "," + SSH2Util.PublicKeyAlgorithmName(PublicKeyAlgorithm.RSA);
			// The eight name-lists in KEXINIT order: key exchange, host key, then cipher, MAC and
			// compression each way. The empty language lists, a false first-kex-follows flag and
			// the reserved zero follow them.
			string[] ours = {Kex, hostKeys, Cipher, Cipher, Mac, Mac, "none", "none"};
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteByte(20);
			byte[] cookie = new byte[16];
			_rng.GetBytes(cookie);
			w.Write(cookie);
			foreach(string s in ours)
				w.WriteString(s);
			w.WriteString("");
			w.WriteString("");
			w.WriteByte(0);
			w.WriteInt32(0);
			byte[] clientKexInit = w.ToByteArray();
			SendPacket(w);

			byte[] serverKexInit = Wait(20);
			// Offset 17 skips the type byte and the server's 16-byte cookie. The server's language
			// lists are not read.
			SSH2DataReader r = new SSH2DataReader(serverKexInit, 17);
			string hostKeyAlgorithm = null;
			foreach(string s in ours)
			{
				string theirs = "," + r.ReadText() + ",";
				// Commas on both ends force a whole-name match. Example: against
				// ",ssh-rsa,rsa-sha2-256," ssh-dss fails and ssh-rsa is chosen. Our order decides,
				// and every list but the host keys has a single entry.
				string chosen = Array.Find(s.Split(','), a => theirs.Contains("," + a + ","));
				if(chosen == null)
					throw new SSHException("No common algorithm: " + s + " against " + theirs.Trim(','));
				if(s == hostKeys)
					hostKeyAlgorithm = chosen;
			}

			byte[] xb = new byte[32];
			_rng.GetBytes(xb);
			// x is a random exponent of up to 256 bits, and e = 2^x mod P goes out as type 30.
			BigInteger x = new BigInteger(xb);
			BigInteger e = G.modPow(x, P);
			w = new SSH2DataWriter();
			w.WriteByte(30);
			w.Write(e);
			SendPacket(w);

			r = new SSH2DataReader(Wait(31), 1);
			byte[] hostKey = r.ReadString();
			BigInteger f = r.ReadBigInteger();
			byte[] signature = r.ReadString();
			// The reply (31) holds the host key blob, f and the signature, and k = f^x mod P is
			// the shared secret.
			BigInteger k = f.modPow(x, P);
			w = new SSH2DataWriter();
			w.WriteString(ClientVersion);
			w.WriteString(serverVersion);
			w.WriteString(clientKexInit);
			w.WriteString(serverKexInit);
			w.WriteString(hostKey);
			w.Write(e);
			w.Write(f);
			w.Write(k);
			// H is SHA-256 over both version lines without CR LF, both KEXINIT payloads, the host
			// key blob, and e, f and k as mpints. Any byte that differs from what the server
			// hashed makes the signature check fail.
			byte[] h = SHA256.Create().ComputeHash(w.ToByteArray());
			VerifyHostKey(hostKeyAlgorithm, hostKey, signature, h);

			// NEWKEYS (21) goes each way. The keys switch on only after the server's arrives, so
			// every later packet is encrypted and MACed.
			SendPacket(NewPacket(21));
			Wait(21);
			// Letters A to F pick client IV, server IV, client key, server key, client MAC key and
			// server MAC key.
			_enc = new CtrCipher(DeriveKey(k, h, 'C', 16), DeriveKey(k, h, 'A', 16));
			_dec = new CtrCipher(DeriveKey(k, h, 'D', 16), DeriveKey(k, h, 'B', 16));
			_macOut = new HMACSHA1(DeriveKey(k, h, 'E', 20));
			_macIn = new HMACSHA1(DeriveKey(k, h, 'F', 20));

			// A service request (5) for ssh-userauth is accepted with 6. Then a password request
			// (50) with the change flag false follows, where 52 means success and 51 failure.
			w = NewPacket(5);
			w.WriteString("ssh-userauth");
			SendPacket(w);
			Wait(6);
			w = NewPacket(50);
			w.WriteString(_param.UserName);
			w.WriteString("ssh-connection");
			w.WriteString("password");
			w.WriteByte(0);
			w.WriteString(_param.Password);
			SendPacket(w);
			if(Wait(52, 51)[0] == 51)
				throw new SSHException("Authentication failed: the server refused the user name or password");
		}

		/// <summary>
		/// The host key's signature of the exchange hash: ssh-dss through DSAPublicKey, ssh-rsa
		/// through the framework's RSA.
		/// </summary>
		void VerifyHostKey(string algorithm, byte[] hostKey, byte[] signature, byte[] h)
		{
			SSH2DataReader kr = new SSH2DataReader(hostKey, 0);
			SSH2DataReader sr = new SSH2DataReader(signature, 0);
			if(kr.ReadText() != algorithm || sr.ReadText() != algorithm)
				throw new SSHException("The host key is not " + algorithm);
			byte[] s = sr.ReadString();
			try
			{
				if(algorithm == SSH2Util.PublicKeyAlgorithmName(PublicKeyAlgorithm.DSA))
				{
					// ssh-dss keys carry p, q, g, y in that order. DSAPublicKey takes them as p,
					// g, q, y and is given SHA-1 of H.
					BigInteger p = kr.ReadBigInteger(), q = kr.ReadBigInteger(), g = kr.ReadBigInteger();
					new DSAPublicKey(p, g, q, kr.ReadBigInteger()).Verify(s, SHA1.Create().ComputeHash(h));
					return;
				}
				// ssh-rsa keys carry e and then n. VerifyData hashes H with SHA-1 and checks the
				// PKCS#1 signature.
				byte[] exponent = kr.ReadString();
				if(!SSHUtil.RSAKey(exponent, kr.ReadString()).VerifyData(h, "SHA1", s))
					throw new VerifyException("Failed to verify");
			}
			catch(VerifyException)
			{
				// Only a VerifyException becomes an SSHException here; other exceptions pass
				// through.
				throw new SSHException("The host key signature failed to verify");
			}
		}

		/// <summary>
		/// Hashes mpint K, raw H, the letter, and the session id, which for this single exchange is
		/// H again. The result is truncated to length, which can be at most 32.
		/// </summary>
		byte[] DeriveKey(BigInteger k, byte[] h, char c, int length)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.Write(k);
			w.Write(h);
			w.WriteByte((byte)c);
			w.Write(h);
			byte[] key = new byte[length];
			Array.Copy(SHA256.Create().ComputeHash(w.ToByteArray()), key, length);
			return key;
		}

		internal SSH2DataWriter NewPacket(byte type, params int[] numbers)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteByte(type);
			foreach(int n in numbers)
				w.WriteInt32(n);
			return w;
		}

		internal void SendPacket(SSH2DataWriter w)
		{
			byte[] payload = w.ToByteArray();
			lock(_sendLock)
			{
				int bs = _enc == null ? 8 : 16;
				// Blocks are 8 bytes in the clear and 16 once AES is on. Padding brings the length
				// field, pad byte, payload and padding to a block multiple with at least 4 bytes.
				// With bs 16, a 20-byte payload gets pad 7 (32 bytes) and a 25-byte payload gets
				// 2+16=18 (48 bytes).
				int pad = bs - (payload.Length + 5) % bs;
				if(pad < 4)
					pad += bs;
				byte[] packet = new byte[payload.Length + 5 + pad];
				_rng.GetBytes(packet);
				SSH2DataWriter head = new SSH2DataWriter();
				head.WriteInt32(packet.Length - 4);
				head.WriteByte((byte)pad);
				head.Write(payload);
				head.ToByteArray().CopyTo(packet, 0);
				// The MAC covers the sequence number and the unencrypted packet. So it is taken
				// before encryption and written in the clear after the packet.
				byte[] mac = _macOut == null ? new byte[0] : ComputeMac(_macOut, _seqOut, packet);
				if(_enc != null)
					_enc.Transform(packet, 0, packet.Length);
				_stream.Write(packet, 0, packet.Length);
				_stream.Write(mac, 0, mac.Length);
				// The sequence number counts every packet from the first, encrypted or not. The
				// lock keeps numbering, keystream and wire order together.
				_seqOut++;
			}
		}

		static byte[] ComputeMac(HMAC mac, int seq, byte[] packet)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WriteInt32(seq);
			w.Write(packet);
			return mac.ComputeHash(w.ToByteArray());
		}

		protected override byte[] ReadPacket()
		{
			int bs = _dec == null ? 8 : 16;
			byte[] first = Read(bs);
			if(_dec != null)
				_dec.Transform(first, 0, bs);
			int length = new SSH2DataReader(first, 0).ReadInt32();
			// length+4 must fill whole blocks, and 0x40000 caps the allocation. The rest is then
			// read and decrypted, continuing the keystream.
			if(length > 0x40000 || (length + 4) % bs != 0)
				throw new SSHException("Bad packet length");
			byte[] packet = new byte[length + 4];
			first.CopyTo(packet, 0);
			Read(length + 4 - bs).CopyTo(packet, bs);
			if(_dec != null)
				_dec.Transform(packet, bs, packet.Length - bs);
			// 20 bytes is the HMAC-SHA1 size. The tag is checked over the sequence number and the
			// decrypted packet.
			if(_macIn != null && Convert.ToBase64String(Read(20)) != Convert.ToBase64String(ComputeMac(_macIn, _seqIn, packet)))
				throw new SSHException("MAC error");
			_seqIn++;
			// The payload is the length minus the pad-length byte and the padding that byte 4
			// names.
			byte[] payload = new byte[length - 1 - packet[4]];
			Array.Copy(packet, 5, payload, 0, payload.Length);
			return payload;
		}

		protected override void Dispatch(byte[] p)
		{
			SSH2DataReader r = new SSH2DataReader(p, 1);
			// Handles disconnect (1), global request (80), window adjust (93), data and extended
			// data (94, 95), close (97) and channel request (98); other types are dropped.
			// Requests that want a reply are refused with 82 or 100.
			switch(p[0])
			{
				case 1:
					r.ReadInt32();
					throw new SSHException(r.ReadText());
				case 80:
					r.ReadString();
					if(r.ReadBool())
						SendPacket(NewPacket(82));
					break;
				case 93:
					r.ReadInt32();
					lock(_channel)
					{
						// The cast through uint lets increments with the top bit set still add.
						// Waiters in Transmit are woken.
						_channel._remoteWindow += (uint)r.ReadInt32();
						Monitor.PulseAll(_channel);
					}
					break;
				case 94:
				case 95:
					r.ReadInt32();
					if(p[0] == 95)
						r.ReadInt32();
					byte[] data = r.ReadString();
					_channel._receiver.OnData(data, 0, data.Length);
					// When the local window drops below half of WindowSize, the amount consumed is
					// granted back. Example: with 4096, after 2100 bytes the window is 1996, so
					// 2100 is granted and the window returns to 4096.
					if((_channel._localWindow -= data.Length) < _param.WindowSize / 2)
					{
						SendPacket(NewPacket(93, _channel._remoteID, _param.WindowSize - _channel._localWindow));
						_channel._localWindow = _param.WindowSize;
					}
					break;
				case 97:
					SendPacket(NewPacket(97, _channel._remoteID));
					_channel._receiver.OnChannelClosed();
					Close();
					break;
				case 98:
					r.ReadInt32();
					r.ReadString();
					if(r.ReadBool())
						SendPacket(NewPacket(100, _channel._remoteID));
					break;
			}
		}

		/// <summary>
		/// Opens a session channel with a "vt100" pty of TerminalWidth x TerminalHeight and starts
		/// the shell; from then on a thread of its own reads the packets.
		/// </summary>
		public override SSHChannel OpenShell(ISSHChannelEventReceiver receiver)
		{
			_channel = new SSH2Channel();
			_channel._conn = this;
			_channel._receiver = receiver;
			_channel._localWindow = _param.WindowSize;
			SSH2DataWriter w = NewPacket(90);
			w.WriteString("session");
			// Our channel number is 0, with an initial window of WindowSize and a maximum packet
			// of 0x8000.
			w.WriteInt32(0);
			w.WriteInt32(_param.WindowSize);
			w.WriteInt32(0x8000);
			SendPacket(w);
			byte[] p = Wait(91, 92);
			if(p[0] == 92)
				throw new SSHException("The server refused the session channel");
			// Offset 5 skips the type and our channel number, leaving the peer's channel number
			// and its window.
			SSH2DataReader r = new SSH2DataReader(p, 5);
			_channel._remoteID = r.ReadInt32();
			_channel._remoteWindow = (uint)r.ReadInt32();

			w = NewPacket(98, _channel._remoteID);
			w.WriteString("pty-req");
			w.WriteByte(1);
			w.WriteString("vt100");
			w.WriteInt32(_param.TerminalWidth);
			w.WriteInt32(_param.TerminalHeight);
			w.WriteInt32(0);
			w.WriteInt32(0);
			// The terminal mode list holds only its zero end marker.
			w.WriteString(new byte[1]);
			SendPacket(w);
			if(Wait(99, 100)[0] == 100)
				throw new SSHException("The server refused the pty");
			w = NewPacket(98, _channel._remoteID);
			w.WriteString("shell");
			w.WriteByte(1);
			SendPacket(w);
			if(Wait(99, 100)[0] == 100)
				throw new SSHException("The server refused the shell");

			// Only now does reading move to the background thread. Until here the caller's thread
			// reads through Wait, so the two never read at once.
			StartReading();
			return _channel;
		}
	}
}
