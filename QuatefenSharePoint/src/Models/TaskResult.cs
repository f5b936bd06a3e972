/*
 * Records the outcome of one task for OperationResult: which task ran, whether it succeeded, and,
 * for a failure, a generic error sentence plus UI values wrapped in bold tags. The constructor
 * fills these in and then works out a redirection type from the task. OperationResult combines
 * these types across tasks to choose the page type, and uses UiObjects to fill the placeholders in
 * each task's description within the message.
 */
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using System.Collections.Generic;

namespace Quatefen.SharePoint.Models
{
    public class TaskResult
    {
        private bool bSuccessful;
        private string strUserErrorMessage;
        RedirectionType redirectionType;
        /// <summary>
        /// The error message and this list are both set only for failures; for a successful result
        /// they stay null.
        /// </summary>
        List<object> objectsForUi;

        public Enums.Task Task
        {
            get; set;
        }

        public bool IsSuccessful
        {
            get
            {
                return bSuccessful;
            }

            private set
            {
                bSuccessful = value;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return strUserErrorMessage;
            }

            private set
            {
                strUserErrorMessage = value;
            }
        }

        /// <summary>
        /// Set by the constructor; the public setter lets a caller change it afterwards.
        /// </summary>
        public RedirectionType RedirectionType
        {
            get
            {
                return redirectionType;
            }

            set
            {
                redirectionType = value;
            }
        }

        public List<object> UiObjects
        {
            get
            {
                return objectsForUi;
            }

            private set
            {
                objectsForUi = value;
            }
        }

        public TaskResult(Enums.Task task, bool bSuccessful, params string[] objectsForUi)
        {
            Task = task;
            this.bSuccessful = bSuccessful;
            if (!bSuccessful)
            {
                // The description is inserted in quotes exactly as it is; its placeholders are not
                // filled in this sentence.
                this.strUserErrorMessage = string.Format(@"Quatefen encountered an error while ""{0}""", task.GetDescription());
                this.objectsForUi = new List<object>();
                if (objectsForUi != null && objectsForUi.Length > 0)
                {
                    foreach (string strText in objectsForUi)
                    {
                        // Each value is wrapped once in bold tags: "f.docx" becomes
                        // "<b>f.docx</b>", "<b>f.docx" gains only the closing tag, and a value
                        // that is already wrapped is unchanged. A null element throws out of the
                        // constructor.
                        string strTextBold = strText;
                        if (!strTextBold.StartsWith("<b>"))
                            strTextBold = "<b>" + strTextBold;
                        if (!strTextBold.EndsWith("</b>"))
                            strTextBold = strTextBold + "</b>";
                        this.objectsForUi.Add(strTextBold);
                    }
                }
            }
            // Runs last because it reads both Task and bSuccessful, which are set above.
            fnSetRedirectionType();
        }

        /// <summary>
        /// A success maps to Success. A failure maps to Error for the 17 tasks in the first list,
        /// to Information for the 7 icon, extension and modified-by tasks, and to Success for
        /// SiteTitle, so that failure does not push the combined type toward Error or Information.
        /// Any other failed task keeps the field's default, the enum's zero value.
        /// </summary>
        private void fnSetRedirectionType()
        {
            if (bSuccessful)
            {
                redirectionType = Enums.RedirectionType.Success;
                return;
            }

            if (
                Task.Equals(Enums.Task.UserClientContext) ||
                Task.Equals(Enums.Task.AddinClientContext) ||
                Task.Equals(Enums.Task.CurrentUserEmail) ||
                Task.Equals(Enums.Task.AuthenticationMode) ||
                Task.Equals(Enums.Task.ListItems) ||
                Task.Equals(Enums.Task.InitialiseClientContext) ||
                Task.Equals(Enums.Task.ReadingFileContents) ||
                Task.Equals(Enums.Task.ListOfSharepointUsers) ||
                Task.Equals(Enums.Task.ListOfQuatefenUsers) ||
                Task.Equals(Enums.Task.DocumentEncrypted) ||
                Task.Equals(Enums.Task.DocumentCheckedOut) ||
                Task.Equals(Enums.Task.DocumentCheckedOutCurrentUser) ||
                Task.Equals(Enums.Task.UploadingFileContents) ||
                Task.Equals(Enums.Task.GxkEncrytion) ||
                Task.Equals(Enums.Task.GxkDecryption) ||
                Task.Equals(Enums.Task.Redirection) ||
                Task.Equals(Enums.Task.ReloadItem)
                )
            {
                redirectionType = Enums.RedirectionType.Error;
                return;
            }

            if (
                Task.Equals(Enums.Task.ChangingModifiedBy) ||
                Task.Equals(Enums.Task.SettingIconFile) ||
                Task.Equals(Enums.Task.AddingGxkExtension) ||
                Task.Equals(Enums.Task.SettingIconFolder) ||
                Task.Equals(Enums.Task.RemovingIconFile) ||
                Task.Equals(Enums.Task.RemovingGxkExtension) ||
                Task.Equals(Enums.Task.RemovingIconFolder)
                )
            {
                redirectionType = Enums.RedirectionType.Information;
                return;
            }

            if (
                Task.Equals(Enums.Task.SiteTitle)
                )
            {
                redirectionType = Enums.RedirectionType.Success;
                return;
            }
        }
    }
}
