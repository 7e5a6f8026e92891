// Stand-in for an SSH1 server, which no Debian package has: a small SSH 1.5 server written from
// the protocol with the framework's crypto, for trying and testing the client's SSH1 sessions.
// Usage: SSH1Server.exe PORT USER PASSWORD. It listens on 127.0.0.1, makes its RSA host and server
// keys at start, takes 3DES and password login for the one user, and runs /bin/sh -i with its
// input and output piped (CR typed becomes LF, LF written becomes CR LF, as a pty would do).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

class SSH1Server
{
    static RSACryptoServiceProvider hostKey = new RSACryptoServiceProvider(1024);
    /// <summary>
    /// The server key is made once at start and never renewed, whereas the SSH1 protocol has
    /// servers regenerate it periodically, usually hourly.
    /// </summary>
    static RSACryptoServiceProvider serverKey = new RSACryptoServiceProvider(768);
    static string user, password;

    static void Main(string[] args)
    {
        user = args[1];
        password = args[2];
        TcpListener l = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        l.Start();
        Console.WriteLine("listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            Socket s = l.AcceptSocket();
            new Thread(() => new SSH1Server(s).Serve()) { IsBackground = true }.Start();
        }
    }

    NetworkStream net;
    ICryptoTransform[] encrypt, decrypt;
    Process shell;

    SSH1Server(Socket s) { net = new NetworkStream(s, true); }

    void Serve()
    {
        try { Session(); }
        catch (Exception e) { Console.WriteLine("session ended: " + e.Message); }
        net.Close();
        if (shell != null && !shell.HasExited) shell.Kill();
    }

    // --- encoding ---
    static byte[] U32(uint v) { return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
    static uint U32(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }
    static byte[] Str(byte[] b) { return Cat(U32((uint)b.Length), b); }
    static byte[] Cat(params byte[][] parts)
    {
        MemoryStream m = new MemoryStream();
        foreach (byte[] p in parts) m.Write(p, 0, p.Length);
        return m.ToArray();
    }
    static byte[] Trim(byte[] b)
    {
        int i = 0;
        while (i < b.Length - 1 && b[i] == 0) i++;
        byte[] r = new byte[b.Length - i];
        Array.Copy(b, i, r, 0, r.Length);
        return r;
    }
    static byte[] MP(byte[] b)
    {
        b = Trim(b);
        int bits = b.Length * 8;
        for (int m = 0x80; m > 0 && (b[0] & m) == 0; m >>= 1) bits--;
        return Cat(new byte[] { (byte)(bits >> 8), (byte)bits }, b);
    }
    static byte[] PadLeft(byte[] b, int n)
    {
        byte[] r = new byte[n];
        Array.Copy(b, 0, r, n - b.Length, b.Length);
        return r;
    }

    // CRC-32 of SSH1: reflected polynomial 0xEDB88320, starting from 0, no final inversion.
    static uint Crc(byte[] b, int o, int n)
    {
        uint crc = 0;
        for (int i = o; i < o + n; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ ((crc & 1) * 0xEDB88320);
        }
        return crc;
    }

    // --- packets: length, 1-8 bytes of padding, type, data, CRC; all but the length encrypted ---
    readonly object sendLock = new object();

    void Send(byte type, params byte[][] data)
    {
        byte[] body = Cat(new byte[] { type }, Cat(data));
        int len = body.Length + 4, pad = 8 - len % 8;
        byte[] p = Cat(new byte[pad], body);
        p = Cat(p, U32(Crc(p, 0, p.Length)));
        lock (sendLock)
        {
            if (encrypt != null) foreach (ICryptoTransform t in encrypt) t.TransformBlock(p, 0, p.Length, p, 0);
            p = Cat(U32((uint)len), p);
            net.Write(p, 0, p.Length);
        }
    }

    byte[] ReadN(int n)
    {
        byte[] b = new byte[n];
        for (int i = 0, r; i < n; i += r)
            if ((r = net.Read(b, i, n - i)) <= 0) throw new EndOfStreamException("client closed");
        return b;
    }

    int pos;
    byte[] Receive()
    {
        int len = (int)U32(ReadN(4), 0), pad = 8 - len % 8;
        byte[] p = ReadN(pad + len);
        if (decrypt != null) foreach (ICryptoTransform t in decrypt) t.TransformBlock(p, 0, p.Length, p, 0);
        if (Crc(p, 0, p.Length - 4) != U32(p, p.Length - 4)) throw new Exception("bad CRC");
        byte[] r = new byte[len - 4];
        Array.Copy(p, pad, r, 0, r.Length);
        pos = 1;
        return r;
    }
    byte[] Take(byte[] p, int n) { byte[] r = new byte[n]; Array.Copy(p, pos, r, 0, n); pos += n; return r; }
    uint TakeU32(byte[] p) { return U32(Take(p, 4), 0); }
    string TakeStr(byte[] p) { return Encoding.UTF8.GetString(Take(p, (int)TakeU32(p))); }

    // --- the session ---
    void Session()
    {
        byte[] v = Encoding.ASCII.GetBytes("SSH-1.5-SSH1Server\n");
        net.Write(v, 0, v.Length);
        int c;
        string client = "";
        while ((c = net.ReadByte()) != '\n') { if (c < 0) return; client += (char)c; }
        if (!client.StartsWith("SSH-1.")) throw new Exception("not an SSH1 client: " + client);

        RSAParameters hp = hostKey.ExportParameters(false), sp = serverKey.ExportParameters(false);
        byte[] cookie = new byte[8];
        RandomNumberGenerator.Create().GetBytes(cookie);
        // Only 3DES (cipher bit 3) and only password login (auth bit 3) are offered, where SSH1
        // servers usually also offer other ciphers and RSA login.
        Send(2, cookie, U32(768), MP(sp.Exponent), MP(sp.Modulus), U32(1024), MP(hp.Exponent), MP(hp.Modulus),
            U32(0), U32(1 << 3), U32(1 << 3));

        byte[] p = Receive();
        if (p[0] != 3) throw new Exception("expected the session key");
        if (Take(p, 1)[0] != 3) throw new Exception("only 3DES is offered");
        if (Convert.ToBase64String(Take(p, 8)) != Convert.ToBase64String(cookie)) throw new Exception("cookie differs");
        byte[] bits = Take(p, 2);
        byte[] enc = Take(p, ((bits[0] << 8 | bits[1]) + 7) / 8);
        // Sealed first with the server key (the smaller one), then with the host key.
        byte[] inner = Trim(hostKey.Decrypt(PadLeft(enc, 128), false));
        byte[] key = PadLeft(Trim(serverKey.Decrypt(PadLeft(inner, 96), false)), 32);
        byte[] sid = MD5.Create().ComputeHash(Cat(Trim(hp.Modulus), Trim(sp.Modulus), cookie));
        for (int i = 0; i < 16; i++) key[i] ^= sid[i];
        encrypt = Des3(key, true);
        decrypt = Des3(key, false);
        Send(14);

        bool authed = false;
        string name = null;
        while (true)
        {
            p = Receive();
            switch (p[0])
            {
                case 4: name = TakeStr(p); Send(15); break;                          // USER: a password is needed
                case 9:                                                             // AUTH_PASSWORD
                    authed = name == user && TakeStr(p) == password;
                    Send((byte)(authed ? 14 : 15));
                    break;
                // Once logged in, a PTY request is answered with success, but no terminal is
                // allocated; the shell keeps plain pipes, unlike a real server's pty.
                case 10: if (authed) Send(14); else Send(15); break;                // REQUEST_PTY
                // Window size changes are dropped, whereas a real server passes them on to the
                // pty.
                case 11: break;                                                     // WINDOW_SIZE
                case 12: if (authed) StartShell(); break;                           // EXEC_SHELL
                case 16:                                                            // STDIN_DATA
                    if (shell == null) break;
                    byte[] d = Encoding.UTF8.GetBytes(TakeStr(p).Replace('\r', '\n'));
                    shell.StandardInput.BaseStream.Write(d, 0, d.Length);
                    shell.StandardInput.BaseStream.Flush();
                    break;
                case 19: if (shell != null) shell.StandardInput.Close(); break;      // EOF
                case 33: return;                                                    // EXIT_CONFIRMATION
                default: if (!authed) Send(15); break;
            }
        }
    }

    // 3DES of SSH1: DES-CBC with key 1 encrypting, key 2 decrypting, key 3 encrypting, each with
    // its own chain; the other way round to decrypt.
    static ICryptoTransform[] Des3(byte[] key, bool forEncrypt)
    {
        ICryptoTransform[] t = new ICryptoTransform[3];
        for (int i = 0; i < 3; i++)
        {
            DES d = DES.Create();
            d.Mode = CipherMode.CBC;
            d.Padding = PaddingMode.None;
            byte[] k = new byte[8];
            int n = forEncrypt ? i : 2 - i;
            Array.Copy(key, n * 8, k, 0, 8);
            bool enc = (n == 1) ? !forEncrypt : forEncrypt;
            t[i] = enc ? d.CreateEncryptor(k, new byte[8]) : d.CreateDecryptor(k, new byte[8]);
        }
        return t;
    }

    void StartShell()
    {
        ProcessStartInfo si = new ProcessStartInfo("/bin/sh", "-i");
        si.UseShellExecute = false;
        si.RedirectStandardInput = si.RedirectStandardOutput = si.RedirectStandardError = true;
        shell = Process.Start(si);
        Thread o = Pipe(shell.StandardOutput.BaseStream, 17), e = Pipe(shell.StandardError.BaseStream, 18);
        Background(() =>
        {
            o.Join();
            e.Join();
            shell.WaitForExit();
            Send(20, U32((uint)shell.ExitCode));                                    // EXITSTATUS
        });
    }

    Thread Pipe(Stream s, byte type)
    {
        return Background(() =>
        {
            byte[] b = new byte[4096];
            int n;
            while ((n = s.Read(b, 0, b.Length)) > 0)
                Send(type, Str(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b, 0, n).Replace("\n", "\r\n"))));
        });
    }

    // A thread whose sends end quietly once the client has gone.
    static Thread Background(ThreadStart body)
    {
        Thread t = new Thread(() => { try { body(); } catch (IOException) { } catch (ObjectDisposedException) { } });
        t.IsBackground = true;
        t.Start();
        return t;
    }
}
