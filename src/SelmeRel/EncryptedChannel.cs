using System;
using System.Security.Cryptography;
using System.Text;

namespace SelmeRel
{
    /// <summary>AES encryption of the texts on a repeater channel.</summary>
    public class EncryptedChannel
    {
        public byte[] encryptionKey;

        /// <summary>
        /// Returns a random key of the default AES size; assign it to encryptionKey before
        /// encrypting or decrypting.
        /// </summary>
        public byte[] MakeKey()
        {
            using (Aes aes = Aes.Create())
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }

        /// <summary>The IV comes first in the result, the cipher text after it.</summary>
        public byte[] EncryptString(string s)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                // A fresh random IV for every call, so the same text encrypted twice gives
                // different bytes.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(s);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // Layout is IV then cipher text; with the default PKCS7 padding a 5-byte UTF-8
                    // string gives 16 + 16 = 32 bytes.
                    byte[] data = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, data, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, data, aes.IV.Length, cipher.Length);
                    return data;
                }
            }
        }

        public string DecryptString(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                // BlockSize is 128 bits for AES, so the first 16 bytes are taken as the IV,
                // matching what EncryptString writes first; fewer than 16 bytes of data make
                // BlockCopy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }
    }
}
