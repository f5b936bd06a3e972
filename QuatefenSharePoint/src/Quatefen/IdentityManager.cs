using System;
using System.Collections.Generic;
using System.Security;
using System.Xml;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Models;
using Quatefen.SharePoint.QuatefenCode;

namespace Quatefen.SharePoint.Quatefen
{
    /// <summary>
    /// Asks the Quatefen key service (GWP, command GET_PUBLIC_KEYS) for users' public keys. The parameters travel
    /// as &lt;parameters&gt;sealed XML&lt;/parameters&gt;, sealed with KSecure.Constants.IOSEXCHANGE as for every GWP
    /// command; the answer lists each user with e-mail, status and public key, an unregistered user without a key.
    /// </summary>
    public class IdentityManager
    {
        private static readonly Lazy<IdentityManager> identityManager = new Lazy<IdentityManager>(() => new IdentityManager());

        private IdentityManager()
        {
        }

        public static IdentityManager GetIdentityManager()
        {
            return identityManager.Value;
        }

        #region Public Methods
        /// <summary>
        /// The user's public key (RSA key XML); empty when the user is not registered or the service can't be reached.
        /// </summary>
        public string fnGetPublicKeySingleUser(string strSiteTitle, string strEmail)
        {
            List<string> lstUnregistered;
            List<QuatefenIdentityEssentials> lstIdentities = fnGetQuatefenUsersEncryptionKeys(strSiteTitle, new List<string>() { strEmail }, strEmail, out lstUnregistered);
            return (lstIdentities != null && lstIdentities.Count > 0) ? lstIdentities[0].fnGetPublickey() : string.Empty;
        }

        /// <summary>
        /// Identities (with public keys) of the registered users among lstEmails; the others go to
        /// lstUnregisteredQuatefenUsers. Returns null, with an empty list, when the service gives no answer.
        /// </summary>
        public List<QuatefenIdentityEssentials> fnGetQuatefenUsersEncryptionKeys(string strSiteTitle, List<string> lstEmails, string strCurrentUserEmail, out List<string> lstUnregisteredQuatefenUsers)
        {
            lstUnregisteredQuatefenUsers = new List<string>();
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, string.Format("Getting public keys of {0} user(s) from the key service.", lstEmails.Count));

                string strParameters = "<parameters><requestedby>" + SecurityElement.Escape(strCurrentUserEmail) + "</requestedby><emails>";
                foreach (string strEmail in lstEmails)
                {
                    strParameters = strParameters + "<email>" + SecurityElement.Escape(strEmail) + "</email>";
                }
                strParameters = "<parameters>" + KSecure.SymmIOS.Encrypt(strParameters + "</emails></parameters>", KSecure.Constants.IOSEXCHANGE) + "</parameters>";

                XmlDocument objResponse = new XmlDocument();
                objResponse.LoadXml(WebServiceWorker.fnHitAndGetResponse_GWP(strSiteTitle, "IDENTITY", "GET_PUBLIC_KEYS", strParameters));
                XmlDocument objUsers = new XmlDocument();
                objUsers.LoadXml(objResponse.GetElementsByTagName("fnExecuteCommandResult")[0].InnerText);

                List<QuatefenIdentityEssentials> lstIdentities = new List<QuatefenIdentityEssentials>();
                foreach (XmlNode objUser in objUsers.SelectNodes("/users/user"))
                {
                    string strEmail = objUser["email"].InnerText;
                    string strPublicKey = objUser["publickey"] != null ? objUser["publickey"].InnerText : string.Empty;
                    if (string.IsNullOrEmpty(strPublicKey))
                    {
                        lstUnregisteredQuatefenUsers.Add(strEmail);
                    }
                    else
                    {
                        lstIdentities.Add(new QuatefenIdentityEssentials(strEmail, strPublicKey, objUser["status"].InnerText));
                    }
                }
                return lstIdentities;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return null;
            }
        }
        #endregion
    }
}
