using System;
using System.Collections.Generic;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.Quatefen;

namespace Quatefen.SharePoint.Models
{
    /// <summary>
    /// What the add-in knows of one user's Quatefen identity: the public key (PublicKey load: the session's EKLIST,
    /// filled from the key service) or the private keys (PrivateKey load: the session's PKLIST that the handshake
    /// left, opened with the user's SharePoint token, while younger than the session's TIMEOUT in minutes). A user
    /// without a usable private-key session RequiresHs.
    /// </summary>
    public class QuatefenIdentityEssentials
    {
        #region Private Variables
        private readonly string strEmail;
        private string strPublicKey = string.Empty;
        private List<string> lstPrivateKeys = new List<string>();
        private string strStatus = string.Empty;
        private bool bInitialised;
        private bool bRequiresHs;
        #endregion

        #region Properties
        public string Email
        {
            get { return strEmail; }
        }

        public bool Initialised
        {
            get { return bInitialised; }
        }

        public bool RequiresHs
        {
            get { return bRequiresHs; }
        }

        /// <summary>
        /// The user's private keys (RSA key XML), tried in turn to open a secured file.
        /// </summary>
        public List<string> PrivateKeys
        {
            get { return lstPrivateKeys; }
        }
        #endregion

        #region Constructors
        public QuatefenIdentityEssentials(string strEmail, string strSiteTitle, QuatefenIdentityLoad quatefenIdentityLoad, string strUserOnlyToken = null)
        {
            this.strEmail = strEmail;
            bRequiresHs = quatefenIdentityLoad.Equals(QuatefenIdentityLoad.PrivateKey);
            try
            {
                DateTime dtSaved;
                string strKeys = SessionManager.fnGetSessionData(quatefenIdentityLoad.GetCategory(), strEmail, strSiteTitle, out dtSaved);
                if (quatefenIdentityLoad.Equals(QuatefenIdentityLoad.PublicKey))
                {
                    List<string> lstKeys = SessionManager.fnGetKeysFromXml(strKeys);
                    if (lstKeys.Count > 0)
                    {
                        strPublicKey = lstKeys[0];
                        strStatus = "active";
                        bInitialised = true;
                    }
                }
                else
                {
                    int nTimeout;
                    int.TryParse(SessionManager.fnGetSessionData("TIMEOUT", strEmail, strSiteTitle, out DateTime dtTimeoutSaved), out nTimeout);
                    string strPkList = string.Empty;
                    if (!string.IsNullOrEmpty(strKeys) && dtSaved.AddMinutes(nTimeout) > DateTime.Now &&
                        KSecure.SymmIOS.Decrypt(strKeys, SessionManager.fnGetSessionKey(strUserOnlyToken), ref strPkList))
                    {
                        lstPrivateKeys = SessionManager.fnGetKeysFromXml(strPkList);
                    }
                    if (lstPrivateKeys.Count > 0)
                    {
                        strStatus = "active";
                        bInitialised = true;
                        bRequiresHs = false;
                    }
                    else
                    {
                        LogHelper.fnLogInfo(strSiteTitle, "No private-key session (or an expired one) for the current user: handshake required.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// An identity as the key service sent it (IdentityManager).
        /// </summary>
        public QuatefenIdentityEssentials(string strEmail, string strPublicKey, string strStatus)
        {
            this.strEmail = strEmail;
            this.strPublicKey = strPublicKey;
            this.strStatus = strStatus;
            bInitialised = true;
        }
        #endregion

        #region Public Methods
        public bool fnIsPublicKeyLoaded()
        {
            return !string.IsNullOrEmpty(strPublicKey);
        }

        public string fnGetPublickey()
        {
            return strPublicKey;
        }

        /// <summary>
        /// Null when nothing was loaded; else whether keys came with the identity.
        /// </summary>
        public bool? IsValidIdentity()
        {
            if (!bInitialised)
            {
                return null;
            }
            return fnIsPublicKeyLoaded() || lstPrivateKeys.Count > 0;
        }

        public string GetStatus()
        {
            return strStatus;
        }

        public bool fnIsRevokedIdentity()
        {
            return strStatus.Equals("revoked", StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
    }
}
