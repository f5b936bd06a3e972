/*
 * Sends notification emails and builds the HTML that wraps them. fnSendEmail reads a per-site
 * appliance folder and loads a configuration file from it. It wraps the caller's body in a
 * configured template or the built-in layout, then sends through an Exchange MailClient or
 * System.Net.Mail SMTP, chosen by the configured server type. fnSendEmailDirectly and
 * fnSendEmailUsingSMTP skip that file and take every server detail from their arguments;
 * fnSendEmailDirectly picks a custom SMTP, AmazonMailClient or Exchange path from a prefix of its
 * server string. The private Top/Bottom helper pairs return matching opening and closing HTML
 * halves that must be joined around the message body.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net.Mail;
namespace KHelperFunctions
{
    public class KMailer
    {
        /// <summary>
        /// The private constructor stops instances being created from outside, so every method here
        /// is called statically on the class.
        /// </summary>
        private KMailer()
        {

        }
        /// <summary>
        /// Returns true only after the configured transport reports success. It returns false when
        /// the appliance folder or configuration file is missing, when the server type is neither 0
        /// nor 1, or when the send itself fails. Exceptions raised while preparing the message,
        /// such as MailAddress rejecting an address, are logged and rethrown by the outer catch.
        /// Callers therefore have to handle both a false result and an exception.
        /// </summary>
        public static bool fnSendEmail(string strEmailID, string strSubject, string strMailBody, string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText, string strReplyTo = "", string strPreamble = "", string strHelpURL = "", bool bSendEmailDirectly = false, string strAdditionalData = "", string strAttachmentFileName = "", bool bIgnoreHeaderAndFooter = false, bool bSendBCC = false, string strSendersEmailAddress = "notifications@vendor.example", string strSendersName = "Quatefen Security", bool bSendEmailViaAmazon = false, bool bHTML = true, bool bDeleteAttachment = true, string siteName = "", bool bGeofenced = false)
        {
            KHelper.fnCaptureInfoToLogs("Send email Function",false,"");
            // Holds the CC part split off a pipe-separated recipient string. It stays empty when
            // the recipient string has no pipe, and both transport branches then add no CC
            // recipients.
            string strCCecipients = "";
            // A pipe separates the To list from the CC list: "a|b" leaves strEmailID as "a" and
            // strCCecipients as "b". Only the first two non-empty pipe parts are kept, so anything
            // after a second pipe is dropped. With one non-empty part, as in "a|",
            // RemoveEmptyEntries leaves a single entry and nothing is reassigned; the trailing
            // pipe is removed later by the recipient split, which also treats '|' as a separator.
            if (strEmailID.Contains("|"))
            {
                try
                {
                    char[] RecipientSeperator = { '|' };
                    string[] arrSendList = strEmailID.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                    if (arrSendList.Length > 1)
                    {
                        strEmailID = arrSendList[0];
                        strCCecipients = arrSendList[1];
                    }
                }
                catch (Exception)
                {
                    KHelper.fnCaptureInfoToLogs("Unable to resolve the email list sent", false, "");
                }
            }
            string strManageURLAddress = KMailManager.fnGetManagerURL(siteName);
            // The method's result. It becomes true only inside the two transport branches after a
            // successful send, so every other path through the method returns false.
            bool bTest = false;
            try
            {
                //if html, replace the bold tags with colour on to make it stand out
                if (bHTML)
                {
                    // The replacement runs on the caller's body before it is merged into any
                    // template, so template markup keeps its own strong tags. Every strong element
                    // in the body becomes a blue span with normal weight.
                    strMailBody = strMailBody.Replace("<strong>", "<span style=\"color:#4687ff;font-weight:normal;\">").Replace("</strong>", "</span>");
                }
                // Locate the hybrid configuration file
                string strAppliancePath = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder",siteName);
                // Stays empty when no appliance folder is configured, which sends control to the
                // "Cannot locate" branch below, so the method returns false without throwing.
                string strHybridCompleteFilePath = "";
                if (!string.IsNullOrEmpty(strAppliancePath))
                {
                    // A backslash is added when missing, so the configuration file name joins onto
                    // the folder as a separate path segment instead of being glued to the last
                    // folder name.
                    if (!strAppliancePath.EndsWith("\\"))
                    {
                        strAppliancePath = strAppliancePath + "\\";
                    }
                    // The full file path is what the existence check and the KConfigMgr
                    // constructor below use.
                    strHybridCompleteFilePath = strAppliancePath = strAppliancePath + "QuatefenConfig.xml";
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("Error: Need to configure the appliance folder in web.config",false,"");
                }
                // The existence check runs before KConfigMgr is created. A missing file is only
                // logged, leaves bTest false and does not throw.
                if (!string.IsNullOrEmpty(strHybridCompleteFilePath) && System.IO.File.Exists(strHybridCompleteFilePath))
                {
                    KHelper.fnCaptureInfoToLogs("Reading configuration from: " + strHybridCompleteFilePath, false, "");
                    KConfigManager.KConfigMgr hybridCfg = new KConfigManager.KConfigMgr(strHybridCompleteFilePath);
                    // Receives the final body in one of four shapes: plain wrapper, configured
                    // template, built-in layout or plain text. Both transports send exactly this
                    // string.
                    string strEmailBody = "";
                    // Sort out the email headers and footers
                    if (bHTML)
                    {
                        //First check to see that its not forced
                        string strEmailHTML = "$EMAIL_MESSAGE$";
                        // When headers and footers are ignored, strEmailHTML keeps only the
                        // placeholder token. Because that token is not blank, control takes the
                        // minimal wrapper below rather than the built-in fnEmailTop/fnEmailBottom
                        // layout.
                        if (bIgnoreHeaderAndFooter == false)
                        {
                            // The template comes from the "email_html" key of the "general"
                            // section and may be stored encrypted with the same key constant used
                            // for the server passwords.
                            strEmailHTML = hybridCfg.fnGetStringValue("general", "email_html");
                            string strPlaintext = "";
                            if (!string.IsNullOrEmpty(strEmailHTML))
                            {
                                // If decryption fails, strEmailHTML keeps the stored value
                                // unchanged, and that raw value is then used as the template text.
                                if (KSecure.SymmIOS.Decrypt(strEmailHTML, KSecure.Constants.IOSEXCHANGE, ref strPlaintext))
                                {
                                    strEmailHTML = strPlaintext;
                                }
                            }
                        }
                        // There are three outcomes here. The ignore flag gives a bare html/body
                        // wrapper around the caller's body. A template gives a preamble block,
                        // then the template with its placeholder replaced. A blank or missing
                        // template falls to the else branch and the built-in layout.
                        if (!string.IsNullOrWhiteSpace(strEmailHTML))
                        {
                            string strSB = "";
                            strSB = strSB + "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">";
                            strSB = strSB + "<html>";
                            strSB = strSB + "<head>";
                            strSB = strSB + "<title>Quatefen</title>";
                            strSB = strSB + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\">";
                            strSB = strSB + "</head>";
                            strSB = strSB + "<body bgcolor=\"#ffffff\" leftmargin=\"0\" topmargin=\"0\" marginwidth=\"0\" marginheight=\"0\">";
                            if (bIgnoreHeaderAndFooter == false)
                            {
                                // The preamble is trimmed first, so a preamble of only whitespace
                                // adds no block at all.
                                strPreamble = strPreamble.Trim();
                                if (strPreamble != "")
                                {
                                    strSB = strSB + "    <div align=\"left\" width=\"100%\" style=\"border: none; background-color: #ffffff;text-align: left; padding: 30px;font-family: Helvetica, Arial, sans-serif;font-size: 14px; color: #333333;\" border=\"0\">";
                                    strSB = strSB + "    <p>";
                                    strSB = strSB + strPreamble;
                                    strSB = strSB + "    </p>";
                                    strSB = strSB + "    <hr/>";
                                    strSB = strSB + "    </div>";
                                }

                                strSB = strSB + strEmailHTML;
                                // The placeholder is replaced after the preamble and template are
                                // joined, so every occurrence of $EMAIL_MESSAGE$ receives the
                                // body, including one inside the preamble text. A template without
                                // the placeholder carries no body.
                                strSB = strSB.Replace("$EMAIL_MESSAGE$", strMailBody);
                            }
                            else
                            {
                                // With the ignore flag set, neither the preamble nor a template is
                                // added; the caller's body goes straight inside the body tag.
                                strSB = strSB + strMailBody;
                            }
                           
                            strSB = strSB + "</body>";
                            strSB = strSB + "</html>";
                            strEmailBody = strSB;
                        }
                        else
                        {
                            // fnEmailTop leaves a paragraph and several nested tables open, and
                            // fnEmailBottom closes them. The caller's body must therefore sit
                            // between the two calls, in this order.
                            strEmailBody = fnEmailTop(strPreamble);
                            strEmailBody = strEmailBody + strMailBody;
                            strEmailBody = strEmailBody + fnEmailBottom(strHelpURL,strResellerEmailLogoFileName,strResellerURLSubdomainReplacementText,siteName);
                        }
                    }
                    else
                    {
                        // Plain-text messages get no markup. A non-empty preamble is separated
                        // from the body by one blank line (two CRLF pairs).
                        if (!string.IsNullOrEmpty(strPreamble))
                        {
                            strEmailBody = strPreamble + "\r\n\r\n";
                        }
                        strEmailBody = strEmailBody + strMailBody;
                    }

                    // Email send of body
                    int nEmailServerType = hybridCfg.fnGetIntValue("general", "emailservertype");
                    // The value read from "emailservertype" selects the transport: 0 for the
                    // Exchange MailClient and 1 for SMTP. Any other value is logged and no mail is
                    // sent.
                    if (nEmailServerType == 0)
                    {
                        //Exchange email server type 
                        string strExchangeURL = hybridCfg.fnGetStringValue("general", "exchange_url");
                        string strExchangeUsername = hybridCfg.fnGetStringValue("general", "exchange_user");
                        string strEncryptedExchangePassword = hybridCfg.fnGetStringValue("general", "exchange_secured_password");
                        string strPlainTextPassword = "";
                        KHelper.fnCaptureInfoToLogs("Mail server URL: " + strExchangeURL, false, "");
                        KHelper.fnCaptureInfoToLogs("Mail server User: " + strExchangeUsername, false, "");
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress, false, "");
                        // An empty stored password skips decryption and leaves
                        // strPlainTextPassword empty. The send still goes ahead; only the log line
                        // below records the missing password.
                        if (!string.IsNullOrEmpty(strEncryptedExchangePassword))
                        {
                            KSecure.SymmIOS.Decrypt(strEncryptedExchangePassword, KSecure.Constants.IOSEXCHANGE, ref strPlainTextPassword);
                        }
                        if (!string.IsNullOrEmpty(strPlainTextPassword))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay",false,"");
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("ERROR: Unable to obtain password from the configuration!",false,"");
                        }
                        // The client gets its server URL and credentials first; recipients, body
                        // and attachment are added next, and SendMail is called last.
                        MailClient mc = new MailClient();
                        mc.ServerUrl = strExchangeURL;
                        mc.Username = strExchangeUsername;
                        mc.Password = strPlainTextPassword;
                        // Commas, semicolons, spaces and pipes all separate addresses, and empty
                        // pieces are dropped: "a; b,,c" yields the three recipients a, b and c.
                        char[] RecipientSeperator = { ',', ';', ' ', '|' };
                        string[] arrRecipients = strEmailID.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string strRecipient in arrRecipients)
                        {
                            mc.Recipients.Add(strRecipient);
                        }

                        if (!string.IsNullOrEmpty(strCCecipients))
                        {
                            string[] arrCCRecipients = strCCecipients.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string strCC in arrCCRecipients)
                            {
                                mc.CcRecipients.Add(strCC);
                            }
                        }
                        mc.Subject = strSubject;
                        // BodyType comes from the Exchange Web Services namespace imported at the
                        // top, and it follows the same bHTML flag that chose the body layout.
                        if (bHTML)
                        {
                            mc.BodyType = BodyType.HTML;
                        }
                        else
                        {
                            mc.BodyType = BodyType.Text;
                        }
                        mc.Body = strEmailBody;
                        // A BCC copy goes to strReplyTo only when bSendBCC is set and an address
                        // is supplied. The reply-to value is used for nothing else in this branch.
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            mc.BccRecipients.Add(strReplyTo);
                        }
                        // In this branch a missing attachment file is skipped without any log
                        // entry, and the file is not deleted afterwards whatever bDeleteAttachment
                        // says.
                        if (!string.IsNullOrEmpty(strAttachmentFileName))
                        {
                            if (System.IO.File.Exists(strAttachmentFileName))
                            {
                                mc.Attachments.Add(strAttachmentFileName);
                            }
                        }
                        KHelper.fnCaptureInfoToLogs("Mail body prepared and ready to send to the server",false,"");
                        //Send mail
                        int n = mc.SendMail();
                        KHelper.fnCaptureInfoToLogs("Result from SendMail function: " + n.ToString(), false, "");
                        // SendMail returns 0 on success; any other value counts as failure, and
                        // the client's Error text is logged below.
                        if (n == 0)
                        {
                            bTest = true;
                        }
                        else
                        {
                            bTest = false;
                        }
                        if (!bTest)
                        {
                            KHelper.fnCaptureInfoToLogs("Obtained Error: "+mc.Error,false,"");

                        }
                    }
                    else if(nEmailServerType == 1)
                    {
                        //email server type is SMTP
                        string strSMTP = hybridCfg.fnGetStringValue("general", "smtpserver");
                        int nport = hybridCfg.fnGetIntValue("general", "smtpport");
                        string strSMTPuser = hybridCfg.fnGetStringValue("general", "smtploginid");
                        string strEncodedPW = hybridCfg.fnGetStringValue("general", "smtp_secured_password");
                        string strSMTPFrom = hybridCfg.fnGetStringValue("general", "smtp_mail_from");
                        string strSMTPFromName = hybridCfg.fnGetStringValue("general", "smtp_mail_from_displayName");
                        // With no configured display name, the From address itself is used as the
                        // display name.
                        if(string.IsNullOrEmpty(strSMTPFromName))
                        {
                            strSMTPFromName = strSMTPFrom;
                        }
                        bool bSMTPSSL = hybridCfg.fnGetBooleanValue("general", "smtpissecured");
                        string strSMTPPW = "";
                        KHelper.fnCaptureInfoToLogs("SMTP Server: " + strSMTP, false, "");
                        KHelper.fnCaptureInfoToLogs("SMTP Port: " + nport.ToString(), false, "");
                        KHelper.fnCaptureInfoToLogs("SMTP Username: " + strSMTPuser, false, "");
                        KHelper.fnCaptureInfoToLogs("SMTP Secured: " + bSMTPSSL.ToString(), false, "");
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress, false, "");

                        if (!string.IsNullOrEmpty(strEncodedPW))
                        {
                            KSecure.SymmIOS.Decrypt(strEncodedPW, KSecure.Constants.IOSEXCHANGE, ref strSMTPPW);
                        }
                        if (!string.IsNullOrEmpty(strSMTPPW))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay",false,"");
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("SMTP Password: Not configured!",false,"");
                        }
                        // Write message of mail
                        MailMessage mail = new MailMessage();
                        //first check to see that the sender portal has sent in a new email address
                        //if yes, then use that otherwise we use the email address is specified in the config ile
                        if (!string.IsNullOrEmpty(strSendersEmailAddress))
                        {
                            strSMTPFrom = strSendersEmailAddress;
                        }
                        if (!string.IsNullOrEmpty(strSendersName))
                        {
                            strSMTPFromName = strSendersName;
                        }

                        // MailAddress throws on an empty or malformed address. This happens
                        // outside the send's try block, so the exception reaches the outer catch
                        // and is rethrown to the caller.
                        mail.From = new MailAddress(strSMTPFrom, strSMTPFromName);
                        char[] RecipientSeperator = { ',', ';', ' ', '|' };
                        string[] arrRecipients = strEmailID.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strRecipient in arrRecipients)
                        {
                            // Each recipient is parsed by MailAddress, so one malformed address
                            // ends the whole method with an exception rather than a false result,
                            // and nothing is sent.
                            mail.To.Add(new MailAddress(strRecipient));
                        }
                        if (!string.IsNullOrEmpty(strCCecipients))
                        {
                            string[] arrCCRecipients = strCCecipients.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string strCC in arrCCRecipients)
                            {
                                mail.CC.Add(new MailAddress(strCC));
                            }
                        }
                        // Unlike the Exchange branch, there is no existence check here. A missing
                        // file makes the Attachment constructor throw, and that exception
                        // propagates out of the method.
                        if(!string.IsNullOrEmpty(strAttachmentFileName))
                        {
                            //don't attach the manifest file when its non legacy
                            if (bGeofenced == false)
                            {
                                mail.Attachments.Add(new System.Net.Mail.Attachment(strAttachmentFileName));
                            }
                        }
                        mail.Subject = strSubject;
                        mail.Body = strEmailBody;
                        mail.IsBodyHtml = bHTML;
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            mail.Bcc.Add(new MailAddress(strReplyTo));
                        }
                        // The using block disposes the SmtpClient whether Send succeeds or throws.
                        using (SmtpClient smtp = new SmtpClient(strSMTP, nport))
                        {
                            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // Credentials are set only when both the user name and the password
                            // are present. If either is empty, the client sends with no
                            // credentials.
                            if (string.IsNullOrEmpty(strSMTPuser) || string.IsNullOrEmpty(strSMTPPW))
                            {
                                // Mono has no default (Windows) credentials: without a login the mail goes unauthenticated
                                smtp.Credentials = null;
                            }
                            else
                            {
                                smtp.UseDefaultCredentials = false;
                                smtp.Credentials = new System.Net.NetworkCredential(strSMTPuser, strSMTPPW);
                            }
                            smtp.EnableSsl = bSMTPSSL;
                            try
                            {
                                // Add timeout to the smtp mail. You can set this in the web config smtpmailtimeout val
                                // It needs to be in milliseconds
                                string _timeoutStr = ConfigReader.ConfigReader.fnReadWebConfigData("smtpmailtimeout", siteName);
                                // The timeout is read per site and must be in milliseconds.
                                // Non-numeric text makes Convert.ToInt32 throw FormatException,
                                // which the catch below reports as a failed send. Without a
                                // setting, SmtpClient keeps its default of 100000 ms.
                                if (!string.IsNullOrEmpty(_timeoutStr))
                                {
                                    int _timeoutVal = Convert.ToInt32(_timeoutStr);
                                    smtp.Timeout = _timeoutVal;
                                }

                                smtp.Send(mail);
                                // Reached only when Send returns without throwing, so true here
                                // means the SMTP server accepted the message.
                                bTest = true;
                                KHelper.fnCaptureInfoToLogs("Email sent successfully.", false, "");
                            }
                            catch (Exception error)
                            {
                                // Send and timeout failures are logged and turned into a false
                                // result rather than rethrown, unlike failures while the message
                                // was being built.
                                bTest = false;
                                KHelper.fnCaptureInfoToLogs("Failed to send email using the SMTP Server: " + error.Message,false,"");
                            }
                        }
                        // Releases the attachment's file, so it can be deleted below or rewritten by the caller (Mono's MailMessage.Dispose leaves attachments open)
                        mail.Attachments.Dispose();
                        mail.Dispose();
                        // SMTP mode done
                        if (bDeleteAttachment == true && bGeofenced == false)
                        {
                            // Delete the attachment
                            try
                            {
                                // Reached only when bDeleteAttachment is true and bGeofenced is
                                // false, which is the same case in which the file was attached
                                // above. It runs whether or not the send succeeded.
                                if (!string.IsNullOrEmpty(strAttachmentFileName))
                                {
                                    if (System.IO.File.Exists(strAttachmentFileName))
                                    {
                                        System.IO.File.Delete(strAttachmentFileName);
                                    }
                                }
                            }
                            catch (Exception error)
                            {
                                // A failed delete is logged and swallowed, so it never changes the
                                // method's result.
                                KHelper.fnCaptureInfoToLogs("Cannot delete the attachment file:" + strAttachmentFileName + " - " + error.Message,false,"");
                            }
                        }

                    }
                    else
                    {
                        // No transport runs for this server type, so bTest stays false.
                        KHelper.fnCaptureInfoToLogs("The email server type is not valid in the appliance configuration. Please check. The valid value can be only 0 (Exchange) or 1 (SMTP)",false,"");
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("Cannot locate the hybrid configuration file: " + strHybridCompleteFilePath,false,"");
                }

            }
            catch (Exception error)
            {
                // The bare throw rethrows the original exception with its stack trace after
                // logging, so callers see the real failure.
                KHelper.fnCaptureInfoToLogs(error.Message, false, "");
                throw;
            }

            return (bTest);
        }
        /// <summary>
        /// Takes every server detail from its arguments. strServerUrl selects the transport:
        /// "CUSTOM|host|port|ssl|sender" uses System.Net.Mail SMTP, "AMAZON|region" uses
        /// AmazonMailClient, and anything else is used as an Exchange server URL. mailtype 0 means
        /// HTML and any other value plain text. All exceptions are logged and swallowed, so the
        /// method never throws and returns false on any failure.
        /// </summary>
        public static bool fnSendEmailDirectly(string strEmailID, string strSubject, string strHtmlBody, string strServerUrl, string strUserName, string strPassword, int mailtype, string strSendersName, string strSendersEmailAddress)
        {
            // Status will be for return value 
            bool bTest = false;

            // Try to send email 
            try
            {
                // Check if server url starts with CUSTOM. If it does, then prepare custom email and send that
                if (strServerUrl.StartsWith("CUSTOM|"))
                {
                    // Attempt to send the email independently
                    char[] sep = { '|' };
                    // Split keeps empty positions here, so indexes match the fields:
                    // "CUSTOM|host|587|true|sender" gives host, "587", "true" and sender at
                    // indexes 1 to 4. Fewer than five parts raises IndexOutOfRangeException, which
                    // the outer catch turns into false.
                    string[] arrServerUrlParts = strServerUrl.Split(sep);
                    string strSmtpHost = arrServerUrlParts[1];
                    string strPortNumber = arrServerUrlParts[2];
                    string strSslBoolean = arrServerUrlParts[3];
                    string strEmailIDOfsender = arrServerUrlParts[4];

                    // Decrypt the password
                    strPassword = KHelper.Decrypt(strPassword, "");

                    // The display name is the sender address itself. The strSendersName and
                    // strSendersEmailAddress arguments play no part in this branch.
                    string strSenderName = strEmailIDOfsender;

                    // Prepare the mail
                    MailMessage mailMessageToSend = new MailMessage();
                    string strRecipients = strEmailID;
                    // The pipe is not a separator here, unlike the Exchange and Amazon branches,
                    // because the server string, not the recipient list, carries the
                    // pipe-separated fields.
                    char[] RecipientSeperator = { ',', ';', ' ' };

                    // Add the recipients here
                    if (!string.IsNullOrEmpty(strRecipients))
                    {
                        string[] arrSendList = strRecipients.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string strRecipient in arrSendList)
                        {
                            // Each address is trimmed, then parsed by MailAddressCollection.Add. A
                            // malformed one throws and ends in the outer catch with a false
                            // result.
                            mailMessageToSend.To.Add(strRecipient.Trim());
                        }
                    }

                    mailMessageToSend.Subject = strSubject;

                    // Check the mail type. if 0 then HTML otherwise text
                    if (mailtype == 0)
                    {
                        mailMessageToSend.IsBodyHtml = true;
                    }
                    else
                    {
                        mailMessageToSend.IsBodyHtml = false;
                    }

                    mailMessageToSend.Body = strHtmlBody;
                    mailMessageToSend.From = new MailAddress(strEmailIDOfsender, strSenderName);
                    // Replies go to the sender address taken from the server string, the same
                    // address used as From.
                    mailMessageToSend.ReplyToList.Add(strEmailIDOfsender);
                    SmtpClient smtpClient = new SmtpClient(strSmtpHost);
                    // Convert.ToInt32 and Convert.ToBoolean throw FormatException on bad text;
                    // ToBoolean accepts "true" or "false" in any letter case. Both run before the
                    // inner try, so such errors reach the outer catch.
                    smtpClient.Port = Convert.ToInt32(strPortNumber);
                    smtpClient.EnableSsl = Convert.ToBoolean(strSslBoolean);
                    smtpClient.Credentials = new System.Net.NetworkCredential(strUserName, strPassword);

                    // Set to true before sending and reset in the catch, so it ends true only if
                    // Send completes without throwing.
                    bTest = true;
                    // Send the mail 
                    try
                    {
                        smtpClient.Send(mailMessageToSend);
                    }
                    catch (Exception error)
                    {
                        bTest = false;
                        KHelper.fnCaptureInfoToLogs(error.Message,false,"");
                        // Not going to throw this function
                    }
                    // Disposal runs after both a successful send and a caught send failure,
                    // because the inner catch does not leave the block.
                    smtpClient.Dispose();
                    mailMessageToSend.Dispose();


                }
                else
                {
                    // Any server string that starts with neither "CUSTOM|" nor "AMAZON|" is passed
                    // unchanged to MailClient as its server URL.
                    if (!strServerUrl.StartsWith("AMAZON|"))
                    {
                        // Prepare mail client object
                        MailClient mc = new MailClient();
                        mc.ServerUrl = strServerUrl;
                        mc.Username = strUserName;
                        // The password arrives encrypted and passes through KHelper.Decrypt before
                        // use, as in the other two branches of this method.
                        strPassword = KHelper.Decrypt(strPassword, "");
                        mc.Password = strPassword;
                        char[] RecipientSeperator = { ',', ';', ' ', '|' };
                        string[] arrRecipients = strEmailID.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strRecipient in arrRecipients)
                        {
                            mc.Recipients.Add(strRecipient);
                        }
                        mc.Subject = strSubject;
                        if (mailtype == 0)
                        {
                            mc.BodyType = BodyType.HTML;
                        }
                        else
                        {
                            mc.BodyType = BodyType.Text;
                        }
                        mc.Body = strHtmlBody;

                        int n = mc.SendMail();
                        // 0 means success. A failure in this branch returns false without logging
                        // the client's error text.
                        if (n == 0)
                        {
                            bTest = true;
                        }
                        else
                        {
                            bTest = false;
                        }
                    }
                    else
                    {
                        AmazonMailer.AmazonMailClient mc = new AmazonMailer.AmazonMailClient();
                        // For "AMAZON|region" the region sits at index 1. A string with nothing
                        // after the prefix throws on the index, and the outer catch returns false.
                        string[] arrCreds = strServerUrl.Split(new char[] { '|' });
                        string strRegion = arrCreds[1];
                        mc.AWSId = strUserName;
                        // The user name and password arguments are reused as the AWS access key id
                        // and the secret key, the latter decrypted first.
                        mc.AWSSecretKey = KHelper.Decrypt(strPassword, "");
                        mc.Region = strRegion;
                        mc.FromName = strSendersName;
                        // The From address is fixed. The caller's address is used only as the
                        // Reply-To, and the caller's name only as the From display name.
                        mc.FromEmailID = "notifications@vendor.example";

                        char[] RecipientSeperator = { ',', ';', ' ', '|' };
                        string[] arrRecipients = strEmailID.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strRecipient in arrRecipients)
                        {
                            mc.Recipients.Add(strRecipient);
                        }
                        mc.ReplyTo = strSendersEmailAddress;
                        mc.Subject = strSubject;
                        mc.Body = strHtmlBody;
                        int n = 0;
                        // mailtype 0 asks for an HTML send and any other value for plain text,
                        // matching the rule used in the other branches.
                        if (mailtype == 0)
                        {
                            n = mc.SendMail(true);
                        }
                        else
                        {
                            n = mc.SendMail(false);
                        }
                        if (n == 0)
                        {
                            bTest = true;
                        }
                        else
                        {
                            bTest = false;
                            // A non-zero result is treated as failure, and the client's Error text
                            // is logged.
                            KHelper.fnCaptureInfoToLogs(mc.Error, false, "");

                        }



                    }
                }
            }
            catch (Exception error)
            {
                // Every exception ends here and is only logged, which is why the method's callers
                // never see an exception from it.
                KHelper.fnCaptureInfoToLogs(error.Message, false, "");
                // Not going to throw this function
            }

            return (bTest);
        }
        /// <summary>
        /// Sends straight through SMTP with the host, port, SSL flag and credentials given. Unlike
        /// fnSendEmailDirectly, strPassword is used as given, without decryption. The method never
        /// throws and returns true only if Send completes; START and END lines bracket every
        /// attempt in the log.
        /// </summary>
        public static bool fnSendEmailUsingSMTP(string strRecipientEmail, string strSubject, string strHtmlBody, string strHost, string strUserName, string strPassword, int nPort, bool bSSL, int mailtype, string strSendersName, string strSendersEmailAddress, string strReplyToEmail)
        {
            KHelper.fnCaptureInfoToLogs("*********************************************************************",false,"");
            KHelper.fnCaptureInfoToLogs("START Process to send email to: " + strRecipientEmail + " with subject: " + strSubject,false,"");
            bool bTest = false;

            try
            {
                // Prepare the mail
                MailMessage mailMessageToSend = new MailMessage();
                string strRecipients = strRecipientEmail;
                // The pipe is not a separator in this method. Commas, semicolons and spaces split
                // the list, and empty pieces are dropped.
                char[] RecipientSeperator = { ',', ';', ' ' };

                // Add the recipients here
                if (!string.IsNullOrEmpty(strRecipients))
                {
                    string[] arrSendList = strRecipients.Split(RecipientSeperator, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strRecipient in arrSendList)
                    {
                        mailMessageToSend.To.Add(strRecipient.Trim());
                    }
                }

                mailMessageToSend.Subject = strSubject;

                // Check the mail type. if 0 then HTML otherwise text
                if (mailtype == 0)
                {
                    mailMessageToSend.IsBodyHtml = true;
                }
                else
                {
                    mailMessageToSend.IsBodyHtml = false;
                }

                mailMessageToSend.Body = strHtmlBody;
                // The display name is the sender name when given; otherwise the reply-to address
                // is shown as the display name of the sender address.
                if (!string.IsNullOrEmpty(strSendersName))
                {
                    mailMessageToSend.From = new MailAddress(strSendersEmailAddress, strSendersName);
                }
                else
                {
                    mailMessageToSend.From = new MailAddress(strSendersEmailAddress, strReplyToEmail);
                }
                
                // The reply-to value must be a valid address. An empty or malformed value throws
                // in Add, and the outer catch logs it and returns false before anything is sent.
                mailMessageToSend.ReplyToList.Add(strReplyToEmail);
                // The client is built with the host only, and the port and SSL flag are set
                // separately afterwards.
                SmtpClient smtpClient = new SmtpClient(strHost);
                smtpClient.Port = nPort;
                smtpClient.EnableSsl = bSSL;
                smtpClient.Credentials = new System.Net.NetworkCredential(strUserName, strPassword);
                // Send the mail 
                try
                {
                    smtpClient.Send(mailMessageToSend);
                    // Reached only when Send returns without throwing.
                    bTest = true;
                }
                catch (Exception error)
                {
                    bTest = false;
                    KHelper.fnCaptureInfoToLogs(error.Message,false,"");
                    // Not going to throw this function
                }
                // Runs after both a successful send and a caught send failure, since the inner
                // catch does not leave the block.
                smtpClient.Dispose();
                mailMessageToSend.Dispose();
            }
            catch (Exception sendMailError)
            {
                KHelper.fnCaptureInfoToLogs(sendMailError.Message,false,"");
            }

            // Logged for every outcome, because the outer catch swallows any exception raised
            // before this point.
            KHelper.fnCaptureInfoToLogs("END Process to send email to: " + strRecipientEmail + " with subject: " + strSubject,false,"");
            KHelper.fnCaptureInfoToLogs("*********************************************************************",false,"");
            return (bTest);
        }
        /// <summary>
        /// Returns the opening half of the built-in layout: document head, an optional trimmed
        /// preamble block, then nested tables ending inside an open paragraph in the content cell.
        /// fnEmailBottom closes everything from that paragraph down to the html tag, so the two
        /// must be used as a pair around the body.
        /// </summary>
        private static string fnEmailTop(string strPreamble = "")
        {
            string strSB = "";

            strSB = strSB + "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">";
            strSB = strSB + "<html>";
            strSB = strSB + "<head>";
            strSB = strSB + "<title>Quatefen</title>";
            strSB = strSB + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\">";
            strSB = strSB + "</head>";
            strSB = strSB + "<body bgcolor=\"#ffffff\" leftmargin=\"0\" topmargin=\"0\" marginwidth=\"0\" marginheight=\"0\">";

            strPreamble = strPreamble.Trim();
            if (strPreamble != "")
            {
                strSB = strSB + "    <div align=\"left\" width=\"100%\" style=\"border: none; background-color: #ffffff;text-align: left; padding: 30px;font-family: Helvetica, Arial, sans-serif;font-size: 14px; color: #333333;\" border=\"0\">";
                strSB = strSB + "    <p>";
                strSB = strSB + strPreamble;
                strSB = strSB + "    </p>";
                strSB = strSB + "    <hr/>";
                strSB = strSB + "    </div>";
            }

            // The layout nests a full-width centred table, an inner table, a header row holding
            // the linked logo image, and a content row with red top and bottom borders whose cell
            // holds the message.
            strSB = strSB + "    <table align=\"center\" width=\"100%\" style=\"border: none; background-color: #ffffff; text-align: center;padding: 30px;\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "        <tr>";
            strSB = strSB + "            <td>";
            strSB = strSB + "                <table align=\"center\" style=\"border: none; text-align: left;\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "                    <tr>";
            strSB = strSB + "                        <td>";
            strSB = strSB + "                            <table style=\"border: none;\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "                                <tr>";
            strSB = strSB + "                                    <td colspan=\"2\">";
            strSB = strSB + "                                        <table width=\"100%\" style=\"border: none; border-collapse:collapse; font-family: Helvetica, Arial, sans-serif; font-size:18px; color: #000000;\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t<tr>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t\t<td>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t\t\t<a href=\"http://www.vendor.example\"><img alt=\"Email from Quatefen\" src=\"http://www.vendor.example/required/smalllogo.jpg\"/></a>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t\t</td>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t</tr>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t</table>";
            strSB = strSB + "                                    </td>";
            strSB = strSB + "                                </tr>";
            strSB = strSB + "                                <tr>";
            // The opened content cell, its inner table and the paragraph started below stay open
            // when this method returns; fnEmailBottom's first tags close them in reverse order.
            strSB = strSB + "                                    <td style=\"text-align:center;border-bottom: 3px solid #cf3533; border-top: 3px solid #cf3533; background-color: #ffffff;\" valign=\"top\">";
            strSB = strSB + "                                        <table background=\"#ffffff\" style=\"background-color: #ffffff; border: none; border-collapse:collapse; font-family: Helvetica, Arial, sans-serif; font-size:14px; color: #333333;\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "                                            <tr>";
            strSB = strSB + "                                                <td valign=\"top\" style=\"text-align:left;padding: 30px;\">";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t\t\t<p>";

            return strSB;

        }
        private static string fnEmailBottom(string strHelpURL = "", string strResellerEmailLogoFileName = "", string strResellerURLSubdomainReplacementText = "",string siteName="")
        {

            //Dashboard calls this function at some places to create multitenant reseller link urls
            string strManageURLAddress = KMailManager.fnGetManagerURL(siteName);
            // Replace is case-sensitive and changes every occurrence of "manager" in the URL, not
            // just the subdomain.
            if (strResellerURLSubdomainReplacementText != "")
            {
                //replace the word manager with the sub domain text
                strManageURLAddress = strManageURLAddress.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            string strSB = "";

            strSB = strSB + "                                                    </p>";
            strSB = strSB + "\t\t\t\t\t\t\t\t\t\t\t\t</td>";
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                            <tr>";
            strSB = strSB + "\t                                            <td colspan=\"2\" style=\"text-align:center;\"><span style=\"color:#000000;font-size:10px\">PLEASE DO NOT REPLY TO THIS MAIL. THIS IS AN AUTO GENERATED MAIL AND REPLIES TO THIS EMAIL ID ARE NOT ATTENDED</span><br/><br/></td>";
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                        </table>";
            strSB = strSB + "                                    </td>";
            strSB = strSB + "                                </tr>";
            strSB = strSB + "                                <tr>";
            strSB = strSB + "                                    <td colspan=\"2\" style=\"background-color:#f6f6f6; padding:0px 0 10px 0;color:rgb(187,189,191);\">";
            strSB = strSB + "                                        <table width=\"100%\" cellspacing=\"0\" cellpadding=\"10\" style=\"border: 0; border-collapse:collapse; border: none; border-collapse:collapse; font-family: Helvetica, Arial, sans-serif; font-size:12px; color: #333333;\">";
            strSB = strSB + "                                            <tr>";
            strSB = strSB + "                                                <td style=\"width:50%\" valign=\"top\">";
            strSB = strSB + "                                                    <p style=\"margin:0;padding:0;\">";
            // Reseller email image
            if (strResellerEmailLogoFileName != "")
            {
                // The logo file name is inserted as given into the img src attribute, so it has to
                // be a full image URL to show in a mail client.
                strSB = strSB + "                                                        <img src=\"" + strResellerEmailLogoFileName + "\"/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";
            }
            // Help URL may or may not be sent
            if (strHelpURL != "")
            {
                // The Downloads link is the manager URL with "Downloads" appended directly, with
                // no separator added; a manager URL ending in "/" gives a path ending in
                // "/Downloads".
                strSB = strSB + "                                                        <a style=\"border:1;color:#cf3533;\"  href=\"" + strHelpURL + "\">Help</a> | <a style=\"border:1;color:#cf3533;\"  href=\"" + strManageURLAddress + "Downloads\">Downloads</a> ";
            }
            else
            {
                strSB = strSB + "                                                        <a style=\"border:1;color:#cf3533;\"  href=\"" + strManageURLAddress + "Downloads\">Downloads</a> ";
            }
            strSB = strSB + "                                                    </p>";
            strSB = strSB + "                                                </td>";
            strSB = strSB + "                                                <td style=\"color:rgb(0,0,0); text-align:right;\"  valign=\"top\">";
            strSB = strSB + "                                                    <p style=\"margin:0;padding:0\">";
            // The end year comes from the UTC clock at build time; the "yyyy" format always gives
            // four digits.
            strSB = strSB + "                                                        Copyright © 2010-" + DateTime.UtcNow.ToString("yyyy") + " Quatefen Limited, All rights reserved<br/><a style=\"border:1;color:#cf3533;\" href=\"http://www.vendor.example\">www.vendor.example</a>";
            strSB = strSB + "                                                    </p>";
            strSB = strSB + "                                                </td>";
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                            ";
            strSB = strSB + "                                        </table>";
            strSB = strSB + "                                    </td>";
            strSB = strSB + "                                </tr>";
            strSB = strSB + "                            </table>";
            strSB = strSB + "                        </td>";
            strSB = strSB + "                    </tr>";
            strSB = strSB + "                </table>";
            strSB = strSB + "            </td>";
            strSB = strSB + "        </tr>";
            strSB = strSB + "    </table>";
            strSB = strSB + "</body>";
            strSB = strSB + "</html>";

            return strSB;
        }
        /// <summary>
        /// Returns the opening half of the alternative layout, built with tbody elements and a red
        /// header bar with rounded top corners. It ends inside the padded content cell without
        /// opening a paragraph, and fnEmailBottomNew closes from that cell's end tag onward. Its
        /// head declares a different charset from fnEmailTop.
        /// </summary>
        private static string fnEmailTopNew(string strPreamble = "")
        {
            string strSB = "";

            strSB = strSB + "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">";
            strSB = strSB + "<html>";
            strSB = strSB + "<head>";
            strSB = strSB + "    <meta http-equiv=\"Content-Type\" content=\"text/html; charset=us-ascii\" />";
            strSB = strSB + "    <title>Quatefen Message</title>";
            strSB = strSB + "</head>";
            strSB = strSB + "<body bgcolor=\"#ffffff\" leftmargin=\"0\" topmargin=\"0\" marginwidth=\"0\" marginheight=\"0\"";
            strSB = strSB + "    style=\"text-align: center\">";

            strPreamble = strPreamble.Trim();
            if (strPreamble != "")
            {
                strSB = strSB + "    <div align=\"left\" width=\"100%\" style=\"border: none; background-color: #ffffff;text-align: left; padding: 30px;font-family: Helvetica, Arial, sans-serif;font-size: 14px; color: #333333;\" border=\"0\">";
                strSB = strSB + "    <p>";
                strSB = strSB + strPreamble;
                strSB = strSB + "    </p>";
                strSB = strSB + "    <hr/>";
                // Here the preamble block is followed by two line breaks before the main table,
                // unlike in fnEmailTop.
                strSB = strSB + "    </div><br/><br/>";
            }

            strSB = strSB + "    <table align=\"center\" style=\"border: none; background-color: #ffffff; text-align: center;";
            strSB = strSB + "        padding: 30px;\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "        <tbody>";
            strSB = strSB + "            <tr>";
            strSB = strSB + "                <td>";
            strSB = strSB + "                    <table align=\"center\" style=\"border: none; width: 100%;\" border=\"0\" cellpadding=\"0\"";
            strSB = strSB + "                        cellspacing=\"0\">";
            strSB = strSB + "                        <tbody>";
            strSB = strSB + "                            <tr>";
            // The prefixed properties round the header bar's top corners in renderers that support
            // only their own vendor-prefixed form of border-radius.
            strSB = strSB + "                                <td style=\"-webkit-border-top-left-radius: 10px; -moz-border-top-left-radius: 10px;";
            strSB = strSB + "                                    -ms-border-top-left-radius: 10px; border-top-left-radius: 10px; -webkit-border-top-right-radius: 10px;";
            strSB = strSB + "                                    -moz-border-top-right-radius: 10px; -ms-border-top-right-radius: 10px; border-top-right-radius: 10px;";
            strSB = strSB + "                                    text-align: center; padding: 5px; background-color: #CF3533; border: none; font-family: Helvetica, Arial, sans-serif;";
            strSB = strSB + "                                    font-size: 12px; color: #FFFFFF;\">";
            strSB = strSB + "                                    <b>QUATEFEN MESSAGE</b>";
            strSB = strSB + "                                </td>";
            strSB = strSB + "                            </tr>";
            strSB = strSB + "                            <tr>";
            strSB = strSB + "                                <td style=\"border: 1px solid #cf3533; background-color: #ffffff;\" align=\"center\"";
            strSB = strSB + "                                    valign=\"top\">";
            strSB = strSB + "                                    <table background=\"#ffffff\" style=\"background-color: #ffffff; border: none; border-collapse: collapse;";
            strSB = strSB + "                                        font-family: Helvetica, Arial, sans-serif; font-size: 12px; color: #333333;\"";
            strSB = strSB + "                                        cellpadding=\"0\" cellspacing=\"0\">";
            strSB = strSB + "                                        <tbody>";
            strSB = strSB + "                                            <tr>";
            strSB = strSB + "                                                <td valign=\"top\" style=\"padding: 30px; text-align: left;\">";

            return strSB;

        }
        private static string fnEmailBottomNew(string strHelpURL = "", string strResellerEmailLogoFileName = "", string strResellerURLSubdomainReplacementText = "", string siteName ="")
        {

            //Dashboard calls this function at some places to create multitenant reseller link urls
            string strManageURLAddress = KMailManager.fnGetManagerURL(siteName);
            if (strResellerURLSubdomainReplacementText != "")
            {
                //replace the word manager with the sub domain text
                strManageURLAddress = strManageURLAddress.Replace("manager", strResellerURLSubdomainReplacementText);
            }
            string strSB = "";
            strSB = strSB + "                                                </td>";
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                        </tbody>";
            strSB = strSB + "                                    </table>";
            strSB = strSB + "                                </td>";
            strSB = strSB + "                            </tr>";
            strSB = strSB + "                            <tr>";
            strSB = strSB + "                                <td style=\"background-color: #f6f6f6; width: 100%; padding: 0px 0 10px 0; color: rgb(187,189,191);\">";
            strSB = strSB + "                                    <table width=\"100%\" cellspacing=\"0\" cellpadding=\"10\" style=\"border: 0; border-collapse: collapse;";
            strSB = strSB + "                                        border: none; border-collapse: collapse; font-family: Helvetica, Arial, sans-serif;";
            strSB = strSB + "                                        font-size: 12px; color: #333333;\">";
            strSB = strSB + "                                        <tbody>";
            strSB = strSB + "                                            <tr>";
            if (strResellerEmailLogoFileName != "")
            {
                strSB = strSB + "                                                <td style=\"width:10%; text-align:left;\" valign=\"top\"><img src=\"" + strResellerEmailLogoFileName + "\"/></td>";
                strSB = strSB + "                                                <td style=\"width: 90%; text-align: right\" valign=\"top\">";
                strSB = strSB + "                                                    <p style=\"margin: 0; padding: 0;white-space: nowrap\">";
                strSB = strSB + "                                                        <a style=\"border: 1; color: #cf3533;\" href=\"https://help.vendor.example\">Help</a>";
                strSB = strSB + "                                                        | <a style=\"border: 1; color: #cf3533;\" href=\"http://support.vendor.example\">Support</a>";
                strSB = strSB + "                                                        | <a style=\"border: 1; color: #cf3533;\" href=\"https://manager.vendor.example/Downloads\">";
                strSB = strSB + "                                                            Downloads</a>";
                strSB = strSB + "                                                    </p>";
                strSB = strSB + "                                                </td>";
            }
            else
            {
                strSB = strSB + "                                                <td style=\"width: 50%; text-align: center\" valign=\"top\">";
                strSB = strSB + "                                                    <p style=\"margin: 0; padding: 0;\">";
                strSB = strSB + "                                                        <a style=\"border: 1; color: #cf3533;\" href=\"https://help.vendor.example\">Help</a>";
                strSB = strSB + "                                                        | <a style=\"border: 1; color: #cf3533;\" href=\"http://support.vendor.example\">Support</a>";
                strSB = strSB + "                                                        | <a style=\"border: 1; color: #cf3533;\" href=\"https://manager.vendor.example/Downloads\">";
                strSB = strSB + "                                                            Downloads</a>";
                strSB = strSB + "                                                    </p>";
                strSB = strSB + "                                                </td>";
            }
            
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                            <tr>";
            if (strResellerEmailLogoFileName != "")
            {
                strSB = strSB + "                                                <td colspan=\"2\" valign=\"top\" style=\"width: 100%; color: rgb(0,0,0); text-align: center;\">";
            }
            else
            {
                strSB = strSB + "                                                <td valign=\"top\" style=\"width: 100%; color: rgb(0,0,0); text-align: center;\">";
            }
            strSB = strSB + "                                                    <p style=\"margin: 0; padding: 0\">";
            strSB = strSB + "                                                        Copyright &copy; 2010-";
            // The current UTC year is appended as an integer, so the text reads 2010- followed by
            // the year at build time.
            strSB = strSB + DateTime.UtcNow.Year;
            strSB = strSB + "&nbsp;Quatefen Limited, All rights reserved<br />Quatefen&reg; is a Registered Trademark of Quatefen Limited, UK<br/>";
            strSB = strSB + "                                                        <a style=\"border: 1; color: #cf3533;\" href=\"http://www.vendor.example\">www.vendor.example</a>";
            strSB = strSB + "                                                    </p>";
            strSB = strSB + "                                                </td>";
            strSB = strSB + "                                            </tr>";
            strSB = strSB + "                                        </tbody>";
            strSB = strSB + "                                    </table>";
            strSB = strSB + "                                </td>";
            strSB = strSB + "                            </tr>";
            strSB = strSB + "                        </tbody>";
            strSB = strSB + "                    </table>";
            strSB = strSB + "                </td>";
            strSB = strSB + "            </tr>";
            strSB = strSB + "        </tbody>";
            strSB = strSB + "    </table>";
            strSB = strSB + "</body>";
            strSB = strSB + "</html>";

            return strSB;
        }
    }

}
