using System;

namespace SelmeRel
{
    /// <summary>AES encryption of the texts on a repeater channel.</summary>
    public class EncryptedChannel
    {
        public byte[] encryptionKey;

        public byte[] MakeKey()
        {
            throw new NotImplementedException("issue 7: EncryptedChannel");
        }

        public byte[] EncryptString(string s)
        {
            throw new NotImplementedException("issue 7: EncryptedChannel");
        }

        public string DecryptString(byte[] data)
        {
            throw new NotImplementedException("issue 7: EncryptedChannel");
        }
    }
}
