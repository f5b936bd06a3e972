/*
 * Runs a four-step handshake with an external authentication site, linked through Session. Index
 * decodes the site title and email sent by the encrypt and decrypt controllers, stores them, and
 * redirects to the configured manager_url. Init and Init1 are POST endpoints that answer with
 * plain text. Init returns a token encrypted for the user's key list, and Init1 verifies
 * authentication data with a token key and stores it under a temporary token. Init2 reads that
 * data back, saves the key list and timeout for the user's session, deletes the temporary data and
 * redirects.
 */
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Quatefen;
using Quatefen.SharePoint.QuatefenCode;
using Quatefen.SharePoint.Models;
using KHelperFunctions;
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Quatefen.SharePoint.Controllers
{
    public class HSController : Controller
    {
        #region Action Results
        /// <summary>
        /// The id is base64 of 'title|email', as built by the encrypt and decrypt controllers. Any
        /// failure sends the browser to the Error controller.
        /// </summary>
        [HttpGet]
        public ActionResult Index(string id)
        {
            string strAuthenticationWebsiteUrl = string.Empty;
            string strSiteTitle = string.Empty;

            try
            {
                string[] parameters = KHelper.fnConvertFromBase64(id).Split('|');

                string strUserMail = string.Empty;
                // Only exactly two parts are accepted. 'SiteA|userB' gives title 'SiteA' and email
                // 'userB', while a title or email containing '|' gives three or more parts and
                // leaves both empty.
                if (parameters.Length == 2)
                {
                    strSiteTitle = parameters[0];
                    strUserMail = parameters[1];
                }

                // Init and Init1 read site_title, and Init2 reads all three keys set here, so
                // these must be set before the external site calls back.
                Session["site_title"] = strSiteTitle;
                Session["user_email"] = strUserMail;

                // The whole request is kept so that Init2 can check its UrlReferrer before
                // redirecting back.
                Session["original_request"] = Request;


                LogHelper.fnLogInfo(strSiteTitle, "Initiating handshake from HSController/Index.");

                strAuthenticationWebsiteUrl = SpUtilityFunctions.fnReadWebConfigValue("manager_url", true);
                // The trailing slash lets the relative path appended below join the configured url
                // correctly.
                if (!strAuthenticationWebsiteUrl.EndsWith("/"))
                {
                    strAuthenticationWebsiteUrl = strAuthenticationWebsiteUrl + "/";
                }

                string strRemaining = "";
                if (Request.Url.PathAndQuery != null)
                {
                    if (Request.Url.PathAndQuery != "/")
                    {
                        strRemaining = Request.Url.PathAndQuery;
                    }
                }
                // Removing the path and query from the absolute uri leaves only scheme, host and
                // port. For example, a request for /HS/Index?id=x becomes just the host part,
                // which is what the authentication site receives.
                string siteUrl = Request.Url.AbsoluteUri;
                if (!string.IsNullOrEmpty(strRemaining))
                {
                    siteUrl = Request.Url.AbsoluteUri.Replace(strRemaining, "");
                }

                // The base url is base64 encoded and then url encoded, because base64 can contain
                // '+', '/' and '='.
                strAuthenticationWebsiteUrl = strAuthenticationWebsiteUrl + "HybridAuth/ConnectDirect?id=" + Url.Encode(KHelper.fnConvertToBase64(siteUrl));
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return RedirectToAction("Index", "Error");
            }


            return Redirect(strAuthenticationWebsiteUrl);
        }

        /// <summary>
        /// Returns plain text: either the encrypted token, or a message starting 'ERROR: ' for each
        /// failure case, including exceptions.
        /// </summary>
        [HttpPost]
        public ContentResult Init(string e, string u, string pub)
        {
            string strReturn = "";
            string strSiteTitle = (string)Session["site_title"];
            // If Session has no site title, the TempData value is used instead.
            if(string.IsNullOrEmpty(strSiteTitle))
            {
                strSiteTitle = (string)TempData["site_title"];
            }
            OperationResult operationResult = new OperationResult(Enums.Operation.Handshake, Request);
            operationResult.SiteTitle = strSiteTitle;
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Received handshake to HSController/Init.");

                if ((!string.IsNullOrEmpty(e)) && (!string.IsNullOrEmpty(u)))
                {
                    string strPKList = "";
                    string email = "", temp_token = "";
                    // Both e and u must decrypt with the shared constant key; e holds the email
                    // and u the temporary token.
                    if ((KSecure.SymmIOS.Decrypt(e, KSecure.Constants.OTHER, ref email)) &&
                        (KSecure.SymmIOS.Decrypt(u, KSecure.Constants.OTHER, ref temp_token)))
                    {
                        if (!string.IsNullOrEmpty(email))
                        {
                            if (!string.IsNullOrEmpty(pub))
                            {
                                KSecure.SymmIOS.Decrypt(pub, KSecure.Constants.OTHER, ref strPKList);
                            }

                            // If pub is absent or its decryption gives nothing, the key list for
                            // this email is fetched from IdentityManager instead.
                            if (string.IsNullOrEmpty(strPKList))
                            {
                                strPKList = IdentityManager.GetIdentityManager().fnGetPublicKeySingleUser(strSiteTitle, email);
                            }


                            if (!string.IsNullOrEmpty(strPKList))
                            {
                                // The generated token is encrypted with the key list for the
                                // email, and an empty result is reported as an initialisation
                                // error.
                                strReturn = SessionManager.fnGenerateToken(strSiteTitle, email, temp_token);
                                strReturn = KHelperFunctions.GALVOLINTool.fnEncrypt(strReturn, strPKList, email);
                                if (string.IsNullOrEmpty(strReturn))
                                {
                                    strReturn = "ERROR: Unable to perform initialisation";
                                }
                            }
                            else
                            {
                                strReturn = "ERROR: Unable to get identity details";
                            }
                        }
                        else
                        {
                            strReturn = "ERROR: Not a valid identity";
                        }
                    }
                    else
                    {
                        strReturn = "ERROR: Unable to perform handshake";
                    }
                }
                else
                {
                    strReturn = "ERROR: Invalid data for handshake";
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);

                strReturn = "ERROR: Exception in performing initial handshake";
            }

            return Content(strReturn);
        }

        /// <summary>
        /// Returns the text 'True' only when every check passes. Otherwise, including after an
        /// exception, it returns 'False'.
        /// </summary>
        [HttpPost]
        public ContentResult Init1(string a, string t, string l, string p, string logo,string tz)
        {
            string strResult = "False";
            string strSiteTitle = (string)Session["site_title"];
            if (string.IsNullOrEmpty(strSiteTitle))
            {
                strSiteTitle = (string)TempData["site_title"];
            }
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Received handshake to HSController/Init1.");

                if ((!string.IsNullOrEmpty(a)) && (!string.IsNullOrEmpty(t)))
                {
                    string strPKList = "", strAuth = "", strTemp = "";
                    
                    // All three of a, t and p must decrypt with the shared constant key; t yields
                    // the temporary token that the stored data is filed under.
                    if ((KSecure.SymmIOS.Decrypt(a, KSecure.Constants.OTHER, ref strAuth)) &&
                        (KSecure.SymmIOS.Decrypt(t, KSecure.Constants.OTHER, ref strTemp)) &&
                        (KSecure.SymmIOS.Decrypt(p, KSecure.Constants.OTHER, ref strPKList)))
                    {


                        // A token key must already exist for this temporary token and site,
                        // otherwise the call returns 'False'.
                        string strTokenKey = SessionManager.fnGetTokenKey(strTemp, strSiteTitle);
                        if (!string.IsNullOrEmpty(strTokenKey))
                        {
                            string strDecrypted = "";

                            // The authentication data must also decrypt with the token key, which
                            // is how it is checked. What gets stored is strAuth, still encrypted
                            // with that key, which Init2 decrypts again.
                            KSecure.SymmIOS.Decrypt(strAuth, strTokenKey, ref strDecrypted);
                            if (!string.IsNullOrEmpty(strDecrypted))
                            {
                                SessionManager.fnStoreTemporarySessionData(strTemp, "auth", strAuth, strSiteTitle);
                                SessionManager.fnStoreTemporarySessionData(strTemp, "pklist", strPKList, strSiteTitle);

                                strResult = "True";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
            return Content(strResult);
        }

        /// <summary>
        /// The id is base64 of the temporary token encrypted with the shared constant key. Each
        /// failure redirects to the Message controller with an error message in TempData.
        /// </summary>
        [HttpGet]
        public ActionResult Init2(string id)
        {
            string strErrorMessage = string.Empty;
            string strSiteTitle = string.Empty;

            try
            {
                strSiteTitle = (string)Session["site_title"];
                

                LogHelper.fnLogInfo(strSiteTitle, "Received handshake to HSController/Init2.");

                HttpRequestBase original_request = (HttpRequestBase)Session["original_request"];

                // Session token holds the base64 user-only token stored by the encrypt and decrypt
                // controllers before the handshake.
                string strToken=KHelper.fnConvertFromBase64((string)Session["token"]);

                string strUserMail = (string)Session["user_email"];


                if (!string.IsNullOrEmpty(id))
                {
                    string strTempToken = "";
                    if (KSecure.SymmIOS.Decrypt(KHelper.fnConvertFromBase64(id), KSecure.Constants.OTHER, ref strTempToken))
                    {
                        string tokenKey = SessionManager.fnGetTokenKey(strTempToken, strSiteTitle);
                        string authData = SessionManager.fnGetEncryptedDataFromTemporarySession(strTempToken, "auth", strSiteTitle);
                        string pklistData = SessionManager.fnGetEncryptedDataFromTemporarySession(strTempToken, "pklist", strSiteTitle);

                        // The token key and the data Init1 stored must all be present, otherwise
                        // the request is reported as incomplete.
                        if ((!string.IsNullOrEmpty(tokenKey)) && (!string.IsNullOrEmpty(authData)) && (!string.IsNullOrEmpty(pklistData)))
                        {
                            string decrypted = "";
                            if (KSecure.SymmIOS.Decrypt(authData, tokenKey, ref decrypted))
                            {
                                AuthenticationDetails auth = new AuthenticationDetails(decrypted, strSiteTitle);


                                // The temporary token data is deleted before the key list is
                                // derived, so a failure after this point leaves nothing for a
                                // retry with the same token.
                                SessionManager.fnDeleteTokenFolder(strTempToken, strSiteTitle);
                                SessionManager.fnDeleteTemporarySessionFiles(strTempToken, strSiteTitle);


                                // The session key list is built from the decrypted authentication
                                // details, the stored key list, the user-only token and the email.
                                // It is saved along with the timeout, both keyed by email and
                                // site.
                                string strPkList = SessionManager.fnGetPkListForSharePointSessionFromPkList(auth, pklistData, strToken, strUserMail, strSiteTitle);

                                SessionManager.fnSaveSessionData("PKLIST", strPkList, strUserMail, strSiteTitle);
                                SessionManager.fnSaveSessionData("TIMEOUT", auth.iTimeout.ToString(), strUserMail, strSiteTitle);
                                
                                // Back to the page the user came from, only when it is in the SharePoint site that started the handshake.
                                string strSpHostUrl = (string)Session["sp_host_url"];
                                if (original_request != null && original_request.UrlReferrer != null && !string.IsNullOrEmpty(strSpHostUrl) &&
                                    original_request.UrlReferrer.AbsoluteUri.StartsWith(strSpHostUrl, StringComparison.OrdinalIgnoreCase))
                                {
                                    return Redirect(original_request.UrlReferrer.AbsoluteUri);
                                }

                                strSiteTitle = string.Empty;
                                return RedirectToAction("Index", "Home");
                            }
                            strErrorMessage = "Unable to configure the authentication. Corruption of data.";
                        }
                        else
                        {
                            strErrorMessage = "Unable to configure the authentication. Incomplete data.";
                        }
                    }
                    else
                    {
                        strErrorMessage = "Unable to configure the authentication. Corruption of data.";
                    }
                }
                else
                {
                    strErrorMessage = "Your session is invalid.";
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);

                strErrorMessage= "Unable to configure the authentication. General failure";
            }

            strSiteTitle = string.Empty;
            // These TempData keys tell the Message controller to show an error and hand control to
            // the Home controller's ShowError action.
            TempData["type"] = "ERROR";
            TempData["caption"] = "SharePoint Addin";
            TempData["message"] = strErrorMessage;
            TempData["action"] = "ShowError";
            TempData["controller"] = "Home";
            TempData["id"] = "";
            TempData["buttontext"] = "OK";
            TempData["checkforauthentication"] = "false";

            return RedirectToAction("Index", "Message");
        }
        #endregion
    }
}
