namespace OpenNETCF.Security.Cryptography
{
    /// <summary>
    /// Base class of the DES providers.
    /// </summary>
    public abstract class DES
    {
        public abstract byte[] IV { get; set; }
        public abstract byte[] Key { get; set; }
        public abstract byte[] EncryptValue(byte[] pBuff);
        public abstract byte[] DecryptValue(byte[] cBuff);
    }
}
