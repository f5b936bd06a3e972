/*
 * Builds and opens the product's secured .gxk files with hybrid encryption. fnSecureBuffer draws a
 * random 64-byte document key and seals it for every recipient in Users with Asymm's RSA. It then
 * encrypts InputData with AES plus an HMAC under that key and writes header, version, security
 * XML, document XML and sealed content into OutputData. fnLoadGALVOLINFromBuffer parses the same
 * layout back into Users, Owner, the flags and Documents, and records where the sealed content
 * starts in nContentOffset. fnRestoreFromBuffer loads first when that offset is -1, then unseals
 * the key for one e-mail, checks the content and decrypts it; setting InputData resets the offset,
 * so a later restore always parses the new buffer first.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using KSecure;

namespace GALVOLIN
{
    /// <summary>
    /// The product's secured file (.gxk). One document is secured once with a random document key,
    /// and that key is sealed for every recipient's RSA public key. Layout (ints by BitConverter):
    ///   bytes 0-4   header (Constants.GXK_HEADER)
    ///   bytes 5-8   length of the version text
    ///   bytes 9-11  version text, e.g. "2.5"
    ///   bytes 12-15 length of the security XML
    ///   from 16     security XML: &lt;sec&gt;&lt;u&gt;&lt;email&gt;&lt;id/&gt;&lt;data/&gt;&lt;/email&gt;...&lt;/u&gt;&lt;securedby/&gt;&lt;securedforsync/&gt;&lt;/sec&gt;
    ///   then        4 bytes length of the document XML, the document XML (ends in &lt;/document&gt;)
    ///   then        the sealed content: AES-256-CBC IV (16 bytes), cipher bytes, HMAC-SHA256 (32 bytes)
    /// Return codes of the fn methods: 0 success, 1 bad input or file, 2 e-mail is not a recipient,
    /// 3 the document key could not be unsealed with the private key, 4 the content is damaged.
    /// </summary>
    public class GALVOLINFile
    {
        /// <summary>
        /// Split by fnCreateAes and fnComputeMac: bytes 0-31 key AES and bytes 32-63 key the HMAC;
        /// fnRestoreFromBuffer rejects an unsealed key of any other length with code 3.
        /// </summary>
        private const int KEY_LENGTH = 64;      // 32 bytes AES key + 32 bytes HMAC key
        /// <summary>
        /// AES block size; the IV is the first part of the sealed content.
        /// </summary>
        private const int IV_LENGTH = 16;
        /// <summary>
        /// Size of an HMAC-SHA256 result; the MAC is always the last 32 bytes of the file.
        /// </summary>
        private const int MAC_LENGTH = 32;

        private ArrayList arrUsers = new ArrayList();
        private ArrayList arrDocuments = new ArrayList();
        private string strOwner = "";
        private bool bSecuredForSync;
        private string strSignature = "";
        private string strSecondaryPasswordPrompt = "";
        private byte[] bInputData;
        private byte[] bOutputData;
        /// <summary>
        /// Start of the sealed content in InputData after a successful load; -1 means not loaded,
        /// which makes fnRestoreFromBuffer call fnLoadGALVOLINFromBuffer itself.
        /// </summary>
        private int nContentOffset = -1;

        #region Properties
        /// <summary>
        /// Recipients (QuatefenUser). Filled by fnAddUser before securing, or by fnLoadGALVOLINFromBuffer.
        /// </summary>
        public ArrayList Users
        {
            get { return arrUsers; }
            // A null list is replaced by an empty one, so the Count checks and foreach loops never
            // meet a null list.
            set { arrUsers = value ?? new ArrayList(); }
        }

        /// <summary>
        /// Documents (SecuredDocument); the first one is written when securing.
        /// </summary>
        public ArrayList Documents
        {
            // Read-only reference; documents are added through fnAddDocument, and a load replaces
            // the whole list with a new one.
            get { return arrDocuments; }
        }

        /// <summary>
        /// E-mail of who secured the file (securedby). When empty at securing time, the user flagged
        /// Owner is taken, else the first user.
        /// </summary>
        public string Owner
        {
            get { return strOwner; }
            set { strOwner = value ?? ""; }
        }

        public bool SecuredForSync
        {
            get { return bSecuredForSync; }
            set { bSecuredForSync = value; }
        }

        public string Signature
        {
            get { return strSignature; }
            set { strSignature = value ?? ""; }
        }

        public string SecondaryPasswordPrompt
        {
            get { return strSecondaryPasswordPrompt; }
            set { strSecondaryPasswordPrompt = value ?? ""; }
        }

        /// <summary>
        /// Plain data for fnSecureBuffer, or a whole secured file for fnLoadGALVOLINFromBuffer.
        /// </summary>
        public byte[] InputData
        {
            get { return bInputData; }
            set
            {
                bInputData = value;
                nContentOffset = -1;
            }
        }

        /// <summary>
        /// The secured file after fnSecureBuffer, or the plain data after fnRestoreFromBuffer.
        /// </summary>
        public byte[] OutputData
        {
            get { return bOutputData; }
        }
        #endregion

        #region Users and documents
        /// <summary>
        /// Adds a recipient; a user with the same e-mail (any case) is replaced.
        /// </summary>
        public void fnAddUser(QuatefenUser objUser)
        {
            // EmailId is never null because QuatefenUser's setter turns null into an empty string;
            // a blank or all-space e-mail is dropped without any result code.
            if (objUser == null || string.IsNullOrEmpty(objUser.EmailId.Trim()))
            {
                return;
            }
            QuatefenUser objExisting = fnFindUser(objUser.EmailId);
            if (objExisting != null)
            {
                // The old entry is removed and the new one appended, so a replaced user moves to
                // the end of the list, which is the order written to the security XML.
                arrUsers.Remove(objExisting);
            }
            arrUsers.Add(objUser);
        }

        public void fnAddDocument(SecuredDocument objDocument)
        {
            if (objDocument != null)
            {
                arrDocuments.Add(objDocument);
            }
        }

        private QuatefenUser fnFindUser(string strEmailId)
        {
            string strEmail = (strEmailId ?? "").Trim();
            foreach (QuatefenUser objUser in arrUsers)
            {
                if (objUser != null && string.Equals(objUser.EmailId.Trim(), strEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return objUser;
                }
            }
            return null;
        }
        #endregion

        #region Secure
        /// <summary>
        /// Secures InputData for every user in Users (each needs AsymmKey); the file goes to OutputData.
        /// </summary>
        public int fnSecureBuffer()
        {
            // Allocated before the try so the finally can wipe it whether securing succeeds,
            // returns early or throws.
            byte[] bKey = new byte[KEY_LENGTH];
            try
            {
                bOutputData = null;
                // OutputData is cleared first, so after any failure it is null rather than holding
                // an earlier file.
                if (bInputData == null || arrUsers.Count == 0)
                {
                    return 1;
                }
                // Without a document an empty SecuredDocument is added, so the document part
                // always has a name element to write.
                if (arrDocuments.Count == 0)
                {
                    arrDocuments.Add(new SecuredDocument());
                }

                using (RandomNumberGenerator oRng = RandomNumberGenerator.Create())
                {
                    // These 64 random bytes are the whole document key, shared by all recipients,
                    // so the content itself is encrypted only once.
                    oRng.GetBytes(bKey);
                }

                // seal the document key for every user
                Asymm objAsymm = new Asymm();
                foreach (QuatefenUser objUser in arrUsers)
                {
                    byte[] bSealed = null;
                    // Each user's AsymmKey seals the same key; with a 2048-bit RSA key the 64
                    // bytes fit one OAEP block, giving 256 sealed bytes and a 344-character Base64
                    // text. A failure for any user returns 1 at once, with earlier users'
                    // SecuredDataNode already replaced.
                    if (objAsymm.fnSecureBuffer(bKey, objUser.AsymmKey, ref bSealed) != 0)
                    {
                        return 1;
                    }
                    objUser.SecuredDataNode = Convert.ToBase64String(bSealed);
                }

                // The chosen owner is stored back in Owner, so it is what securedby holds and what
                // a second call reuses.
                strOwner = fnGetSecuredBy();
                byte[] bVersion = Encoding.UTF8.GetBytes(Constants.GXK_CURRENT_VERSION);
                byte[] bSecurity = Encoding.UTF8.GetBytes(fnGetSecurityXML());
                // Only the first document is written; any others in Documents stay in memory only.
                byte[] bDocument = Encoding.UTF8.GetBytes(((SecuredDocument)arrDocuments[0]).fnGetXML());
                // Sealed under the same key that was just sealed for the users; see fnSealContent
                // for the IV, cipher and MAC layout.
                byte[] bContent = fnSealContent(bInputData, bKey);

                using (MemoryStream oStream = new MemoryStream())
                {
                    // Written in the order fnLoadGALVOLINFromBuffer reads: the header has no
                    // length prefix, the three text parts carry one, and the content has none
                    // because it runs to the end of the buffer, so it must come last.
                    fnWrite(oStream, Encoding.ASCII.GetBytes(Constants.GXK_HEADER));
                    fnWrite(oStream, BitConverter.GetBytes(bVersion.Length));
                    fnWrite(oStream, bVersion);
                    fnWrite(oStream, BitConverter.GetBytes(bSecurity.Length));
                    fnWrite(oStream, bSecurity);
                    fnWrite(oStream, BitConverter.GetBytes(bDocument.Length));
                    fnWrite(oStream, bDocument);
                    fnWrite(oStream, bContent);
                    bOutputData = oStream.ToArray();
                }
                return 0;
            }
            catch (Exception)
            {
                // Any exception, including XML or crypto errors, becomes code 1 with no output.
                bOutputData = null;
                return 1;
            }
            finally
            {
                // Zeroes the document key on every exit, including the early returns inside the
                // try.
                Array.Clear(bKey, 0, bKey.Length);
            }
        }

        /// <summary>
        /// Order of choice: an explicit Owner, then the first user flagged Owner, then the first
        /// user; arrUsers[0] exists because fnSecureBuffer returns earlier on an empty list.
        /// </summary>
        private string fnGetSecuredBy()
        {
            if (!string.IsNullOrEmpty(strOwner))
            {
                return strOwner;
            }
            foreach (QuatefenUser objUser in arrUsers)
            {
                if (objUser.Owner)
                {
                    return objUser.EmailId;
                }
            }
            return ((QuatefenUser)arrUsers[0]).EmailId;
        }

        /// <summary>
        /// One email element per user in list order; signature and spp are written only when
        /// non-empty, and the loader reads a missing element as an empty string, so both cases come
        /// back the same.
        /// </summary>
        private string fnGetSecurityXML()
        {
            XmlDocument objXmlDoc = new XmlDocument();
            XmlElement objSec = objXmlDoc.CreateElement("sec");
            XmlElement objU = objXmlDoc.CreateElement("u");
            foreach (QuatefenUser objUser in arrUsers)
            {
                XmlElement objEmail = objXmlDoc.CreateElement("email");
                fnAppend(objXmlDoc, objEmail, "id", objUser.EmailId);
                fnAppend(objXmlDoc, objEmail, "data", objUser.SecuredDataNode);
                objU.AppendChild(objEmail);
            }
            objSec.AppendChild(objU);
            fnAppend(objXmlDoc, objSec, "securedby", strOwner);
            fnAppend(objXmlDoc, objSec, "securedforsync", bSecuredForSync ? "true" : "false");
            if (!string.IsNullOrEmpty(strSignature))
            {
                fnAppend(objXmlDoc, objSec, "signature", strSignature);
            }
            if (!string.IsNullOrEmpty(strSecondaryPasswordPrompt))
            {
                fnAppend(objXmlDoc, objSec, "spp", strSecondaryPasswordPrompt);
            }
            objXmlDoc.AppendChild(objSec);
            return objXmlDoc.OuterXml;
        }

        private static void fnAppend(XmlDocument objXmlDoc, XmlElement objParent, string strName, string strText)
        {
            XmlElement objElement = objXmlDoc.CreateElement(strName);
            // InnerText escapes markup characters, so an e-mail or prompt containing < or & still
            // parses on load; null gives an empty element.
            objElement.InnerText = strText ?? "";
            objParent.AppendChild(objElement);
        }

        private static void fnWrite(Stream oStream, byte[] bData)
        {
            oStream.Write(bData, 0, bData.Length);
        }
        #endregion

        #region Load / Restore
        /// <summary>
        /// Reads a secured file from InputData: version, Users (e-mail and sealed key), Owner,
        /// SecuredForSync, Signature, SecondaryPasswordPrompt and the document. Nothing is decrypted.
        /// </summary>
        public int fnLoadGALVOLINFromBuffer()
        {
            try
            {
                // All state is reset before parsing, so a failed load never leaves users or flags
                // from a previously loaded file.
                nContentOffset = -1;
                arrUsers = new ArrayList();
                arrDocuments = new ArrayList();
                strOwner = "";
                bSecuredForSync = false;
                strSignature = "";
                strSecondaryPasswordPrompt = "";

                byte[] bData = bInputData;
                byte[] bHeader = Encoding.ASCII.GetBytes(Constants.GXK_HEADER);
                // Needs at least the header and the version length field; shorter later parts make
                // fnReadPart throw, which the catch turns into 1.
                if (bData == null || bData.Length < bHeader.Length + 4)
                {
                    return 1;
                }
                for (int i = 0; i < bHeader.Length; i++)
                {
                    if (bData[i] != bHeader[i])
                    {
                        return 1;
                    }
                }

                int nOffset = bHeader.Length;
                string strVersion = Encoding.UTF8.GetString(fnReadPart(bData, ref nOffset));
                // Only versions 2.0 to 2.5 are accepted; a file marked 1.0 returns 1.
                if (!(strVersion == Constants.GXK_VERSION2 || strVersion == Constants.GXK_VERSION2_1 || strVersion == Constants.GXK_VERSION2_2 ||
                      strVersion == Constants.GXK_VERSION2_3 || strVersion == Constants.GXK_VERSION2_4 || strVersion == Constants.GXK_VERSION2_5))
                {
                    return 1;
                }

                fnLoadSecurityXML(Encoding.UTF8.GetString(fnReadPart(bData, ref nOffset)));

                SecuredDocument objDocument = new SecuredDocument();
                // A document part that does not parse as XML returns 1.
                if (!objDocument.fnLoadFromXML(Encoding.UTF8.GetString(fnReadPart(bData, ref nOffset))))
                {
                    return 1;
                }
                arrDocuments.Add(objDocument);

                // Whatever follows the document part is taken as the sealed content; its size is
                // checked only in fnOpenContent.
                nContentOffset = nOffset;
                return 0;
            }
            catch (Exception)
            {
                // Marks the buffer as not loaded, so a half-parsed file is never restored.
                nContentOffset = -1;
                return 1;
            }
        }

        /// <summary>
        /// Restores the plain data into OutputData for one recipient (e-mail, any case) with their RSA
        /// private key XML. Loads InputData first when fnLoadGALVOLINFromBuffer was not called.
        /// </summary>
        public int fnRestoreFromBuffer(string strEmailId, string strPrivateKey)
        {
            byte[] bKey = null;
            try
            {
                bOutputData = null;
                // Parses on demand; a caller that already loaded this InputData skips the second
                // parse.
                if (nContentOffset < 0 && fnLoadGALVOLINFromBuffer() != 0)
                {
                    return 1;
                }

                QuatefenUser objUser = fnFindUser(strEmailId);
                // Code 2 covers both an unknown e-mail and a recipient entry whose data element
                // was empty.
                if (objUser == null || string.IsNullOrEmpty(objUser.SecuredDataNode))
                {
                    return 2;
                }

                Asymm objAsymm = new Asymm();
                // Base64 text that does not decode throws and ends in code 1, not 3; an RSA
                // failure or an unsealed key that is not exactly 64 bytes gives 3.
                if (objAsymm.fnRestoreBuffer(Convert.FromBase64String(objUser.SecuredDataNode), strPrivateKey, ref bKey) != 0 || bKey == null || bKey.Length != KEY_LENGTH)
                {
                    return 3;
                }

                // Null means the content was too short or its MAC did not match under this key,
                // which gives code 4.
                byte[] bPlain = fnOpenContent(bInputData, nContentOffset, bKey);
                if (bPlain == null)
                {
                    return 4;
                }
                bOutputData = bPlain;
                return 0;
            }
            catch (Exception)
            {
                bOutputData = null;
                return 1;
            }
            finally
            {
                // bKey is still null when unsealing never ran, hence the check before wiping.
                if (bKey != null)
                {
                    Array.Clear(bKey, 0, bKey.Length);
                }
            }
        }

        /// <summary>
        /// Reads a 4-byte length and the bytes that follow it; throws when the buffer is too short.
        /// </summary>
        private static byte[] fnReadPart(byte[] bData, ref int nOffset)
        {
            // A part is a 4-byte length followed by that many bytes; at offset 5 with a stored
            // length of 3, the text comes from bytes 9-11 and the offset moves to 12.
            if (nOffset + 4 > bData.Length)
            {
                throw new InvalidDataException("Not a valid secured file");
            }
            int nLength = BitConverter.ToInt32(bData, nOffset);
            nOffset += 4;
            // Zero or negative lengths are rejected, so no part can be empty; comparing with the
            // remaining byte count instead of adding nOffset and nLength keeps a huge stored
            // length from overflowing int.
            if (nLength <= 0 || nLength > bData.Length - nOffset)
            {
                throw new InvalidDataException("Not a valid secured file");
            }
            byte[] bPart = new byte[nLength];
            Buffer.BlockCopy(bData, nOffset, bPart, 0, nLength);
            nOffset += nLength;
            return bPart;
        }

        private void fnLoadSecurityXML(string strSecurityXML)
        {
            XmlDocument objXmlDoc = new XmlDocument();
            objXmlDoc.LoadXml(strSecurityXML);

            // Each // path takes the first match anywhere in the security XML; a missing element
            // yields an empty string, or false for the flag.
            XmlNode objNode = objXmlDoc.SelectSingleNode("//securedby");
            strOwner = objNode != null ? objNode.InnerText : "";

            objNode = objXmlDoc.SelectSingleNode("//securedforsync");
            // Only the text true, after trimming and in any case, sets the flag.
            bSecuredForSync = objNode != null && objNode.InnerText.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

            objNode = objXmlDoc.SelectSingleNode("//signature");
            strSignature = objNode != null ? objNode.InnerText : "";

            objNode = objXmlDoc.SelectSingleNode("//spp");
            strSecondaryPasswordPrompt = objNode != null ? objNode.InnerText : "";

            // One QuatefenUser per email element in document order; AsymmKey stays empty because
            // the file holds only the sealed keys.
            foreach (XmlNode objEmailNode in objXmlDoc.SelectNodes("//email"))
            {
                QuatefenUser objUser = new QuatefenUser();
                XmlNode objIdNode = objEmailNode.SelectSingleNode("id");
                XmlNode objDataNode = objEmailNode.SelectSingleNode("data");
                objUser.EmailId = objIdNode != null ? objIdNode.InnerText : "";
                objUser.SecuredDataNode = objDataNode != null ? objDataNode.InnerText : "";
                // Flags the user whose trimmed e-mail matches securedby, ignoring case.
                objUser.Owner = string.Equals(objUser.EmailId.Trim(), strOwner.Trim(), StringComparison.OrdinalIgnoreCase);
                arrUsers.Add(objUser);
            }
        }
        #endregion

        #region Content
        /// <summary>
        /// AES-256-CBC with a random IV, then HMAC-SHA256 over IV and cipher: IV | cipher | MAC.
        /// </summary>
        private static byte[] fnSealContent(byte[] bPlain, byte[] bKey)
        {
            using (Aes oAes = fnCreateAes(bKey))
            {
                // A fresh random IV on each call, so securing the same data twice gives different
                // bytes.
                oAes.GenerateIV();
                byte[] bCipher;
                using (ICryptoTransform oEncryptor = oAes.CreateEncryptor())
                {
                    // PKCS7 always adds 1 to 16 padding bytes: 20 plain bytes give 32 cipher bytes
                    // and a sealed output of 16 + 32 + 32 = 80 bytes; empty input still gives one
                    // 16-byte block.
                    bCipher = oEncryptor.TransformFinalBlock(bPlain, 0, bPlain.Length);
                }
                byte[] bOut = new byte[IV_LENGTH + bCipher.Length + MAC_LENGTH];
                Buffer.BlockCopy(oAes.IV, 0, bOut, 0, IV_LENGTH);
                Buffer.BlockCopy(bCipher, 0, bOut, IV_LENGTH, bCipher.Length);
                // The HMAC covers the IV and cipher already copied into bOut and is placed right
                // after them.
                byte[] bMac = fnComputeMac(bKey, bOut, 0, IV_LENGTH + bCipher.Length);
                Buffer.BlockCopy(bMac, 0, bOut, IV_LENGTH + bCipher.Length, MAC_LENGTH);
                return bOut;
            }
        }

        /// <summary>
        /// Opens what fnSealContent made (from nOffset to the end of bData); null when damaged.
        /// </summary>
        private static byte[] fnOpenContent(byte[] bData, int nOffset, byte[] bKey)
        {
            int nLength = bData.Length - nOffset;
            // 64 bytes is the least a valid seal can be: the IV, one cipher block and the MAC.
            if (nLength < IV_LENGTH + 16 + MAC_LENGTH)
            {
                return null;
            }
            int nCipherLength = nLength - IV_LENGTH - MAC_LENGTH;
            byte[] bMac = fnComputeMac(bKey, bData, nOffset, IV_LENGTH + nCipherLength);
            // Every MAC byte is folded in without an early exit, so the time taken does not depend
            // on where the first mismatch is.
            int nDiff = 0;
            for (int i = 0; i < MAC_LENGTH; i++)
            {
                nDiff |= bMac[i] ^ bData[nOffset + IV_LENGTH + nCipherLength + i];
            }
            // Decryption runs only after the MAC matches, so damaged or wrongly keyed content
            // returns null instead of being decrypted.
            if (nDiff != 0)
            {
                return null;
            }

            using (Aes oAes = fnCreateAes(bKey))
            {
                byte[] bIV = new byte[IV_LENGTH];
                Buffer.BlockCopy(bData, nOffset, bIV, 0, IV_LENGTH);
                // The IV is taken from the file, replacing the one Aes.Create generated.
                oAes.IV = bIV;
                using (ICryptoTransform oDecryptor = oAes.CreateDecryptor())
                {
                    return oDecryptor.TransformFinalBlock(bData, nOffset + IV_LENGTH, nCipherLength);
                }
            }
        }

        private static Aes fnCreateAes(byte[] bKey)
        {
            Aes oAes = Aes.Create();
            oAes.Mode = CipherMode.CBC;
            oAes.Padding = PaddingMode.PKCS7;
            // Only the first half of the 64-byte document key goes to AES.
            byte[] bAesKey = new byte[32];
            Buffer.BlockCopy(bKey, 0, bAesKey, 0, 32);
            oAes.Key = bAesKey;
            return oAes;
        }

        private static byte[] fnComputeMac(byte[] bKey, byte[] bData, int nOffset, int nCount)
        {
            byte[] bMacKey = new byte[32];
            // The second half, bytes 32-63, keys the HMAC, so it never shares key bytes with AES.
            Buffer.BlockCopy(bKey, 32, bMacKey, 0, 32);
            using (HMACSHA256 oHmac = new HMACSHA256(bMacKey))
            {
                return oHmac.ComputeHash(bData, nOffset, nCount);
            }
        }
        #endregion
    }
}
