using System;
using System.Reflection;
namespace KHelperFunctions
{
    /// <summary>
    /// This class has wrapper function to Compress and extract contents of GALVOLIN files
    /// </summary>
    public class GALVOLINTool
    {
        /// <summary>
        /// This function encrypts data using the email address and public key recipient
        /// </summary>
        /// <param name="strDataToEncrypt"></param>
        /// <param name="strPublicKey"></param>
        /// <param name="strEmailAddress"></param>
        /// <returns></returns>
        public static string fnEncrypt(string strDataToEncrypt, string strPublicKey, string strEmailAddress)
        {
            string strEncryptedData = "";
            try
            {
                GALVOLIN.GALVOLINFile galvolin = new GALVOLIN.GALVOLINFile();
                GALVOLIN.QuatefenUser user = new GALVOLIN.QuatefenUser();
                user.AsymmKey = strPublicKey;
                user.EmailId = strEmailAddress;
                user.Owner = true;
                galvolin.fnAddUser(user);

                GALVOLIN.SecuredDocument doc = new GALVOLIN.SecuredDocument();
                doc.Name = "DATA";
                galvolin.InputData = System.Text.Encoding.UTF8.GetBytes(strDataToEncrypt);
                galvolin.fnAddDocument(doc);
                if (galvolin.fnSecureBuffer() == 0)
                {
                    strEncryptedData = System.Convert.ToBase64String(galvolin.OutputData);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged; the caller gets an empty string.
                KHelper.fnCaptureExceptionToLogs("GALVOLINTool", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return strEncryptedData;
        }

        /// <summary>
        /// This function decrypts data using the email address and private key of GX
        /// </summary>
        /// <param name="strDataToDecryopt"></param>
        /// <param name="strPrivateKey"></param>
        /// <param name="strEmailAddress"></param>
        /// <returns></returns>
        public static string fnDecrypt(string strDataToDecryopt, string strPrivateKey, string strEmailAddress)
        {
            string strDecryptedData = "";
            try
            {
                GALVOLIN.GALVOLINFile galvolin = new GALVOLIN.GALVOLINFile();
                galvolin.InputData = System.Convert.FromBase64String(strDataToDecryopt);
                if (galvolin.fnLoadGALVOLINFromBuffer() == 0)
                {
                    if (galvolin.fnRestoreFromBuffer(strEmailAddress, strPrivateKey) == 0)
                    {
                        strDecryptedData = System.Text.Encoding.UTF8.GetString(galvolin.OutputData);
                    }
                }

            }
            catch (Exception ex)
            {
                // The failure is logged; the caller gets an empty string.
                KHelper.fnCaptureExceptionToLogs("GALVOLINTool", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return strDecryptedData;
        }

    }
}
