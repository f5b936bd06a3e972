// Stand-in for Microsoft.Exchange.WebServices (EWS Managed API), which is not served: only the members
// KHelperFunctions.MailClient calls. Sending writes the message as an .eml into the folder named by the
// appSetting "mail_pickup_folder" (SmtpClient's pickup directory), in place of the Exchange server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace Microsoft.Exchange.WebServices.Data
{
	public enum ExchangeVersion { Exchange2007_SP1, Exchange2010_SP1 }

	public enum BodyType { HTML, Text }

	public class WebCredentials
	{
		public string UserName;
		public WebCredentials(string username, string password) { UserName = username; }
	}

	public class ExchangeService
	{
		public ExchangeService(ExchangeVersion version) { }
		public WebCredentials Credentials { get; set; }
		public Uri Url { get; set; }
		public IWebProxy WebProxy { get; set; }
	}

	public class MessageBody
	{
		public BodyType BodyType;
		public string Text;
		public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
	}

	public class AttachmentCollection : List<string>
	{
		public void AddFileAttachment(string fileName) { Add(fileName); }
	}

	public class EmailMessage
	{
		private ExchangeService objService;
		public EmailMessage(ExchangeService service) { objService = service; }
		public List<string> ToRecipients { get; } = new List<string>();
		public List<string> CcRecipients { get; } = new List<string>();
		public List<string> BccRecipients { get; } = new List<string>();
		public AttachmentCollection Attachments { get; } = new AttachmentCollection();
		public string Subject { get; set; }
		public MessageBody Body { get; set; }

		// The mailbox's own address is the sender: the user name, or user@<server host> when it is a bare name.
		public void Send()
		{
			string strUser = objService.Credentials.UserName;
			using (MailMessage mail = new MailMessage())
			{
				mail.From = new MailAddress(strUser.Contains("@") ? strUser : strUser + "@" + objService.Url.Host);
				ToRecipients.ForEach(s => mail.To.Add(s));
				CcRecipients.ForEach(s => mail.CC.Add(s));
				BccRecipients.ForEach(s => mail.Bcc.Add(s));
				Attachments.ForEach(s => mail.Attachments.Add(new Attachment(s)));
				mail.Subject = Subject;
				mail.Body = Body.Text;
				mail.IsBodyHtml = Body.BodyType == BodyType.HTML;
				PickupFolder.Deliver(mail);
			}
		}

		public void SendAndSaveCopy() { Send(); }
	}

	internal static class PickupFolder
	{
		internal static void Deliver(MailMessage mail)
		{
			string strFolder = ConfigurationManager.AppSettings["mail_pickup_folder"];
			if (string.IsNullOrEmpty(strFolder))
				throw new SmtpException("The message could not be sent: no mail_pickup_folder is configured");
			strFolder = Path.GetFullPath(strFolder);
			Directory.CreateDirectory(strFolder);
			// Mono's pickup writer leaves out Reply-To and Bcc: give them as plain headers.
			if (mail.ReplyToList.Count > 0) mail.Headers["Reply-To"] = mail.ReplyToList.ToString();
			if (mail.Bcc.Count > 0) mail.Headers["Bcc"] = mail.Bcc.ToString();
			using (SmtpClient smtp = new SmtpClient())
			{
				smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
				smtp.PickupDirectoryLocation = strFolder;
				smtp.Send(mail);
			}
		}
	}
}
