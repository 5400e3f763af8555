using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lorralor.Core.Encryption
{
    /// <summary>
    /// Text encryption to base64: AES (the cipher Silverlight clients have) for the order service,
    /// TripleDES for the private config file. The key material here is a test value.
    /// </summary>
    public static class Encrypt
    {
        private const string Password = "test-password";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("test-salt");

        /// <summary>
        /// Key and IV are derived again on each call from the fixed password and salt, so the same
        /// text always gives the same output.
        /// </summary>
        public static string EncryptSilverlight(string text)
        {
            using (Aes aes = Aes.Create())
            using (var key = new Rfc2898DeriveBytes(Password, Salt, 1000, HashAlgorithmName.SHA1))
            {
                // Key and IV come from one derive-bytes stream in this order: with the default 256
                // bit key and 128 bit block, 32 key bytes are read, then 16 IV bytes. Swapping the
                // lines changes every output.
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);
                return Transform(aes.CreateEncryptor(), text);
            }
        }

        public static string EncryptTripleDes(string text)
        {
            using (TripleDES des = CreateTripleDes())
                return Transform(des.CreateEncryptor(), text);
        }

        public static string DecryptTripleDes(string text)
        {
            using (TripleDES des = CreateTripleDes())
            using (ICryptoTransform decryptor = des.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static TripleDES CreateTripleDes()
        {
            TripleDES des = TripleDES.Create();
            // The 16 byte MD5 hash serves as a two-key TripleDES key.
            des.Key = MD5.HashData(Encoding.UTF8.GetBytes(Password));
            des.Mode = CipherMode.ECB;
            return des;
        }

        private static string Transform(ICryptoTransform encryptor, string text)
        {
            // Transform disposes the transform it is given.
            using (encryptor)
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
