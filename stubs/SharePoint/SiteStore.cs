// Stand-in for a SharePoint Online site's storage and for the tokens its sign-in (ACS) issues.
// The one site lives in a folder: site.xml (title, users, groups, role assignments, lists with fields, event
// receivers and items with their field values, check-out and lock state) and files/<server-relative url> with
// the documents' bytes. The CSOM stand-in and the site's HTTP server (stubs/StandInHost) both work on it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;

namespace SharePointSiteStandIn
{
    public static class SiteStore
    {
        #region Folder
        public static readonly object objLock = new object();

        /// <summary>The site folder named by the appSetting sp_site_folder, relative to the application's base folder.</summary>
        public static string fnFolder()
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["sp_site_folder"] ?? "site"));
        }

        public static XElement fnLoad(string strFolder)
        {
            return XDocument.Load(Path.Combine(strFolder, "site.xml")).Root;
        }

        /// <summary>Writes a copy and swaps it in, so a reader never sees half a file.</summary>
        public static void fnSave(string strFolder, XElement xSite)
        {
            string strPath = Path.Combine(strFolder, "site.xml");
            xSite.Save(strPath + ".tmp");
            System.IO.File.Replace(strPath + ".tmp", strPath, null);
        }

        public static string fnDiskPath(string strFolder, string strServerRelativeUrl)
        {
            return Path.Combine(strFolder, "files", strServerRelativeUrl.Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }
        #endregion

        #region Lookups
        public static XElement fnOne(IEnumerable<XElement> xElements, Func<XElement, bool> fnMatch, string strError)
        {
            XElement xFound = xElements.FirstOrDefault(fnMatch);
            if (xFound == null)
            {
                throw new ServerException(strError);
            }
            return xFound;
        }

        public static bool fnIs(XElement xElement, string strAttribute, object objValue)
        {
            return string.Equals((string)xElement.Attribute(strAttribute), objValue?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public static string fnValue(XElement xItem, string strName)
        {
            return (string)xItem.Elements("v").FirstOrDefault(v => fnIs(v, "n", strName));
        }

        public static void fnSetValue(XElement xItem, string strName, string strValue, string strType = null)
        {
            xItem.Elements("v").Where(v => fnIs(v, "n", strName)).Remove();
            XElement xValue = new XElement("v", new XAttribute("n", strName), strValue);
            if (strType != null)
            {
                xValue.SetAttributeValue("t", strType);
            }
            xItem.Add(xValue);
        }

        public static string fnUrl(XElement xItem)
        {
            return fnValue(xItem, "FileDirRef") + "/" + fnValue(xItem, "FileLeafRef");
        }

        /// <summary>A user by login name or e-mail; null when the site has none.</summary>
        public static XElement fnFindUser(XElement xSite, string strLoginOrEmail)
        {
            return xSite.Elements("user").FirstOrDefault(u => fnIs(u, "login", strLoginOrEmail) || fnIs(u, "email", strLoginOrEmail));
        }

        /// <summary>An item's role assignments: its own, or else those it inherits from its folder, its list, the site.</summary>
        public static IEnumerable<XElement> fnEffectiveRoles(XElement xItem)
        {
            if (xItem.Elements("role").Any() || xItem.Name != "item")
            {
                return xItem.Elements("role");
            }
            string strDir = fnValue(xItem, "FileDirRef");
            XElement xParent = xItem.Parent.Elements("item").FirstOrDefault(i => fnUrl(i).Equals(strDir, StringComparison.OrdinalIgnoreCase));
            return fnEffectiveRoles(xParent ?? (xItem.Parent.Elements("role").Any() ? xItem.Parent : xItem.Parent.Parent));
        }

        /// <summary>Moves or renames an item (and, for a folder, everything in it) in site.xml and on disk.</summary>
        public static void fnMove(string strFolder, XElement xItem, string strNewUrl)
        {
            string strOldUrl = fnUrl(xItem);
            if (strOldUrl.Equals(strNewUrl, StringComparison.Ordinal))
            {
                return;
            }
            if (xItem.Parent.Elements("item").Any(i => i != xItem && fnUrl(i).Equals(strNewUrl, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ServerException(string.Format("A file or folder with the name {0} already exists.", strNewUrl));
            }
            string strOldPath = fnDiskPath(strFolder, strOldUrl), strNewPath = fnDiskPath(strFolder, strNewUrl);
            if (Directory.Exists(strOldPath))
            {
                Directory.Move(strOldPath, strNewPath);
            }
            else
            {
                System.IO.File.Move(strOldPath, strNewPath);
            }
            foreach (XElement xInside in xItem.Parent.Elements("item").Where(i => (fnValue(i, "FileDirRef") + "/").StartsWith(strOldUrl + "/", StringComparison.Ordinal)))
            {
                fnSetValue(xInside, "FileDirRef", strNewUrl + fnValue(xInside, "FileDirRef").Substring(strOldUrl.Length));
            }
            int nSlash = strNewUrl.LastIndexOf('/');
            fnSetValue(xItem, "FileDirRef", strNewUrl.Substring(0, nSlash));
            fnSetValue(xItem, "FileLeafRef", strNewUrl.Substring(nSlash + 1));
        }
        #endregion
    }

    /// <summary>
    /// The site's tokens: Base64url of "user \n site url \n audience \n expiry ticks" and an HMAC-SHA256 of it made
    /// with the add-in's client secret, which the site and the add-in share (appSetting ClientSecret).
    /// </summary>
    public static class SiteTokens
    {
        /// <summary>The add-in's own principal: app-only tokens carry it, and the site lists it as the user "SharePoint App".</summary>
        public const string APP_LOGIN = "i:0i.t|ms.sp.ext|quatefen-addin@sharepoint";

        public static string fnIssue(string strSecret, string strUser, string strSiteUrl, string strAudience, TimeSpan tsValidFor)
        {
            byte[] arrPayload = Encoding.UTF8.GetBytes(string.Join("\n", strUser, strSiteUrl.TrimEnd('/'), strAudience ?? "", DateTime.UtcNow.Add(tsValidFor).Ticks));
            return fnToBase64Url(arrPayload) + "." + fnToBase64Url(fnSign(strSecret, arrPayload));
        }

        /// <summary>Checks the signature and expiry; returns user, site url, audience.</summary>
        public static string[] fnRead(string strSecret, string strToken)
        {
            string[] arrParts = (strToken ?? "").Split('.');
            byte[] arrPayload = arrParts.Length == 2 ? fnFromBase64Url(arrParts[0]) : null;
            if (arrPayload == null || fnToBase64Url(fnSign(strSecret, arrPayload)) != arrParts[1])
            {
                throw new SecurityTokenException("The token is not one the site issued.");
            }
            string[] arrFields = Encoding.UTF8.GetString(arrPayload).Split('\n');
            if (new DateTime(long.Parse(arrFields[3]), DateTimeKind.Utc) < DateTime.UtcNow)
            {
                throw new SecurityTokenExpiredException("The token has expired.");
            }
            return arrFields;
        }

        private static byte[] fnSign(string strSecret, byte[] arrPayload)
        {
            if (string.IsNullOrEmpty(strSecret))
            {
                throw new SecurityTokenException("No ClientSecret is configured.");
            }
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(strSecret)))
            {
                return hmac.ComputeHash(arrPayload);
            }
        }

        private static string fnToBase64Url(byte[] arrBytes)
        {
            return Convert.ToBase64String(arrBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] fnFromBase64Url(string strText)
        {
            try
            {
                string strBase64 = strText.Replace('-', '+').Replace('_', '/');
                return Convert.FromBase64String(strBase64 + new string('=', (4 - strBase64.Length % 4) % 4));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
