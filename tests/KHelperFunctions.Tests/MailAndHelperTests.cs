/*
 * xUnit tests for the library's mail sending, exception reporting, URL checks, logging,
 * configuration, conversion, compression, statistics, validation and attribute bits. SMTP tests
 * read what a LoopbackSmtp on port 2525 captured; Exchange and Amazon tests read .eml files from
 * the "mail" test folder; exception and URL tests use LoopbackHttp on 5995, and a certificate test
 * uses LoopbackTls on 5996. Each test marks its subjects with a random tag so it can pick out its
 * own mail among files left by other runs. The nested servers and helpers at the end parse what
 * the tests assert on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using KConfigManager;
using KHelperFunctions;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Every class in the "Library" collection runs one test at a time, which these tests rely on:
    /// they share fixed ports, the process-wide certificate callback and the log4net repository.
    /// </summary>
    [Collection("Library")]
    public class MailAndHelperTests
    {
        #region Mail
        [Fact]
        public void SmtpMailReachesTheGivenRecipients()
        {
            // Eight hex characters of a new GUID, so subjects and log lines of this run are told
            // apart from earlier ones.
            string strTag = fnTag();
            using (LoopbackSmtp oSmtp = new LoopbackSmtp())
            {
                // The asserts below expect three envelope recipients: both pipe-separated
                // addresses and, because bSendBCC is set, the strReplyTo address.
                Assert.True(KMailer.fnSendEmail("mail-to@contoso.test|mail-cc@contoso.test", "mail smtp " + strTag, "<p><strong>Hello</strong></p>", "", "",
                    strReplyTo: "mail-bcc@contoso.test", bSendBCC: true));
                Assert.True(KMailer.fnSendEmailUsingSMTP("mail-plain@contoso.test", "mail plain " + strTag, "plain body", "127.0.0.1", "", "", 2525, false, 1,
                    "Mail Tests", "mail-sender@contoso.test", "mail-reply@contoso.test"));
                Assert.True(KMailer.fnSendEmailDirectly("mail-custom@contoso.test", "mail custom " + strTag, "<p>custom</p>",
                    "CUSTOM|127.0.0.1|2525|false|mail-sender@contoso.test", "user", KHelper.Encrypt("pw", ""), 0, "Mail Tests", "mail-sender@contoso.test"));

                // Counting straight after the sends is valid because LoopbackSmtp stores each
                // message before it answers the final ".", and each send has had that answer by
                // the time it returns.
                Assert.Equal(3, oSmtp.Messages.Count);
                string strTemplated = oSmtp.Messages[0];
                Assert.Equal(new[] { "mail-to@contoso.test", "mail-cc@contoso.test", "mail-bcc@contoso.test" }, fnRecipients(strTemplated));
                Assert.Contains("\nSubject: mail smtp " + strTag + "\n", strTemplated);
                string strBody = fnBody(strTemplated);
                Assert.Contains("<span style=\"color:#4687ff;font-weight:normal;\">Hello</span>", strBody);
                Assert.Contains("href=\"http://127.0.0.1:5995/Downloads\"", strBody);
                Assert.Equal(new[] { "mail-plain@contoso.test" }, fnRecipients(oSmtp.Messages[1]));
                Assert.Contains("\nSubject: mail plain " + strTag + "\n", oSmtp.Messages[1]);
                Assert.Contains("\nReply-To: mail-reply@contoso.test\n", oSmtp.Messages[1]);
                Assert.Equal(new[] { "mail-custom@contoso.test" }, fnRecipients(oSmtp.Messages[2]));
                Assert.Contains("\nSubject: mail custom " + strTag + "\n", oSmtp.Messages[2]);

                // A kept attachment's file is released once sent, so it can be written again at once
                string strAttachment = Path.Combine(TestFolders.fnGet("mailhelper-attach"), "note-" + strTag + ".txt");
                File.WriteAllText(strAttachment, "attached");
                // bDeleteAttachment false keeps the file on disk after the send.
                Assert.True(KMailer.fnSendEmail("mail-to@contoso.test", "mail attached " + strTag, "<p>see attached</p>", "", "", strAttachmentFileName: strAttachment, bDeleteAttachment: false));
                // This write throws an IOException if the send still holds the file open, so it is
                // the actual check.
                File.WriteAllText(strAttachment, "signed again");
            }
            // No server listening: the SMTP send fails and says so
            Assert.False(KMailer.fnSendEmailUsingSMTP("mail-plain@contoso.test", "mail none", "b", "127.0.0.1", "", "", 2525, false, 1, "", "mail-sender@contoso.test", "mail-reply@contoso.test"));
        }

        [Fact]
        public void ExchangeAndAmazonMailGoToThePickupFolder()
        {
            string strTag = fnTag();
            // The password is stored as the config file expects it: SymmIOS ciphertext under the
            // IOSEXCHANGE constant.
            string strPassword = KSecure.SymmIOS.Encrypt("pw", KSecure.Constants.IOSEXCHANGE);
            // A site config in the "mailews" folder with emailservertype 0, an Exchange URL and
            // user, and an HTML template whose $EMAIL_MESSAGE$ is replaced by the message body
            // (checked at the asserts below).
            File.WriteAllText(Path.Combine(TestFolders.fnGet("mailews"), "QuatefenConfig.xml"),
                "<quatefen_config><general><emailservertype>0</emailservertype><exchange_url>https://127.0.0.1/EWS/Exchange.asmx</exchange_url>" +
                "<exchange_user>mailbox@contoso.test</exchange_user><exchange_secured_password>" + strPassword + "</exchange_secured_password>" +
                "<email_html><![CDATA[<div>HEADER</div>$EMAIL_MESSAGE$<div>FOOTER</div>]]></email_html></general></quatefen_config>");

            // siteName "mailews" makes the send read the config written above instead of the
            // default one.
            Assert.True(KMailer.fnSendEmail("mail-ews@contoso.test|mail-ews-cc@contoso.test", "mail ews " + strTag, "<p>Hello</p>", "", "",
                strPreamble: "Preamble text", siteName: "mailews"));
            // The message is found by its tagged subject in the pickup folder and removed there,
            // so a later lookup can't match it again.
            string strEws = fnTakeFromPickup("mail ews " + strTag);
            Assert.Contains("\nFrom: mailbox@contoso.test\n", strEws);
            Assert.Contains("\nTo: mail-ews@contoso.test\n", strEws);
            Assert.Contains("\nCc: mail-ews-cc@contoso.test\n", strEws);
            Assert.Contains("Preamble text", fnBody(strEws));
            Assert.Contains("<div>HEADER</div><p>Hello</p><div>FOOTER</div>", fnBody(strEws));

            // Unlike the HTML body sent through the custom SMTP path, this plain body is expected
            // to go out as a text/plain part.
            Assert.True(KMailer.fnSendEmailDirectly("mail-direct@contoso.test", "mail direct " + strTag, "text body", "https://127.0.0.1/EWS/Exchange.asmx",
                "mailbox@contoso.test", KHelper.Encrypt("pw", ""), 1, "Mail Tests", "mail-sender@contoso.test"));
            string strDirect = fnTakeFromPickup("mail direct " + strTag);
            Assert.Contains("\nTo: mail-direct@contoso.test\n", strDirect);
            Assert.Contains("Content-Type: text/plain", strDirect);

            // The server string names Amazon and a region; the user and encrypted secret take the
            // places of the Exchange user and password.
            Assert.True(KMailer.fnSendEmailDirectly("mail-amazon@contoso.test", "mail amazon " + strTag, "<p>Amazon</p>", "AMAZON|eu-west-1",
                "AKIDTEST", KHelper.Encrypt("secret", ""), 0, "Mail Tests", "mail-reply@contoso.test"));
            string strAmazon = fnTakeFromPickup("mail amazon " + strTag);
            Assert.Contains("\nTo: mail-amazon@contoso.test\n", strAmazon);
            Assert.Contains("\nReply-To: mail-reply@contoso.test\n", strAmazon);

            // The mail client's own refusals
            MailClient oClient = new MailClient { ServerUrl = "https://127.0.0.1/EWS/Exchange.asmx" };
            // The client checks its fields in a fixed order: no username gives -1 with an error, a
            // username without a password gives 550, and with both but an empty recipient list it
            // gives -1 again, so each step fills in one more field.
            Assert.Equal(-1, oClient.SendMail());
            Assert.Equal("No username supplied", oClient.Error);
            oClient.Username = "mailbox@contoso.test";
            Assert.Equal(550, oClient.SendMail());
            oClient.Password = "pw";
            Assert.Equal(-1, oClient.SendMail());
            Assert.Equal("No recipients supplied", oClient.Error);
        }

        [Fact]
        public void ExchangeMailLeavesSelfSignedCertificatesRefused()
        {
            string strTag = fnTag();
            MailClient oClient = new MailClient { ServerUrl = "https://127.0.0.1/EWS/Exchange.asmx", Username = "mailbox@contoso.test", Password = "pw", Subject = "mail cert " + strTag };
            oClient.Recipients.Add("mail-cert@contoso.test");
            // With server, user, password, subject and one recipient, SendMail returns 0 and the
            // message shows up in the pickup folder.
            Assert.Equal(0, oClient.SendMail());
            Assert.Contains("\nTo: mail-cert@contoso.test\n", fnTakeFromPickup("mail cert " + strTag));

            // The certificate check the mail client leaves for the process refuses a self-signed certificate
            using (LoopbackTls oTls = new LoopbackTls())
            using (WebClient oWebClient = new WebClient())
            {
                // WebClient uses the process-wide certificate validation; the self-signed
                // certificate is refused, so the download throws. On the server side the failed
                // handshake is caught and the loop keeps accepting.
                Assert.Throws<WebException>(() => oWebClient.DownloadString("https://127.0.0.1:5996/"));
            }
        }

        [Fact]
        public void SigningNotificationsReachSignatoriesAndOwner()
        {
            string strTag = fnTag();
            using (LoopbackSmtp oSmtp = new LoopbackSmtp())
            {
                // Three calls give four messages: the completion notice is sent separately to each
                // address of the comma-separated signatory list.
                Assert.True(KMailManager.sendMail_FileSharedforSigningNotification("mail-owner@contoso.test", "REF-" + strTag, "Sig One", "mail-signer1@contoso.test", ".pdf", "deal.pdf", "Please sign"));
                Assert.True(KMailManager.sendMail_DocuSignNotification("mail-owner@contoso.test", "REF-" + strTag, "mail-signer1@contoso.test", "deal.pdf", "typed"));
                Assert.True(KMailManager.sendMail_DocSignedNotificationToSignatories("mail-owner@contoso.test", "REF-" + strTag, "mail-signer1@contoso.test, mail-signer2@contoso.test", "deal.pdf", "", "typed", true));

                // As with the first mail test, the count is safe to check at once since each
                // message is stored before its send returns.
                Assert.Equal(4, oSmtp.Messages.Count);
                Assert.Equal(new[] { "mail-signer1@contoso.test" }, fnRecipients(oSmtp.Messages[0]));
                Assert.Contains("\nSubject: Document shared for signing: deal.pdf\n", oSmtp.Messages[0]);
                Assert.Contains("REF-" + strTag, fnBody(oSmtp.Messages[0]));
                Assert.Equal(new[] { "mail-owner@contoso.test" }, fnRecipients(oSmtp.Messages[1]));
                Assert.Contains("\nSubject: Document signed: deal.pdf\n", oSmtp.Messages[1]);
                Assert.Equal(new[] { "mail-signer1@contoso.test" }, fnRecipients(oSmtp.Messages[2]));
                Assert.Equal(new[] { "mail-signer2@contoso.test" }, fnRecipients(oSmtp.Messages[3]));
                Assert.Contains("\nSubject: Document completed: deal.pdf\n", oSmtp.Messages[3]);
            }
        }
        #endregion

        #region Exception report, URL helpers
        [Fact]
        public void ExceptionIsReportedToTheConfiguredGwpService()
        {
            using (LoopbackHttp oHttp = new LoopbackHttp())
            {
                KHelper.fnCaptureExceptionToLogs("MailAndHelperTests", "Application", "fnReport", new Exception("mailhelper-boom"), "mailhelper-data");
                Assert.Single(oHttp.Requests);
                string strRequest = oHttp.Requests[0];
                Assert.StartsWith("POST /GWPService.asmx\n\"https://gwp.service.example/fnExecuteCommand\"\n", strRequest);
                Assert.Contains("<strObjectName>CLIENT</strObjectName><strCommand>REPORT_EXCEPTION</strCommand>", strRequest);
                // The parameters element sits HTML-escaped inside the SOAP body; its content is
                // SymmIOS ciphertext under the IOSEXCHANGE constant, decrypted here to check the
                // report's fields.
                int nStart = strRequest.IndexOf("&lt;parameters&gt;") + "&lt;parameters&gt;".Length;
                string strParameters = "";
                Assert.True(KSecure.SymmIOS.Decrypt(strRequest.Substring(nStart, strRequest.IndexOf("&lt;/parameters&gt;") - nStart), KSecure.Constants.IOSEXCHANGE, ref strParameters));
                Assert.Contains("<platform><![CDATA[MailAndHelperTests]]></platform><sitename><![CDATA[LIVE]]></sitename>", strParameters);
                Assert.Contains("[FUNCTION: fnReport]\r\n[EXCEPTION: mailhelper-boom]", strParameters);
                Assert.Contains("[CAPTURED DATA: mailhelper-data]", strParameters);

                // A second report leaves the certificate validation handlers as they were
                int nHandlers = ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length;
                KHelper.fnCaptureExceptionToLogs("MailAndHelperTests", "Application", "fnReport", new Exception("mailhelper-again"));
                Assert.Equal(2, oHttp.Requests.Count);
                Assert.Equal(nHandlers, ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);
            }
        }

        [Fact]
        public void UrlCheckAndIpLookupWorkAgainstLoopback()
        {
            using (LoopbackHttp oHttp = new LoopbackHttp())
            {
                // "/page" answers 200 and "/auth" 401, and both count as valid; only the 404 of
                // "/missing" makes the check false.
                Assert.True(KHelper.fnCheckIfURLIsValid("http://127.0.0.1:5995/page"));
                Assert.True(KHelper.fnCheckIfURLIsValid("http://127.0.0.1:5995/auth"));
                Assert.False(KHelper.fnCheckIfURLIsValid("http://127.0.0.1:5995/missing"));
                // The check sends a HEAD request, not a GET.
                Assert.Equal("HEAD /page", oHttp.Requests[0].Split('\n')[0]);
            }
            // After the server is disposed nothing listens on 5995, so the same URL no longer
            // counts as valid.
            Assert.False(KHelper.fnCheckIfURLIsValid("http://127.0.0.1:5995/page"));
            Assert.Equal("127.0.0.1", KHelper.fnRecordIPForURL("http://localhost:5995/GWPService.asmx"));
            Assert.Equal("127.0.0.1", KHelper.fnRecordIPForURL("https://127.0.0.1/"));
        }
        #endregion

        #region Logs
        [Fact]
        public void LogsAreWrittenAndRotatedWithBackups()
        {
            string strTag = fnTag();
            KHelper.fnCaptureInfoToLogs("mailhelper-info " + strTag);
            // The general log file is the one named by the logfilepath app setting; entries carry
            // the level between two-space gaps, as in "  Info  ".
            Assert.Contains("  Info  mailhelper-info " + strTag, File.ReadAllText(ConfigurationManager.AppSettings["logfilepath"]));
            KHelper.fnCaptureLogsToModuleFile("mailhelper-module " + strTag, "MailHelperModule");
            // A module log goes to a file named after the module, with ".log", in the "work"
            // folder.
            Assert.Contains("mailhelper-module " + strTag, File.ReadAllText(Path.Combine(TestFolders.fnGet("work"), "MailHelperModule.log")));

            // 1 KB files and two backups: each third line rolls the file into the backup folder
            string strFolder = TestFolders.fnGet("mailhelper-rotate");
            // Deleting the folder clears backups of earlier runs so the counts below are exact;
            // fnGet is called again below for the logger's path.
            Directory.Delete(strFolder, true);
            KEventLogger oLogger = new KEventLogger(Path.Combine(TestFolders.fnGet("mailhelper-rotate"), "rotate.log")) { FileSizeInKb = 1, NoOfBackups = 2 };
            for (int i = 1; i <= 13; i++)
            {
                oLogger.fnLogMsg(new string('x', 400) + " line" + i, i == 13 ? KEventLogger.ERROR : KEventLogger.INFORMATION);
                // The pause spaces the writes out in time; the backups are then sorted by file
                // name and expected in write order.
                Thread.Sleep(5);
            }
            string[] arrBackups = Directory.GetFiles(Path.Combine(strFolder, "rotate_log_backup")).OrderBy(s => s).ToArray();
            Assert.Equal(2, arrBackups.Length);
            Assert.Equal("line7,line8,line9", fnLines(arrBackups[0]));
            Assert.Equal("line10,line11,line12", fnLines(arrBackups[1]));
            Assert.Equal("line13", fnLines(Path.Combine(strFolder, "rotate.log")));
            Assert.Contains("  Error  x", File.ReadAllText(Path.Combine(strFolder, "rotate.log")));

            // a second log file of the process keeps its own backup count, across the instances FileLog makes
            for (int i = 1; i <= 10; i++)
            {
                new KEventLogger(Path.Combine(strFolder, "second.log")) { FileSizeInKb = 1, NoOfBackups = 2 }.fnLogMsg(new string('x', 400) + " line" + i, KEventLogger.INFORMATION);
                Thread.Sleep(5);
            }
            arrBackups = Directory.GetFiles(Path.Combine(strFolder, "second_log_backup")).OrderBy(s => s).ToArray();
            Assert.Equal(2, arrBackups.Length);
            Assert.Equal("line4,line5,line6", fnLines(arrBackups[0]));
            Assert.Equal("line7,line8,line9", fnLines(arrBackups[1]));
            Assert.Equal("line10", fnLines(Path.Combine(strFolder, "second.log")));
        }

        [Fact]
        public void SyslogGoesToTheServerTheConfigNames()
        {
            // The 5 s receive timeout makes Receive throw instead of hanging the test when no
            // datagram comes.
            using (UdpClient oUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5514)))
            {
                oUdp.Client.ReceiveTimeout = 5000;
                // Saving the appliance's QuatefenConfig.xml writes Log4Net.config.xml for its syslog section
                new KConfigMgr(TestFolders.fnGet("appliance") + "\\QuatefenConfig.xml").fnUpdate();
                // Two datagrams are expected for this one call, in this order, both at WARN and
                // differing only in their leading priority value.
                SysLogger.fnLog("mailhelper-syslog", 2, true);
                IPEndPoint oFrom = null;
                Assert.Equal("<188>Quatefen: WARN mailhelper-syslog", Encoding.UTF8.GetString(oUdp.Receive(ref oFrom)).Trim());
                Assert.Equal("<108>Quatefen: WARN mailhelper-syslog", Encoding.UTF8.GetString(oUdp.Receive(ref oFrom)).Trim());
            }

            // An audit message with another appender first, or with none: written once, nothing thrown
            ILoggerRepository oRepository = LogManager.GetRepository(typeof(SysLogger).Assembly);
            try
            {
                // Resetting and configuring only a MemoryAppender checks that the audit message is
                // written exactly once with another appender in place.
                oRepository.ResetConfiguration();
                MemoryAppender oMemory = new MemoryAppender();
                BasicConfigurator.Configure(oRepository, oMemory);
                SysLogger.fnLog("mailhelper-audit", 2, true);
                Assert.Equal(new[] { "mailhelper-audit" }, oMemory.GetEvents().Select(e => e.RenderedMessage).ToArray());
                oRepository.ResetConfiguration();
                // With no appenders at all the call must return without throwing; there is nothing
                // to assert beyond that.
                SysLogger.fnLog("mailhelper-audit", 2, true);
            }
            finally
            {
                // Runs even when an assert fails, putting the appliance's syslog configuration
                // back for tests that follow.
                oRepository.ResetConfiguration();
                XmlConfigurator.Configure(oRepository, new FileInfo(Path.Combine(TestFolders.fnGet("appliance"), "Log4Net.config.xml")));
            }
        }
        #endregion

        #region Helpers of the library
        [Fact]
        public void ConfigMgrReadsSetsCreatesMissingKeysAndSaves()
        {
            string strFolder = TestFolders.fnGet("mailhelper-config");
            string strPath = strFolder + "\\QuatefenConfig.xml";
            File.WriteAllText(Path.Combine(strFolder, "QuatefenConfig.xml"),
                "<quatefen_config><general><smtpport>2525</smtpport><flag>true</flag></general><syslog><syslogserver>127.0.0.1</syslogserver><syslogserverport>5514</syslogserverport></syslog></quatefen_config>");
            KConfigMgr oConfig = new KConfigMgr(strPath);
            // Existing keys parse as int and bool; a missing key gives "" as a string and -1 as an
            // int.
            Assert.Equal(2525, oConfig.fnGetIntValue("general", "smtpport"));
            Assert.True(oConfig.fnGetBooleanValue("general", "flag"));
            Assert.Equal("", oConfig.fnGetStringValue("general", "missing"));
            Assert.Equal(-1, oConfig.fnGetIntValue("general", "missing"));
            // Setting a value under a path that doesn't exist creates the path, here
            // newtop/first/second.
            Assert.True(oConfig.fnSetValue("on", "newtop", "first", "second"));
            Assert.True(oConfig.fnSetValue("2526", "general", "smtpport"));
            // Saving writes QuatefenConfig.xml and also Log4Net.config.xml from the syslog
            // section, both checked on the reread below.
            oConfig.fnUpdate();

            KConfigMgr oReread = new KConfigMgr(strPath);
            Assert.Equal("on", oReread.fnGetStringValue("newtop", "first", "second"));
            Assert.Equal(2526, oReread.fnGetIntValue("general", "smtpport"));
            // Newlines and spaces are stripped so the saved file's indentation doesn't matter; the
            // "<missing" element shows that reading the missing key earlier added it to the file.
            Assert.Contains("<general><smtpport>2526</smtpport><flag>true</flag><missing", File.ReadAllText(Path.Combine(strFolder, "QuatefenConfig.xml")).Replace("\n", "").Replace(" ", ""));
            Assert.Contains("<remoteAddress value=\"127.0.0.1\" /><remotePort value=\"5514\" />", File.ReadAllText(Path.Combine(strFolder, "Log4Net.config.xml")));
            // The false argument makes the manager take the string as XML text, not as a file
            // path.
            KConfigMgr oFromText = new KConfigMgr("<quatefen_config><a><b>value</b></a></quatefen_config>", false);
            Assert.Equal("value", oFromText.fnGetStringValue("a", "b"));
            // A missing key of a manager made from text (no file) leaves its other settings in place
            Assert.Equal("", oFromText.fnGetStringValue("a", "missing"));
            Assert.False(oFromText.fnGetBooleanValue("a", "missingflag"));
            Assert.Equal("value", oFromText.fnGetStringValue("a", "b"));
        }

        [Fact]
        public void KHelperConvertsEncryptsAndBuildsXml()
        {
            Assert.Equal("YWJj", KHelper.fnConvertToBase64("abc"));
            Assert.Equal("abc", KHelper.fnConvertFromBase64("YWJj"));
            // Input that isn't valid base64 gives "" instead of an exception.
            Assert.Equal("", KHelper.fnConvertFromBase64("not base64!"));
            Assert.Equal("Grüße 中文", KHelper.fnConvertFromBase64ForUTF8(KHelper.fnConvertToBase64ForUTF8("Grüße 中文")));
            Assert.Equal(new byte[] { 1, 2, 255 }, KHelper.fnConvertFromBase64ToByteArray(KHelper.fnConvertToBase64(new byte[] { 1, 2, 255 })));
            // The result " Success " is trimmed and lower-cased to "success", and the data string
            // is placed inside the data element as raw XML.
            Assert.Equal("<response><result>success</result><message>done</message><data><x/></data></response>",
                KHelper.fnGenerateReturnXML("response", " Success ", "done", "<x/>"));
            // Letters only, upper case by default; the true argument gives lower case.
            Assert.Matches("^[A-Z]{12}$", KHelper.fnRandomString(12));
            Assert.Matches("^[a-z]{8}$", KHelper.fnRandomString(8, true));
            // A parsable date comes back as "yyyy-MM-dd HH:mm:ss", "7:08" becoming "07:08:00";
            // unparsable text comes back unchanged.
            Assert.Equal("2024-03-05 07:08:00", KHelper.fnConvertToDateTime("2024-03-05 7:08"));
            Assert.Equal("not a date", KHelper.fnConvertToDateTime("not a date"));
            Assert.Equal(new DateTime(2024, 3, 5), KHelper.fnConvertToDateTimeAsDateTime("2024-03-05"));
            // Entity-escaped XML is turned back into markup.
            Assert.Equal("<a>b</a>", KHelper.fnGetXMLForNormalisedXML("&lt;a&gt;b&lt;/a&gt;"));
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml("<parameters><email>mail@contoso.test</email></parameters>");
            Assert.Equal("mail@contoso.test", KHelper.fnReadXMLDataFromParameters(oDoc, "//email"));
            // An XPath with no match gives "".
            Assert.Equal("", KHelper.fnReadXMLDataFromParameters(oDoc, "//missing"));

            // Longer than one cipher block and with non-ASCII letters, so the round trip covers
            // multi-block and UTF-8 handling.
            string strSecret = "A longer secret text, Grüße, to go over more than one block of the cipher.";
            Assert.Equal(strSecret, KHelper.Decrypt(KHelper.Encrypt(strSecret, "pass phrase"), "pass phrase"));
            // The ciphertext must differ from the plain text.
            Assert.NotEqual(strSecret, KHelper.Encrypt(strSecret, "pass phrase"));

            string strFile = Path.Combine(TestFolders.fnGet("mailhelper-files"), "data.txt");
            File.WriteAllText(strFile, "file data to secure");
            // The file is rewritten in place as SymmIOS ciphertext under the IOSEXCHANGE constant,
            // not in the KHelper.Encrypt format.
            KHelper.EncryptFileData(strFile);
            string strPlain = "";
            Assert.True(KSecure.SymmIOS.Decrypt(File.ReadAllText(strFile), KSecure.Constants.IOSEXCHANGE, ref strPlain));
            Assert.Equal("file data to secure", strPlain);
        }

        [Fact]
        public void KZipRoundTripsGwaStringsAndData()
        {
            string strEmails = "user15@contoso.test;x15@contoso.test";
            string strGwa = KZip.fnCreateGWAString(strEmails);
            // The created string contains a "+", which is why the space case below matters.
            Assert.Contains("+", strGwa);
            Assert.Equal(strEmails, KZip.fnExtractGWAString(strGwa));
            // A browser may hand the + back as a space
            Assert.Equal(strEmails, KZip.fnExtractGWAString(strGwa.Replace("+", " ")));
            Assert.Equal("some data to compress", KZip.fnDecompressStringData(KZip.fnCompressStringData("some data to compress")));
            Assert.Equal("Grüße 中文", KZip.fnDecompressStringData(KZip.fnCompressStringData("Grüße 中文")));
            // The byte form is the raw compressed data; base64-encoding it gives the string form
            // fnDecompressStringData reads.
            Assert.Equal("bytes", KZip.fnDecompressStringData(Convert.ToBase64String(KZip.fnCompressStringDataToBytes("bytes"))));
            Assert.Equal("abc", KZip.fnConvertFromBase64("YWJj"));
            // A null address list gives null back.
            Assert.Null(KZip.fnCreateGWAString(null));
        }

        [Fact]
        public void StatisticsAccumulatePerDay()
        {
            string strFolder = TestFolders.fnGet("mailhelper-stats");
            // Deleting the folder starts from empty statistics, so the sums below are exact.
            Directory.Delete(strFolder, true);
            KStatisticsUpdater oUpdater = new KStatisticsUpdater(strFolder);
            // Updates on one day add up: bytes 500 + 700 = 1200 and files 2 + 3 = 5.
            oUpdater.fnUpdateStatistics(500, 2);
            oUpdater.fnUpdateStatistics(700, 3);
            // The day key is the UTC date, so the expected string uses UtcNow too.
            string strToday = DateTime.UtcNow.ToString("yyyy-MM-dd");
            Assert.Equal("<stat><day>" + strToday + "</day><total_files_uploaded>5</total_files_uploaded><total_bytes_uploaded>1200</total_bytes_uploaded></stat>",
                oUpdater.fnReadStatistics(0));
            // Index 1 has had no updates in this fresh folder and reads as zero files and zero
            // bytes.
            Assert.Contains("<total_files_uploaded>0</total_files_uploaded><total_bytes_uploaded>0</total_bytes_uploaded>", oUpdater.fnReadStatistics(1));
        }

        [Fact]
        public void EmailValidationAndAttributeBits()
        {
            Assert.True(KValidation.ValidateEmail("mail.user-1@contoso.test"));
            Assert.False(KValidation.ValidateEmail("mail user@contoso.test"));
            Assert.False(KValidation.ValidateEmail("mail@localhost"));
            // A null address is rejected rather than throwing.
            Assert.False(KValidation.ValidateEmail(null));

            Attributes oAttributes = new Attributes(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS);
            oAttributes.fnSetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_MANAGE_IDENTITY);
            // Portal access and identity management together give 20; after resetting portal
            // access 16 remains, so those flags are the bits 4 and 16.
            Assert.Equal(20, oAttributes.AttributeValue);
            Assert.True(oAttributes.fnGetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS));
            Assert.False(oAttributes.fnGetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_MANAGE_DOMAINS));
            oAttributes.fnResetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS);
            Assert.Equal(16, oAttributes.AttributeValue);
            // A mask of 20 against a value of 4 is false, so every bit of the mask must be set,
            // not just one.
            Assert.False(new Attributes(4).fnGetAttribute((Attributes.ATTRIBUTES)20));
        }
        #endregion

        #region Test helpers
        private static string fnTag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The line names ("line7,line8") of a rotation test's log file, each line ending in "   \r\n".
        /// </summary>
        private static string fnLines(string strFile)
        {
            // Entries end in "   \r\n"; each chunk's name starts two characters after its last
            // 'x', skipping "x ", so "...xxx line7" gives "line7".
            return string.Join(",", File.ReadAllText(strFile).Split(new[] { "   \r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Substring(s.LastIndexOf('x') + 2)));
        }

        /// <summary>
        /// The envelope recipients (RCPT TO) of a message the loopback SMTP server received.
        /// </summary>
        private static string[] fnRecipients(string strMessage)
        {
            // Same parsing as LoopbackSmtp.fnTake: the address between "RCPT TO:<" and the
            // trailing ">".
            return strMessage.Split('\n').Where(s => s.StartsWith("RCPT TO:<")).Select(s => s.Substring(9).TrimEnd('>')).ToArray();
        }

        /// <summary>
        /// The body of a message (after the first empty line), base64 decoded when so sent.
        /// </summary>
        private static string fnBody(string strMessage)
        {
            // Normalising line ends lets "\n\n" find the gap between headers and body both in
            // captured SMTP text and in .eml files.
            strMessage = strMessage.Replace("\r\n", "\n");
            int nStart = strMessage.IndexOf("\n\n");
            string strBody = strMessage.Substring(nStart + 2);
            // Only the headers are searched, so the word base64 inside a body doesn't trigger
            // decoding.
            if (strMessage.Substring(0, nStart).Contains("Content-Transfer-Encoding: base64"))
            {
                // Base64 bodies are split over lines; the line breaks are removed before decoding.
                strBody = Encoding.UTF8.GetString(Convert.FromBase64String(strBody.Replace("\n", "")));
            }
            return strBody;
        }

        /// <summary>
        /// The .eml in the pickup folder with this subject (removed from the folder), with \n line ends.
        /// </summary>
        private static string fnTakeFromPickup(string strSubject)
        {
            foreach (string strFile in Directory.GetFiles(TestFolders.fnGet("mail"), "*.eml"))
            {
                // The leading "\n" lets a Subject on the file's first line match "\nSubject:
                // ...\n".
                string strText = "\n" + File.ReadAllText(strFile).Replace("\r\n", "\n");
                if (strText.Contains("\nSubject: " + strSubject + "\n"))
                {
                    // The matched file is deleted so it can't be found again by a later lookup or
                    // run.
                    File.Delete(strFile);
                    return strText;
                }
            }
            // No match gives "", which makes the caller's Contains asserts fail.
            return "";
        }

        /// <summary>
        /// An HTTP server on 127.0.0.1:5995 (gwp_url's address) that keeps "METHOD path\nSOAPAction\nbody" of each
        /// request; /missing answers 404, /auth 401, anything else 200.
        /// </summary>
        private sealed class LoopbackHttp : IDisposable
        {
            public readonly List<string> Requests = new List<string>();
            private readonly HttpListener oListener = new HttpListener();

            public LoopbackHttp()
            {
                oListener.Prefixes.Add("http://127.0.0.1:5995/");
                oListener.Start();
                new Thread(fnServe) { IsBackground = true }.Start();
            }

            private void fnServe()
            {
                try
                {
                    while (true)
                    {
                        // Requests are served one at a time on this thread.
                        HttpListenerContext oContext = oListener.GetContext();
                        string strPath = oContext.Request.Url.AbsolutePath;
                        lock (Requests)
                        {
                            // The whole body is read before the answer is sent, so a recorded
                            // request is complete.
                            Requests.Add(oContext.Request.HttpMethod + " " + strPath + "\n" + oContext.Request.Headers["SOAPAction"] + "\n" +
                                new StreamReader(oContext.Request.InputStream).ReadToEnd());
                        }
                        oContext.Response.StatusCode = strPath == "/missing" ? 404 : strPath == "/auth" ? 401 : 200;
                        oContext.Response.Close();
                    }
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Closing the listener makes a blocked GetContext throw, and the catch ends the
            /// thread.
            /// </summary>
            public void Dispose() { oListener.Close(); }
        }

        /// <summary>
        /// An HTTPS server on 127.0.0.1:5996 with a self-signed certificate for 127.0.0.1 (Data/LoopbackTls.pfx)
        /// that answers "ok" to each request.
        /// </summary>
        private sealed class LoopbackTls : IDisposable
        {
            private readonly TcpListener oListener = new TcpListener(IPAddress.Loopback, 5996);
            /// <summary>
            /// Loaded once per server from the test output's Data folder with its password.
            /// </summary>
            private readonly X509Certificate2 oCertificate = new X509Certificate2(
                Path.Combine(Path.GetDirectoryName(typeof(LoopbackTls).Assembly.Location), "Data", "LoopbackTls.pfx"), "loopback");

            public LoopbackTls()
            {
                oListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                oListener.Start();
                new Thread(fnServe) { IsBackground = true }.Start();
            }

            private void fnServe()
            {
                // The loop outlives failed handshakes: a client refusing the certificate throws
                // from AuthenticateAsServer, which the general catch skips, while the socket and
                // disposal errors raised once the listener stops end the thread.
                while (true)
                {
                    try
                    {
                        using (TcpClient oClient = oListener.AcceptTcpClient())
                        using (SslStream oStream = new SslStream(oClient.GetStream()))
                        {
                            oStream.AuthenticateAsServer(oCertificate);
                            // Only the request line is read before the fixed HTTP/1.0 answer,
                            // whose Content-Length of 2 matches "ok".
                            new StreamReader(oStream).ReadLine();
                            byte[] arrAnswer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                            oStream.Write(arrAnswer, 0, arrAnswer.Length);
                        }
                    }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception) { }
                }
            }

            public void Dispose() { oListener.Stop(); }
        }
        #endregion
    }
}
