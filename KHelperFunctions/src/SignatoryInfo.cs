/*
 * Serializable details of one signatory and their signing state, kept in
 * SecureSignDocument.lstSignatoryInfo. SignDateTime is held as text.
 */
using System;
using System.Web;

namespace KHelperFunctions
{
    [Serializable]
    public class SignatoryInfo
    {
        public string SignatoryName { get; set; }
        public string SignatoryEmail { get; set; }
        public int SignatoryOrderforNotification { get; set; }
        public string SignStatus { get; set; }
        public bool HasDeclined { get; set; }
        public string DeclineReason { get; set; }
        public string SignDateTime { get; set; }
        public int NotificationReminderCount { get; set; }
        public bool QuatefenUser { get; set; }
    }
}
