/*
 * Builds the HTML bodies of the secure-signing mails and sends each one through fnSend, which
 * calls KMailer.fnSendEmail and turns any exception into a logged false. Each public method
 * returns whether the send succeeded for its one recipient, or for the last recipient of a
 * signatory list. siteName is passed on both to fnGetManagerURL and to the mailer.
 */
using System;
using System.Reflection;

namespace KHelperFunctions
{
    /// <summary>
    /// The secure-signing notifications, sent through KMailer.fnSendEmail.
    /// </summary>
    public class KMailManager
    {
        #region Manager URL
        /// <summary>
        /// The manager portal's address from config (manager_url).
        /// </summary>
        public static string fnGetManagerURL(string siteName = "")
        {
            // With siteName "east", ConfigReader tries east.manager_url first and then
            // manager_url; a missing value becomes an empty string, leaving the link in the mail
            // with an empty href.
            string strManagerURL = ConfigReader.ConfigReader.fnReadWebConfigData("manager_url", siteName);
            return strManagerURL ?? "";
        }
        #endregion

        #region Secure sign notifications
        public static bool sendMail_FileSharedforSigningNotification(string strOwner, string strReference, string strSignatoryName, string strSignatoryEmail, string strFileExtension, string strFileName, string strMessage, string siteName = "")
        {
            // Form without a sign method: the empty value leaves the sign-method paragraph out of
            // the body.
            return sendMail_FileSharedforSigningNotificationNew(strOwner, strReference, strSignatoryName, strSignatoryEmail, strFileExtension, strFileName, strMessage, "", siteName);
        }

        public static bool sendMail_FileSharedforSigningNotificationNew(string strOwner, string strReference, string strSignatoryName, string strSignatoryEmail, string strFileExtension, string strFileName, string strMessage, string strSignMethod, string siteName = "")
        {
            // The sign-method and message paragraphs appear only when their texts are non-empty.
            string strBody = "<p><strong>" + strOwner + "</strong> has sent you the document <strong>" + strFileName + "</strong> to sign.</p>"
                + "<p>Reference: " + strReference + "</p>"
                + (string.IsNullOrEmpty(strSignMethod) ? "" : "<p>Sign method: " + strSignMethod + "</p>")
                + (string.IsNullOrEmpty(strMessage) ? "" : "<p>" + strMessage + "</p>")
                + "<p><a href=\"" + fnGetManagerURL(siteName) + "\">Open the manager</a></p>";
            return fnSend(strSignatoryEmail, "Document shared for signing: " + strFileName, strBody, "", siteName);
        }

        public static bool sendMail_DocuSignNotification(string strOwner, string strReference, string strSignatoryEmail, string strFileName, string strSignType, string siteName = "")
        {
            string strBody = "<p><strong>" + strSignatoryEmail + "</strong> has signed the document <strong>" + strFileName + "</strong>.</p>"
                + "<p>Reference: " + strReference + " (" + strSignType + ")</p>";
            // This notice goes to the owner, whose text is used as the recipient address.
            return fnSend(strOwner, "Document signed: " + strFileName, strBody, "", siteName);
        }

        /// <summary>
        /// Sends the signed document to each signatory of the comma-separated list; when bCompleted,
        /// the mail says that every signatory has signed.
        /// </summary>
        public static bool sendMail_DocSignedNotificationToSignatories(string strOwner, string strReference, string strSignatories, string strFileName, string strFilePath, string strSignType, bool bCompleted, string siteName = "")
        {
            bool bReturn = false;
            string strBody = "<p>The document <strong>" + strFileName + "</strong> from <strong>" + strOwner + "</strong> "
                + (bCompleted ? "has been signed by every signatory." : "has been signed.") + "</p>"
                + "<p>Reference: " + strReference + " (" + strSignType + ")</p>";
            foreach (string strSignatory in (strSignatories ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // bReturn is overwritten on each pass, so the result reflects only the last
                // signatory; an empty list returns false.
                bReturn = fnSend(strSignatory.Trim(), (bCompleted ? "Document completed: " : "Document signed: ") + strFileName, strBody, strFilePath, siteName);
            }
            return bReturn;
        }

        private static bool fnSend(string strEmail, string strSubject, string strBody, string strAttachment, string siteName)
        {
            try
            {
                return KMailer.fnSendEmail(strEmail, strSubject, strBody, "", "", strAttachmentFileName: strAttachment ?? "", bDeleteAttachment: false, siteName: siteName);
            }
            catch (Exception ex)
            {
                // The failure is logged with the recipient and site, then reported as false
                // instead of being thrown to the caller.
                KHelper.fnCaptureExceptionToLogs("KMailManager", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmail, siteName);
                return false;
            }
        }
        #endregion
    }
}
