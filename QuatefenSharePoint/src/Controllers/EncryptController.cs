/*
 * Handles one encryption request coming from SharePoint. Single builds the client contexts,
 * records each setup step on the shared operationResult field, and either redirects to the HS
 * controller for a handshake or calls fnOperate. fnOperate checks the user's identity, turns the
 * requested list items into documents, and updates a site cache from the addresses the documents
 * are shared with. That cache update yields the users who are not registered. Unless the current
 * user is among them, each initialised document is encrypted. When all succeed,
 * fnAddIconsToFolders marks the folders found in the request.
 */
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.QuatefenCode;
using Quatefen.SharePoint.Models;
using Quatefen.SharePoint.SharePointCode;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Quatefen.SharePoint.Controllers
{
    public class EncryptController : Controller
    {
        #region Private Variables
        /// <summary>
        /// Single creates this at its start, and fnOperate, fnAddIconsToFolders and each
        /// Document.fnEncrypt (which takes it by ref) add to it, so the helpers must only run after
        /// Single has set it.
        /// </summary>
        private OperationResult operationResult;
        #endregion

        #region Action Results
        /// <summary>
        /// Every path except the handshake ends at the shared redirect at the bottom, including
        /// after a caught exception, so failures reach the user through the Message controller.
        /// </summary>
        public ActionResult Single()
        {
            #region Local Common Declaration
            string strSiteTitle = string.Empty;
            #endregion

            operationResult = new OperationResult(Operation.Encryption, Request);

            try
            {
                ClientContextCollection clientContextCollection = new ClientContextCollection(Request);


                // Initialised covers both contexts; when it is false, the else branch records
                // which of the user and add-in contexts is missing.
                if ((clientContextCollection != null) && (clientContextCollection.Initialised))
                {
                    operationResult.fnAddTaskResult(new TaskResult(Task.UserClientContext, true), true);
                    operationResult.fnAddTaskResult(new TaskResult(Task.AddinClientContext, true), true);


                    // The site title keys every logging call, the cache update and the handshake
                    // data; if it is empty, a failed SiteTitle task is recorded but processing
                    // carries on.
                    strSiteTitle = SpUtilityFunctions.fnGetSiteTitle(clientContextCollection.UserClientContext);

                    if (!string.IsNullOrEmpty(strSiteTitle))
                    {
                        operationResult.SiteTitle = strSiteTitle;

                        operationResult.fnAddTaskResult(new TaskResult(Task.SiteTitle, true), true);
                    }
                    else
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.SiteTitle, false), true);
                    }

                    FileManager fileManager = FileManager.GetFileManager();
                    // The custom column is added before the user is identified, and also when the
                    // site title is empty.
                    fileManager.fnAddCustomColumn(clientContextCollection, strSiteTitle);

                    string strLoggedInUserEmail = SpUtilityFunctions.fnGetLoggedInUserEmail(clientContextCollection.UserClientContext);

                    LogHelper.fnLogInfo(strSiteTitle, $"Control received to EncryptController, Single Action.");

                    if (!string.IsNullOrEmpty(strLoggedInUserEmail))
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.CurrentUserEmail, true), true);

                        // The identity is built from the email, the site title and the user-only
                        // token, and it loads the private key; its RequiresHs flag decides between
                        // the handshake and encryption.
                        QuatefenIdentityEssentials gieCurrentUser = new QuatefenIdentityEssentials(
                                                                            strLoggedInUserEmail, 
                                                                            strSiteTitle,
                                                                            QuatefenIdentityLoad.PrivateKey, 
                                                                            clientContextCollection.fnGetUserOnlyToken());


                        if ((gieCurrentUser == null) ||
                            (gieCurrentUser.RequiresHs))
                        {
                            // For HSController.Init2, the handshake path stores the host url and
                            // the base64 user-only token in Session. It then passes base64 of
                            // 'title|email' as the id. Returning here skips the log cleanup and
                            // the Message redirect below.
                            Session["sp_host_url"] = operationResult.OriginalUrl;
                            Session["token"]= KHelperFunctions.KHelper.fnConvertToBase64(clientContextCollection.fnGetUserOnlyToken());
                            string handshakeData = KHelperFunctions.KHelper.fnConvertToBase64(strSiteTitle + "|" + strLoggedInUserEmail);
                            return RedirectToAction("Index", "HS", new { id = handshakeData });
                        }
                        else
                        {
                            // An identity that needs no handshake but is not Initialised is
                            // recorded as a failed AuthenticationMode for this email, and nothing
                            // is encrypted.
                            if ((gieCurrentUser != null) && (gieCurrentUser.Initialised) && (!gieCurrentUser.RequiresHs))
                            {
                                operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, true), true);

                                fnOperate(strSiteTitle, clientContextCollection, gieCurrentUser, strLoggedInUserEmail);
                            }
                            else
                            {
                                operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, false, strLoggedInUserEmail), true);
                            }
                        }
                    }
                    else
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.CurrentUserEmail, false), true);
                    }
                }
                else
                {
                    // Each missing context gets its own failed task, so both can be reported
                    // together.
                    if (clientContextCollection.UserClientContext == null)
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.UserClientContext, false), true);
                    }
                    if (clientContextCollection.AddinClientContext == null)
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.AddinClientContext, false), true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; the results recorded before it stay, and the
                // redirect below still runs.
                LogHelper.fnLogException(strSiteTitle, ex);
            }


            // This runs on every path except the handshake, for the same site title used in
            // logging.
            LogHelper.fnRemoveLogCollectionForSite(strSiteTitle);


            // On success the browser returns to the original url, which fnOperate may have
            // extended. Any other outcome hands operationResult to the Message controller through
            // TempData.
            if (operationResult.RedirectionType.Equals(RedirectionType.Success))
            {
                return Redirect(operationResult.OriginalUrl);
            }
            else
            {
                TempData["OperationResult"] = operationResult;
                return RedirectToAction("Index", "Message");
            }

        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Encrypts the documents behind the requested list items for the current user and the
        /// people they are shared with; it returns nothing and reports only through
        /// operationResult.
        /// </summary>
        private void fnOperate(string strSiteTitle, ClientContextCollection clientContextCollection,
                                QuatefenIdentityEssentials gieOfCurrentUser, string strLoggedInUserEmail)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "We now have 'QuatefenIdentityEssentials'.");

                bool bIsValidIdentity = false;
                // A null answer from IsValidIdentity counts as invalid, the same as false.
                bool? bIsValidIdentityQuery = gieOfCurrentUser.IsValidIdentity();
                if (bIsValidIdentityQuery != null)
                {
                    bIsValidIdentity = (bool)bIsValidIdentityQuery;
                }

                // The status must equal 'active' ignoring case; any other text fails the check.
                bool bIsActive = (gieOfCurrentUser.GetStatus().Equals("active", StringComparison.InvariantCultureIgnoreCase));

                bool bIsRevoked = gieOfCurrentUser.fnIsRevokedIdentity();

                // One failed check records a failed AuthenticationMode and stops before any list
                // item is read. Single has already recorded a successful AuthenticationMode, so
                // both entries end up in the result.
                if (!bIsValidIdentity || !bIsActive || bIsRevoked)
                {
                    operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, false, strLoggedInUserEmail), true);
                    return;
                }

                bool bOverallOperation = true;


                FileManager fileManager = FileManager.GetFileManager();

                Dictionary<ListItem, int> dFolders;
                string strOriginalUrlOfListItems;


                // Here the list items are read through the add-in context. The call also returns
                // the url to append to the redirect target and, in dFolders, the folder items,
                // each with an int value that fnAddIconsToFolders passes on.
                List<ListItem> myListItems = fileManager.fnGetListItemsFromRequest(
                                                            clientContextCollection.AddinClientContext, Request,
                                                            strSiteTitle,
                                                            out strOriginalUrlOfListItems,
                                                            out dFolders);

                // The url is appended before the item count is checked, so it is added even when
                // no items come back.
                operationResult.fnAppendToOriginalUrl(strOriginalUrlOfListItems);

                if ((myListItems != null) && (myListItems.Count() > 0))
                {
                    operationResult.fnAddTaskResult(new TaskResult(Task.ListItems, true), true);


                    List<string> lstSharedEmailAddresses;
                    // Turns the list items into Document objects and fills lstSharedEmailAddresses
                    // with the addresses the items are shared with; myListItems is passed by ref,
                    // so the call may replace the list.
                    List<Document> myDocuments = fileManager.fnGetUserAccessInformation(clientContextCollection, ref myListItems,
                                                                                        strSiteTitle, out lstSharedEmailAddresses, 
                                                                                        Operation.Encryption, strLoggedInUserEmail);

                    List<string> lstUnregisteredUsers;
                    // Encryption goes ahead only if there are documents, the shared address list
                    // is not null, and GMemoryCache.fnUpdateCache returns true. If any of these
                    // fails, nothing beyond the ListItems success is recorded.
                    if ((myDocuments != null) && (myDocuments.Count > 0) && (lstSharedEmailAddresses != null) &&
                        (GMemoryCache.fnUpdateCache(strSiteTitle, strLoggedInUserEmail, lstSharedEmailAddresses, out lstUnregisteredUsers)))
                    {
                        // The current user is looked up in the unregistered list ignoring case. If
                        // the user is not registered, no document is encrypted and
                        // NotQuatefenRegistered is set for the result.
                        if (!lstUnregisteredUsers.Contains(strLoggedInUserEmail, StringComparer.InvariantCultureIgnoreCase))
                        {

                            foreach (Document d in myDocuments)
                            {
                                // Documents that are not Initialised are skipped without clearing
                                // bOverallOperation. Each initialised one is encrypted with the
                                // unregistered users passed along, and one failure does not stop
                                // the rest.
                                if ((d.Initialised) && (!d.fnEncrypt(gieOfCurrentUser, lstUnregisteredUsers, ref operationResult)))
                                {
                                    bOverallOperation = false;
                                }
                            }

                        }
                        else
                        {
                            operationResult.NotQuatefenRegistered = true;
                            bOverallOperation = false;
                        }


                        // Folder icons are set only when every attempted document succeeded, the
                        // current user is registered, and at least one folder was returned.
                        if (bOverallOperation)
                        {
                            if ((dFolders != null) && (dFolders.Count > 0))
                            {
                                if (!fnAddIconsToFolders(strSiteTitle, clientContextCollection, dFolders))
                                {

                                }
                            }
                        }
                    }
                }
                else
                {
                    operationResult.fnAddTaskResult(new TaskResult(Task.ListItems, false), true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// Calls FileManager.fnSetIconFolder for each folder, together with its int value from the
        /// dictionary, and records one SettingIconFolder task per folder. It returns false if any
        /// folder fails or an exception is thrown.
        /// </summary>
        private bool fnAddIconsToFolders(string strSiteTitle, ClientContextCollection clientContextCollection, Dictionary<ListItem, int> folders)
        {
            try
            {
                bool bOverallOperation = true;

                FileManager fileManager = FileManager.GetFileManager();

                foreach (var folder in folders)
                {
                    // Each folder item is loaded through the add-in context with its own
                    // ExecuteQuery, so n folders cost n server round trips before the icon calls.
                    clientContextCollection.AddinClientContext.Load(folder.Key);
                    clientContextCollection.AddinClientContext.ExecuteQuery();

                    if (!fileManager.fnSetIconFolder(strSiteTitle, clientContextCollection, folder.Key, folder.Value))
                    {
                        // The failure message names the folder and changes the description from
                        // its '-ing' form to '-ion', for example 'Encrypting' to 'Encryption';
                        // Replace changes every 'ing' in the text.
                        operationResult.fnAddTaskResult(new TaskResult(Task.SettingIconFolder, false,
                            folder.Key.Folder.Name, Operation.Encryption.GetDescription().Replace("ing","ion")), true);

                        bOverallOperation = false;
                    }
                    else
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.SettingIconFolder, true), true);
                    }
                }


                return bOverallOperation;
            }
            catch (Exception ex)
            {
                // An exception ends the loop early; folders handled before it keep their icons and
                // their recorded tasks.
                LogHelper.fnLogException(strSiteTitle, ex);

                return false;
            }
        }
        #endregion
    }
}
