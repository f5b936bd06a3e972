/*
 * Sends one SMS through the MessageBird client and reports whether it went out. The number loses
 * its '+' and is parsed as one 64-bit integer. Only the first recipient's status decides the
 * result. Every exception is logged and gives false, so callers never see a throw.
 */
using System;
using System.Reflection;
using System.Web;
using Exception = System.Exception;

namespace KHelperFunctions
{
    /// <summary>
    /// Has no access modifier, so it is internal to this assembly.
    /// </summary>
    class SendSMS
    {
        public static bool sendSMS_for2FA(string mobileno,string message)
        {
            bool sms_status = false;
            try
            {
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("Starting to send OTP to mobile: " + mobileno);
                string apiKey = "YOUR_MESSAGEBIRD_API_KEY";
                var messagebirds_client = MessageBird.Client.CreateDefault(apiKey);
                // For example, "+31612345678" becomes 31612345678. Spaces, dashes or letters make
                // Convert.ToInt64 throw, and the method then returns false.
                var recipient = Convert.ToInt64(mobileno.Replace("+", ""));
                var messagebirds_message = messagebirds_client.SendMessage("QUATEFEN", message, new[] { recipient });
                // Only the first recipient's status is checked; any status other than Expired or
                // DeliveryFailed (the enum's names) counts as sent.
                var result = messagebirds_message.Recipients.Items[0].Status.ToString();
                if (!result.Equals("expired", StringComparison.OrdinalIgnoreCase) && !result.Equals("DeliveryFailed", StringComparison.OrdinalIgnoreCase))
                {
                    sms_status = true;
                }
                else
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to send SMS to " + mobileno + ". Result:" + result);
                }
            }
            catch (Exception e)
            {
                // Logging here replaces throwing, so the method's result is the only sign of
                // failure.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("GWPSecureService", "Application", MethodBase.GetCurrentMethod().ToString(),e);
            }
            return sms_status;
        }

        
    }
}
