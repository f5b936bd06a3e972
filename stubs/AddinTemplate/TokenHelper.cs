// Stand-in for the SharePoint add-in template's TokenHelper.cs (ACS sign-in), which is not served: only the members
// the add-in calls. Context tokens are the ones the site stand-in issues (SharePointSiteStandIn.SiteTokens), checked
// with the client secret the site and the add-in share (appSetting ClientSecret); the client contexts it hands out are
// CSOM stand-in contexts for the token's user, or app-only (the add-in's own principal) for the access tokens it issues.
using System;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;
using SharePointSiteStandIn;

namespace Quatefen.SharePoint.Authentication
{
    public static class TokenHelper
    {
        private static readonly TimeSpan tsAccessTokenLifetime = TimeSpan.FromHours(12);

        private static string ClientSecret
        {
            get { return ConfigurationManager.AppSettings["ClientSecret"]; }
        }

        /// <summary>The context token SharePoint sends as SPAppToken, in the form or the query string.</summary>
        public static string GetContextTokenFromRequest(HttpRequestBase request)
        {
            return string.IsNullOrEmpty(request.Form["SPAppToken"]) ? request.QueryString["SPAppToken"] : request.Form["SPAppToken"];
        }

        public static string GetContextTokenFromRequest(HttpRequest request)
        {
            return GetContextTokenFromRequest(new HttpRequestWrapper(request));
        }

        /// <summary>Checks the token's signature and expiry, and that it was issued for this add-in's host (when given).</summary>
        public static SharePointContextToken ReadAndValidateContextToken(string strContextToken, string strAppHostName = null)
        {
            string[] arrFields = SiteTokens.fnRead(ClientSecret, strContextToken);
            if (strAppHostName != null && !arrFields[2].Equals(strAppHostName, StringComparison.OrdinalIgnoreCase))
            {
                throw new AudienceUriValidationFailedException(string.Format("The context token is for {0}, not {1}.", arrFields[2], strAppHostName));
            }
            return new SharePointContextToken(arrFields[0], arrFields[1]);
        }

        public static ClientContext GetClientContextWithContextToken(string strTargetUrl, string strContextToken, string strAppHostUrl)
        {
            ReadAndValidateContextToken(strContextToken, strAppHostUrl);
            return GetClientContextWithAccessToken(strTargetUrl, strContextToken);
        }

        /// <summary>An app-only token for the site (the realm): the add-in acts as itself, with full rights.</summary>
        public static OAuth2AccessTokenResponse GetAppOnlyAccessToken(string strTargetPrincipalName, string strTargetHost, string strTargetRealm)
        {
            return new OAuth2AccessTokenResponse { AccessToken = SiteTokens.fnIssue(ClientSecret, SiteTokens.APP_LOGIN, strTargetRealm, strTargetHost, tsAccessTokenLifetime) };
        }

        public static ClientContext GetClientContextWithAccessToken(string strTargetUrl, string strAccessToken)
        {
            return new ClientContext(strTargetUrl) { AccessToken = strAccessToken };
        }

        /// <summary>An app-only context for the site an app event (install) comes from, once its context token checks out.</summary>
        public static ClientContext CreateAppEventClientContext(SPRemoteEventProperties properties, bool bUseAppWeb)
        {
            SharePointContextToken contextToken = ReadAndValidateContextToken(properties.ContextToken);
            Uri hostWeb = properties.AppEventProperties.HostWebFullUrl;
            return GetClientContextWithAccessToken(hostWeb.ToString(), GetAppOnlyAccessToken(contextToken.TargetPrincipalName, hostWeb.Authority, contextToken.Realm).AccessToken);
        }
    }

    public class OAuth2AccessTokenResponse
    {
        public string AccessToken { get; set; }
    }

    public class SharePointContextToken
    {
        public SharePointContextToken(string strNameId, string strSiteUrl)
        {
            Realm = strSiteUrl;
            using (SHA256 sha = SHA256.Create())
            {
                CacheKey = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(strNameId + "\n" + strSiteUrl)));
            }
        }

        /// <summary>SharePoint's own principal, as in every SharePoint context token.</summary>
        public string TargetPrincipalName
        {
            get { return "00000003-0000-0ff1-ce00-000000000000"; }
        }

        /// <summary>The stand-in's realm is its one site: the site's url.</summary>
        public string Realm { get; private set; }

        public string CacheKey { get; private set; }
    }
}
