/*
 * Gathers the outcome of one operation on a set of SharePoint files and turns it into a page
 * caption, an HTML message and a redirection type. The constructor takes the request and
 * normalises its SPHostUrl into the original URL. During the operation, callers add task results
 * and sort files into six dictionaries: already operated, not operable, cannot decrypt, checked
 * out, locked and completed. RedirectionType, fnGetCaption and fnGetMessage then work out their
 * output from that shared state on each call. The not-registered flag comes first, then the
 * problem-file dictionaries, then task results. Most methods catch exceptions and log them through
 * LogHelper instead of throwing.
 */
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using GALVOLIN;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Quatefen.SharePoint.Models
{
    public class OperationResult
    {
        /// <summary>
        /// The request this result was built from; fnAppendToOriginalUrl reads its UrlReferrer.
        /// </summary>
        private HttpRequestBase httpRequestBase;
        private Operation operation;
        private ClientContextCollection clientContextCollection;
        private string strSiteTitle;
        private List<ListItem> listItems;
        private List<TaskResult> taskResults;
        /// <summary>
        /// Holds the last value computed by fnSetRedirectionType. The RedirectionType getter
        /// recomputes it on every read, so it always reflects later additions.
        /// </summary>
        private RedirectionType? redirectionType;
        /// <summary>
        /// The host URL, normalised to an absolute form with a scheme and a trailing slash, unless
        /// fnAppendToOriginalUrl has since rebuilt it from the referrer.
        /// </summary>
        private string strOriginalUrl;

        /// <summary>
        /// Each bucket maps a file to an operation. Dictionary.Add rejects a key that is already
        /// present, so when a file is added twice the fnAdd method logs the error and the first
        /// entry stays.
        /// </summary>
        private Dictionary<Document, Operation> dictFilesAlreadyOperated;
        private Dictionary<File, Operation> dictFilesNotOperable;
        private Dictionary<Document, Operation> dictFilesCannotDecrypt;
        /// <summary>
        /// Checked-out and locked files are keyed by File, and fnGetMessage reads
        /// CheckedOutByUser.Email and LockedByUser.Email from them, so those properties must be
        /// loaded before the message is built.
        /// </summary>
        private Dictionary<File, Operation> dictFilesCheckedOut;
        private Dictionary<File, Operation> dictFilesLockedForEdit;
        /// <summary>
        /// Completed files never cause a problem caption on their own. They add a closing section
        /// to the message and help decide the redirection type.
        /// </summary>
        private Dictionary<Document, Operation> dictFilesCompleted;

        /// <summary>
        /// When true, this flag overrides everything else: the caption, the message and the
        /// redirection type all report the unregistered user.
        /// </summary>
        private bool bCurrentUserNotQuatefenRegistered;

        public HttpRequestBase Request
        {
            get
            {
                return httpRequestBase;
            }

            private set
            {
                httpRequestBase = value;
            }
        }

        public Operation Operation
        {
            get
            {
                return operation;
            }

            private set
            {
                operation = value;
            }
        }

        public ClientContextCollection ClientContextCollection
        {
            get
            {
                return clientContextCollection;
            }

            private set
            {
                clientContextCollection = value;
            }
        }

        public string SiteTitle
        {
            get
            {
                return strSiteTitle;
            }

            set
            {
                strSiteTitle = value;
            }
        }

        public List<ListItem> ListItems
        {
            get
            {
                return listItems;
            }

            private set
            {
                listItems = value;
            }
        }

        public List<TaskResult> TaskResults
        {
            get
            {
                return taskResults;
            }

            private set
            {
                taskResults = value;
            }
        }

        public RedirectionType? RedirectionType
        {
            // Recomputes the value before returning it, so it reflects every file and task added
            // so far.
            get
            {
                fnSetRedirectionType();
                return redirectionType;
            }

            private set
            {
                fnSetRedirectionType();
            }
        }

        public string OriginalUrl
        {
            get
            {
                if (strOriginalUrl.StartsWith("/"))
                    strOriginalUrl = strOriginalUrl.Substring(1, strOriginalUrl.Length - 1);

                if (!strOriginalUrl.StartsWith("https://") && !strOriginalUrl.StartsWith("http://"))
                    strOriginalUrl = "https://" + strOriginalUrl;

                if (!strOriginalUrl.EndsWith("/"))
                    strOriginalUrl = strOriginalUrl + "/";

                return strOriginalUrl;
            }

            private set
            {
                strOriginalUrl = value;
            }
        }

        private Dictionary<Document, Operation> FilesAlreadyOperated
        {
            get
            {
                return dictFilesAlreadyOperated;
            }

            set
            {
                dictFilesAlreadyOperated = value;
            }
        }

        private Dictionary<File, Operation> FilesNotOperable
        {
            get
            {
                return dictFilesNotOperable;
            }

            set
            {
                dictFilesNotOperable = value;
            }
        }

        private Dictionary<Document, Operation> FilesCannotDecrypt
        {
            get
            {
                return dictFilesCannotDecrypt;
            }

            set
            {
                dictFilesCannotDecrypt = value;
            }
        }

        private Dictionary<File, Operation> FilesCheckedOut
        {
            get
            {
                return dictFilesCheckedOut;
            }

            set
            {
                dictFilesCheckedOut = value;
            }
        }

        private Dictionary<File, Operation> FilesLockedForEdit
        {
            get
            {
                return dictFilesLockedForEdit;
            }

            set
            {
                dictFilesLockedForEdit = value;
            }
        }
        private Dictionary<Document, Operation> FilesCompleted
        {
            get
            {
                return dictFilesCompleted;
            }

            set
            {
                dictFilesCompleted = value;
            }
        }

        public bool NotQuatefenRegistered
        {
            get
            {
                return bCurrentUserNotQuatefenRegistered;
            }

            set
            {
                bCurrentUserNotQuatefenRegistered = value;
            }
        }

        /// <summary>
        /// Creates all six buckets empty so the Count checks in the caption, message and
        /// redirection logic need no null tests. taskResults stays null until the first call to
        /// fnAddTaskResult.
        /// </summary>
        private OperationResult()
        {
            dictFilesAlreadyOperated = new Dictionary<Document, Operation>();
            dictFilesNotOperable = new Dictionary<File, Operation>();
            dictFilesCannotDecrypt = new Dictionary<Document, Operation>();
            dictFilesCheckedOut = new Dictionary<File, Operation>();
            dictFilesLockedForEdit = new Dictionary<File, Operation>();
            dictFilesCompleted = new Dictionary<Document, Operation>();
        }

        public OperationResult(Operation operation, HttpRequestBase httpRequestBase) : this()
        {
            // The operation and the request are assigned before the URL is read, so they are kept
            // even if the URL step fails.
            try
            {
                this.operation = operation;
                this.httpRequestBase = httpRequestBase;
                // Params merges the query string, form, cookies and server variables. If SPHostUrl
                // is absent, Get returns null and StartsWith throws; the exception is logged and
                // strOriginalUrl stays null.
                strOriginalUrl = Request.Params.Get("SPHostUrl");
                if (strOriginalUrl.StartsWith("/"))
                    strOriginalUrl = strOriginalUrl.Substring(1, strOriginalUrl.Length - 1);

                if (!strOriginalUrl.StartsWith("https://") && !strOriginalUrl.StartsWith("http://"))
                    strOriginalUrl = "https://" + strOriginalUrl;

                if (!strOriginalUrl.EndsWith("/"))
                    strOriginalUrl = strOriginalUrl + "/";
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in Constructor of OperationResult.", ex);
            }
        }

        public string fnGetBackButtonUrl()
        {
            return "";
        }

        /// <summary>
        /// With bReplace true (the default), every earlier result for the same Task is removed
        /// before the new one is added, so each task keeps only its latest result. With false,
        /// results for a task accumulate, and all of them count in captions and messages.
        /// </summary>
        public void fnAddTaskResult(TaskResult taskResult, bool bReplace = true)
        {
            try
            {
                // The list is created lazily, which is why the caption, message and redirection
                // code test taskResults for null.
                if (taskResults == null)
                {
                    taskResults = new List<TaskResult>();
                }
                if (bReplace)
                {
                    if (taskResults.Where(tr => tr.Task.Equals(taskResult.Task)).Count() >= 1)
                    {
                        taskResults.RemoveAll(tr => tr.Task.Equals(taskResult.Task));
                    }
                }
                taskResults.Add(taskResult);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddTaskResult.", ex);
            }
        }

        public void fnAddAlreadyOperatedFile(Document alreadyOperatedFile, Operation operation)
        {
            try
            {
                // Keyed by document. A null or repeated key makes Add throw; the error is logged
                // and nothing changes. These files produce the "already operated" section and an
                // Information outcome.
                dictFilesAlreadyOperated.Add(alreadyOperatedFile, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddAlreadyOperatedFile.", ex);
            }
        }

        public void fnAddNotOperableFile(File notOperableFile, Operation operation)
        {
            try
            {
                // These files are listed as not operable because they are in decrypted state, and
                // they force an Information outcome. A duplicate is logged and skipped.
                dictFilesNotOperable.Add(notOperableFile, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddNotOperableFile.", ex);
            }
        }

        public void fnAddLockedFile(File lockedFile, Operation operation)
        {
            try
            {
                // Locked files get their own section that names LockedByUser.Email. A duplicate
                // key is logged and skipped.
                dictFilesLockedForEdit.Add(lockedFile, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddLockedFile.", ex);
            }
        }

        public void fnAddCannotDecryptFile(Document cannotDecryptDocument, Operation operation)
        {
            try
            {
                // These documents are listed with the users of their GALVOLINFile, who are asked
                // to synchronise the file. A duplicate key is logged and skipped.
                dictFilesCannotDecrypt.Add(cannotDecryptDocument, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddCannotDecryptFile.", ex);
            }
        }

        public void fnAddCheckedOutFile(File checkedOutFile, Operation operation)
        {
            try
            {
                // Checked-out files are listed with CheckedOutByUser.Email. A duplicate key is
                // logged and skipped.
                dictFilesCheckedOut.Add(checkedOutFile, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddCheckedOutFile.", ex);
            }
        }

        public void fnAddSuccessfulFile(Document fileCompleted, Operation operation)
        {
            try
            {
                // The success bucket does not cause a problem caption on its own. It adds the
                // completion section to the message and feeds the Success or Information outcome.
                dictFilesCompleted.Add(fileCompleted, Operation);
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnAddSuccessfulFile.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the URL from the referrer's scheme and host (with its port), adding exactly one
        /// "/" between parts. Example: "https://a.com" with parts {"x", "/y"} gives "https://a.com/x/y".
        /// An empty or null array leaves the URL unchanged.
        /// </summary>
        public void fnAppendToOriginalUrl(params string[] arrUrlParts)
        {
            try
            {
                // With no parts, the current URL stays as it is, including its normalised
                // SPHostUrl form.
                if (arrUrlParts != null && arrUrlParts.Length > 0)
                {
                    // GetLeftPart(UriPartial.Authority) keeps the scheme, host and port and drops
                    // the path, so any path from SPHostUrl is replaced by the parts. A missing
                    // referrer throws here, before the field changes, and the exception is only
                    // logged.
                    strOriginalUrl = httpRequestBase.UrlReferrer.GetLeftPart(UriPartial.Authority);
                    foreach (string part in arrUrlParts)
                    {
                        // A leading slash on the part wins over a trailing slash on the URL, so
                        // the join has exactly one slash; the part's own trailing slash is kept. A
                        // null part throws partway through the loop and leaves the URL as built up
                        // to that point.
                        if (part.StartsWith("/"))
                        {
                            if (strOriginalUrl.EndsWith("/"))
                                strOriginalUrl = strOriginalUrl.Substring(0, strOriginalUrl.Length - 1);
                        }
                        else
                        {
                            if (!strOriginalUrl.EndsWith("/"))
                                strOriginalUrl = strOriginalUrl + "/";
                        }
                        strOriginalUrl = strOriginalUrl + part;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in OperationResult.fnCombineUrl.", ex);
            }
        }

        /// <summary>
        /// Priority order: unregistered user first, then any problem-file bucket, then failed
        /// tasks. Completed files alone give no caption.
        /// </summary>
        public string fnGetCaption()
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Trying to get a caption to show on information/error page.");
                string strCaption = string.Empty;
                // Returns at once and skips the other checks, giving "Not Quatefen registered - "
                // followed by the operation's default value.
                if (bCurrentUserNotQuatefenRegistered)
                {
                    return "Not Quatefen registered - " + operation.GetDefaultValue();
                }
                else if (dictFilesAlreadyOperated.Count > 0 || dictFilesNotOperable.Count > 0 || dictFilesCannotDecrypt.Count > 0 || dictFilesCheckedOut.Count > 0 || dictFilesLockedForEdit.Count > 0)
                {
                    // Any of the five problem buckets gives a generic Information caption;
                    // completed files are not counted here.
                    strCaption = "Information - " + operation.GetDefaultValue();
                }
                else if (taskResults != null && taskResults.Count > 0)
                {
                    // Only failed tasks matter. No failures leave the caption empty, one failure
                    // uses that task's category, and two or more give "Multiple Errors - " plus
                    // the operation's default value.
                    var failedTasks = taskResults.Where(tr => tr.IsSuccessful.Equals(false));
                    int iFailedTasksCount = failedTasks.Count();
                    if (iFailedTasksCount == 1)
                    {
                        // Example: with a single failed task among three results, the caption is
                        // that task's GetCategory() text.
                        strCaption = failedTasks.First().Task.GetCategory();
                    }
                    else if (iFailedTasksCount > 1)
                    {
                        strCaption = "Multiple Errors - " + operation.GetDefaultValue();
                    }
                }
                else if (dictFilesCompleted.Count == 0)
                {
                    // Reached when there are no problem files, no completed files and no task
                    // results. It is caught below, so the caption becomes "Critical Error".
                    throw new Exception("TaskResults corrupted.");
                }
                // The caption is empty when tasks exist but none failed, or when only completed
                // files exist.
                return strCaption;
            }
            catch (Exception ex)
            {
                // Any exception, including the deliberate one above or one from the enum helper
                // calls, becomes "Critical Error" after it is logged.
                LogHelper.fnLogException(strSiteTitle, ex);
                return "Critical Error";
            }
        }

        /// <summary>
        /// Builds an HTML fragment. An unregistered user gets only a fixed sentence. Otherwise the
        /// problem sections appear if any bucket has entries, or else one line for each failed
        /// task. Whenever completed files exist, a closing section follows. File names and email
        /// addresses go through HttpUtility.HtmlEncode, and numbering restarts at 1 in each
        /// section.
        /// </summary>
        public string fnGetMessage()
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Trying to get a message to show on information/error page.");
                string strMessage = string.Empty;

                if (bCurrentUserNotQuatefenRegistered)
                {
                    //message for not quatefen registered user
                    strMessage = string.Format("You are not a Quatefen-registered user. Please register on Quatefen or ask your corporate Administrator to create a Quatefen identity for you. The file(s)/folder(s) you have selected have not been <b>{0}</b>.", operation.GetCategory());
                    // Returns before any file or task section, so completed files are not listed
                    // for an unregistered user.
                    return strMessage;
                }

                if (dictFilesAlreadyOperated.Count > 0 || dictFilesNotOperable.Count > 0 || dictFilesCannotDecrypt.Count > 0 || dictFilesCheckedOut.Count > 0 || dictFilesLockedForEdit.Count > 0)
                {
                    if (dictFilesAlreadyOperated.Count > 0)
                    {
                        strMessage = strMessage + "<div><div><h4 style=\"text-align: left;\">Following files are already operated:</h4></div></div>";
                        int i = 1;
                        // Each line shows the file name and the category of the operation stored
                        // with the file.
                        foreach (var alreadyOperatedFile in dictFilesAlreadyOperated)
                        {
                            strMessage = strMessage + string.Format("<div>{0}. File <b>{1}</b> is already <b>{2}</b>.</div>", i.ToString(), HttpUtility.HtmlEncode(alreadyOperatedFile.Key.File.Name), alreadyOperatedFile.Value.GetCategory());
                            // Applies only when this result's operation, not the stored one, is
                            // Synchronisation. The closing "</div>" just written is cut off, so
                            // the sentence about unregistered users lands inside the same div and
                            // closes it again.
                            if (operation.Equals(Operation.Synchronisation) && alreadyOperatedFile.Key.UnregisteredQuatefenUsers != null && alreadyOperatedFile.Key.UnregisteredQuatefenUsers.Count > 0)
                            {
                                if (strMessage.EndsWith("</div>"))
                                    strMessage = strMessage.Substring(0, strMessage.Length - "</div>".Length);
                                // One user is named in bold. Several users are joined with ", "
                                // and shown in italics: users a and b give "a, b" once the
                                // trailing ", " is cut.
                                if (alreadyOperatedFile.Key.UnregisteredQuatefenUsers.Count == 1)
                                {
                                    strMessage = strMessage + string.Format(" File cannot be synchronised for this user as they are not registered on Quatefen - <b>{0}</b>.</div>", HttpUtility.HtmlEncode(alreadyOperatedFile.Key.UnregisteredQuatefenUsers.First()));
                                }
                                else if (alreadyOperatedFile.Key.UnregisteredQuatefenUsers.Count > 1)
                                {
                                    string strUnregisteredUsers = string.Empty;
                                    foreach (var email in alreadyOperatedFile.Key.UnregisteredQuatefenUsers)
                                    {
                                        strUnregisteredUsers = strUnregisteredUsers + string.Format("{0}, ", HttpUtility.HtmlEncode(email));
                                    }
                                    if (strUnregisteredUsers.EndsWith(", "))
                                        strUnregisteredUsers = strUnregisteredUsers.Substring(0, strUnregisteredUsers.Length - 2);
                                    strMessage = strMessage + string.Format(" File cannot be synchronised for these users as they are not registered on Quatefen - <i>{0}</i>.</div>", strUnregisteredUsers);
                                }
                            }
                            i++;
                        }
                    }

                    if (dictFilesNotOperable.Count > 0)
                    {
                        strMessage = strMessage + "<div><h4 style=\"text-align: left;\">Following files are not operable:</h4></div>";
                        int i = 1;
                        foreach (var notOperableFile in dictFilesNotOperable)
                        {
                            strMessage = strMessage + string.Format("<div>{0}. Cannot <b>{1}</b> file <b>{2}</b> as it is in decrypted state.</div>", i.ToString(), notOperableFile.Value.GetDefaultValue(), HttpUtility.HtmlEncode(notOperableFile.Key.Name));
                            i++;
                        }
                    }

                    if (dictFilesCannotDecrypt.Count > 0)
                    {
                        strMessage = strMessage + "<div><h4 style=\"text-align: left;\">Following files are not encrypted for you:</h4></div>";
                        int i = 1;
                        foreach (var cannotDecryptFile in dictFilesCannotDecrypt)
                        {
                            string strUsers = string.Empty;
                            // Names every user in the file's GALVOLINFile user list, joined by "
                            // or ", as the people to ask. An empty list leaves the name blank.
                            foreach (QuatefenUser user in cannotDecryptFile.Key.GALVOLINFile.Users)
                            {
                                strUsers = strUsers + HttpUtility.HtmlEncode(user.EmailId) + " or ";
                            }
                            if (strUsers.EndsWith(" or "))
                                strUsers = strUsers.Substring(0, strUsers.Length - 3);

                            // Uses this result's operation, not the bucket's stored value, in both
                            // the cannot-do wording and the please-synchronise wording; {1}
                            // appears twice in the format.
                            string strOperation = operation.GetDefaultValue();

                            strMessage = strMessage + string.Format("<div>{0}. Cannot <b>{1}</b> file <b>{2}</b>. Please ask <i>{3}</i> to Synchronise the file so that you can <b>{1}</b> it.</div>", i.ToString(), strOperation, HttpUtility.HtmlEncode(cannotDecryptFile.Key.File.Name), strUsers, strOperation);
                            i++;
                        }
                    }

                    if (dictFilesCheckedOut.Count > 0)
                    {
                        strMessage = strMessage + "<div><h4 style=\"text-align: left;\">Following files are checked out by someone:</h4></div>";
                        int i = 1;
                        foreach (var checkedOutFile in dictFilesCheckedOut)
                        {
                            // A null CheckedOutByUser throws here, and the catch then discards the
                            // whole partial message and returns the fallback text.
                            strMessage = strMessage + string.Format("<div>{0}. File <b>{1}</b> is checked out by <b>{2}</b>. Quatefen cannot <b>{3}</b> unless the file is checked in.</div>", i.ToString(), HttpUtility.HtmlEncode(checkedOutFile.Key.Name), HttpUtility.HtmlEncode(checkedOutFile.Key.CheckedOutByUser.Email), operation.GetDefaultValue());
                            i++;
                        }
                    }

                    if (dictFilesLockedForEdit.Count > 0)
                    {
                        // The heading of this section carries an extra note about waiting after
                        // the file is closed.
                        strMessage = strMessage + "<div><h4 style=\"text-align: left;\">Following files are locked for edit by someone:</h4></div>" +
                            "<div style=\"font-size:12px;\"><i>Microsoft SharePoint recommends that you wait at least 2-5 minutes after closing the file on browser/desktop.</i></div>";
                        int i = 1;
                        foreach (var lockedFile in dictFilesLockedForEdit)
                        {
                            strMessage = strMessage + string.Format("<div>{0}. File <b>{1}</b> is locked for edit by <b>{2}</b>. Quatefen cannot <b>{3}</b> unless the file is closed.</div>", i.ToString(), HttpUtility.HtmlEncode(lockedFile.Key.Name), HttpUtility.HtmlEncode(lockedFile.Key.LockedByUser.Email), operation.GetDefaultValue());
                            i++;
                        }
                    }
                }
                else if (taskResults != null && taskResults.Count > 0)
                {
                    // Reached only when no problem bucket has entries. Successful tasks are
                    // skipped, so the numbering counts failures only.
                    int i = 1;
                    foreach (TaskResult taskResult in taskResults)
                    {
                        if (!taskResult.IsSuccessful)
                        {
                            // The task description is inserted as text and then reused as a format
                            // string. Example: description "reading {0}" with UiObjects
                            // ["<b>f.docx</b>"] gives "<div>1. reading {0}</div>" and then
                            // "<div>1. reading <b>f.docx</b></div>". With no UiObjects, or more
                            // than three, no second pass runs and the placeholders stay literal. A
                            // placeholder beyond the supplied count throws, and the fallback text
                            // is returned.
                            string strError = string.Format("<div>{0}. {1}</div>", i.ToString(), taskResult.Task.GetDescription());
                            if (taskResult.UiObjects.Count == 1)
                            {
                                strError = string.Format(strError, taskResult.UiObjects[0]);
                            }
                            else if (taskResult.UiObjects.Count == 2)
                            {
                                strError = string.Format(strError, taskResult.UiObjects[0], taskResult.UiObjects[1]);
                            }
                            else if (taskResult.UiObjects.Count == 3)
                            {
                                strError = string.Format(strError, taskResult.UiObjects[0], taskResult.UiObjects[1], taskResult.UiObjects[2]);
                            }
                            strMessage = strMessage + strError;
                            i++;
                        }
                    }
                }

                // Appended whatever came before, except after the unregistered early return, so
                // one message can mix problem or error sections with completions.
                if (dictFilesCompleted.Count > 0)
                {
                    strMessage = strMessage + "<div><h4 style=\"text-align: left;\">Following files successfully completed operation:</h4></div>";
                    int i = 1;
                    foreach (var operatedFile in dictFilesCompleted)
                    {
                        // The div is left open here and closed after the optional sentence below.
                        strMessage = strMessage + string.Format("<div>{0}. File <b>{1}</b> is successfully <b>{2}</b>.", i.ToString(), HttpUtility.HtmlEncode(operatedFile.Key.File.Name), operatedFile.Value.GetCategory());
                        i++;
                        // Checks the operation stored with the file. A synchronised file with
                        // unregistered users gets a sentence listing them, joined by ", ".
                        if (operatedFile.Value.Equals(Operation.Synchronisation) && operatedFile.Key.UnregisteredQuatefenUsers != null && operatedFile.Key.UnregisteredQuatefenUsers.Count > 0)
                        {
                            string strUnregisteredUsers = string.Empty;
                            foreach (var email in operatedFile.Key.UnregisteredQuatefenUsers)
                            {
                                strUnregisteredUsers = strUnregisteredUsers + HttpUtility.HtmlEncode(email) + ", ";
                            }
                            if (strUnregisteredUsers.EndsWith(", "))
                                strUnregisteredUsers = strUnregisteredUsers.Substring(0, strUnregisteredUsers.Length - 2);
                            strMessage = strMessage + string.Format(" It is not synchronised for '<i>{0}</i>' as they are not quatefen-registered user(s).", strUnregisteredUsers);
                        }
                        strMessage = strMessage + "</div>";
                    }
                }
                return strMessage;
            }
            catch (Exception ex)
            {
                // Any failure discards the partly built text.
                LogHelper.fnLogException(strSiteTitle, ex);
                return "Unable to form a message to display.";
            }
        }

        /// <summary>
        /// Precedence: any problem bucket or the unregistered flag gives Information. Otherwise
        /// completed files give Information only when some file has unregistered users. Otherwise
        /// tasks give Error if any task is Error, else Information if any, else Success. With no
        /// tasks, completed files give Success, and nothing at all gives Error.
        /// </summary>
        private void fnSetRedirectionType()
        {
            try
            {
                if (bCurrentUserNotQuatefenRegistered || dictFilesAlreadyOperated.Count > 0 || dictFilesNotOperable.Count > 0 || dictFilesCannotDecrypt.Count > 0 || dictFilesCheckedOut.Count > 0 || dictFilesLockedForEdit.Count > 0)
                {
                    redirectionType = Enums.RedirectionType.Information;
                    return;
                }

                // Completed files without unregistered users are judged by the tasks.
                if (dictFilesCompleted.Any(d => d.Key.UnregisteredQuatefenUsers != null && d.Key.UnregisteredQuatefenUsers.Count > 0))
                {
                    redirectionType = Enums.RedirectionType.Information;
                }
                else if (taskResults != null && taskResults.Count > 0)
                {
                    // Starts at Success. One Error task anywhere wins, and only when there is no
                    // Error does an Information task lower Success to Information. Example:
                    // [Information, Error] gives Error, and [Success, Information] gives
                    // Information.
                    redirectionType = Enums.RedirectionType.Success;
                    foreach (TaskResult taskResult in taskResults)
                    {
                        if (taskResult.RedirectionType.Equals(Enums.RedirectionType.Error))
                        {
                            redirectionType = Enums.RedirectionType.Error;
                        }
                    }
                    if (redirectionType.Equals(Enums.RedirectionType.Success))
                    {
                        foreach (TaskResult taskResult in taskResults)
                        {
                            if (taskResult.RedirectionType.Equals(Enums.RedirectionType.Information))
                            {
                                redirectionType = Enums.RedirectionType.Information;
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when there are no task results.
                    redirectionType = dictFilesCompleted.Count > 0 ? Enums.RedirectionType.Success : Enums.RedirectionType.Error;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                // A failure while deciding falls back to Error.
                redirectionType = Enums.RedirectionType.Error;
            }
        }
    }
}
