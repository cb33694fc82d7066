using System;
using System.IO;
using System.Security.Cryptography;

namespace Common
{
    public static class Encryption
    {
        /// <summary>
        /// Decrypts a file in the format of "openssl enc -aes-256-cbc -pbkdf2": "Salted__", an
        /// 8-byte salt, then the cipher text; key and IV come from PBKDF2-HMAC-SHA256 with 10000
        /// iterations.
        /// </summary>
        public static void DecryptFile(string inputFile, string outputFile, string password)
        {
            var data = File.ReadAllBytes(inputFile);
            var salt = new byte[8];
            Array.Copy(data, 8, salt, 0, salt.Length);

            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
            using (var aes = Aes.Create())
            {
                var keyIv = kdf.GetBytes(48);
                var key = new byte[32];
                var iv = new byte[16];
                Array.Copy(keyIv, key, key.Length);
                Array.Copy(keyIv, key.Length, iv, 0, iv.Length);

                using (var decryptor = aes.CreateDecryptor(key, iv))
                {
                    File.WriteAllBytes(outputFile, decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
