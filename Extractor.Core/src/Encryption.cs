/*
 * AES string encryption that puts a random IV in front of the ciphertext and Base64-encodes the
 * pair, while decryption splits that IV back off before decrypting. PasswordEncryption supplies
 * one process-wide key to both directions, so text encrypted under one key setting decrypts only
 * under the same setting.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Extractor.Core
{
    /// <summary>
    /// Wraps Encryption with the key named by the EXTRACTOR_PASSWORD_KEY setting, else the one
    /// this assembly has always used. AES needs its UTF-8 bytes to be 16, 24 or 32 long.
    /// </summary>
    static public class PasswordEncryption
    {
        /// <summary>
        /// Read once when the class is first used; changing the environment variable afterwards
        /// does not affect a running process.
        /// </summary>
        private static readonly string Key = Environment.GetEnvironmentVariable("EXTRACTOR_PASSWORD_KEY") ?? "PLACEHOLDER_KEY_32_CHARACTERS___";

        public static string DecryptPassword(string password)
        {
            return Encryption.DecryptString(password, Key);
        }

        public static string EncryptPassword(string password)
        {
            return Encryption.EncryptString(password, Key);
        }
    }

    public class Encryption
    {
        public static string EncryptString(string text, string keyString)
        {
            var key = Encoding.UTF8.GetBytes(keyString);

            // Aes.Create generates a fresh random IV, so encrypting the same text twice gives
            // different output.
            using (var aesAlg = Aes.Create())
            using (var encryptor = aesAlg.CreateEncryptor(key, aesAlg.IV))
            using (var msEncrypt = new MemoryStream())
            {
                // The writer and crypto stream must be disposed before the buffer is read, because
                // disposing flushes the final padded block.
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(text);
                }

                var iv = aesAlg.IV;

                var encryptedContent = msEncrypt.ToArray();

                // Output layout is IV bytes (16 for AES) followed by the ciphertext; DecryptString
                // depends on this order.
                var result = new byte[iv.Length + encryptedContent.Length];

                Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                Buffer.BlockCopy(encryptedContent, 0, result, iv.Length, encryptedContent.Length);

                return Convert.ToBase64String(result);
            }
        }

        public static string DecryptString(string cipherText, string keyString)
        {
            var fullCipher = Convert.FromBase64String(cipherText);

            // 16 is the AES block size, matching the IV length EncryptString writes first.
            var iv = new byte[16];
            var cipher = new byte[fullCipher.Length - iv.Length];

            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);
            var key = Encoding.UTF8.GetBytes(keyString);
            using (var aesAlg = Aes.Create())
            using (var decryptor = aesAlg.CreateDecryptor(key, iv))
            {
                string result;
                using (var msDecrypt = new MemoryStream(cipher))
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    // The StreamReader decodes the plaintext as UTF-8, matching the StreamWriter
                    // default; a wrong key can fail the padding check and throw
                    // CryptographicException.
                    result = srDecrypt.ReadToEnd();
                }

                return result;
            }
        }
    }
}
