/*
 * Provides DES encryption through a native crypto provider. The constructor has the provider
 * generate an exportable DES session key, copies the exported key and the IV into managed fields,
 * and then releases the native handles. Each encrypt or decrypt call reopens the same named
 * container, imports the stored key, applies the stored IV, runs the cipher, and frees the key and
 * context in a finally block.
 */
using System;
using OpenNETCF.Security.Cryptography.NativeMethods;

namespace OpenNETCF.Security.Cryptography
{
    public class DESCryptoServiceProvider : DES
    {
        private byte[] iv;
        private byte[] key;

        public DESCryptoServiceProvider()
        {
            // Both handles start as IntPtr.Zero so the finally block has defined values even when
            // acquiring the context or generating the key throws. The key material survives in
            // managed fields after the native key is destroyed.
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                hProv = Context.AcquireContext("sYmContainer");
                hKey = NativeMethods.Key.GenKey(hProv, Calg.DES, GenKeyParam.EXPORTABLE);
                this.Key = NativeMethods.Key.ExportSessionKey(hProv, hKey, 8, true);
                this.IV = NativeMethods.Key.GetIv(hKey);
            }
            finally
            {
                NativeMethods.Key.DestroyKey(hKey);
                Context.ReleaseContext(hProv);
            }
        }

        public override byte[] IV
        {
            get
            {
                return iv;
            }
            set
            {
                iv = value;
            }
        }

        public override byte[] Key
        {
            get
            {
                // The key is cloned on both get and set, so a caller cannot change the stored key
                // through an array it passed in or received.
                return (byte[])(this.key.Clone());
            }
            set
            {
                this.key = (byte[])(value.Clone());
            }
        }

        public override byte[] DecryptValue(byte[] cBuff)
        {
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            try
            {
                hProv = Context.AcquireContext("sYmContainer");
                // The session key is imported again from the managed copy on every call, so a
                // change to Key or IV between calls takes effect on the next call.
                hKey = NativeMethods.Key.ImportSessionKey(hProv, Calg.DES, this.Key, true);
                NativeMethods.Key.SetIv(hKey, this.IV);
                return Cipher.Decrypt(hKey, IntPtr.Zero, cBuff);
            }
            finally
            {
                NativeMethods.Key.DestroyKey(hKey);
                Context.ReleaseContext(hProv);
            }
        }

        public override byte[] EncryptValue(byte[] pBuff)
        {
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            try
            {
                hProv = Context.AcquireContext("sYmContainer");
                hKey = NativeMethods.Key.ImportSessionKey(hProv, Calg.DES, this.Key, true);
                NativeMethods.Key.SetIv(hKey, this.IV);
                return Cipher.Encrypt(hKey, IntPtr.Zero, pBuff);
            }
            finally
            {
                NativeMethods.Key.DestroyKey(hKey);
                Context.ReleaseContext(hProv);
            }
        }
    }
}
