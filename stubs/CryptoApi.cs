// Stand-in for the Windows CE CryptoAPI (coredll's Crypt* calls): handles are IntPtr keys into a
// table of the contexts and DES keys it holds, and the cipher is DES-CBC with PKCS#7 padding
// through System.Security.Cryptography.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace OpenNETCF.Security.Cryptography.NativeMethods
{
    public enum Calg
    {
        DES = 0x6601
    }

    [Flags]
    public enum GenKeyParam
    {
        EXPORTABLE = 1
    }

    internal class Handles
    {
        static Dictionary<IntPtr, object> table = new Dictionary<IntPtr, object>();
        static int next;

        internal static IntPtr Add(object o)
        {
            lock (table)
            {
                IntPtr h = new IntPtr(++next);
                table[h] = o;
                return h;
            }
        }

        internal static T Get<T>(IntPtr h)
        {
            lock (table)
            {
                object o;
                if (!table.TryGetValue(h, out o) || !(o is T)) throw new CryptographicException("Invalid handle");
                return (T)o;
            }
        }

        internal static void Remove(IntPtr h)
        {
            lock (table) table.Remove(h);
        }
    }

    public class Context
    {
        /// <summary>
        /// The container name is only stored here; no key container is opened or created, unlike
        /// CryptAcquireContext.
        /// </summary>
        public static IntPtr AcquireContext(string container)
        {
            return Handles.Add(container);
        }

        public static void ReleaseContext(IntPtr hProv)
        {
            Handles.Remove(hProv);
        }
    }

    public class Key
    {
        /// <summary>
        /// Here alg and flags are ignored and a DES key is always made, whereas CryptGenKey makes a
        /// key of the requested algorithm.
        /// </summary>
        public static IntPtr GenKey(IntPtr hProv, Calg alg, GenKeyParam flags)
        {
            Handles.Get<string>(hProv);
            return Handles.Add(System.Security.Cryptography.DES.Create());
        }

        public static byte[] ExportSessionKey(IntPtr hProv, IntPtr hKey, int keyLength, bool plain)
        {
            Handles.Get<string>(hProv);
            byte[] key = Handles.Get<SymmetricAlgorithm>(hKey).Key;
            Array.Resize(ref key, keyLength);
            return key;
        }

        public static IntPtr ImportSessionKey(IntPtr hProv, Calg alg, byte[] key, bool plain)
        {
            Handles.Get<string>(hProv);
            SymmetricAlgorithm des = System.Security.Cryptography.DES.Create();
            des.Key = key;
            des.IV = new byte[8];
            return Handles.Add(des);
        }

        public static byte[] GetIv(IntPtr hKey)
        {
            return Handles.Get<SymmetricAlgorithm>(hKey).IV;
        }

        public static void SetIv(IntPtr hKey, byte[] iv)
        {
            Handles.Get<SymmetricAlgorithm>(hKey).IV = iv;
        }

        public static void DestroyKey(IntPtr hKey)
        {
            Handles.Remove(hKey);
        }
    }

    public class Cipher
    {
        /// <summary>
        /// hHash is ignored here, whereas CryptEncrypt given a hash handle also hashes the data.
        /// </summary>
        public static byte[] Encrypt(IntPtr hKey, IntPtr hHash, byte[] data)
        {
            return Handles.Get<SymmetricAlgorithm>(hKey).CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] Decrypt(IntPtr hKey, IntPtr hHash, byte[] data)
        {
            return Handles.Get<SymmetricAlgorithm>(hKey).CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        }
    }
}
