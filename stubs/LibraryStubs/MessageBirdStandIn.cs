// Stand-in for the MessageBird SMS client (MessageBird.Client), which is not served: only the members
// KHelperFunctions.SendSMS calls. Each SMS is written as <recipient>_<ticks>.txt (originator, recipient, body)
// into the folder named by the appSetting "sms_outbox_folder"; without that folder the gateway answers DeliveryFailed.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MessageBird.Objects;

namespace MessageBird
{
	public class Client
	{
		public static Client CreateDefault(string accessKey) { return new Client(); }

		public Message SendMessage(string originator, string body, long[] msisdns)
		{
			string strFolder = ConfigurationManager.AppSettings["sms_outbox_folder"];
			Message objMessage = new Message();
			foreach (long nMsisdn in msisdns)
			{
				Recipient objRecipient = new Recipient { Msisdn = nMsisdn, Status = Recipient.RecipientStatus.DeliveryFailed };
				if (!string.IsNullOrEmpty(strFolder))
				{
					Directory.CreateDirectory(strFolder);
					File.WriteAllText(Path.Combine(strFolder, nMsisdn + "_" + DateTime.UtcNow.Ticks + ".txt"),
						"originator: " + originator + "\nrecipient: " + nMsisdn + "\nbody: " + body + "\n");
					objRecipient.Status = Recipient.RecipientStatus.Sent;
				}
				objMessage.Recipients.Items.Add(objRecipient);
			}
			return objMessage;
		}
	}
}

namespace MessageBird.Objects
{
	public class Recipient
	{
		public enum RecipientStatus { Scheduled, Sent, Buffered, Delivered, DeliveryFailed, Expired }
		public long Msisdn { get; set; }
		public RecipientStatus? Status { get; set; }
	}

	public class Recipients
	{
		public List<Recipient> Items { get; } = new List<Recipient>();
	}

	public class Message
	{
		public Recipients Recipients { get; } = new Recipients();
	}
}
