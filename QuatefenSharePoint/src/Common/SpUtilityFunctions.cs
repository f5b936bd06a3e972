/*
 * Static helpers shared across the add-in: client-object-model queries for the current web and
 * user, appSettings reads with optional decryption, URL joining, check-in message text,
 * session-cached themed CSS and temporary file paths. Most SharePoint helpers load an object and
 * call ExecuteQuery, which costs one server round trip per call. On failure they log through
 * LogHelper and return an empty string or null. LogHelper reads its own settings through
 * fnReadWebConfigValue, and the title from fnGetSiteTitle selects which per-site log an error
 * lands in.
 */
using ConfigReader;
using Microsoft.SharePoint.Client;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Quatefen.SharePoint.Models;
using Quatefen.SharePoint.Enums;

namespace Quatefen.SharePoint.Common
{
    public class SpUtilityFunctions
    {
        /// <summary>
        /// Returns the current user's email in lower case. If Email is null, the call throws inside
        /// the try and the method returns an empty string.
        /// </summary>
        public static string fnGetLoggedInUserEmail(ClientContext clientContext)
        {
            try
            {
                User user = clientContext.Web.CurrentUser;
                clientContext.Load(user);
                clientContext.ExecuteQuery();
                return user.Email.ToLower();
            }
            catch (Exception excp)
            {
                // The error path calls fnGetSiteTitle, which makes another server round trip to
                // choose the site log.
                LogHelper.fnLogException(SpUtilityFunctions.fnGetSiteTitle(clientContext), excp);
                return string.Empty;
            }
        }

        public static string fnGetLoggedInUserLoginName(ClientContext clientContext)
        {
            try
            {
                User user = clientContext.Web.CurrentUser;
                clientContext.Load(user);
                clientContext.ExecuteQuery();
                return user.LoginName;
            }
            catch (Exception excp)
            {
                LogHelper.fnLogException(SpUtilityFunctions.fnGetSiteTitle(clientContext), excp);
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads the whole Web object to read ServerRelativeUrl and returns an empty string on
        /// failure.
        /// </summary>
        public static string fnGetServerRelativeUrlOfSite(ClientContext clientContext)
        {
            try
            {
                clientContext.Load(clientContext.Web);
                clientContext.ExecuteQuery();
                return clientContext.Web.ServerRelativeUrl;
            }
            catch (Exception excp)
            {
                LogHelper.fnLogException(SpUtilityFunctions.fnGetSiteTitle(clientContext), excp);
                return string.Empty;
            }
        }

        /// <summary>
        /// A failure here is written to the common file without a title, because the title itself
        /// could not be read.
        /// </summary>
        public static string fnGetSiteTitle(ClientContext clientContext)
        {
            try
            {
                clientContext.Load(clientContext.Web);
                clientContext.ExecuteQuery();
                return clientContext.Web.Title;
            }
            catch (Exception excp)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Unable to retrieve title of SharePoint site for " + clientContext.Url, excp);
                return string.Empty;
            }
        }

        /// <summary>
        /// Encryption and Synchronisation look the user up by id through the add-in's context and
        /// load the result. Decryption returns the user context's CurrentUser without loading it.
        /// Any other operation returns null.
        /// </summary>
        public static User fnGetCurrentUser(ClientContextCollection clientContextCollection, Operation operation)
        {
            try
            {
                User currentUser = null;
                if (operation.Equals(Operation.Encryption) || operation.Equals(Operation.Synchronisation))
                {
                    currentUser = clientContextCollection.AddinClientContext.Web.GetUserById(clientContextCollection.UserClientContext.Web.CurrentUser.Id);

                    clientContextCollection.AddinClientContext.Load(currentUser);
                    clientContextCollection.AddinClientContext.ExecuteQuery();
                }
                else if (operation.Equals(Operation.Decryption))
                {
                    // Under the client object model, this user's properties need a Load and
                    // ExecuteQuery on the user context before they can be read.
                    currentUser = clientContextCollection.UserClientContext.Web.CurrentUser;
                }
                return currentUser;
            }
            catch (Exception excp)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Unable to retrieve title of SharePoint site for " + clientContextCollection.AddinClientContext.Url, excp);
                return null;
            }
        }

        /// <summary>
        /// Returns the MD5 digest as 32 uppercase hexadecimal characters, two per byte from the X2
        /// format.
        /// </summary>
        public static string fnGetMd5Hash(string strToGetMd5HashOf)
        {
            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder strMd5HashBuilder = new StringBuilder();

            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = Encoding.ASCII.GetBytes(strToGetMd5HashOf);
                byte[] hashdata = md5Hash.ComputeHash(data);
                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < hashdata.Length; i++)
                {
                    strMd5HashBuilder.Append(hashdata[i].ToString("X2"));
                }
            }
            // Return the hexadecimal string.
            return strMd5HashBuilder.ToString();
        }

        /// <summary>
        /// Returns the trimmed value. It returns an empty string for a null or empty key, a missing
        /// or empty setting, or any failure, including a failed decryption. Decryption is on by
        /// default, so a plain-text setting needs false.
        /// </summary>
        public static string fnReadWebConfigValue(string strKeyName, bool bDecrypt = true)
        {
            try
            {
                string readValue = string.Empty;

                if (!string.IsNullOrEmpty(strKeyName))
                {
                    string strReadValue = ConfigurationManager.AppSettings[strKeyName];
                    if (!string.IsNullOrEmpty(strReadValue))
                    {
                        if (bDecrypt)
                        {
                            readValue = ConfigReader.ConfigReader.DecryptText(strReadValue, "");
                        }
                        else
                        {
                            readValue = strReadValue;
                        }
                    }
                }
                return readValue.Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string fnCombineUrl(string strBaseUrl, string[] arrUrlParts, string strSiteTitle)
        {
            try
            {
                if (!string.IsNullOrEmpty(strBaseUrl) && arrUrlParts.Length > 0)
                {
                    if (!strBaseUrl.EndsWith("/"))
                    {
                        strBaseUrl += "/";
                    }

                    if (!strBaseUrl.StartsWith("https://") && !strBaseUrl.StartsWith("http://"))
                    {
                        strBaseUrl = "https://" + strBaseUrl;
                    }

                    foreach (string strUrlPart in arrUrlParts)
                    {
                        strBaseUrl = strBaseUrl + strUrlPart + "/";
                    }
                    strBaseUrl = strBaseUrl.Trim();
                }
                return strBaseUrl;
            }
            catch (Exception excp)
            {
                LogHelper.fnLogException(strSiteTitle, excp);
                // Any failure, such as a null parts array with a non-empty base, falls back to the
                // webapp_url setting.
                return fnReadWebConfigValue("webapp_url");
            }
        }

        /// <summary>
        /// Decryption names the email address when one is given. Encryption and Synchronisation
        /// pick wording by count: the default of -1 or any lower value reports a problem fetching
        /// user details, 1 is singular, and 0 gives "for 0 users". Any other operation returns an
        /// empty string.
        /// </summary>
        public static string fnGetCheckinMessage(string strSiteTitle, Operation operation, int iUsersCount = -1, string strEmailAddress = "")
        {
            try
            {
                string strCheckinMessage = string.Empty;
                switch (operation)
                {
                    case Operation.Decryption:
                        if (!string.IsNullOrEmpty(strEmailAddress))
                        {
                            strCheckinMessage = string.Format("File decrypted by Quatefen for {0}.", strEmailAddress);
                        }
                        else
                        {
                            strCheckinMessage = string.Format("File decrypted by Quatefen. There was some issue in fetching the user details.", strEmailAddress);
                        }
                        break;
                    case Operation.Encryption:
                        if (iUsersCount <= -1)
                        {
                            strCheckinMessage = "File encrypted by Quatefen. There was some issue in fetching the user details.";
                        }
                        else if (iUsersCount == 1)
                        {
                            strCheckinMessage = "File encrypted by Quatefen for 1 user.";
                        }
                        else
                        {
                            strCheckinMessage = string.Format("File encrypted by Quatefen for {0} users.", iUsersCount.ToString());
                        }
                        break;
                    case Operation.Synchronisation:
                        if (iUsersCount <= -1)
                        {
                            strCheckinMessage = "File synchronised by Quatefen. There was some issue in fetching the user details.";
                        }
                        else if (iUsersCount == 1)
                        {
                            strCheckinMessage = "File synchronised by Quatefen for 1 user.";
                        }
                        else
                        {
                            strCheckinMessage = string.Format("File synchronised by Quatefen for {0} users.", iUsersCount.ToString());
                        }
                        break;
                }
                return strCheckinMessage;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                // Generic text is returned so the check-in still gets a comment.
                return "Operated by Quatefen.";
            }
        }

        /// <summary>
        /// After the first call in a session, the cached markup is returned and the arguments are
        /// not used, so new colours appear only once the CUSTOMCSS entry is cleared.
        /// </summary>
        public static string fnReplaceCustomColour(string strCSSFile, string strCorporateColour1, string strCorporateColour2)
        {
            string strReturnValue = "";
            try
            {
                if (HttpContext.Current.Session["CUSTOMCSS"] != null)
                {
                    strReturnValue = HttpContext.Current.Session["CUSTOMCSS"].ToString();
                }
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(strReturnValue))
            {
                // The named file under ~/Content/theme/css has #firstColour and #secondColour
                // replaced, and the result is wrapped in a style element.
                strReturnValue = "<style type=\"text/css\">";
                string strEditCSS = System.IO.File.ReadAllText(HttpContext.Current.Server.MapPath("~/Content/theme/css/" + strCSSFile));
                strEditCSS = strEditCSS.Replace("#firstColour", strCorporateColour1);
                strEditCSS = strEditCSS.Replace("#secondColour", strCorporateColour2);
                strReturnValue = strReturnValue + strEditCSS;
                strReturnValue = strReturnValue + "</style>";

                HttpContext.Current.Session["CUSTOMCSS"] = strReturnValue;
            }

            return strReturnValue;
        }

        /// <summary>
        /// GetRandomFileName only produces a random name. No file is created, just the path inside
        /// the temp directory.
        /// </summary>
        public static string fnGetTempFileName(string strSiteTitle)
        {
            //This is the name of the file to upload.
            return (Path.Combine(fnGetTempFileStorageDir(strSiteTitle),
                                 Path.GetRandomFileName()));
        }

        /// <summary>
        /// Joins the temporaryworkfolder and tempfiledir settings, each with its own default when
        /// empty; with both defaults the result is C:\temporaryWorkFolder\SharePoint
        /// Addin\tempfiles.
        /// </summary>
        private static string fnGetTempFileStorageDir(string strSiteTitle)
        {
            var strTempFileStorageDir = string.Empty;

            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Fetching the directory in which large files will be temporarily stored.");
                string tempWorkFolderDir = fnReadWebConfigValue("temporaryworkfolder");
                if(string.IsNullOrEmpty(tempWorkFolderDir))
                {
                    tempWorkFolderDir = @"C:\temporaryWorkFolder\SharePoint Addin";
                }
                strTempFileStorageDir = fnReadWebConfigValue("tempfiledir");
                if (string.IsNullOrEmpty(strTempFileStorageDir))
                {
                    strTempFileStorageDir = "tempfiles";
                }
                strTempFileStorageDir = Path.Combine(tempWorkFolderDir, strTempFileStorageDir);
                return strTempFileStorageDir;
            }
            catch (Exception excp)
            {
                LogHelper.fnLogException(strSiteTitle, excp);
                strTempFileStorageDir = @"C:\temporaryWorkfolder\SharePoint Addin\tempfiles";
                return strTempFileStorageDir;
            }
            finally
            {
                // This finally block runs on both the normal and the fallback path, so the
                // returned directory exists. An error creating it propagates to the caller.
                if (!Directory.Exists(strTempFileStorageDir))
                {
                    Directory.CreateDirectory(strTempFileStorageDir);
                }
            }
        }
    }
}
