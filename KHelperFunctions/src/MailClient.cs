using System;
using System.Net;
using System.Collections;

using Microsoft.Exchange.WebServices.Data;


namespace KHelperFunctions
{
	public  class MailClient
	{
		private string strServerUrl;
		private string strUsername;
		private string strPassword;
		private ArrayList arrRecipients = new ArrayList();
		private ArrayList arrCCRecipients = new ArrayList();
		private ArrayList arrBccRecipients = new ArrayList();
		private ArrayList arrAttachments = new ArrayList();
		private string strBody;
		private string strSubject;
		private BodyType enumBodyType;
		private bool bSaveInSentItems;
		private string strError="";

		public MailClient()
		{
			strServerUrl = "";
			strUsername = "";
			strPassword = "";
			strBody = "";
			strSubject = "";

			arrRecipients.Clear();
			arrCCRecipients.Clear();
			arrBccRecipients.Clear();
			arrAttachments.Clear();

			strError = "";			
			bSaveInSentItems = true;
			enumBodyType = BodyType.Text;
		}

		#region Properties
	    public string ServerUrl
		{
			get{ return strServerUrl;}
			set{strServerUrl = value;}
		}
		
		public string Username
		{
			get{ return strUsername;}
			set{ strUsername = value;}
		}
		
		public string Password
		{
			get{ return strPassword;}
			set{ strPassword = value;}
		}
		
		public string Body
		{
			get{ return strBody;}
			set{strBody = value;}
		}
		
		public string Subject
		{
			get{ return strSubject;}
			set{strSubject = value;}
		}
			
		public ArrayList Recipients
		{
			get{ return arrRecipients;}
			set{ arrRecipients = value;}
		}
		
		public ArrayList CcRecipients
		{
			get{ return arrCCRecipients;}
			set{ arrCCRecipients = value;}
		}
		
		public ArrayList BccRecipients
		{
			get{ return arrBccRecipients;}
			set{ arrBccRecipients = value;}
		}
		
		public ArrayList Attachments
		{
			get{ return arrAttachments;}
			set{ arrAttachments = value;}
		}
		
		public BodyType BodyType
		{
			get{ return enumBodyType;}
			set{ enumBodyType = value;}
		}
		
		public bool SaveInSentItems
		{
			get{return bSaveInSentItems;}
			set{bSaveInSentItems  = value;}
		}
		public string Error
		{
			get{ return strError;}
			set{ strError = value;}
		}
		#endregion

		#region Helper functions
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
		{
			// The default for the validation callback is to reject the URL.
			bool result = false;

			Uri redirectionUri = new Uri(redirectionUrl);
			if (redirectionUri.Scheme == "https")
			{
				result = true;
			}

			return result;
		}

		private static bool CertificateValidationCallBack(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			KHelper.fnCaptureInfoToLogs ("Checking for SSL Policy errors", false);
			// If there are no SSL pilicy errors, that means we are good to go
			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
			{
				KHelper.fnCaptureInfoToLogs ("No SSL Policy Errors", false);
				return true;
			}
			// If there are SSL Policy erros, log the errors in the chain
			else if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
			{
				KHelper.fnCaptureInfoToLogs ("Found SSL Policy Errors. Now evaluating all the errors in the chain", false);
				if (chain != null && chain.ChainStatus != null)
				{
					int intLoopCount	=	1;
					foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus chainStatus in chain.ChainStatus)
					{
						KHelper.fnCaptureInfoToLogs ("SSL Policy Error #" + intLoopCount + ": " + chainStatus.StatusInformation, false);
						intLoopCount++;
						// A self-signed certificate (UntrustedRoot) is not trusted either: anyone can make one.
						if ((certificate.Subject == certificate.Issuer) &&
							(chainStatus.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot)) {
							KHelper.fnCaptureInfoToLogs ("The certificate is self signed", false);
						}
						else
						{
							// If there is some sort of error with the certificate on any level, we reject it.
							if (chainStatus.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
							{
								KHelper.fnCaptureInfoToLogs ("Since we have found a error, we will fail the SSL Policy acceptance", false);
								return false;
							}
						}
					}
				}
				KHelper.fnCaptureInfoToLogs ("The certificate chain is not trusted, so we will fail the SSL Policy acceptance", false);
				// A chain error, even with no status listed, leaves the server unproven
				return false;
			}
			else
			{
				KHelper.fnCaptureInfoToLogs ("There is some SSL policy error, but not able to capture it. Hence returning false", false);
				return false;
			}
		}
		#endregion
		
		/// <summary>
		/// This function is used to send mail
		/// </summary>
		/// <returns>Integer value specifying success or failure along with reason of the failure</returns>
		public int SendMail()

		{

			ExchangeService objService=null;



			EmailMessage emailMessage = null;

			int intResultant =0;



			strError="";



			try

			{

                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

				if (this.strUsername.Length==0)

				{

					strError="No username supplied";

					return -1;

				}



				if (this.strPassword.Length==0)

				{

					strError="No password supplied";

					return 550;

				}



				bool bResult = false;

				try

				{
					KHelper.fnCaptureInfoToLogs ("Attempt sending the email using the Exchange2007 Protocol", false);
					//Get Reference to the ExchangeWebService

					objService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);



					//Setting Credentials of the user

					objService.Credentials = new WebCredentials(strUsername, strPassword);



					if (this.strServerUrl.Length==0)

					{

						strError="No server url supplied";

						return -1;

					}



					//Setting url of exchange webservice

					objService.Url = new Uri(strServerUrl);



					fnSetCredentialsAndProxy( objService  );
					
					if (arrRecipients.Count==0 && arrBccRecipients.Count==0 && arrCCRecipients.Count==0)

					{

						strError="No recipients supplied";

						return -1;

					}



					// Create the email message and set properties on it.

					emailMessage = new EmailMessage(objService);



					//Add recipients to the email message

					for(int i=0; i<arrRecipients.Count; i++)

					{

						string strRecipientEmailId = (string)arrRecipients[i];

						emailMessage.ToRecipients.Add(strRecipientEmailId);

					}



					//Adding CC recipients to the email message

					for(int i=0; i<arrCCRecipients.Count; i++)

					{

						string strCCRecipientEmailId = (string)arrCCRecipients[i];

						emailMessage.CcRecipients.Add(strCCRecipientEmailId);

					}



					//Adding BCC recipients to the email message

					for(int i=0; i<arrBccRecipients.Count; i++)

					{

						string strBccRecipientEmailId = (string)arrBccRecipients[i];

						emailMessage.BccRecipients.Add(strBccRecipientEmailId);

					}



					//Adding subject to the message

					emailMessage.Subject = strSubject;



					//Adding attachments, if any

					for(int i=0; i<arrAttachments.Count; i++)

					{

						string strAttachmentPath = (string)arrAttachments[i];

						emailMessage.Attachments.AddFileAttachment(strAttachmentPath);

					}



					//Adding body to the email message

					emailMessage.Body = new MessageBody(enumBodyType, strBody);



					//Sending email message

					if(bSaveInSentItems)

					{

						emailMessage.SendAndSaveCopy();

					}

					else

					{

						emailMessage.Send();

					}
					bResult = true;
				}
				catch(Exception)
				{
					KHelper.fnCaptureInfoToLogs ("Unable to send the email using Exchange Protocol 2007 will attempt with 2010", false);
				}
				
				if (bResult == false)
				{
					KHelper.fnCaptureInfoToLogs ("Attempt sending the email using the Exchange2010 Protocol", false);
					//Get Reference to the ExchangeWebService
					objService = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
		
		
					//Setting Credentials of the user
					objService.Credentials = new WebCredentials(strUsername, strPassword);
		
		
					if (this.strServerUrl.Length==0)
					{
						strError="No server url supplied";
						return -1;
					}
		
		
					//Setting url of exchange webservice
					objService.Url = new Uri(strServerUrl);
		
					fnSetCredentialsAndProxy( objService  );

					if (arrRecipients.Count==0 && arrBccRecipients.Count==0 && arrCCRecipients.Count==0)
					{
						strError="No recipients supplied";
						return -1;
					}
		
		
		
					// Create the email message and set properties on it.
					emailMessage = new EmailMessage(objService);
		
					//Add recipients to the email message
					for(int i=0; i<arrRecipients.Count; i++)
					{
						string strRecipientEmailId = (string)arrRecipients[i];
						emailMessage.ToRecipients.Add(strRecipientEmailId);
					}
		
		
					//Adding CC recipients to the email message
					for(int i=0; i<arrCCRecipients.Count; i++)
					{
						string strCCRecipientEmailId = (string)arrCCRecipients[i];
						emailMessage.CcRecipients.Add(strCCRecipientEmailId);
					}
		
		
					//Adding BCC recipients to the email message
					for(int i=0; i<arrBccRecipients.Count; i++)
					{
						string strBccRecipientEmailId = (string)arrBccRecipients[i];
						emailMessage.BccRecipients.Add(strBccRecipientEmailId);
					}
		
		
					//Adding subject to the message
					emailMessage.Subject = strSubject;
		
		
					//Adding attachments, if any
					for(int i=0; i<arrAttachments.Count; i++)
					{
						string strAttachmentPath = (string)arrAttachments[i];
						emailMessage.Attachments.AddFileAttachment(strAttachmentPath);
					}
		
					//Adding body to the email message
					emailMessage.Body = new MessageBody(enumBodyType, strBody);
		
		
					//Sending email message
					if(bSaveInSentItems)
					{
						emailMessage.SendAndSaveCopy();
					}
					else
					{
						emailMessage.Send();
					}
				}
			}
			catch(Exception excp)
			{
				KHelper.fnCaptureInfoToLogs ("Failed sending email: " + excp.Message, false);
				strError=excp.Message;

				intResultant = -1;
			}
			finally

			{
				objService = null;
				emailMessage = null;
			}

			return intResultant;
		}
		
		public int fnSetCredentialsAndProxy(ExchangeService objService )
		{
			int intResult = 0;
			try
			{
				IWebProxy objProxy = System.Net.WebRequest.GetSystemWebProxy();

				Uri uriService = objService.Url;

                Uri uriActualProxy = objProxy.GetProxy(uriService);

                if( uriService != uriActualProxy )
                {
                    objProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    objService.WebProxy = objProxy;
                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
					try 
					{
                	}
                    catch(WebException excp)
                    {
                        if (((HttpWebResponse)excp.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)

                        	intResult = -1;
                        else

                        	intResult = -1;

                    }
                    finally
                    {
                        objService.WebProxy = null;
                    }
                }

				ServicePointManager.Expect100Continue = false;
			}
			catch
			{
				intResult = -1;
			}
			return intResult;
		}
	}
}
