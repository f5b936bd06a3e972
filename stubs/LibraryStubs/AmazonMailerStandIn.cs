// Stand-in for AmazonMailer.AmazonMailClient (the Amazon SES mailer), which is not served: only the members
// KHelperFunctions.KMailer calls. SendMail writes the message as an .eml into the "mail_pickup_folder" folder.
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace AmazonMailer
{
	public class AmazonMailClient
	{
		public string AWSId { get; set; }
		public string AWSSecretKey { get; set; }
		public string Region { get; set; }
		public string FromName { get; set; }
		public string FromEmailID { get; set; }
		public List<string> Recipients { get; } = new List<string>();
		public string ReplyTo { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public string Error { get; set; } = "";

		// Returns 0 on success, -1 on failure (the reason in Error).
		public int SendMail(bool bHTML)
		{
			try
			{
				using (MailMessage mail = new MailMessage())
				{
					mail.From = new MailAddress(FromEmailID, FromName);
					Recipients.ForEach(s => mail.To.Add(s));
					if (!string.IsNullOrEmpty(ReplyTo))
						mail.ReplyToList.Add(ReplyTo);
					mail.Subject = Subject;
					mail.Body = Body;
					mail.IsBodyHtml = bHTML;
					Microsoft.Exchange.WebServices.Data.PickupFolder.Deliver(mail);
				}
				return 0;
			}
			catch (Exception excp)
			{
				Error = excp.Message;
				return -1;
			}
		}
	}
}
