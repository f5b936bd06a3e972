/*
 * Holds a signed-in user's identity, token and account flags, and converts them to and from one
 * pipe-separated string of 17 fields. Fields 0 to 15 are base64 text through KHelper, and field 16
 * is the timeout as plain digits. Three constructors parse that string: two take it from the user
 * data of the forms-authentication cookie on an HttpRequest or HttpRequestBase, and one takes it
 * directly as text. fnGetString writes the fields back in the same order, so the field indices in
 * all four places must change together. AttributeFlags and PasswordUsed keep their values
 * encrypted in private properties with KSecure.Symm under the password from fnGetDynamicPassword,
 * and decrypt on every read.
 */
using System;
using System.Web;
using System.Web.Security;

namespace Quatefen.SharePoint.Common
{
    /// <summary>
    /// Serializable covers the private backing properties too, so a serialized copy carries the
    /// encrypted forms of the flags and password, not their plain values.
    /// </summary>
    [Serializable]
    public class AuthenticationDetails
    {
        public string UserName { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// -1 after the parameterless constructor. It is set from field 2 only when that field
        /// decodes to non-empty text, and text that is not an integer makes Convert.ToInt32 throw,
        /// which fails the whole parse.
        /// </summary>
        public int UserType { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set by the constructors: false when parsing throws or the request is null, and in the
        /// string constructor false until all 17 fields have been read.
        /// </summary>
        public bool bInitialized { get; set; }
        public bool bPasswordChangeRequired { get; set; }
        public bool bAddonNotificationEnabled { get; set; }
        public bool bUserNeedsToBackupIdentities { get; set; }
        public bool bIsFreeUser { get; set; }
        public bool bIsHybrid { get; set; }
        public bool bIsBetaTester { get; set; }
        public bool bAddonsEnableGss { get; set; }
        /// <summary>
        /// Field 12. When this is null or empty, fnGetString writes an encoded empty string so the
        /// field count stays at 17.
        /// </summary>
        public string strRoleButton { get; set; }
        public bool bEnableCorporateAdminLogin { get; set; }
        /// <summary>
        /// Field 15. When it is empty, fnGetString leaves the field blank, and the constructors
        /// then skip it, so the member keeps its prior value.
        /// </summary>
        public string strCurrentEmailAddress { get; set; }
        /// <summary>
        /// Field 16, the only field written and read without base64.
        /// </summary>
        public int iTimeout { get; set; }
        /// <summary>
        /// Holds AttributeFlags only in encrypted form. It is touched only by that property and by
        /// the default "0" in the parameterless constructor.
        /// </summary>
        private string strAttributeFlags { get; set; }
        public Int64 AttributeFlags
        {
            get
            {
                long _AttributeFlags = 0;
                // Encryption and decryption both use whatever password fnGetDynamicPassword
                // returns at that moment. A stored value therefore reads back correctly only while
                // that call returns the same password as when the value was set.
                string sPassword = KSecure.Symm.fnGetDynamicPassword();
                String sDecryptedData = "";
                KSecure.Symm.Decrypt(strAttributeFlags, sPassword, out sDecryptedData);
                try
                {
                    // Convert.ToInt64 throws on empty or non-numeric text, and the empty catch
                    // turns that into 0; null text converts to 0 without throwing.
                    _AttributeFlags = Convert.ToInt64(sDecryptedData);
                }
                catch (Exception)
                {
                }
                return _AttributeFlags;
            }
            set
            {
                string sPassword = KSecure.Symm.fnGetDynamicPassword();
                // The number is encrypted as its decimal text; for example, 5 is stored as the
                // encryption of "5".
                strAttributeFlags = KSecure.Symm.Encrypt(value.ToString(), sPassword);
            }
        }
        /// <summary>
        /// Holds the password only in encrypted form. The constructors copy field 11 straight into
        /// this, because fnGetString writes this stored form out, not the plain text.
        /// </summary>
        private string password_used { get; set; }
        public string PasswordUsed
        {
            get
            {
                string sPassword = KSecure.Symm.fnGetDynamicPassword();
                string sDecryptedData = "";
                // Decrypted on every read with the current dynamic password, the same way
                // AttributeFlags is.
                KSecure.Symm.Decrypt(password_used, sPassword, out sDecryptedData);
                return sDecryptedData;
            }
            set
            {
                // An empty value is ignored and the previous encrypted password stays; a null
                // value throws on Length.
                if (value.Length > 0)
                {
                    string sPassword = KSecure.Symm.fnGetDynamicPassword();
                    password_used = KSecure.Symm.Encrypt(value, sPassword);
                    value = password_used;
                }
            }
        }
        /// <summary>
        /// Gives every string member a non-null value, so fnGetString can Trim them. The other
        /// constructors do not chain to this one, so members they leave unset keep type defaults
        /// (null, 0, false).
        /// </summary>
        public AuthenticationDetails()
        {
            UserName = "";
            Token = "";
            UserType = -1;
            Name = "";
            bInitialized = false;
            bPasswordChangeRequired = false;
            bAddonNotificationEnabled = false;
            bUserNeedsToBackupIdentities = false;
            bIsFreeUser = false;
            bIsHybrid = false;
            bIsBetaTester = false;
            bAddonsEnableGss = false;
            this.strRoleButton = "";
            bEnableCorporateAdminLogin = false;
            // This is a plain "0", not an encrypted value. The AttributeFlags getter still passes
            // it through Decrypt and returns 0 if the result does not parse.
            this.strAttributeFlags = "0";
            this.password_used = "";
            this.strCurrentEmailAddress = "";
            // Default timeout used only by this constructor; the parsing constructors start from
            // 0.
            this.iTimeout = 30;
        }
        /// <summary>
        /// Reads the user data of the forms-authentication cookie on the request. A missing cookie,
        /// a ticket that FormsAuthentication.Decrypt rejects, or a field that Convert cannot parse
        /// throws into the catch, which logs the error and sets bInitialized to false. Members
        /// assigned before the failure keep their values.
        /// </summary>
        public AuthenticationDetails(HttpRequest Request, string strSiteTitle)
        {
            // Set to true up front; only the null-request branch and the catch set it back to
            // false.
            bInitialized = true;
            try
            {
                if (Request != null)
                {
                    LogHelper.fnLogInfo(strSiteTitle, "Forming Authentication Details using HttpRequest.");

                    // Cookies.Get returns null when the cookie is absent, so reading .Value throws
                    // and the catch handles it.
                    string userData = FormsAuthentication.Decrypt(Request.Cookies.Get(FormsAuthentication.FormsCookieName).Value).UserData;
                    if (userData != "")
                    {
                        // Split keeps empty entries, so "a||b" gives three fields, and a field
                        // that fnGetString left blank still counts toward the 17.
                        string[] strArray = userData.Split('|');
                        // With any other count, no member is assigned and no error is raised.
                        if (strArray.Length == 17)
                        {
                            // Fields 0, 1 and 3 are assigned unconditionally, even when they
                            // decode to empty text.
                            UserName = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[0]);
                            Token = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[1]);
                            // Each optional field is decoded only when it is non-empty and
                            // assigned only when it decodes to non-empty text, so a blank field
                            // leaves the member at its current value.
                            if (strArray[2] != "")
                            {
                                string uType = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[2]);
                                if (uType != "")
                                {
                                    UserType = Convert.ToInt32(uType);
                                }
                            }
                            Name = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[3]);
                            if (strArray[4] != "")
                            {
                                string bChangePassword = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[4]);
                                if (bChangePassword != "")
                                {
                                    // Convert.ToBoolean accepts "True" and "False" in any case,
                                    // which is what bool.ToString produces in fnGetString. Any
                                    // other text throws and fails the whole parse.
                                    bPasswordChangeRequired = Convert.ToBoolean(bChangePassword);
                                }
                            }
                            if (strArray[5] != "")
                            {
                                string strAddonAttribute = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[5]);
                                if (strAddonAttribute != "")
                                {
                                    bAddonNotificationEnabled = Convert.ToBoolean(strAddonAttribute);
                                }
                            }
                            if (strArray[6] != "")
                            {
                                string bFreeUser = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[6]);
                                if (bFreeUser != "")
                                {
                                    bIsFreeUser = Convert.ToBoolean(bFreeUser);
                                }
                            }
                            if (strArray[7] != "")
                            {
                                string bBackupIdentities = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[7]);
                                if (bBackupIdentities != "")
                                {
                                    bUserNeedsToBackupIdentities = Convert.ToBoolean(bBackupIdentities);
                                }
                            }
                            if (strArray[8] != "")
                            {
                                string bIsHybrid = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[8]);
                                if (bIsHybrid != "")
                                {
                                    // The local variable has the same name as the property, so the
                                    // assignment needs this. to reach the property.
                                    this.bIsHybrid = Convert.ToBoolean(bIsHybrid);
                                }
                            }
                            if (strArray[9] != "")
                            {
                                string bIsBetaTester = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[9]);
                                if (bIsBetaTester != "")
                                {
                                    this.bIsBetaTester = Convert.ToBoolean(bIsBetaTester);
                                }
                            }
                            if (strArray[10] != "")
                            {
                                string bEnableGss = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[10]);
                                if (bEnableGss != "")
                                {
                                    bAddonsEnableGss = Convert.ToBoolean(bEnableGss);
                                }
                            }
                            if (strArray[11] != "")
                            {
                                string strPswd = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[11]);
                                if (strPswd != "")
                                {
                                    // Kept exactly as decoded, without going through the
                                    // PasswordUsed setter, because the field already carries the
                                    // encrypted form.
                                    this.password_used = strPswd;
                                }
                            }
                            if (strArray[12] != "")
                            {
                                string stButton = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[12]);
                                if (stButton != "")
                                {
                                    strRoleButton = stButton;
                                }
                            }
                            if (strArray[13] != "")
                            {
                                string strEnableCorporateAdmin = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[13]);
                                if (strEnableCorporateAdmin != "")
                                {
                                    bEnableCorporateAdminLogin = Convert.ToBoolean(strEnableCorporateAdmin);
                                }
                            }
                            if (strArray[14] != "")
                            {
                                string attributeFlags = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[14]);
                                if (attributeFlags != "")
                                {
                                    // Assigned through the setter, so the number is encrypted
                                    // again with the current dynamic password; for example, field
                                    // text "12" is stored as the encryption of "12".
                                    this.AttributeFlags = Convert.ToInt64(attributeFlags);
                                }
                            }
                            if (strArray[15] != "")
                            {
                                // Assigned even when the field decodes to empty text.
                                this.strCurrentEmailAddress = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[15]);
                            }
                            if (strArray[16] != "")
                            {
                                try
                                {
                                    // Read as plain digits, not base64. A bad value is swallowed
                                    // and iTimeout keeps its current value, which in this
                                    // constructor is 0.
                                    this.iTimeout = Convert.ToInt32(strArray[16]);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            bInitialized = true;
                        }
                    }
                }
                else
                {
                    this.bInitialized = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                this.bInitialized = false;
            }
        }

        /// <summary>
        /// Same parsing as the HttpRequest constructor, for callers that hold the HttpRequestBase
        /// wrapper. The two bodies must be kept in step with each other and with fnGetString.
        /// </summary>
        public AuthenticationDetails(HttpRequestBase Request, string strSiteTitle)
        {
            this.bInitialized = true;
            try
            {
                if (Request != null)
                {
                    LogHelper.fnLogInfo(strSiteTitle, "Forming Authentication Details using HttpRequestBase.");

                    // As in the HttpRequest constructor, a missing cookie makes .Value throw into
                    // the catch.
                    string userData = FormsAuthentication.Decrypt(Request.Cookies.Get(FormsAuthentication.FormsCookieName).Value).UserData;
                    if (userData != "")
                    {
                        string[] strArray = userData.Split('|');
                        if (strArray.Length == 17)
                        {
                            UserName = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[0]);
                            Token = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[1]);
                            if (strArray[2] != "")
                            {
                                string uType = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[2]);
                                if (uType != "")
                                {
                                    UserType = Convert.ToInt32(uType);
                                }
                            }
                            Name = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[3]);
                            if (strArray[4] != "")
                            {
                                string bChangePassword = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[4]);
                                if (bChangePassword != "")
                                {
                                    bPasswordChangeRequired = Convert.ToBoolean(bChangePassword);
                                }
                            }
                            if (strArray[5] != "")
                            {
                                string strAddonAttribute = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[5]);
                                if (strAddonAttribute != "")
                                {
                                    bAddonNotificationEnabled = Convert.ToBoolean(strAddonAttribute);
                                }
                            }
                            if (strArray[6] != "")
                            {
                                string bFreeUser = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[6]);
                                if (bFreeUser != "")
                                {
                                    bIsFreeUser = Convert.ToBoolean(bFreeUser);
                                }
                            }
                            if (strArray[7] != "")
                            {
                                string bBackupIdentities = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[7]);
                                if (bBackupIdentities != "")
                                {
                                    bUserNeedsToBackupIdentities = Convert.ToBoolean(bBackupIdentities);
                                }
                            }
                            if (strArray[8] != "")
                            {
                                string bIsHybrid = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[8]);
                                if (bIsHybrid != "")
                                {
                                    this.bIsHybrid = Convert.ToBoolean(bIsHybrid);
                                }
                            }
                            if (strArray[9] != "")
                            {
                                string bIsBetaTester = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[9]);
                                if (bIsBetaTester != "")
                                {
                                    this.bIsBetaTester = Convert.ToBoolean(bIsBetaTester);
                                }
                            }
                            if (strArray[10] != "")
                            {
                                string bEnableGss = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[10]);
                                if (bEnableGss != "")
                                {
                                    bAddonsEnableGss = Convert.ToBoolean(bEnableGss);
                                }
                            }
                            if (strArray[11] != "")
                            {
                                string strPswd = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[11]);
                                if (strPswd != "")
                                {
                                    // The stored encrypted form is copied straight in, as in the
                                    // HttpRequest constructor.
                                    this.password_used = strPswd;
                                }
                            }
                            if (strArray[12] != "")
                            {
                                string stButton = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[12]);
                                if (stButton != "")
                                {
                                    strRoleButton = stButton;
                                }
                            }
                            if (strArray[13] != "")
                            {
                                string strEnableCorporateAdmin = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[13]);
                                if (strEnableCorporateAdmin != "")
                                {
                                    bEnableCorporateAdminLogin = Convert.ToBoolean(strEnableCorporateAdmin);
                                }
                            }
                            if (strArray[14] != "")
                            {
                                string attributeFlags = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[14]);
                                if (attributeFlags != "")
                                {
                                    this.AttributeFlags = Convert.ToInt64(attributeFlags);
                                }
                            }
                            if (strArray[15] != "")
                            {
                                this.strCurrentEmailAddress = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[15]);
                            }
                            if (strArray[16] != "")
                            {
                                try
                                {
                                    this.iTimeout = Convert.ToInt32(strArray[16]);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            bInitialized = true;
                        }
                    }
                }
                else
                {
                    this.bInitialized = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                this.bInitialized = false;
            }
        }
        /// <summary>
        /// Parses text already in the fnGetString layout. Unlike the request constructors, it
        /// starts with bInitialized false, so the flag becomes true only when all 17 fields are
        /// read without an exception. An empty string leaves it false without logging, so the empty
        /// result of a failed fnGetString produces an uninitialised object here.
        /// </summary>
        public AuthenticationDetails(string strData, string strSiteTitle)
        {
            bInitialized = false;
            try
            {
                if (strData != "")
                {
                    LogHelper.fnLogInfo(strSiteTitle, "Forming Authentication Details using data string.");
                    string[] strArray = strData.Split('|');
                    // With fewer or more than 17 fields, nothing is assigned and bInitialized
                    // stays false.
                    if (strArray.Length == 17)
                    {
                        UserName = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[0]);
                        Token = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[1]);
                        if (strArray[2] != "")
                        {
                            string uType = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[2]);
                            if (uType != "")
                            {
                                UserType = Convert.ToInt32(uType);
                            }
                        }
                        Name = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[3]);
                        if (strArray[4] != "")
                        {
                            string bChangePassword = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[4]);
                            if (bChangePassword != "")
                            {
                                bPasswordChangeRequired = Convert.ToBoolean(bChangePassword);
                            }
                        }
                        if (strArray[5] != "")
                        {
                            string strAddonAttribute = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[5]);
                            if (strAddonAttribute != "")
                            {
                                bAddonNotificationEnabled = Convert.ToBoolean(strAddonAttribute);
                            }
                        }
                        if (strArray[6] != "")
                        {
                            string bFreeUser = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[6]);
                            if (bFreeUser != "")
                            {
                                bIsFreeUser = Convert.ToBoolean(bFreeUser);
                            }
                        }
                        if (strArray[7] != "")
                        {
                            string bBackupIdentities = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[7]);
                            if (bBackupIdentities != "")
                            {
                                bUserNeedsToBackupIdentities = Convert.ToBoolean(bBackupIdentities);
                            }
                        }
                        if (strArray[8] != "")
                        {
                            string bIsHybrid = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[8]);
                            if (bIsHybrid != "")
                            {
                                this.bIsHybrid = Convert.ToBoolean(bIsHybrid);
                            }
                        }
                        if (strArray[9] != "")
                        {
                            string bIsBetaTester = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[9]);
                            if (bIsBetaTester != "")
                            {
                                this.bIsBetaTester = Convert.ToBoolean(bIsBetaTester);
                            }
                        }
                        if (strArray[10] != "")
                        {
                            string bEnableGss = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[10]);
                            if (bEnableGss != "")
                            {
                                bAddonsEnableGss = Convert.ToBoolean(bEnableGss);
                            }
                        }
                        if (strArray[11] != "")
                        {
                            string strPswd = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[11]);
                            if (strPswd != "")
                            {
                                this.password_used = strPswd;
                            }
                        }
                        if (strArray[12] != "")
                        {
                            string stButton = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[12]);
                            if (stButton != "")
                            {
                                strRoleButton = stButton;
                            }
                        }
                        if (strArray[13] != "")
                        {
                            string strEnableCorporateAdmin = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[13]);
                            if (strEnableCorporateAdmin != "")
                            {
                                bEnableCorporateAdminLogin = Convert.ToBoolean(strEnableCorporateAdmin);
                            }
                        }
                        if (strArray[14] != "")
                        {
                            string attributeFlags = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[14]);
                            if (attributeFlags != "")
                            {
                                this.AttributeFlags = Convert.ToInt64(attributeFlags);
                            }
                        }
                        if (strArray[15] != "")
                        {
                            this.strCurrentEmailAddress = KHelperFunctions.KHelper.fnConvertFromBase64(strArray[15]);
                        }
                        if (strArray[16] != "")
                        {
                            try
                            {
                                // The same plain-digit timeout field as in the request
                                // constructors; a parse failure leaves it at 0.
                                this.iTimeout = Convert.ToInt32(strArray[16]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        bInitialized = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                this.bInitialized = false;
            }
        }
        /// <summary>
        /// Returns true when the "livecode" web.config value differs from the fixed string below,
        /// and false when it matches. Any exception while reading or comparing, for example
        /// ToString on a null result, is logged and also gives false.
        /// </summary>
        public static bool fnIsOnSite(string strSiteTitle)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Checking if site is configfured for onsite installation.");
                return !SpUtilityFunctions.fnReadWebConfigValue("livecode").ToString().Equals("ALKDJKFLKAJLEKNLKNVALDH987987JKJKH1");
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return false;
            }
        }
        /// <summary>
        /// Builds the 17-field string that the constructors parse, in the same index order. Fields
        /// 0 to 15 are base64 through KHelper joined by "|", followed by the timeout as plain
        /// digits. With the parameterless defaults, for example, field 2 is the encoding of "-1"
        /// and the string ends in "|30". Any exception, such as Trim on a null UserName, is logged
        /// and yields an empty string.
        /// </summary>
        public string fnGetString(string strSiteTitle)
        {
            string strReturnValue = "";
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Getting string out of AuthenticationDetails.");
                // The first four values are trimmed before encoding; the remaining fields are not.
                strReturnValue = strReturnValue + KHelperFunctions.KHelper.fnConvertToBase64(this.UserName.Trim());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.Token.Trim());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.UserType.ToString().Trim());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.Name.Trim());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.bPasswordChangeRequired.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.bAddonNotificationEnabled.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(bIsFreeUser.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(bUserNeedsToBackupIdentities.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(bIsHybrid.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(bIsBetaTester.ToString());
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(bAddonsEnableGss.ToString());
                // Written in its stored encrypted form, which matches what the constructors copy
                // back into password_used.
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(password_used);
                if (!string.IsNullOrEmpty(strRoleButton))
                {
                    strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(strRoleButton);
                }
                else
                {
                    strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64("");
                }
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.bEnableCorporateAdminLogin.ToString());
                // Read through the getter, so the number is decrypted here and written as base64
                // of its decimal text; the constructors encrypt it again when parsing.
                strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.AttributeFlags.ToString());
                if (!string.IsNullOrEmpty(this.strCurrentEmailAddress))
                {
                    strReturnValue = strReturnValue + "|" + KHelperFunctions.KHelper.fnConvertToBase64(this.strCurrentEmailAddress);
                }
                else
                {
                    // Leaves field 15 blank instead of encoding an empty string; the constructors
                    // skip blank fields.
                    strReturnValue = strReturnValue + "|";
                }
                // Not base64, matching the plain Convert.ToInt32 in the constructors.
                strReturnValue = strReturnValue + "|" + this.iTimeout.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                strReturnValue = string.Empty;
            }
            return strReturnValue;
        }
    }
}
