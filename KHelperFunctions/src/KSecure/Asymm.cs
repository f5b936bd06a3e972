/*
 * Seals and opens byte buffers with RSA-OAEP, taking keys as RSA key XML text. fnSecureBuffer cuts
 * the input into pieces that each fit one OAEP block and joins the cipher blocks; fnRestoreBuffer
 * splits at the key size and joins the decrypted pieces, so both keys must be the same size. The
 * string methods wrap these with UTF-8 and Base64, and exceptions surface only as return code 1.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// RSA (OAEP) encryption with keys as RSA key XML strings. Data longer than one RSA block is
    /// sealed block by block; the result is Base64 text.
    /// </summary>
    public class Asymm
    {
        #region Secure / Restore
        public int fnSecureBuffer(byte[] bData, string strPublicKey, ref byte[] bOutput)
        {
            try
            {
                using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider())
                {
                    oRsa.FromXmlString(strPublicKey);
                    // OAEP with SHA-1 uses 42 bytes of each block: a 2048-bit key leaves 256 - 42
                    // = 214 plain bytes per piece, so a 64-byte document key needs one block.
                    int nBlock = oRsa.KeySize / 8 - 42;
                    List<byte> lstOut = new List<byte>();
                    // The i == 0 term runs the loop once for empty input, producing one block that
                    // restores to zero bytes.
                    for (int i = 0; i < bData.Length || i == 0; i += nBlock)
                    {
                        byte[] bChunk = new byte[Math.Min(nBlock, bData.Length - i)];
                        Buffer.BlockCopy(bData, i, bChunk, 0, bChunk.Length);
                        // Each piece encrypts to exactly KeySize/8 bytes, which is how
                        // fnRestoreBuffer finds the block edges.
                        lstOut.AddRange(oRsa.Encrypt(bChunk, true));
                    }
                    bOutput = lstOut.ToArray();
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public int fnRestoreBuffer(byte[] bData, string strPrivateKey, ref byte[] bOutput)
        {
            try
            {
                using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider())
                {
                    oRsa.FromXmlString(strPrivateKey);
                    // Cipher blocks are split at the full key size, for example 256 bytes for 2048
                    // bits.
                    int nBlock = oRsa.KeySize / 8;
                    List<byte> lstOut = new List<byte>();
                    for (int i = 0; i < bData.Length; i += nBlock)
                    {
                        byte[] bChunk = new byte[Math.Min(nBlock, bData.Length - i)];
                        Buffer.BlockCopy(bData, i, bChunk, 0, bChunk.Length);
                        lstOut.AddRange(oRsa.Decrypt(bChunk, true));
                    }
                    bOutput = lstOut.ToArray();
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public int fnSecureString(string strData, string strPublicKey, ref string strOutput)
        {
            byte[] bOutput = null;
            int nRet = fnSecureBuffer(Encoding.UTF8.GetBytes(strData ?? ""), strPublicKey, ref bOutput);
            // strOutput is left unchanged when sealing fails.
            if (nRet == 0) { strOutput = Convert.ToBase64String(bOutput); }
            return nRet;
        }

        public int fnRestoreString(string strData, string strPrivateKey, ref string strOutput)
        {
            try
            {
                byte[] bOutput = null;
                // Invalid Base64 throws here and is returned as 1.
                int nRet = fnRestoreBuffer(Convert.FromBase64String(strData), strPrivateKey, ref bOutput);
                if (nRet == 0) { strOutput = Encoding.UTF8.GetString(bOutput); }
                return nRet;
            }
            catch (Exception)
            {
                return 1;
            }
        }
        #endregion
    }
}
