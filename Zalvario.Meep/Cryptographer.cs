/*
 * Encrypts and decrypts strings with AES, producing and taking Base64 text. Each call builds a new
 * Aes instance whose key and IV come only from the Cypher code. Two instances with the same code
 * therefore write and read the same ciphertexts. Text encrypted under one code does not decrypt
 * under the other.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalvario.Meep
{
    /// <summary>
    /// Encrypts stored credentials with AES, under a key that depends on the code.
    /// </summary>
    public class Cryptographer
    {
        public enum Code { DatabaseSpecific, msp }

        public Code Cypher { get; }

        public Cryptographer(Code code)
        {
            Cypher = code;
        }

        public string Encrypt(string text)
        {
            using (var aes = CreateAes())
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public string Decrypt(string cipherText)
        {
            // Null, empty or blank input decrypts to "" without using AES.
            if (string.IsNullOrWhiteSpace(cipherText))
                return "";
            using (var aes = CreateAes())
            {
                var bytes = Convert.FromBase64String(cipherText.Trim());
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            // The 32-byte SHA-256 hash gives an AES-256 key. The IV is the 16-byte MD5 of that
            // hash, so it is the same on every call with the same code.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Zalvario.Meep." + Cypher));
            aes.Key = hash;
            aes.IV = MD5.HashData(hash);
            return aes;
        }
    }
}
