/*
 * Encrypts and decrypts text with AES in CBC mode under one key built once from a fixed string, so
 * text encrypted by any instance decrypts in any other. Encrypt puts a fresh IV in front of the
 * cipher text, and Decrypt reads it back from there.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// AES-256-CBC under the app's fixed key; the text is Base64 of a random IV followed by the cipher text.
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        /// <summary>
        /// SHA-256 gives 32 bytes, which makes this a 256-bit AES key.
        /// </summary>
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Cyvotro.Common.Services.EncryptionService"));

        public string Encrypt(string plain)
        {
            if (plain == null)
            {
                return null;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // A new IV on every call means encrypting the same text twice gives different
                // output.
                aes.GenerateIV();
                // PKCS7 padding is the default, so a 5-byte text fills one 16-byte block and the
                // stored bytes total 32.
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
                var result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public string Decrypt(string cipher)
        {
            if (cipher == null)
            {
                return null;
            }

            var data = Convert.FromBase64String(cipher);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // BlockSize is 128 bits, so the first 16 bytes are the IV. Text that isn't Base64
                // throws FormatException, and bad padding makes DecryptCbc throw
                // CryptographicException.
                var ivLength = aes.BlockSize / 8;
                var plain = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
