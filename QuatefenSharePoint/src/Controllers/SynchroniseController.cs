/*
 * Runs one synchronisation request from SharePoint. Single builds the user and add-in client
 * contexts, reads the site title and the signed-in user's email, and loads that user's identity.
 * Users whose identity requires HS are sent to the HS controller, with state carried in Session
 * and the id route value. Otherwise fnOperate checks the identity, reads the requested list items,
 * synchronises each document, and then synchronises folder icons through
 * fnSynchroniseIconsForFolders. Every step records a TaskResult on the shared operationResult
 * field. Its redirection type then decides between returning to the original URL and showing the
 * Message page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.Models;
using Quatefen.SharePoint.SharePointCode;
using KHelperFunctions;
using Microsoft.SharePoint.Client;

namespace Quatefen.SharePoint.Controllers
{
    // / <summary>
    // / SynchroniseController Class
    // / <para>Controls a synchronisation operation.</para>
    // / </summary>
    public class SynchroniseController : Controller
        {
            /// <summary>
            /// Shared by Single and fnOperate. Single replaces it on each call, and fnOperate and
            /// the documents (through ref) add their task results to it.
            /// </summary>
            private OperationResult operationResult;

            // / <summary>
            // / Synchronises document libraries meant only for a single user.
            // / <para>
            // / <any cref="SynchroniseController.Single"/> helps move a user (Sender/Author) to HS, if they meet criteria defined by HS. The criteria are - Revoked identity,
            // / Deleted/deleting identity and Expired identity.
            // / If <see cref="SynchroniseController.Single"/> detects above mentioned situation, it ignores the check and passes the control to <see cref="HSController.Index"/>
            // / </any>
            // / </para>
            // / </summary>
            public ActionResult Single()
            {
                string strSiteTitle = string.Empty;
                // Created before the try block so that the redirect at the end always has a
                // result, even if building the contexts throws.
                operationResult = new OperationResult(Operation.Synchronisation, Request);

                try
                {
                    ClientContextCollection clientContextCollection = new ClientContextCollection(Request);

                    // / This it the most important aspect of entire application. If we don't have context, we cannot proceed further.
                    if (clientContextCollection != null && clientContextCollection.Initialised)
                    {
                        // Initialised covers both contexts, so success is recorded for both
                        // together.
                        operationResult.fnAddTaskResult(new TaskResult(Task.UserClientContext, true), true);
                        operationResult.fnAddTaskResult(new TaskResult(Task.AddinClientContext, true), true);

                        // An empty title is recorded as a failed task, but processing continues
                        // with the empty string. That string is used as the logging key and is
                        // passed to fnAddCustomColumn.
                        strSiteTitle = SpUtilityFunctions.fnGetSiteTitle(clientContextCollection.UserClientContext);
                        if (!string.IsNullOrEmpty(strSiteTitle))
                        {
                            operationResult.SiteTitle = strSiteTitle;
                            operationResult.fnAddTaskResult(
                                new TaskResult(Task.SiteTitle, true),
                                true);
                        }
                        else
                        {
                            operationResult.fnAddTaskResult(
                                new TaskResult(Task.SiteTitle, false),
                                true);
                        }

                        // Runs before the user email is checked and whether or not the title was
                        // found.
                        FileManager.GetFileManager().fnAddCustomColumn(clientContextCollection, strSiteTitle);

                        // / Fetches Email ID of Currently logged in user
                        string strLoggedInUserEmail = SpUtilityFunctions.fnGetLoggedInUserEmail(clientContextCollection.UserClientContext);

                        LogHelper.fnLogInfo(strSiteTitle, "Control received to SynchroniseController, Single Action.");

                        if (!string.IsNullOrEmpty(strLoggedInUserEmail))
                        {
                            operationResult.fnAddTaskResult(new TaskResult(Task.CurrentUserEmail, true), true);

                            // The identity is loaded with the PrivateKey option, using the token
                            // that carries only the user's rights.
                            QuatefenIdentityEssentials gieCurrentUser = new QuatefenIdentityEssentials(
                                strLoggedInUserEmail,
                                strSiteTitle,
                                QuatefenIdentityLoad.PrivateKey,
                                clientContextCollection.fnGetUserOnlyToken()
                            );

                            // Users whose identity requires HS are redirected before any
                            // synchronisation happens. No OperationResult goes to TempData on this
                            // path, so the Message page is skipped.
                            if (gieCurrentUser == null || gieCurrentUser.RequiresHs)
                            {
                                // / User either does not have a Hidden Share identity 
                                // / or
                                // / the identity requires HS aka Admin action
                                Session["sp_host_url"] = operationResult.OriginalUrl;
                                // Session carries the host URL and the Base64 token across the
                                // redirect to the HS controller.
                                Session["token"] = KHelper.fnConvertToBase64(clientContextCollection.fnGetUserOnlyToken());

                                // The route id is the Base64 form of the site title and the email
                                // joined by "|".
                                string strContext = KHelper.fnConvertToBase64(strSiteTitle + "|" + strLoggedInUserEmail);
                                return RedirectToAction("Index", "HS", new { id = strContext });

                            }

                        // / We do not have reason to believe that current user needs Hidden Share. 
                        // / We now have "QuatefenIdentityEssentials".
                        // / Call appropriate function.
                        if (gieCurrentUser != null && gieCurrentUser.Initialised && !gieCurrentUser.RequiresHs)
                        {
                            operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, true), true);
                            fnOperate(
                                strSiteTitle,
                                clientContextCollection,
                                gieCurrentUser,
                                strLoggedInUserEmail
                            );
                        }
                        else
                        {
                            // Reached when the identity is not Initialised. The email is attached
                            // to the failed task.
                            operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, false, strLoggedInUserEmail), true);
                        }
                    }
                    else
                    {
                        // No email could be read for the signed-in user, so no identity is loaded.
                        operationResult.fnAddTaskResult(new TaskResult(Task.CurrentUserEmail, false), true);
                    }
                }
                else
                {
                    // Both checks run, so when both contexts are missing, two failed tasks are
                    // recorded.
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
                // Exceptions are logged but do not stop the request. The redirect below still runs
                // with the task results gathered so far.
                LogHelper.fnLogException(strSiteTitle, ex);
            }

            // Runs on every path that reaches here, including an empty title. The HS redirect
            // returns earlier and skips it.
            LogHelper.fnRemoveLogCollectionForSite(strSiteTitle);

            // / DO NOT PUSH 'operationResult' to TempData, if all the tasks succeed
            if (operationResult.RedirectionType.Equals(RedirectionType.Success))
            {
                // On success the user goes straight back to the original URL, with any path that
                // fnOperate appended, and no message page is shown.
                return Redirect(operationResult.OriginalUrl);
            }
            // The Message page reads this key and builds its caption, message and back button from
            // the result.
            TempData["OperationResult"] = operationResult;
            return RedirectToAction("Index", "Message");
        }

            // / <summary>
            // / Performs synchronisation.
            // / </summary>
            private void fnOperate(
                string strSiteTitle,
                ClientContextCollection clientContextCollection,
                QuatefenIdentityEssentials gieOfCurrentUser,
                string strLoggedInUserEmail)
            {
                try
                {
                    LogHelper.fnLogInfo(strSiteTitle, "We now have 'QuatefenIdentityEssentials'.");

                    // / When the control reaches this point, we are assured that we have identity. PS: an identity can be deleted but identity(or object) exists
                    if (gieOfCurrentUser.IsValidIdentity() != true ||
                        !gieOfCurrentUser.GetStatus().Equals("active", StringComparison.InvariantCultureIgnoreCase) ||
                        gieOfCurrentUser.fnIsRevokedIdentity())
                    {
                        // Fails authentication when the identity is not valid, its status is
                        // anything other than "active" (compared case-insensitively), or it is
                        // revoked. It returns before any list item is read. A null status would
                        // throw inside Equals and end up in the catch below.
                        operationResult.fnAddTaskResult(new TaskResult(Task.AuthenticationMode, false, strLoggedInUserEmail), true);
                        return;
                    }

                    bool bEverythingOk = true;

                    FileManager fileManager = FileManager.GetFileManager();

                    // Reads the items named in the request through the add-in context. The out
                    // values give a URL fragment and the folder items, each paired with an int.
                    List<ListItem> lstListItems = fileManager.fnGetListItemsFromRequest(
                        clientContextCollection.AddinClientContext, 
                        Request, 
                        strSiteTitle, 
                        out string url, 
                        out Dictionary<ListItem, int> dicOfFolders);

                    // Extends OriginalUrl, which is both the success redirect target and the
                    // Message page's back button.
                    operationResult.fnAppendToOriginalUrl(url);

                    if (lstListItems != null && lstListItems.Count > 0)
                    {
                        operationResult.fnAddTaskResult(new TaskResult(Task.ListItems, true), true);

                        // lstListItems is passed by ref, so the call may replace the list. It also
                        // gathers the emails of every user who has access to those items.
                        List<Document> lstDocument = fileManager.fnGetUserAccessInformation(
                            clientContextCollection,
                            ref lstListItems,
                            strSiteTitle,
                            out List<string> lstAllUserEmailIds,
                            Operation.Synchronisation,
                            strLoggedInUserEmail);

                        // Short-circuiting means fnUpdateCache runs only when documents and the
                        // email list exist. lstMissingUsers is read only after that call returns
                        // true. If the whole condition is false, no task result is added here.
                        if (lstDocument != null && lstDocument.Count > 0 && lstAllUserEmailIds != null && GMemoryCache.fnUpdateCache(strSiteTitle, strLoggedInUserEmail, lstAllUserEmailIds, out List<string> lstMissingUsers))
                        {
                            // If the signed-in user is among the missing users (compared
                            // case-insensitively), no document is synchronised.
                            if (!lstMissingUsers.Contains(strLoggedInUserEmail, StringComparer.InvariantCultureIgnoreCase))
                            {
                                //// SYNCHRONISE
                                foreach (Document document in lstDocument)
                                {
                                    // operationResult goes by ref so each document adds its own
                                    // task results. A failure does not stop the loop, so every
                                    // document is attempted.
                                    if (!document.fnSynchronise(gieOfCurrentUser, lstMissingUsers, ref operationResult))
                                    {
                                        bEverythingOk = false;
                                    }
                                }
                            }
                            else
                            {
                                operationResult.NotQuatefenRegistered = true;
                                bEverythingOk = false;
                            }

                            //// Assuming synchronisation of document was proper, we would move to the actual-custom logic
                            if (bEverythingOk)
                            {
                                // Folder icons are processed only when every document succeeded
                                // and at least one folder was returned.
                                if (dicOfFolders != null && dicOfFolders.Count > 0)
                                {
                                    fnSynchroniseIconsForFolders(strSiteTitle, clientContextCollection, dicOfFolders);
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

            // / <summary>
            // / Synchronises icons for each folder passed.
            // / </summary>
            private bool fnSynchroniseIconsForFolders(
                string strSiteTitle,
                ClientContextCollection clientContextCollection,
                Dictionary<ListItem, int> folders)
            {
                try
                {
                    bool bEverythingok = true;
                    FileManager fileManager = FileManager.GetFileManager();

                    foreach (KeyValuePair<ListItem, int> folder in folders)
                    {
                        // Each folder item is loaded with its own round trip before its icon is
                        // synchronised, so N folders cost N ExecuteQuery calls.
                        clientContextCollection.AddinClientContext.Load(folder.Key);
                        clientContextCollection.AddinClientContext.ExecuteQuery();

                        // The int paired with the folder is passed through unchanged. One failed
                        // folder marks the result false but does not stop the remaining folders.
                        if (!fileManager.fnSynchroniseIconFolder(strSiteTitle, clientContextCollection, folder.Key, folder.Value))
                        {
                            bEverythingok = false;
                        }
                    }
                    return bEverythingok;
                }
                catch (Exception ex)
                {
                    LogHelper.fnLogException(strSiteTitle, ex);
                    // An exception stops the remaining folders, and the method reports failure
                    // after logging.
                    return false;
                }
            }
        }
}
