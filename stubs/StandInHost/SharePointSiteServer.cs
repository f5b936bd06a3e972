// Stand-in for the HTTP side of a SharePoint Online site (the site kept in a folder by SharePointSiteStandIn.SiteStore):
//  GET /launch?user=<e-mail or login>&action=Encrypt|Decrypt|Synchronise&item=<item id>[&list=<title>]
//      the user's way in, as SharePoint's custom action is: signs the user in (cookie) and sends the browser (302) to
//      the add-in's <action>/Single with SPHostUrl, SPListId, SPListItemId and a context token (SPAppToken) for them.
//  GET <site>/_layouts/15/AppRedirect.aspx?redirect_uri=<add-in url>
//      sends the signed-in user back to the add-in with a new context token.
//  GET /install[?user=<e-mail or login>]
//      installs the add-in as SharePoint does: posts the AppInstalled event (SOAP, basic HTTP) to the add-in's
//      Services/AppEventReceiver.svc with a context token for the user (default: the first site admin), and answers
//      with the add-in's reply.
//  GET <site>/<library>/Forms/AllItems.aspx[?user=<e-mail or login>], or a folder of the library, without a token
//      the library page a browser shows: its items with links that launch the add-in's actions for the signed-in user
//      (clicked there, the add-in gets the page as its referrer and sends the user back to it).
//  GET <site>/<library>/<folder>/<file> with "Authorization: Bearer <token>" (and Range: bytes=a-b)
//      the file's bytes, for tokens the site or the add-in (same ClientSecret) issued.
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SharePointSiteStandIn;

namespace StandInHost
{
    public class SharePointSiteServer
    {
        private const string USER_COOKIE = "SPStandInUser";
        private static readonly TimeSpan tsContextTokenLifetime = TimeSpan.FromHours(12);

        private readonly string strFolder;
        private readonly string strSiteUrl;
        private readonly string strWebAppUrl;
        private readonly string strSecret;
        private readonly HttpListener listener = new HttpListener();

        public SharePointSiteServer(string strFolder, string strSiteUrl, string strWebAppUrl, string strSecret)
        {
            this.strFolder = strFolder;
            this.strSiteUrl = strSiteUrl.TrimEnd('/');
            this.strWebAppUrl = strWebAppUrl.EndsWith("/") ? strWebAppUrl : strWebAppUrl + "/";
            this.strSecret = strSecret;
        }

        public void fnStart()
        {
            listener.Prefixes.Add("http://" + new Uri(strSiteUrl).Authority + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => fnServe(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void fnServe(HttpListenerContext context)
        {
            try
            {
                string strPath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                if (strPath == "/launch")
                {
                    fnLaunch(context);
                }
                else if (strPath == "/install")
                {
                    fnInstall(context);
                }
                else if (strPath.EndsWith("/_layouts/15/AppRedirect.aspx", StringComparison.OrdinalIgnoreCase))
                {
                    fnAppRedirect(context);
                }
                else if (context.Request.Headers["Authorization"] == null && (strPath.EndsWith("/Forms/AllItems.aspx", StringComparison.OrdinalIgnoreCase) || Directory.Exists(SiteStore.fnDiskPath(strFolder, strPath))))
                {
                    fnLibraryPage(context);
                }
                else
                {
                    fnServeFile(context, strPath);
                }
            }
            catch (Exception ex)
            {
                fnAnswer(context, 500, ex.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void fnLaunch(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string strAction = query["action"] ?? "Encrypt";
            XElement xSite = SiteStore.fnLoad(strFolder);
            XElement xUser = SiteStore.fnFindUser(xSite, query["user"] ?? "");
            XElement xList = xSite.Elements("list").FirstOrDefault(l => SiteStore.fnIs(l, "title", query["list"] ?? "Documents"));
            if (xUser == null || xList == null || !xList.Elements("item").Any(i => SiteStore.fnIs(i, "id", query["item"])))
            {
                fnAnswer(context, 404, "No such user, list or item on this site.");
                return;
            }
            if (!new[] { "Encrypt", "Decrypt", "Synchronise" }.Contains(strAction))
            {
                fnAnswer(context, 400, "action must be Encrypt, Decrypt or Synchronise.");
                return;
            }
            string strLogin = (string)xUser.Attribute("login");
            context.Response.SetCookie(new Cookie(USER_COOKIE, Uri.EscapeDataString(strLogin), "/"));
            // The context token travels in the query string of a 302, while SharePoint posts it to
            // the add-in as the SPAppToken form field.
            fnRedirect(context, string.Format("{0}{1}/Single?SPHostUrl={2}&SPListId={3}&SPListItemId={4}&SPAppToken={5}", strWebAppUrl, strAction,
                Uri.EscapeDataString(strSiteUrl), Uri.EscapeDataString("{" + (string)xList.Attribute("id") + "}"), query["item"], fnContextToken(strLogin)));
        }

        /// <summary>The Documents library's items, each with links that launch the add-in's actions for the signed-in user.</summary>
        private void fnLibraryPage(HttpListenerContext context)
        {
            XElement xSite = SiteStore.fnLoad(strFolder);
            Cookie cookie = context.Request.Cookies[USER_COOKIE];
            XElement xUser = SiteStore.fnFindUser(xSite, context.Request.QueryString["user"] ?? (cookie == null ? "" : Uri.UnescapeDataString(cookie.Value)));
            StringBuilder html = new StringBuilder("<html><body><h1>" + WebUtility.HtmlEncode((string)xSite.Attribute("title")) + ": Documents</h1>");
            if (xUser == null)
            {
                html.Append("<p>Sign in: " + string.Join(" ", xSite.Elements("user").Where(u => u.Attribute("email") != null)
                    .Select(u => "<a href=\"?user=" + Uri.EscapeDataString((string)u.Attribute("email")) + "\">" + WebUtility.HtmlEncode((string)u.Attribute("email")) + "</a>")) + "</p>");
            }
            else
            {
                context.Response.SetCookie(new Cookie(USER_COOKIE, Uri.EscapeDataString((string)xUser.Attribute("login")), "/"));
                html.Append("<p>Signed in as " + WebUtility.HtmlEncode((string)xUser.Attribute("email")) + "</p><table>");
                foreach (XElement xItem in xSite.Elements("list").First(l => SiteStore.fnIs(l, "title", "Documents")).Elements("item"))
                {
                    html.Append("<tr><td>" + WebUtility.HtmlEncode(SiteStore.fnUrl(xItem)) + "</td><td>" + WebUtility.HtmlEncode(SiteStore.fnValue(xItem, "QuatefenSecured") ?? "") + "</td>");
                    foreach (string strAction in new[] { "Encrypt", "Decrypt", "Synchronise" })
                    {
                        html.Append("<td><a href=\"/launch?user=" + Uri.EscapeDataString((string)xUser.Attribute("email")) + "&amp;action=" + strAction + "&amp;item=" + (string)xItem.Attribute("id") + "\">" + strAction + "</a></td>");
                    }
                    html.Append("</tr>");
                }
                html.Append("</table>");
            }
            byte[] arrHtml = Encoding.UTF8.GetBytes(html.Append("</body></html>").ToString());
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(arrHtml, 0, arrHtml.Length);
        }

        /// <summary>Posts the AppInstalled remote event to the add-in, as SharePoint does when the add-in is installed.</summary>
        private void fnInstall(HttpListenerContext context)
        {
            XElement xSite = SiteStore.fnLoad(strFolder);
            string strUser = context.Request.QueryString["user"];
            XElement xUser = strUser == null ? xSite.Elements("user").FirstOrDefault(u => SiteStore.fnIs(u, "admin", true)) : SiteStore.fnFindUser(xSite, strUser);
            if (xUser == null)
            {
                fnAnswer(context, 404, "No such user on this site.");
                return;
            }
            const string NS = "http://schemas.microsoft.com/sharepoint/remoteapp/";
            // SharePoint's event also carries culture ids and AppEventProperties such as
            // AppWebFullUrl, ProductId and Version, while this envelope sends only the host web
            // url, the token and the event type.
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", remoteApp = NS;
            // The data contract's members in their serialized order (alphabetical).
            XElement xEnvelope = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(remoteApp + "ProcessEvent", new XElement(remoteApp + "properties",
                new XElement(remoteApp + "AppEventProperties", new XElement(remoteApp + "HostWebFullUrl", strSiteUrl)),
                new XElement(remoteApp + "ContextToken", fnContextToken((string)xUser.Attribute("login"))),
                new XElement(remoteApp + "EventType", "AppInstalled")))));
            // SharePoint takes the receiver's address from the add-in's manifest, while here it is
            // always Services/AppEventReceiver.svc under webapp_url.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strWebAppUrl + "Services/AppEventReceiver.svc");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"" + NS + "IRemoteEventService/ProcessEvent\"";
            byte[] arrEnvelope = Encoding.UTF8.GetBytes(xEnvelope.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(arrEnvelope, 0, arrEnvelope.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // A failing receiver only becomes a 502 here, while SharePoint retries the
                // AppInstalled event and then rolls the installation back.
                fnAnswer(context, (int)response.StatusCode == 200 ? 200 : 502, string.Format("AppInstalled sent to {0}: {1} {2}\n{3}", request.RequestUri, (int)response.StatusCode, response.StatusDescription, reader.ReadToEnd()));
            }
        }

        private void fnAppRedirect(HttpListenerContext context)
        {
            Cookie cookie = context.Request.Cookies[USER_COOKIE];
            string strReturnUrl = context.Request.QueryString["redirect_uri"] ?? "";
            if (cookie == null || !strReturnUrl.StartsWith(strWebAppUrl, StringComparison.OrdinalIgnoreCase))
            {
                fnAnswer(context, 403, "Sign in through /launch first; only the add-in's own addresses are redirected to.");
                return;
            }
            // As in fnLaunch, the token is added to the query string, while SharePoint's
            // AppRedirect.aspx posts it as a form field.
            fnRedirect(context, strReturnUrl + (strReturnUrl.Contains("?") ? "&" : "?") + "SPAppToken=" + fnContextToken(Uri.UnescapeDataString(cookie.Value)));
        }

        private void fnServeFile(HttpListenerContext context, string strPath)
        {
            string strAuthorization = context.Request.Headers["Authorization"] ?? "";
            try
            {
                // Any valid token for this site gets the file, because neither the user's role
                // assignments nor the token's audience is checked, while SharePoint refuses a
                // principal without read rights.
                if (!strAuthorization.StartsWith("Bearer ") || SiteTokens.fnRead(strSecret, strAuthorization.Substring(7))[1] != strSiteUrl)
                {
                    throw new SecurityTokenException("The token is for another site.");
                }
            }
            catch (SecurityTokenException ex)
            {
                fnAnswer(context, 401, ex.Message);
                return;
            }
            string strFile = SiteStore.fnDiskPath(strFolder, strPath);
            if (!File.Exists(strFile))
            {
                fnAnswer(context, 404, "File Not Found.");
                return;
            }
            byte[] arrBytes = File.ReadAllBytes(strFile);
            long nStart = 0, nEnd = arrBytes.Length - 1;
            string strRange = context.Request.Headers["Range"];
            if (!string.IsNullOrEmpty(strRange) && strRange.StartsWith("bytes="))
            {
                string[] arrRange = strRange.Substring(6).Split('-');
                // A suffix range such as bytes=-500 or a list of ranges makes long.Parse throw, so
                // fnServe answers 500, while a server following RFC 7233 would send the last bytes
                // or the parts.
                nStart = long.Parse(arrRange[0]);
                nEnd = arrRange[1] == "" ? nEnd : Math.Min(long.Parse(arrRange[1]), nEnd);
                if (nStart > nEnd)
                {
                    context.Response.AddHeader("Content-Range", "bytes */" + arrBytes.Length);
                    fnAnswer(context, 416, "Range Not Satisfiable");
                    return;
                }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", nStart, nEnd, arrBytes.Length));
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = nEnd - nStart + 1;
            context.Response.OutputStream.Write(arrBytes, (int)nStart, (int)(nEnd - nStart + 1));
        }

        /// <summary>A context token for the user, for the add-in's host (its audience).</summary>
        private string fnContextToken(string strLogin)
        {
            // This is SiteTokens' HMAC-signed Base64url string, not the signed JWT that
            // SharePoint's ACS issues, so only code that shares the ClientSecret and SiteTokens
            // can read it.
            return SiteTokens.fnIssue(strSecret, strLogin, strSiteUrl, new Uri(strWebAppUrl).Authority, tsContextTokenLifetime);
        }

        private static void fnRedirect(HttpListenerContext context, string strUrl)
        {
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = strUrl;
        }

        private static void fnAnswer(HttpListenerContext context, int nStatus, string strText)
        {
            byte[] arrText = Encoding.UTF8.GetBytes(strText);
            context.Response.StatusCode = nStatus;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(arrText, 0, arrText.Length);
        }
    }
}
