// Stand-in for the Quatefen services, which can't be had here, on 127.0.0.1 (HttpListener):
// - the GWP SOAP service "GWPService.asmx" answering fnExecuteCommand: GET_PUBLIC_KEYS (the users' public keys,
//   unknown e-mails come back unregistered; asked by the add-in's IdentityManager) and REPORT_EXCEPTION (from
//   KHelper.fnCaptureExceptionToLogs, appended to <data folder>/reported_exceptions.log);
// - the manager portal's sign-in "HybridAuth/ConnectDirect?id=<Base64 add-in url>" (a page asking which user, or
//   &user=<e-mail>) that plays the portal's part of the add-in's handshake for that user: HS/Init, HS/Init1, then
//   the browser to HS/Init2.
// Registered users come from the setting "registered_users"; their RSA key pairs are made at first start into
// <data folder>/keys and served by both parts.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

using KHelperFunctions;
using KSecure;

namespace QuatefenServices
{
    public class QuatefenServicesStandIn
    {
        private readonly string strDataFolder;
        private readonly List<string> lstRegisteredUsers;
        private readonly int nTimeout;
        private HttpListener listener;

        #region Start
        public static void Main(string[] args)
        {
            string strPort = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["port"];
            string strFolder = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["data_folder"];
            QuatefenServicesStandIn standIn = new QuatefenServicesStandIn(strFolder,
                ConfigurationManager.AppSettings["registered_users"], Convert.ToInt32(ConfigurationManager.AppSettings["session_timeout"]));
            standIn.fnStart(Convert.ToInt32(strPort));
            Console.WriteLine("Quatefen services stand-in on http://127.0.0.1:" + strPort + "/ (GWPService.asmx, HybridAuth/ConnectDirect)");
            Thread.Sleep(Timeout.Infinite);
        }

        public QuatefenServicesStandIn(string strDataFolder, string strRegisteredUsers, int nTimeout)
        {
            this.strDataFolder = Path.GetFullPath(strDataFolder);
            this.nTimeout = nTimeout;
            lstRegisteredUsers = strRegisteredUsers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().ToLower()).ToList();
            foreach (string strEmail in lstRegisteredUsers)
            {
                fnGetPrivateKey(strEmail);
            }
        }

        public void fnStart(int nPort)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(o => fnHandle(context));
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }
        #endregion

        #region Keys
        /// <summary>
        /// The user's RSA private key XML, made and kept in keys/&lt;e-mail&gt;.xml at first use; empty when not registered.
        /// </summary>
        public string fnGetPrivateKey(string strEmail)
        {
            strEmail = (strEmail ?? "").Trim().ToLower();
            if (!lstRegisteredUsers.Contains(strEmail))
            {
                return "";
            }
            string strFile = Path.Combine(strDataFolder, "keys", strEmail + ".xml");
            lock (lstRegisteredUsers)
            {
                if (!File.Exists(strFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFile));
                    using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                    {
                        File.WriteAllText(strFile, oRsa.ToXmlString(true));
                    }
                }
                return File.ReadAllText(strFile);
            }
        }

        public string fnGetPublicKey(string strEmail)
        {
            string strPrivateKey = fnGetPrivateKey(strEmail);
            if (string.IsNullOrEmpty(strPrivateKey))
            {
                return "";
            }
            using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider() { PersistKeyInCsp = false })
            {
                oRsa.FromXmlString(strPrivateKey);
                return oRsa.ToXmlString(false);
            }
        }
        #endregion

        #region Requests
        private void fnHandle(HttpListenerContext context)
        {
            int nStatus = 200;
            string strContentType = "text/html; charset=utf-8";
            string strAnswer;
            try
            {
                string strPath = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (strPath.EndsWith("/GWPService.asmx", StringComparison.OrdinalIgnoreCase) && context.Request.HttpMethod == "POST")
                {
                    strContentType = "text/xml; charset=utf-8";
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        strAnswer = fnExecuteCommand(reader.ReadToEnd());
                    }
                }
                else if (strPath.Equals("/HybridAuth/ConnectDirect", StringComparison.OrdinalIgnoreCase))
                {
                    string strUser = context.Request.QueryString["user"];
                    string strId = context.Request.QueryString["id"] ?? "";
                    if (string.IsNullOrEmpty(strUser))
                    {
                        strAnswer = fnGetSignInPage(strId);
                    }
                    else
                    {
                        string strError;
                        string strRedirect = fnConnectDirect(KHelper.fnConvertFromBase64(strId), strUser, out strError);
                        if (strRedirect != null)
                        {
                            context.Response.Redirect(strRedirect);
                            context.Response.Close();
                            return;
                        }
                        nStatus = 502;
                        strAnswer = "<html><body><h3>Quatefen sign-in</h3><p>" + HttpUtility.HtmlEncode(strError) + "</p></body></html>";
                    }
                }
                else
                {
                    nStatus = 404;
                    strAnswer = "Not found";
                }
            }
            catch (Exception ex)
            {
                nStatus = 500;
                strAnswer = ex.Message;
            }
            try
            {
                byte[] bAnswer = Encoding.UTF8.GetBytes(strAnswer);
                context.Response.StatusCode = nStatus;
                context.Response.ContentType = strContentType;
                context.Response.OutputStream.Write(bAnswer, 0, bAnswer.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region GWP
        /// <summary>
        /// Reads the fnExecuteCommand envelope, runs the command and answers with fnExecuteCommandResult. The
        /// parameters come as &lt;parameters&gt;Base64&lt;/parameters&gt;, the inner XML sealed with SymmIOS and
        /// Constants.IOSEXCHANGE (as KHelper.fnCaptureExceptionToLogs sends them).
        /// </summary>
        private string fnExecuteCommand(string strEnvelope)
        {
            XmlDocument objEnvelope = new XmlDocument();
            objEnvelope.LoadXml(strEnvelope);
            XmlNode objCommandNode = objEnvelope.GetElementsByTagName("fnExecuteCommand")[0];
            string strCommand = objCommandNode["strCommand"].InnerText.Trim();
            XmlDocument objParameters = new XmlDocument();
            objParameters.LoadXml(objCommandNode["strXMLParameters"].InnerText);
            string strParameters = "";
            SymmIOS.Decrypt(objParameters.DocumentElement.InnerText.Trim(), KSecure.Constants.IOSEXCHANGE, ref strParameters);
            objParameters.LoadXml(strParameters);

            string strResult;
            if (strCommand == "REPORT_EXCEPTION")
            {
                Directory.CreateDirectory(strDataFolder);
                lock (lstRegisteredUsers)
                {
                    File.AppendAllText(Path.Combine(strDataFolder, "reported_exceptions.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] [{2}] [{3}]\n{4}\n",
                        DateTime.Now, fnGetText(objParameters, "sitename"), fnGetText(objParameters, "platform"),
                        fnGetText(objParameters, "process_id"), fnGetText(objParameters, "exception")));
                }
                strResult = "<result>OK</result>";
            }
            else if (strCommand == "GET_PUBLIC_KEYS")
            {
                StringBuilder sbUsers = new StringBuilder("<users>");
                foreach (XmlNode objEmail in objParameters.SelectNodes("//email"))
                {
                    string strPublicKey = fnGetPublicKey(objEmail.InnerText);
                    sbUsers.Append("<user><email>" + SecurityElement.Escape(objEmail.InnerText.Trim()) + "</email><status>" + (strPublicKey == "" ? "unregistered" : "active") +
                        "</status><publickey>" + SecurityElement.Escape(strPublicKey) + "</publickey></user>");
                }
                strResult = sbUsers.Append("</users>").ToString();
            }
            else
            {
                strResult = "<result>ERROR: Unknown command " + SecurityElement.Escape(strCommand) + "</result>";
            }

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" +
                "<fnExecuteCommandResponse xmlns=\"" + objCommandNode.NamespaceURI + "\"><fnExecuteCommandResult>" + SecurityElement.Escape(strResult) +
                "</fnExecuteCommandResult></fnExecuteCommandResponse></soap:Body></soap:Envelope>";
        }

        private static string fnGetText(XmlDocument objXml, string strName)
        {
            XmlNode objNode = objXml.SelectSingleNode("//" + strName);
            return objNode != null ? objNode.InnerText : "";
        }
        #endregion

        #region Portal
        private string fnGetSignInPage(string strId)
        {
            StringBuilder sbPage = new StringBuilder("<html><head><title>Quatefen sign-in</title></head><body><h3>Sign in to Quatefen</h3><form method=\"get\">");
            sbPage.Append("<input type=\"hidden\" name=\"id\" value=\"" + HttpUtility.HtmlAttributeEncode(strId) + "\" /><select name=\"user\">");
            foreach (string strEmail in lstRegisteredUsers)
            {
                sbPage.Append("<option>" + HttpUtility.HtmlEncode(strEmail) + "</option>");
            }
            return sbPage.Append("</select> <input type=\"submit\" value=\"Sign in\" /></form></body></html>").ToString();
        }

        /// <summary>
        /// The portal's part of the handshake for a signed-in user: HS/Init (e-mail, a temporary token and the public
        /// key, each sealed with Constants.OTHER) gives the token key sealed for the user's public key; HS/Init1 gets the
        /// user's AuthenticationDetails string sealed with the token key (a), the temporary token (t) and the private key
        /// list &lt;PKLIST email=".."&gt;&lt;key&gt;..&lt;/key&gt;&lt;/PKLIST&gt; sealed with the details' Token (p), each
        /// then sealed with Constants.OTHER. Returns the HS/Init2 address for the browser, or null with the error.
        /// </summary>
        public string fnConnectDirect(string strAddinUrl, string strEmail, out string strError)
        {
            strError = "";
            strEmail = strEmail.Trim().ToLower();
            string strPrivateKey = fnGetPrivateKey(strEmail);
            if (string.IsNullOrEmpty(strPrivateKey))
            {
                strError = strEmail + " is not registered on Quatefen.";
                return null;
            }
            if (!Uri.IsWellFormedUriString(strAddinUrl, UriKind.Absolute) || !new Uri(strAddinUrl).IsLoopback)
            {
                strError = "The add-in address must be on this machine.";
                return null;
            }
            if (!strAddinUrl.EndsWith("/"))
            {
                strAddinUrl = strAddinUrl + "/";
            }

            string strTempToken = Guid.NewGuid().ToString("N");
            string strAnswer = fnPost(strAddinUrl + "HS/Init", new NameValueCollection {
                { "e", SymmIOS.Encrypt(strEmail, KSecure.Constants.OTHER) },
                { "u", SymmIOS.Encrypt(strTempToken, KSecure.Constants.OTHER) },
                { "pub", SymmIOS.Encrypt(fnGetPublicKey(strEmail), KSecure.Constants.OTHER) } });
            string strTokenKey = strAnswer.StartsWith("ERROR") ? "" : GALVOLINTool.fnDecrypt(strAnswer, strPrivateKey, strEmail);
            if (string.IsNullOrEmpty(strTokenKey))
            {
                strError = "HS/Init: " + strAnswer;
                return null;
            }

            string strAuthToken = Guid.NewGuid().ToString("N");
            string strFalse = KHelper.fnConvertToBase64("False");
            string strAuth = string.Join("|", KHelper.fnConvertToBase64(strEmail), KHelper.fnConvertToBase64(strAuthToken), KHelper.fnConvertToBase64("1"),
                KHelper.fnConvertToBase64(strEmail.Split('@')[0]), strFalse, strFalse, strFalse, strFalse, strFalse, strFalse, strFalse, "", "", strFalse,
                KHelper.fnConvertToBase64("0"), KHelper.fnConvertToBase64(strEmail), nTimeout.ToString());
            string strPkList = "<PKLIST email=\"" + SecurityElement.Escape(strEmail) + "\"><key>" + SecurityElement.Escape(strPrivateKey) + "</key></PKLIST>";
            strAnswer = fnPost(strAddinUrl + "HS/Init1", new NameValueCollection {
                { "a", SymmIOS.Encrypt(SymmIOS.Encrypt(strAuth, strTokenKey), KSecure.Constants.OTHER) },
                { "t", SymmIOS.Encrypt(strTempToken, KSecure.Constants.OTHER) },
                { "p", SymmIOS.Encrypt(SymmIOS.Encrypt(strPkList, strAuthToken), KSecure.Constants.OTHER) } });
            if (strAnswer != "True")
            {
                strError = "HS/Init1: " + strAnswer;
                return null;
            }
            return strAddinUrl + "HS/Init2?id=" + HttpUtility.UrlEncode(KHelper.fnConvertToBase64(SymmIOS.Encrypt(strTempToken, KSecure.Constants.OTHER)));
        }

        private static string fnPost(string strUrl, NameValueCollection nvcValues)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return Encoding.UTF8.GetString(client.UploadValues(strUrl, "POST", nvcValues));
                }
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }
        #endregion
    }
}
