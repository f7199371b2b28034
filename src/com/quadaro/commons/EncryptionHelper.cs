/*
 * Encrypt and Decrypt are inverses: each builds AES with the same derived key, Encrypt puts a new
 * IV in front of the cipher text, and Decrypt takes it back off.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.quadaro.commons
{
    /// <summary>
    /// Keeps the back end's files on disk unreadable as plain text: AES with a fresh IV written
    /// before the cipher text, all in Base64.
    /// </summary>
    public class EncryptionHelper
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("QuadaRo.Agent.Salt");
        private const string Passphrase = "QuadaRo Strategy Network local store";

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            // PBKDF2 over the fixed passphrase and salt with 1000 iterations, so every call
            // derives the same key; 32 bytes make it AES-256.
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
            {
                aes.Key = derived.GetBytes(32);
            }
            return aes;
        }

        public static string Encrypt(string text)
        {
            using (Aes aes = CreateAes())
            using (MemoryStream output = new MemoryStream())
            {
                // A new random IV on each call, so encrypting the same text twice gives different
                // output.
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                // The CryptoStream must be disposed before ToArray so that it writes the final
                // padded block; ToArray still works on the MemoryStream it closes.
                using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes())
            {
                // BlockSize is 128 bits, so the first 16 bytes are the IV; input of under 16 bytes
                // makes Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
