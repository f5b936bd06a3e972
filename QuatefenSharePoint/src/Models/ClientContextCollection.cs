/*
 * Builds two SharePoint client contexts for the host web named by the SPHostUrl request parameter:
 * one acts with the user's context token and one acts with an app-only access token derived from
 * it. Each constructor runs the same chain. It reads SPHostUrl, pulls the context token from the
 * request and builds the user context. It then validates the token to learn the target principal
 * and realm, requests an app-only token for the host web and builds the add-in context. A null,
 * empty or failing step leaves Initialised false and stops the chain, and exceptions are logged
 * rather than thrown, so callers should check Initialised before using either context.
 */
using System;

using Quatefen.SharePoint.Authentication;
using Quatefen.SharePoint.Common;

using Microsoft.SharePoint.Client;
using System.Web;

namespace Quatefen.SharePoint.Models
{
    public class ClientContextCollection
    {
        /// <summary>
        /// A client context that uses app-only token to make calls to SharePoint objects
        /// </summary>
        public ClientContext AddinClientContext { get; private set; }

        /// <summary>
        /// A client context that uses user passed token to make calls to SharePoint objects
        /// </summary>
        public ClientContext UserClientContext { get; private set; }

        /// <summary>
        /// Backing field for Initialised; it is set true in one place only, after both contexts
        /// exist.
        /// </summary>
        private bool bInitialised;

        /// <summary>
        /// Context token read from the request; stays null when SPHostUrl is missing or the chain
        /// fails before this assignment.
        /// </summary>
        private readonly string strUserOnlyAccessToken;
        /// <summary>
        /// App-only access token for the host web; stays null if any earlier step returned nothing
        /// or threw.
        /// </summary>
        private readonly string strAddinOnlyAccessToken;

        /// <summary>
        /// Is the client context collection initialised
        /// </summary>
        public bool Initialised
        {
            get
            {
                return bInitialised;
            }
            private set
            {
                bInitialised = value;
            }
        }

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="Request">Request object passed </param>
        public ClientContextCollection(HttpRequestBase Request)
        {
            // Starts empty so that a failed read of SPHostUrl falls through to the empty-URL
            // branch instead of using an unset value.
            string strSiteURL = string.Empty;

            // Any exception from reading the parameter is only logged, so the constructor still
            // completes and the object ends uninitialised.
            try
            {
                //Get the host URL 
                strSiteURL = Request.Params.Get("SPHostUrl");
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception while getting SPHostUrl in constructor of ClientContextCollection.", ex);
            }

            // Without a host URL no token work is attempted and both contexts stay null.
            if (string.IsNullOrEmpty(strSiteURL) == false)
            {
                try
                {
                    LogHelper.fnWriteCommonInfoToFile("Quatefen.SharePoint.Models.ClientContextCollection Constructor.", string.Format("Starting to construct ClientContextCollection for SharePoint site - {0}.", strSiteURL));

                    //Get the user only token from request object
                    strUserOnlyAccessToken = TokenHelper.GetContextTokenFromRequest(Request);

                    // A missing or empty context token ends the chain here with no context built.
                    if (strUserOnlyAccessToken != null && string.IsNullOrEmpty(strUserOnlyAccessToken) == false)
                    {
                        //Get the client context object of the SPHost
                        UserClientContext = TokenHelper.GetClientContextWithContextToken(strSiteURL, strUserOnlyAccessToken, Request.Url.Authority);

                        if (UserClientContext != null)
                        {
                            // If the query string has no SPHostUrl, the Uri constructor throws on
                            // null and the catch below marks the object uninitialised. The
                            // Authority (host and port) of this URI is the resource for the
                            // app-only token, and the full string is the address of the add-in
                            // context.
                            Uri hostWeb = new Uri(Request.QueryString["SPHostUrl"]);

                            // The same context token is validated against this application's own
                            // authority to obtain the target principal name and realm that the
                            // app-only token request needs.
                            SharePointContextToken contextToken = TokenHelper.ReadAndValidateContextToken(strUserOnlyAccessToken, Request.Url.Authority);

                            if (contextToken != null)
                            {
                                // If GetAppOnlyAccessToken returned null, reading AccessToken
                                // would throw and the catch below would handle it.
                                strAddinOnlyAccessToken = TokenHelper.GetAppOnlyAccessToken(contextToken.TargetPrincipalName, hostWeb.Authority, contextToken.Realm).AccessToken;
                                if (strAddinOnlyAccessToken != null && string.IsNullOrEmpty(strAddinOnlyAccessToken) == false)
                                {
                                    // Second context against the same host web, authenticated only
                                    // by the app-only token, so calls through it are not limited
                                    // to the user's rights.
                                    AddinClientContext = TokenHelper.GetClientContextWithAccessToken(hostWeb.ToString(), strAddinOnlyAccessToken);

                                    if (AddinClientContext != null)
                                    {
                                        // Reached only when the user context, the context token
                                        // and the add-in context are all non-null.
                                        bInitialised = true;
                                    }
                                    else
                                    {
                                        bInitialised = false;
                                        //Addin only context null
                                    }
                                }
                                else
                                {
                                    bInitialised = false;

                                    //Error in fetching addin only access token
                                }
                            }
                            else
                            {
                                bInitialised = false;
                                //context token null 
                            }
                        }
                        else
                        {
                            bInitialised = false;
                            // Error context collection is null
                        }
                    }
                    else
                    {
                        bInitialised = false;
                        //Error in reading the access token
                    }
                }
                catch (Exception ex)
                {
                    // Contexts assigned before the exception stay set, so UserClientContext can be
                    // non-null while Initialised is false; the host URL is re-read from
                    // Request.Params for the message.
                    LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle(string.Format("Exception while constructing ClientContextCollection for SharePoint site - {0}.", Request.Params.Get("SPHostUrl")), ex);

                    bInitialised = false;
                }
            }
            else
            {
                bInitialised = false;
                //Site URL is empty
            }
        }

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="Request">Request object passed </param>
        public ClientContextCollection(System.Web.HttpRequest Request)
        {
            // Same chain as the HttpRequestBase constructor, written against HttpRequest; a change
            // to one constructor needs the same change in the other to keep both paths alike.
            string strSiteURL = string.Empty;

            try
            {
                //Get the host URL 
                strSiteURL = Request.Params.Get("SPHostUrl");
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception while getting SPHostUrl in constructor of ClientContextCollection.", ex);
            }

            if (string.IsNullOrEmpty(strSiteURL) == false)
            {
                try
                {
                    LogHelper.fnWriteCommonInfoToFile("Quatefen.SharePoint.Models.ClientContextCollection Constructor.", string.Format("Starting to construct ClientContextCollection for SharePoint site - {0}.", strSiteURL));
                    
                    //Get the user only token from request object
                    strUserOnlyAccessToken = TokenHelper.GetContextTokenFromRequest(Request);

                    if (strUserOnlyAccessToken != null && string.IsNullOrEmpty(strUserOnlyAccessToken) == false)
                    {
                        //Get the client context object of the SPHost
                        UserClientContext = TokenHelper.GetClientContextWithContextToken(strSiteURL, strUserOnlyAccessToken, Request.Url.Authority);

                        if (UserClientContext != null)
                        {
                            Uri hostWeb = new Uri(Request.QueryString["SPHostUrl"]);

                            SharePointContextToken contextToken = TokenHelper.ReadAndValidateContextToken(strUserOnlyAccessToken, Request.Url.Authority);

                            if (contextToken != null)
                            {
                                strAddinOnlyAccessToken = TokenHelper.GetAppOnlyAccessToken(contextToken.TargetPrincipalName, hostWeb.Authority, contextToken.Realm).AccessToken;
                                if (strAddinOnlyAccessToken != null && string.IsNullOrEmpty(strAddinOnlyAccessToken) == false)
                                {
                                    AddinClientContext = TokenHelper.GetClientContextWithAccessToken(hostWeb.ToString(), strAddinOnlyAccessToken);

                                    if (AddinClientContext != null)
                                    {
                                        bInitialised = true;
                                    }
                                    else
                                    {
                                        bInitialised = false;
                                        //Addin only context null
                                    }
                                }
                                else
                                {
                                    bInitialised = false;

                                    //Error in fetching addin only access token
                                }
                            }
                            else
                            {
                                bInitialised = false;
                                //context token null 
                            }
                        }
                        else
                        {
                            bInitialised = false;
                            // Error context collection is null
                        }
                    }
                    else
                    {
                        bInitialised = false;
                        //Error in reading the access token
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle(string.Format("Exception while constructing ClientContextCollection for SharePoint site - {0}.", Request.Params.Get("SPHostUrl")), ex);
                    bInitialised = false;
                }
            }
            else
            {
                bInitialised = false;
                //Site URL is empty
            }
        }

        /// <summary>
        /// Returns the context token read from the request, or null when none was read.
        /// </summary>
        public string fnGetUserOnlyToken()
        {
            return strUserOnlyAccessToken;
        }

        /// <summary>
        /// Returns the app-only access token, or null when the chain stopped before it was
        /// obtained.
        /// </summary>
        public string fnGetAddinOnlyToken()
        {
            return strAddinOnlyAccessToken;
        }
    }
}
