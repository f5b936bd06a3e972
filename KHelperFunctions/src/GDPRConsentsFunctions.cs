/*
 * Finds or creates the GDPR folder under a path read from an XML config, and stores or reads
 * per-email metadata in the MySQL table gdpr_user_company_info. The save method looks up the email
 * without regard to case, then inserts a new row or updates the existing one. The read method
 * joins the UTF-8 decoded metadata of every matching row. Both database methods open the
 * connection they are given and close it in their finally block, so they expect one that is not
 * yet open. They report errors through strError instead of throwing.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ConfigReader;
using KConfigManager;
using MySql.Data.MySqlClient;

namespace KHelperFunctions
{
    public class GDPRConsentsFunctions
    {

        /// <summary>
        /// Returns the folder path, or "" on failure with a message in strError; the exception text
        /// goes to the logs.
        /// </summary>
        public static string fnGetFolderPathForGDPR(out string strError)
        {
            string strGDPRFolder = "";
            strError = "";
            try
            {
                string strFolderName = "GDPR";
                string strGssFolderPath = "";

                string uiAppFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");

                // Adds the trailing backslash so the config file name joins as a path segment,
                // e.g. "C:\app" becomes "C:\app\QuatefenConfig.xml".
                if (!uiAppFolder.EndsWith("\\"))
                {
                    uiAppFolder = uiAppFolder + "\\";
                }
                string strconfigFilePath = uiAppFolder + "QuatefenConfig.xml";
                KConfigMgr oKConfigMgr = new KConfigMgr(strconfigFilePath, true);
                strGssFolderPath = oKConfigMgr.fnGetStringValue("gss", "gssfolderpath", "");

                // If gssfolderpath is empty, Path.Combine yields just "GDPR", which is relative to
                // the current directory.
                strGDPRFolder = Path.Combine(strGssFolderPath, strFolderName);

                // CreateDirectory also creates any missing parent directories.
                if (!Directory.Exists(strGDPRFolder))
                {
                    Directory.CreateDirectory(strGDPRFolder);
                }
            }
            catch (Exception ex)
            {
                strGDPRFolder = "";
                strError = "Exception occured while getting path of folder for GDPR.";
                KHelper.fnCaptureInfoToLogs("ERROR: " + ex.Message, false, "");
            }
            return strGDPRFolder;
        }

        public static bool fnSaveGDPRCompanyInfo(string email, string info, MySqlConnection connection, out string strError, out string strResult)
        {
            bool bResult = false;
            strError = string.Empty;
            MySqlDataReader dr = null;
            MySqlCommand cmd = null;
            string sSql = string.Empty;
            strResult = string.Empty;

            try
            {
                bool isNew = false;

                connection.Open();

                sSql = "SELECT gdpr_user_company_info_id FROM gdpr_user_company_info WHERE Lower(email)=@email";
                cmd = new MySqlCommand(sSql, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = email.ToLower();
                dr = cmd.ExecuteReader();
                if (!dr.HasRows)
                {
                    isNew = true;
                }
                // The reader has to be closed before the next command runs, because the connection
                // allows only one open reader.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                // The slashes and colons are escaped and the culture is invariant, so
                // culture-specific separators never replace them.
                string strModified = DateTime.UtcNow.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss", CultureInfo.InvariantCulture);

                if (isNew)
                {
                    sSql = "INSERT INTO gdpr_user_company_info (email, metadata, modified) VALUES (@email, @metadata, @modified)";
                }
                else
                {
                    sSql = "UPDATE gdpr_user_company_info SET metadata=@metadata, modified=@modified WHERE Lower(email)=@lowerEmail";
                }

                cmd = null;
                cmd = new MySqlCommand(sSql, connection);
                // Both email parameters are always added: the insert uses @email with its original
                // casing, and the update uses @lowerEmail.
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@lowerEmail", email.ToLower());
                cmd.Parameters.AddWithValue("@metadata", info);
                cmd.Parameters.AddWithValue("@modified", strModified);

                bResult = cmd.ExecuteNonQuery() > 0;

                // Concatenating the bool gives strResult the text "True" or "False".
                strResult = strResult + bResult;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return bResult;
        }

        public static bool fnGetGDPRCompanyInfo(string sEmail, MySqlConnection connection, out string strError, out string strResult)
        {
            bool bResult = false;
            strError = string.Empty;
            MySqlDataReader dr = null;
            MySqlCommand cmd = null;
            string sSql = string.Empty;
            strResult = string.Empty;

            try
            {
                connection.Open();
                sSql = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=@email";
                cmd = new MySqlCommand(sSql, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = sEmail.ToLower();
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        object info = dr["metadata"];
                        string metadata = "";
                        // A database NULL comes back as DBNull and adds nothing.
                        if (info != null && info != DBNull.Value)
                        {
                            // The cast throws if the column does not come back as byte[], and the
                            // catch then reports the error.
                            byte[] buffer = (byte[])info;

                            if (buffer != null && buffer.Length > 0)
                            {
                                metadata = System.Text.Encoding.UTF8.GetString(buffer);
                            }
                        }

                        // If several rows match, their metadata values are joined with no
                        // separator.
                        strResult = strResult + metadata;
                    }
                }
                
                // The result is true even when no row matches; strResult is then empty.
                bResult = true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                // The connection is closed even on error, so the caller always gets it back
                // closed.
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return bResult;
        }
    }
}
