/*
 * Encrypts and decrypts strings with TripleDES, using a key and IV held in static state. SetKey
 * and SetIV must both be called before either operation runs. Encrypt turns the UTF-8 bytes of the
 * text into Base64 ciphertext, and Decrypt undoes those steps in reverse order. A string therefore
 * comes back unchanged only when both calls use the same key and IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared
{
    internal static class CryptoUtils
    {
        /// <summary>
        /// Each delegate captures the array that was passed in, and a later SetKey or SetIV call
        /// replaces it for all operations that follow.
        /// </summary>
        private static Func<byte[]> s_getKey;
        private static Func<byte[]> s_getIV;

        internal static void SetKey(byte[] key)
        {
            s_getKey = () => key;
        }

        internal static void SetIV(byte[] iv)
        {
            s_getIV = () => iv;
        }

        internal static string Encrypt(string text)
        {
            byte[] encrypted;
            string result;

            EnsureInitialized();

            using (var alg = TripleDES.Create())
            {
                using (var encryptor = alg.CreateEncryptor(s_getKey(), s_getIV()))
                {
                    var inputBytes = Encoding.UTF8.GetBytes(text);
                    encrypted = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
                    result = Convert.ToBase64String(encrypted);
                }
            }

            return result;
        }

        internal static string Decrypt(string text)
        {
            byte[] cipherText;
            string result;

            EnsureInitialized();

            using (var alg = TripleDES.Create())
            {
                using (var decryptor = alg.CreateDecryptor(s_getKey(), s_getIV()))
                {
                    // Text that is not valid Base64 throws FormatException here, before any
                    // decryption is attempted.
                    cipherText = Convert.FromBase64String(text);
                    var resultBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                    result = Encoding.UTF8.GetString(resultBytes);
                }
            }

            return result;
        }

        private static void EnsureInitialized()
        {
            // Both must be set; setting only one of them still throws.
            if (s_getKey == null || s_getIV == null)
            {
                throw new InvalidOperationException(Strings.password_encryption_not_initialized);
            }
        }
    }
}
