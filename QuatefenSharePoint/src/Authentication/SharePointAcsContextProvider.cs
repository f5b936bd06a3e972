/*
 * Builds, checks, stores and reloads the SharePoint context for apps that sign in with an ACS
 * context token. CreateSharePointContext reads the token from the request, validates it against
 * the request's host authority and wraps it in a SharePointAcsContext. SaveSharePointContext keeps
 * that object in session state and writes its cache key to a cookie. On later requests
 * LoadSharePointContext takes the object back from session, and ValidateSharePointContext accepts
 * it only while host URL, cookie and token still agree, so a Save must come first.
 */
#region Usings

using System;
using System.IdentityModel.Tokens;
using System.Web;

#endregion

namespace Quatefen.SharePoint.Authentication
{
    public class SharePointAcsContextProvider : SharePointContextProvider
    {
        /// <summary>
        /// Session key under which the whole context object is stored.
        /// </summary>
        private const string SPContextKey = "SPContext";
        /// <summary>
        /// Name of the cookie that carries the context's cache key and ties the browser to the
        /// session copy.
        /// </summary>
        private const string SPCacheKeyKey = "SPCacheKey";

        protected override SharePointContext CreateSharePointContext(Uri spHostUrl, Uri spAppWebUrl, string spLanguage, string spClientTag, string spProductNumber, HttpRequestBase httpRequest)
        {
            string spAppContextToken = TokenHelper.GetContextTokenFromRequest(httpRequest);

            if (string.IsNullOrEmpty(spAppContextToken))
            {
                // A request without a context token cannot start an ACS context, so null is
                // returned instead of throwing.
                return null;
            }

            SharePointContextToken spContextToken = null;
            try
            {
                // The request's authority (host and port) is passed as the expected audience, so a
                // token issued for another host fails validation here.
                spContextToken = TokenHelper.ReadAndValidateContextToken(spAppContextToken, httpRequest.Url.Authority);
            }
            catch (System.Net.WebException)
            {
                // A network failure during validation and an audience mismatch both yield no
                // context; any other exception propagates to the caller.
                return null;
            }
            catch (AudienceUriValidationFailedException)
            {
                return null;
            }

            return new SharePointAcsContext(spHostUrl, spAppWebUrl, spLanguage, spClientTag, spProductNumber, spAppContextToken, spContextToken);
        }

        protected override bool ValidateSharePointContext(SharePointContext spContext, HttpContextBase httpContext)
        {
            SharePointAcsContext spAcsContext = spContext as SharePointAcsContext;

            if (spAcsContext != null)
            {
                Uri spHostUrl = SharePointContext.GetSPHostUrl(httpContext.Request);
                string spAppContextToken = TokenHelper.GetContextTokenFromRequest(httpContext.Request);
                // The ?. operator yields null when the cookie is absent, and null never equals the
                // non-empty stored key checked below.
                string spCacheKey = httpContext.Request.Cookies[SPCacheKeyKey]?.Value;

                // All conditions must hold: the same host URL, a non-empty cache key equal to the
                // cookie value, a non-empty stored token, and either no token on this request or
                // the same token, so a different incoming token rejects the cached context.
                return (spHostUrl == spAcsContext.SPHostUrl &&
                    !string.IsNullOrEmpty(spAcsContext.CacheKey) &&
                    spCacheKey == spAcsContext.CacheKey &&
                    !string.IsNullOrEmpty(spAcsContext.ContextToken) &&
                    (string.IsNullOrEmpty(spAppContextToken) || spAppContextToken == spAcsContext.ContextToken));
            }

            return false;
        }

        protected override SharePointContext LoadSharePointContext(HttpContextBase httpContext)
        {
            // The as cast gives null when the session holds nothing or an object of another type.
            return httpContext.Session[SPContextKey] as SharePointAcsContext;
        }

        protected override void SaveSharePointContext(SharePointContext spContext, HttpContextBase httpContext)
        {
            SharePointAcsContext spAcsContext = spContext as SharePointAcsContext;

            if (spAcsContext != null)
            {
                // Secure restricts the cookie to HTTPS, and HttpOnly hides it from client script.
                HttpCookie spCookie = new HttpCookie(SPCacheKeyKey)
                {
                    Value = spAcsContext.CacheKey,
                    Secure = true,
                    HttpOnly = true
                };

                httpContext.Response.AppendCookie(spCookie);
            }
            // This runs even when the cast failed, in which case null is stored and any earlier
            // session entry is replaced.
            httpContext.Session[SPContextKey] = spAcsContext;
        }
    }
}
