using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using KHelperFunctions;

namespace LibraryExample
{
    /// <summary>
    /// Secures a text for a recipient with GALVOLINTool, restores it with the recipient's private key,
    /// and mails the secured text to the recipient through KMailer (Exchange stand-in: the pickup folder).
    /// </summary>
    public class Program
    {
        public static int Main()
        {
            string strRecipient = "recipient@contoso.test";
            string strText = "Quarterly figures: 42";
            Directory.CreateDirectory("/tmp/quatefen-example");

            // The recipient's RSA key pair, as key XML
            string strPublicKey, strPrivateKey;
            using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider(2048))
            {
                strPublicKey = oRsa.ToXmlString(false);
                strPrivateKey = oRsa.ToXmlString(true);
            }

            string strSecured = GALVOLINTool.fnEncrypt(strText, strPublicKey, strRecipient);
            Console.WriteLine("Secured for " + strRecipient + ": " + strSecured.Length + " characters of Base64");
            string strRestored = GALVOLINTool.fnDecrypt(strSecured, strPrivateKey, strRecipient);
            Console.WriteLine("Restored with the private key: " + strRestored);
            Console.WriteLine("Restored by someone else: \"" + GALVOLINTool.fnDecrypt(strSecured, strPrivateKey, "other@contoso.test") + "\"");

            // Exchange (EWS) server URL, mailbox and password (passwords are handed over KHelper.Encrypt-ed)
            bool bSent = KMailer.fnSendEmailDirectly(strRecipient, "A secured text for you", strSecured,
                "https://127.0.0.1/EWS/Exchange.asmx", "sender@contoso.test", KHelper.Encrypt("mailbox password", ""), 1,
                "Quatefen Example", "sender@contoso.test");
            FileInfo oMail = new DirectoryInfo("/tmp/quatefen-example/mail").GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc).LastOrDefault();
            Console.WriteLine("Mail sent: " + bSent + (oMail == null ? "" : " -> " + oMail.FullName));
            return strRestored == strText && bSent ? 0 : 1;
        }
    }
}
