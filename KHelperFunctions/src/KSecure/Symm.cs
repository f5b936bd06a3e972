/*
 * Encrypts and decrypts text with AES in CBC mode and PKCS7 padding, using a 32-byte key made by
 * hashing the key text with SHA-256, so the same key text always gives the same key. Encrypt
 * prepends a fresh random IV to the cipher bytes and returns Base64. Decrypt reads the first
 * block-size bytes back as the IV and reports any failure as false. Symm passes both calls through
 * to SymmIOS and adds a random password that is fixed for the life of the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// Symmetric (AES) encryption of texts with a key derived from a key text.
    /// The result is Base64 text: a random IV followed by the cipher bytes.
    /// </summary>
    public class SymmIOS
    {
        #region Encrypt / Decrypt
        /// <summary>
        /// A null plain text is encrypted as empty. The output is the IV (16 bytes) followed by
        /// whole cipher blocks: 5 bytes of text pad to one 16-byte block, giving 32 bytes, or 44
        /// Base64 characters; empty text still yields one full padding block.
        /// </summary>
        public static string Encrypt(string strPlainText, string strKey)
        {
            using (Aes oAes = fnCreateAes(strKey))
            {
                // A new IV on each call means the same text and key give a different result every
                // time.
                oAes.GenerateIV();
                byte[] bData = Encoding.UTF8.GetBytes(strPlainText ?? "");
                using (ICryptoTransform oEncryptor = oAes.CreateEncryptor())
                {
                    byte[] bCipher = oEncryptor.TransformFinalBlock(bData, 0, bData.Length);
                    // Decrypt relies on this layout, with the IV first and the cipher bytes
                    // directly after it.
                    byte[] bOut = new byte[oAes.IV.Length + bCipher.Length];
                    Buffer.BlockCopy(oAes.IV, 0, bOut, 0, oAes.IV.Length);
                    Buffer.BlockCopy(bCipher, 0, bOut, oAes.IV.Length, bCipher.Length);
                    return Convert.ToBase64String(bOut);
                }
            }
        }

        /// <summary>
        /// Decrypts what Encrypt made with the same key text; false for a wrong key or damaged text.
        /// </summary>
        public static bool Decrypt(string strCipherText, string strKey, ref string strPlainText)
        {
            try
            {
                byte[] bIn = Convert.FromBase64String(strCipherText);
                using (Aes oAes = fnCreateAes(strKey))
                {
                    // BlockSize is in bits, so AES's 128 gives a 16-byte IV.
                    int nIVLength = oAes.BlockSize / 8;
                    // Input holding no more than an IV has no cipher bytes, so it is rejected
                    // before decrypting.
                    if (bIn.Length <= nIVLength) { return false; }
                    byte[] bIV = new byte[nIVLength];
                    Buffer.BlockCopy(bIn, 0, bIV, 0, nIVLength);
                    oAes.IV = bIV;
                    using (ICryptoTransform oDecryptor = oAes.CreateDecryptor())
                    {
                        // A wrong key or altered bytes usually leave padding that fails the PKCS7
                        // check; that throws and ends in the catch, which returns false.
                        byte[] bPlain = oDecryptor.TransformFinalBlock(bIn, nIVLength, bIn.Length - nIVLength);
                        // strPlainText is written only on success, so on failure the caller keeps
                        // whatever value it passed in.
                        strPlainText = Encoding.UTF8.GetString(bPlain);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // This also covers invalid Base64 and a null cipher text, which make
                // FromBase64String throw.
                return false;
            }
        }
        #endregion

        #region Key
        /// <summary>
        /// A null key text is hashed as empty. The caller owns the returned Aes and must dispose
        /// it, as both callers do with using.
        /// </summary>
        internal static Aes fnCreateAes(string strKey)
        {
            Aes oAes = Aes.Create();
            oAes.Mode = CipherMode.CBC;
            oAes.Padding = PaddingMode.PKCS7;
            using (SHA256 oSha = SHA256.Create())
            {
                oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(strKey ?? ""));
            }
            return oAes;
        }
        #endregion
    }

    /// <summary>
    /// Symmetric encryption of values kept in memory, with a password made once per process.
    /// </summary>
    public class Symm
    {
        /// <summary>
        /// "N" format gives 32 hex digits without dashes. The value is made once, when the type is
        /// first used, so anything encrypted with it can't be decrypted in a later process.
        /// </summary>
        private static readonly string m_strDynamicPassword = Guid.NewGuid().ToString("N");

        public static string fnGetDynamicPassword()
        {
            return m_strDynamicPassword;
        }

        public static string Encrypt(string strPlainText, string strKey)
        {
            return SymmIOS.Encrypt(strPlainText, strKey);
        }

        public static bool Decrypt(string strCipherText, string strKey, out string strPlainText)
        {
            // Starting from "" means a failed decryption hands the caller an empty string.
            strPlainText = "";
            return SymmIOS.Decrypt(strCipherText, strKey, ref strPlainText);
        }
    }
}
