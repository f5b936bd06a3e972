using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Xml;
using Quatefen.SharePoint.Authentication;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;

namespace Quatefen.SharePoint.Quatefen
{
    /// <summary>
    /// Keeps the add-in's session data in the work folder the settings name (temporaryworkfolder).
    /// </summary>
    public class SessionManager
    {
        #region Start
        /// <summary>
        /// Called once by Application_Start: makes sure the work folder exists and empties its temporary-files
        /// folder (tempfiledir) of what an earlier run left behind.
        /// </summary>
        public void fnStart()
        {
            try
            {
                string strWorkFolder = Path.GetFullPath(SpUtilityFunctions.fnReadWebConfigValue("temporaryworkfolder"));
                string strTempFileDir = Path.Combine(strWorkFolder, SpUtilityFunctions.fnReadWebConfigValue("tempfiledir"));
                if (Directory.Exists(strTempFileDir))
                {
                    Directory.Delete(strTempFileDir, true);
                }
                Directory.CreateDirectory(strTempFileDir);

                LogHelper.fnWriteCommonInfoToFile($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", "Session Manager started, work folder " + strWorkFolder, "");
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in starting the Session Manager.", ex);
            }
        }
        #endregion

        #region Handshake
        /// <summary>
        /// HS/Init: makes the token key of a handshake and keeps it in the token folder of its temporary token.
        /// </summary>
        public static string fnGenerateToken(string strSiteTitle, string strEmail, string strTempToken)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Generating the token key of a handshake.");
                string strTokenKey = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(fnGetTokenFolder(strTempToken));
                File.WriteAllText(Path.Combine(fnGetTokenFolder(strTempToken), "key"), strTokenKey);
                return strTokenKey;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return string.Empty;
            }
        }

        public static string fnGetTokenKey(string strTempToken, string strSiteTitle)
        {
            return fnReadFile(Path.Combine(fnGetTokenFolder(strTempToken), "key"), strSiteTitle);
        }

        public static void fnDeleteTokenFolder(string strTempToken, string strSiteTitle)
        {
            try
            {
                Directory.Delete(fnGetTokenFolder(strTempToken), true);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// HS/Init1: keeps what the portal sent (still sealed) in the temporary-files folder until HS/Init2.
        /// </summary>
        public static void fnStoreTemporarySessionData(string strTempToken, string strName, string strData, string strSiteTitle)
        {
            try
            {
                Directory.CreateDirectory(fnGetFolder("tempfiledir"));
                File.WriteAllText(Path.Combine(fnGetFolder("tempfiledir"), SpUtilityFunctions.fnGetMd5Hash(strTempToken) + "." + strName), strData);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        public static string fnGetEncryptedDataFromTemporarySession(string strTempToken, string strName, string strSiteTitle)
        {
            return fnReadFile(Path.Combine(fnGetFolder("tempfiledir"), SpUtilityFunctions.fnGetMd5Hash(strTempToken) + "." + strName), strSiteTitle);
        }

        public static void fnDeleteTemporarySessionFiles(string strTempToken, string strSiteTitle)
        {
            try
            {
                foreach (string strFile in Directory.GetFiles(fnGetFolder("tempfiledir"), SpUtilityFunctions.fnGetMd5Hash(strTempToken) + ".*"))
                {
                    File.Delete(strFile);
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// HS/Init2: opens the private key list the portal sealed with the user's Quatefen token (AuthenticationDetails.Token)
        /// and seals it again for the user's SharePoint session, with the key of the user's SharePoint token.
        /// </summary>
        public static string fnGetPkListForSharePointSessionFromPkList(AuthenticationDetails auth, string strPkListData, string strToken, string strUserMail, string strSiteTitle)
        {
            try
            {
                string strPkList = string.Empty;
                if (auth.bInitialized && KSecure.SymmIOS.Decrypt(strPkListData, auth.Token, ref strPkList) && fnGetKeysFromXml(strPkList).Count > 0)
                {
                    return KSecure.SymmIOS.Encrypt(strPkList, fnGetSessionKey(strToken));
                }
                LogHelper.fnLogInfo(strSiteTitle, "The private key list of " + strUserMail + " could not be opened.");
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// The key of a user's SharePoint session: the cache key of the user's SharePoint context token (one per user and site).
        /// </summary>
        public static string fnGetSessionKey(string strToken)
        {
            return TokenHelper.ReadAndValidateContextToken(strToken).CacheKey;
        }
        #endregion

        #region Session data
        /// <summary>
        /// Keeps one value (PKLIST, EKLIST, TIMEOUT) of a user's session in the user's session folder.
        /// </summary>
        public static void fnSaveSessionData(string strName, string strData, string strEmail, string strSiteTitle)
        {
            try
            {
                Directory.CreateDirectory(fnGetSessionFolder(strEmail));
                File.WriteAllText(Path.Combine(fnGetSessionFolder(strEmail), strName), strData);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// One value of a user's session and when it was saved; empty when there is none.
        /// </summary>
        public static string fnGetSessionData(string strName, string strEmail, string strSiteTitle, out DateTime dtSaved)
        {
            string strFile = Path.Combine(fnGetSessionFolder(strEmail), strName);
            dtSaved = File.Exists(strFile) ? File.GetLastWriteTime(strFile) : DateTime.MinValue;
            return fnReadFile(strFile, strSiteTitle);
        }

        /// <summary>
        /// A key list: &lt;PKLIST email=".."&gt;&lt;key&gt;RSA key XML&lt;/key&gt;...&lt;/PKLIST&gt; (EKLIST for public keys).
        /// </summary>
        public static string fnGetXmlForKeys(List<string> lstKeys, string strEmail, QuatefenIdentityLoad quatefenIdentityLoad, string strSiteTitle)
        {
            string strXml = "<" + quatefenIdentityLoad.GetCategory() + " email=\"" + SecurityElement.Escape(strEmail) + "\">";
            foreach (string strKey in lstKeys)
            {
                strXml = strXml + "<key>" + SecurityElement.Escape(strKey) + "</key>";
            }
            return strXml + "</" + quatefenIdentityLoad.GetCategory() + ">";
        }

        public static List<string> fnGetKeysFromXml(string strXml)
        {
            List<string> lstKeys = new List<string>();
            try
            {
                XmlDocument objXml = new XmlDocument();
                objXml.LoadXml(strXml);
                foreach (XmlNode objKey in objXml.SelectNodes("/*/key"))
                {
                    lstKeys.Add(objKey.InnerText);
                }
            }
            catch (Exception)
            {
            }
            return lstKeys;
        }
        #endregion

        #region Folders
        /// <summary>
        /// A folder the settings name: temporaryworkfolder, or tempfiledir inside it.
        /// </summary>
        private static string fnGetFolder(string strSetting)
        {
            string strWorkFolder = SpUtilityFunctions.fnReadWebConfigValue("temporaryworkfolder");
            return Path.GetFullPath(strSetting.Equals("tempfiledir") ? Path.Combine(strWorkFolder, SpUtilityFunctions.fnReadWebConfigValue("tempfiledir")) : strWorkFolder);
        }

        private static string fnGetTokenFolder(string strTempToken)
        {
            return Path.Combine(fnGetFolder("temporaryworkfolder"), "tokens", SpUtilityFunctions.fnGetMd5Hash(strTempToken));
        }

        private static string fnGetSessionFolder(string strEmail)
        {
            return Path.Combine(fnGetFolder("temporaryworkfolder"), "sessions", SpUtilityFunctions.fnGetMd5Hash(strEmail.ToLower()));
        }

        private static string fnReadFile(string strFile, string strSiteTitle)
        {
            try
            {
                return File.Exists(strFile) ? File.ReadAllText(strFile) : string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return string.Empty;
            }
        }
        #endregion
    }
}
