/*
 * Handles one SharePoint list item's file through the operations of securing it, restoring it and
 * re-securing it for a new set of users. The constructor loads the file; callers then add users
 * with fnAddSharepointUser, because recipients are taken from SharepointUsers. Each public method
 * first checks the file's state and header, then reads the content into GALVOLINFile.InputData,
 * lets GALVOLINFile secure or restore it into OutputData, and passes that to fnUpload. Errors are
 * not thrown to the caller: every step writes a result into the OperationResult passed by ref, and
 * the method returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALVOLIN;
using Microsoft.SharePoint.Client;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.SharePointCode;
using File = Microsoft.SharePoint.Client.File;

namespace Quatefen.SharePoint.Models
{
    /// <summary>
    /// One SharePoint file of an operation, with the SharePoint users who can reach it (a view or edit access level,
    /// Common.Constants) and its GALVOLIN (.gxk) file. fnEncrypt, fnDecrypt and fnSynchronise check check-out, lock and
    /// secured state, secure or restore the content for the right users, upload it through the context the file was
    /// loaded with, add or remove the .gxk extension, set the icon and Modified By, and record the outcome in the
    /// OperationResult.
    /// </summary>
    public class Document
    {
        #region Private Variables
        /// <summary>
        /// Used only for the add-in-only token that reads the header and for the user set as
        /// Modified By.
        /// </summary>
        private readonly ClientContextCollection clientContextCollection;
        /// <summary>
        /// Its Context carries every query, read and upload of this document.
        /// </summary>
        private readonly ListItem listItem;
        private readonly string strSiteTitle;
        /// <summary>
        /// Decides which recipient is marked as Owner, who owns the secured file, and whose access
        /// is checked before a restore.
        /// </summary>
        private readonly string strCurrentUserEmail;
        #endregion

        #region Properties
        public File File { get; private set; }

        public GALVOLINFile GALVOLINFile { get; private set; }

        /// <summary>
        /// E-mail to access level (edit wins over view) of every user who can reach the file.
        /// </summary>
        public Dictionary<string, string> SharepointUsers { get; private set; }

        /// <summary>
        /// Filled by fnGetRecipients; nothing here clears it, so it grows with each call.
        /// </summary>
        public List<string> UnregisteredQuatefenUsers { get; private set; }

        /// <summary>
        /// True only when File loaded. The public methods use File without checking this, so
        /// callers must check it first.
        /// </summary>
        public bool Initialised { get; private set; }
        #endregion

        #region Constructor
        public Document(ClientContextCollection clientContextCollection, ListItem listItem, string strSiteTitle, string strCurrentUserEmail)
        {
            this.clientContextCollection = clientContextCollection;
            this.listItem = listItem;
            this.strSiteTitle = strSiteTitle;
            this.strCurrentUserEmail = strCurrentUserEmail;
            // Keys ignore case, so one address given in different cases becomes a single entry.
            SharepointUsers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            UnregisteredQuatefenUsers = new List<string>();
            // Starts empty; it is filled by the encrypt steps or by fnLoadSecuredFile.
            GALVOLINFile = new GALVOLINFile();
            try
            {
                File = listItem.File;
                // CSOM needs Load and then ExecuteQuery before File's properties, such as Name,
                // can be read; if either call fails, Initialised stays false.
                listItem.Context.Load(File);
                listItem.Context.ExecuteQuery();
                Initialised = true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }
        #endregion

        #region Public Methods
        public void fnAddSharepointUser(string strEmail, string strAccessLevel)
        {
            // Edit always overwrites, while view is added only for a new address, so view never
            // lowers edit. For example, (a, view) then (a, edit) gives edit, and (a, edit) then
            // (a, view) stays edit. A level matched by neither constant is ignored.
            if (Common.Constants.EditAccess.Contains(strAccessLevel) ||
                (Common.Constants.ViewAccess.Contains(strAccessLevel) && !SharepointUsers.ContainsKey(strEmail)))
            {
                SharepointUsers[strEmail] = strAccessLevel;
            }
        }

        /// <summary>
        /// Secures the file for every registered user who can reach it; the others are kept in UnregisteredQuatefenUsers
        /// and reported as users the file could not be encrypted for.
        /// </summary>
        public bool fnEncrypt(QuatefenIdentityEssentials gieOfCurrentUser, List<string> lstUnregisteredUsers, ref OperationResult operationResult)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Encrypting " + File.Name);
                // Checked-out, locked or unreadable files are reported before any content is
                // downloaded.
                GxkFileExtension gxkFileExtension = fnGetGxkFileExtension(Operation.Encryption, ref operationResult);
                if (gxkFileExtension == null)
                {
                    return false;
                }
                // A file that is already secured is not secured a second time; fnSynchronise is
                // the path that changes its users.
                if (gxkFileExtension.fnIsSecured())
                {
                    operationResult.fnAddAlreadyOperatedFile(this, Operation.Encryption);
                    return false;
                }
                GALVOLINFile.InputData = fnReadContents(ref operationResult);
                // Documents[0] holds the original name, which fnDecrypt reads back to restore it.
                GALVOLINFile.SecuredForSync = true;
                GALVOLINFile.fnAddDocument(new SecuredDocument() { Name = File.Name });
                // Taken before the upload and rename, so the report names the file as it was.
                string strName = File.Name;
                // A null InputData means the read failed and fnReadContents has already recorded
                // it; the short-circuit skips working out recipients.
                if ((GALVOLINFile.InputData == null) || !fnSecureAndUpload(fnGetRecipients(lstUnregisteredUsers), Operation.Encryption, ref operationResult))
                {
                    return false;
                }
                // This is a partial success: the file is secured and true is returned, yet a
                // failed GxkEncrytion task lists the users it was not secured for.
                if (UnregisteredQuatefenUsers.Count > 0)
                {
                    operationResult.fnAddTaskResult(new TaskResult(Task.GxkEncrytion, false, strName, string.Join(", ", UnregisteredQuatefenUsers)), false);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(Task.GxkEncrytion, false, File.Name, string.Join(", ", SharepointUsers.Keys)), false);
                return false;
            }
        }

        /// <summary>
        /// Restores the current user's file: the original content, name and the "not secured" icon.
        /// </summary>
        public bool fnDecrypt(QuatefenIdentityEssentials gieOfCurrentUser, ref OperationResult operationResult)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Decrypting " + File.Name);
                // The load step checks state and access before fnRestore downloads the whole file.
                if (!fnLoadSecuredFile(Operation.Decryption, ref operationResult) || !fnRestore(gieOfCurrentUser, Operation.Decryption, ref operationResult))
                {
                    return false;
                }
                // Entry 0 is the SecuredDocument that fnEncrypt added, holding the original name.
                string strName = ((SecuredDocument)GALVOLINFile.Documents[0]).Name;
                if (string.IsNullOrEmpty(strName))
                {
                    // Strips the last four characters, so "plan.docx.gxk" becomes "plan.docx". A
                    // name shorter than four characters throws here and ends in the catch.
                    strName = File.Name.Substring(0, File.Name.Length - ".gxk".Length);
                }
                // A unique name avoids a clash with an existing file; if the manager returns null,
                // the stripped name is kept.
                strName = FileManager.GetFileManager().fnGetUniqueFileName(listItem.Context, File, strName, strSiteTitle) ?? strName;
                return fnUpload(GALVOLINFile.OutputData, SpUtilityFunctions.fnGetCheckinMessage(strSiteTitle, Operation.Decryption, -1, strCurrentUserEmail),
                                strName, "unsecure_icon_url", "Not secured by Quatefen", Operation.Decryption, ref operationResult);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(Task.GxkDecryption, false, File.Name, strCurrentUserEmail), false);
                return false;
            }
        }

        /// <summary>
        /// Secures a secured file again for today's registered users who can reach it; already operated when they
        /// are the file's users.
        /// </summary>
        public bool fnSynchronise(QuatefenIdentityEssentials gieOfCurrentUser, List<string> lstUnregisteredUsers, ref OperationResult operationResult)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Synchronising " + File.Name);
                if (!fnLoadSecuredFile(Operation.Synchronisation, ref operationResult))
                {
                    return false;
                }
                // Recipients are worked out before the comparison, so unregistered users are
                // collected even when the file turns out already operated.
                List<QuatefenUser> lstRecipients = fnGetRecipients(lstUnregisteredUsers);
                List<string> lstFileUsers = GALVOLINFile.Users.Cast<QuatefenUser>().Select(u => u.EmailId.ToLower()).ToList();
                // The users are the same when the counts match and every recipient's lower-cased
                // address is among the file's users. For example, file {a, b} against recipients
                // {B, a} counts as already operated, while recipients {a} triggers re-securing.
                if (lstFileUsers.Count == lstRecipients.Count && lstRecipients.All(u => lstFileUsers.Contains(u.EmailId.ToLower())))
                {
                    operationResult.fnAddAlreadyOperatedFile(this, Operation.Synchronisation);
                    return false;
                }
                // The restore, which downloads the file, runs only once a change of users is
                // known.
                if (!fnRestore(gieOfCurrentUser, Operation.Synchronisation, ref operationResult))
                {
                    return false;
                }
                // The restored content becomes the input to secure; the file keeps its name
                // because this is not Encryption.
                GALVOLINFile.InputData = GALVOLINFile.OutputData;
                return fnSecureAndUpload(lstRecipients, Operation.Synchronisation, ref operationResult);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(Task.GxkEncrytion, false, File.Name, string.Join(", ", SharepointUsers.Keys)), false);
                return false;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The file's header read over HTTP (GxkFileExtension), after the check-out and lock checks; null when the file
        /// can't be operated now.
        /// </summary>
        private GxkFileExtension fnGetGxkFileExtension(Operation operation, ref OperationResult operationResult)
        {
            // Any check-out blocks the operation, because fnUpload has to check the file out
            // itself.
            if (File.CheckOutType != CheckOutType.None)
            {
                operationResult.fnAddCheckedOutFile(File, operation);
                return null;
            }
            if (File.LockedByUser != null)
            {
                operationResult.fnAddLockedFile(File, operation);
                return null;
            }
            // A server-relative path that starts with "/" replaces the path of the site URL and
            // keeps its scheme and host.
            GxkFileExtension gxkFileExtension = new GxkFileExtension(new Uri(new Uri(listItem.Context.Url), File.ServerRelativeUrl).AbsoluteUri,
                                                                     clientContextCollection.fnGetAddinOnlyToken(), strSiteTitle);
            // A header that can't be read is reported as a failed DocumentEncrypted task for every
            // operation.
            if (!gxkFileExtension.Loaded)
            {
                operationResult.fnAddTaskResult(new TaskResult(Task.DocumentEncrypted, false, File.Name), false);
                return null;
            }
            return gxkFileExtension;
        }

        /// <summary>
        /// For decryption and synchronisation: the file must be secured, and secured for the current user; its users
        /// are then in GALVOLINFile.Users.
        /// </summary>
        private bool fnLoadSecuredFile(Operation operation, ref OperationResult operationResult)
        {
            GxkFileExtension gxkFileExtension = fnGetGxkFileExtension(operation, ref operationResult);
            if (gxkFileExtension == null)
            {
                return false;
            }
            // The order matters: an unsecured file never triggers the .gxk download, and a file
            // without a user list is not operable.
            if (!gxkFileExtension.fnIsSecured() || !gxkFileExtension.fnLoadGxkFromUrl() || gxkFileExtension.Users == null)
            {
                operationResult.fnAddNotOperableFile(File, operation);
                return false;
            }
            // A property can't be passed by ref, so this local carries the same object into
            // fnCopyToGxkFile.
            GALVOLINFile galvolinFile = GALVOLINFile;
            gxkFileExtension.fnCopyToGxkFile(ref galvolinFile);
            // The comparison ignores case, matching how SharepointUsers stores addresses.
            if (!GALVOLINFile.Users.Cast<QuatefenUser>().Any(u => u.EmailId.Equals(strCurrentUserEmail, StringComparison.OrdinalIgnoreCase)))
            {
                operationResult.fnAddCannotDecryptFile(this, operation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file and opens it with one of the current user's private keys (OutputData).
        /// </summary>
        private bool fnRestore(QuatefenIdentityEssentials gieOfCurrentUser, Operation operation, ref OperationResult operationResult)
        {
            // The full content is read again here, apart from the header read.
            GALVOLINFile.InputData = fnReadContents(ref operationResult);
            if (GALVOLINFile.InputData == null)
            {
                return false;
            }
            // Starting at 1 means an empty key list is reported as a failed GxkDecryption task.
            // Only the last key's result picks which report is made.
            int nResult = 1;
            foreach (string strPrivateKey in gieOfCurrentUser.PrivateKeys)
            {
                nResult = GALVOLINFile.fnRestoreFromBuffer(strCurrentUserEmail, strPrivateKey);
                if (nResult == 0)
                {
                    return true;
                }
            }
            // Result 2 is reported as cannot-decrypt; any other non-zero result is reported as a
            // task failure.
            if (nResult == 2)
            {
                operationResult.fnAddCannotDecryptFile(this, operation);
            }
            else
            {
                operationResult.fnAddTaskResult(new TaskResult(Task.GxkDecryption, false, File.Name, strCurrentUserEmail), false);
            }
            return false;
        }

        private byte[] fnReadContents(ref OperationResult operationResult)
        {
            try
            {
                // The stream is only queued here; its Value can be read after ExecuteQuery.
                ClientResult<Stream> stream = File.OpenBinaryStream();
                listItem.Context.ExecuteQuery();
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The whole file is held in memory.
                    stream.Value.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(Task.ReadingFileContents, false, File.Name), false);
                // Null tells callers the read failed and has already been recorded.
                return null;
            }
        }

        /// <summary>
        /// The registered users (with their public keys) among those who can reach the file; the others go to
        /// UnregisteredQuatefenUsers.
        /// </summary>
        private List<QuatefenUser> fnGetRecipients(List<string> lstUnregisteredUsers)
        {
            List<QuatefenUser> lstRecipients = new List<QuatefenUser>();
            foreach (string strEmail in SharepointUsers.Keys)
            {
                QuatefenIdentityEssentials quatefenIdentity = null;
                // Addresses the caller already knows to be unregistered skip the cache lookup; a
                // null list means every address is looked up.
                if (lstUnregisteredUsers == null || !lstUnregisteredUsers.Contains(strEmail, StringComparer.OrdinalIgnoreCase))
                {
                    quatefenIdentity = GMemoryCache.fnGetItem(strEmail, strSiteTitle);
                }
                // A cache miss or an identity without a public key sends the user to
                // UnregisteredQuatefenUsers.
                if (quatefenIdentity != null && quatefenIdentity.fnIsPublicKeyLoaded())
                {
                    // Only the entry for the current user is marked Owner.
                    lstRecipients.Add(new QuatefenUser() { EmailId = strEmail, AsymmKey = quatefenIdentity.fnGetPublickey(), Owner = strEmail.Equals(strCurrentUserEmail, StringComparison.OrdinalIgnoreCase) });
                }
                else
                {
                    UnregisteredQuatefenUsers.Add(strEmail);
                }
            }
            return lstRecipients;
        }

        private bool fnSecureAndUpload(List<QuatefenUser> lstRecipients, Operation operation, ref OperationResult operationResult)
        {
            // The user list is replaced, not merged, so synchronisation drops users who can no
            // longer reach the file.
            GALVOLINFile.Users = new ArrayList(lstRecipients);
            GALVOLINFile.Owner = strCurrentUserEmail;
            // Any non-zero result counts as failure and is reported for all SharepointUsers.
            if (GALVOLINFile.fnSecureBuffer() != 0)
            {
                operationResult.fnAddTaskResult(new TaskResult(Task.GxkEncrytion, false, File.Name, string.Join(", ", SharepointUsers.Keys)), false);
                return false;
            }
            bool bEncryption = operation.Equals(Operation.Encryption);
            // Encryption appends ".gxk" and asks the manager for a unique name, so "plan.docx"
            // becomes "plan.docx.gxk" or the manager's alternative; synchronisation keeps the
            // current name.
            string strName = bEncryption ? (FileManager.GetFileManager().fnGetUniqueFileName(listItem.Context, File, File.Name + ".gxk", strSiteTitle) ?? File.Name + ".gxk") : File.Name;
            return fnUpload(GALVOLINFile.OutputData, SpUtilityFunctions.fnGetCheckinMessage(strSiteTitle, operation, lstRecipients.Count), strName,
                            bEncryption ? "secure_icon_url" : "sync_icon_url", bEncryption ? "Secured by Quatefen" : "Secured and Synchronised by Quatefen", operation, ref operationResult);
        }

        /// <summary>
        /// Uploads the new content (checked out and in, with the check-in message), renames the file, then sets the
        /// icon and Modified By to the current user.
        /// </summary>
        private bool fnUpload(byte[] bContents, string strCheckinMessage, string strName, string strIconSetting, string strIconDescription, Operation operation, ref OperationResult operationResult)
        {
            ClientContext clientContext = listItem.Context;
            // For example, a description of "Encrypting" becomes "Encryption".
            string strOperation = operation.GetDescription().Replace("ing", "ion");
            // Kept for the reports and for deciding whether to rename.
            string strOldName = File.Name;
            try
            {
                // Check-out, save and check-in are sent together in one ExecuteQuery; if it fails,
                // nothing is renamed and false is returned.
                File.CheckOut();
                File.SaveBinary(new FileSaveBinaryInformation() { Content = bContents });
                File.CheckIn(strCheckinMessage, CheckinType.MajorCheckIn);
                clientContext.ExecuteQuery();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(Task.UploadingFileContents, false, strOldName, strOperation), false);
                return false;
            }
            try
            {
                // The rename is a FileLeafRef field update, sent only when the name changed.
                if (!strName.Equals(strOldName))
                {
                    listItem["FileLeafRef"] = strName;
                    listItem.Update();
                    clientContext.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                // A rename failure is recorded, but the icon step still runs and the upload still
                // counts as a success.
                operationResult.fnAddTaskResult(new TaskResult(operation.Equals(Operation.Decryption) ? Task.RemovingGxkExtension : Task.AddingGxkExtension, false, strOldName, strOperation), false);
            }
            try
            {
                // The icon URL is read from web config under the given setting key; Editor sets
                // Modified By.
                listItem["QuatefenSecured"] = new FieldUrlValue() { Url = SpUtilityFunctions.fnReadWebConfigValue(strIconSetting), Description = strIconDescription };
                listItem["Editor"] = SpUtilityFunctions.fnGetCurrentUser(clientContextCollection, operation);
                listItem.Update();
                clientContext.ExecuteQuery();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                operationResult.fnAddTaskResult(new TaskResult(operation.Equals(Operation.Decryption) ? Task.RemovingIconFile : Task.SettingIconFile, false, File.Name, strOperation), false);
            }
            // Reached even when the rename or icon step failed; those failures carry their own
            // task results.
            operationResult.fnAddSuccessfulFile(this, operation);
            return true;
        }
        #endregion
    }
}
