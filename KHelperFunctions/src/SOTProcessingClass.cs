/*
 * Accepts one uploaded sample part, checks it against the identity's current key version and
 * stores it. store_data parses the XML payload and recovers an info packet with the server's
 * private key. It reads the expected key version from the database when a connection is given, or
 * from a per-identity .ver file otherwise, then appends the data to a temporary file. When the
 * packet marks the extractor key as public, the file is moved into the identity's data folder and
 * the per-domain counts for the UTC day are raised through KStatisticsUpdater. fnCombineInside
 * builds each path that includes the email or file name, and throws if the path leaves its base
 * folder.
 */
using ConfigReader;
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Reflection;

namespace KHelperFunctions
{
    public class SOTProcessingClass
    {
        /// <summary>
        /// This function handles the uploading of a temporary data file sample over the server
        /// using XML payload
        /// </summary>
        /// <param name="strXMLParameters">the XML payload</param>
        /// <param name="strPrivateKeyForThisServer">the private key of this server</param>
        /// <param name="strSOTDataFolder">the folder where the sot files are to be stored</param>
        /// <param name="strTemporaryWorkFolder">where we should store the temporary sample files that are ready for further processing</param>
        public static string store_data(string strXMLParameters,
                                        string strPrivateKeyForThisServer,
                                        MySqlConnection connection,
                                        out string strIdentityEmail,
                                        string strSOTDataFolder = "",
                                        string strTemporaryWorkFolder = "")
        {
            // Each failure branch sets a gwp reply of false with a code: 4 when there is no data
            // folder, 2 when the info packet is empty, 6 when the key status is not Active or
            // there is no .ver file, 3 when no usable version is found, and 5 on a version
            // mismatch.
            string strRetVal = "";
            strIdentityEmail = "";
            try
            {
                // An empty argument falls back to the sotdatafolder setting. If that is empty too,
                // nothing is parsed and the reply carries code 4.
                if (string.IsNullOrEmpty(strSOTDataFolder)) { strSOTDataFolder = ConfigReader.ConfigReader.fnReadWebConfigData("sotdatafolder", ""); }
                if (!string.IsNullOrEmpty(strSOTDataFolder))
                {
                    if (!Directory.Exists(strSOTDataFolder)) { Directory.CreateDirectory(strSOTDataFolder); }
                    XmlDocument oXmlParameter = new XmlDocument();
                    // If the sp, iv or d node is missing, SelectSingleNode returns null and
                    // .InnerText throws, so the outer catch logs the exception and rethrows it.
                    oXmlParameter.LoadXml(strXMLParameters);
                    string strKSignature = oXmlParameter.SelectSingleNode("/parameters/sp").InnerText;
                    string strKeyVersion = oXmlParameter.SelectSingleNode("/parameters/iv").InnerText;
                    string strData = oXmlParameter.SelectSingleNode("/parameters/d").InnerText;
                    string strSignatureInfo = "";
                    KSecure.Asymm oAsymm = new KSecure.Asymm();
                    // strSignatureInfo stays empty unless fnRestoreString fills it. A filled value
                    // is read below as XML with an /info root holding lid (the identity email), fn
                    // (the file name) and lp (whether the extractor key is public).
                    oAsymm.fnRestoreString(strKSignature, strPrivateKeyForThisServer, ref strSignatureInfo);
                    if (!string.IsNullOrEmpty(strSignatureInfo))
                    {
                        XmlDocument oXmlInfo = new XmlDocument();
                        oXmlInfo.LoadXml(strSignatureInfo);
                        // The out email is set here, so a caller still gets it when a later key
                        // check fails.
                        strIdentityEmail = oXmlInfo.SelectSingleNode("/info/lid").InnerText;
                        string strFileName = oXmlInfo.SelectSingleNode("/info/fn").InnerText;
                        string strExtractorPublicKey = oXmlInfo.SelectSingleNode("/info/lp").InnerText;
                        // Convert.ToBoolean accepts only "true" or "false" in any letter case,
                        // with surrounding whitespace allowed. Any other text throws.
                        bool bIsExtractorKeyPublic = Convert.ToBoolean(strExtractorPublicKey);
                        bool bCheck = true;
                        // -1 means no version was found. It stays -1 when the query returns no row
                        // or the .ver file is empty, and that leads to code 3.
                        int nCurrentServerVersion = -1;
                        // ExecuteReader needs the connection to be open already. This method
                        // neither opens nor closes it.
                        if (connection != null)
                        {
                            // Only the identity's own rows match; only the first matching row is read.
                            string strCommand = "SELECT key_version,keysdata.status as status from sot_data,keysdata WHERE sot_data.keys_id=keysdata.keys_id AND keysdata.email = @email";
                            MySqlCommand cmd = new MySqlCommand(strCommand, connection);
                            cmd.Parameters.AddWithValue("@email", strIdentityEmail);
                            MySqlDataReader reader = cmd.ExecuteReader();
                            // With no row, bCheck stays true and the version stays -1, so the
                            // reply becomes code 3, not 6.
                            if (reader.Read())
                            {
                                var strStatus = reader["status"].ToString();
                                // The status comparison ignores case, so "active" is accepted as
                                // well.
                                if (strStatus.Equals("Active", StringComparison.OrdinalIgnoreCase))
                                {
                                    nCurrentServerVersion = Convert.ToInt32(reader["key_version"].ToString());
                                }
                                else
                                {
                                    bCheck = false;
                                    strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "KEY VERSION FILE NOT FOUND", "6");
                                }
                            }
                            // The reader is closed because a MySqlConnection allows only one open
                            // reader at a time.
                            if(reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                        else
                        {
                            //check the key version here.
                            
                            string strKeyVersionsFolder = Path.Combine(strSOTDataFolder, "keyversions");
                            if (!Directory.Exists(strKeyVersionsFolder)) { Directory.CreateDirectory(strKeyVersionsFolder); }
                            string strKeyVersionFile = fnCombineInside(strKeyVersionsFolder, strIdentityEmail + ".ver");
                            if (File.Exists(strKeyVersionFile))
                            {
                                string strServerKeyVersion = File.ReadAllText(strKeyVersionFile);
                                if (!string.IsNullOrEmpty(strServerKeyVersion))
                                {
                                    // Surrounding whitespace, such as a trailing newline, is
                                    // allowed. Other non-numeric text throws.
                                    nCurrentServerVersion = Convert.ToInt32(strServerKeyVersion);
                                }
                            }
                            else
                            {
                                bCheck = false;
                                strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "KEY VERSION FILE NOT FOUND", "6");
                            }
                        }
                        
                        //check if the server public key is identical in version
                        if (bCheck)
                        {
                            if (nCurrentServerVersion != -1)
                            {
                                // The iv from the payload must equal the stored version as an
                                // integer. For example, stored 3 with iv "3" passes, while iv "2"
                                // gives code 5.
                                if (nCurrentServerVersion == Convert.ToInt32(strKeyVersion))
                                {
                                    // An empty argument falls back to the temporaryworkfolder
                                    // setting.
                                    if (string.IsNullOrEmpty(strTemporaryWorkFolder)) { strTemporaryWorkFolder = ConfigReader.ConfigReader.fnReadWebConfigData("temporaryworkfolder", ""); }
                                    string strSampleFile = fnCombineInside(strTemporaryWorkFolder, (strIdentityEmail + "_" + strFileName).ToLower());
                                    // Appending lets a sample arrive in several parts under the
                                    // same lower-cased identity and file name before it is moved.
                                    File.AppendAllText(strSampleFile, strData);
                                    //move the file if needed
                                    if (bIsExtractorKeyPublic)
                                    {
                                        //this is a public key, move this file to
                                        string strFinalDataFilePath = Path.Combine(strSOTDataFolder, "data");
                                        // The email becomes a subfolder name with its letter case
                                        // kept. fnCombineInside throws if that name would step
                                        // outside the data folder.
                                        strFinalDataFilePath = fnCombineInside(strFinalDataFilePath, strIdentityEmail);
                                        // The random part and the UTC time (24-hour clock) keep
                                        // final names unique.
                                        string strFinalFileName = strFileName + "_" + KHelper.fnRandomString(5) + "_" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss") + ".dat";
                                        if (!Directory.Exists(strFinalDataFilePath)) { Directory.CreateDirectory(strFinalDataFilePath); }
                                        // File.Move throws if the target already exists. The
                                        // random suffix and the timestamp to the second make such
                                        // a clash rare.
                                        File.Move(strSampleFile, fnCombineInside(strFinalDataFilePath, strFinalFileName));
                                        //update statistics
                                        string strStatisticsFolder = Path.Combine(strSOTDataFolder, "statistics");
                                        if (!Directory.Exists(strStatisticsFolder)) { Directory.CreateDirectory(strStatisticsFolder); }
                                        string strDomain = strIdentityEmail.Split('@')[1];
                                        strStatisticsFolder = fnCombineInside(strStatisticsFolder, strDomain);
                                        if (!Directory.Exists(strStatisticsFolder)) { Directory.CreateDirectory(strStatisticsFolder); }
                                        KStatisticsUpdater oUpdater = new KStatisticsUpdater(strStatisticsFolder);
                                        // The size is read from the moved file, so the byte count
                                        // covers all the appended parts together.
                                        long nNewBytesUploaded = new FileInfo(Path.Combine(strFinalDataFilePath, strFinalFileName)).Length;
                                        // Adds one file and its byte size to this domain's totals
                                        // for the current UTC day.
                                        oUpdater.fnUpdateStatistics(nNewBytesUploaded, 1);
                                        try
                                        {
                                            File.Delete(strSampleFile);
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        strRetVal = KHelper.fnGenerateReturnXML("gwp", "true", "Upload completed", "");
                                    }
                                    else
                                    {
                                        // A non-public extractor key leaves the sample in the
                                        // temporary folder for further parts or processing. The
                                        // success reply has an empty message.
                                        strRetVal = KHelper.fnGenerateReturnXML("gwp", "true", "", "");
                                    }
                                }
                                else
                                {
                                    strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "The key version is not matching, please flush and get keys again", "5");
                                }
                            }
                            else
                            {
                                strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to validate key version", "3");
                            }
                        }   
                    }
                    else
                    {
                        strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "Cannot extract info packet", "2");
                    }
                }
                else
                {
                    strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "Server configuration error", "4");
                }
            }
            catch (Exception e)
            {
                // The exception is logged with this method's signature and then rethrown, so the
                // caller gets the exception instead of a reply string.
                KHelper.fnCaptureExceptionToLogs("SOT Processing", "Application", MethodBase.GetCurrentMethod().ToString(), e);
                throw;
            }
            return strRetVal;
        }

        /// <summary>
        /// Combines the base folder and the name, and returns that combined path only if its full
        /// form lies inside the base. One trailing separator is added to the base first. With base
        /// C:\sot\data, C:\sot\data\bob passes, but C:\sot\database and C:\sot\data\..\x (whose
        /// full form is C:\sot\x) throw ArgumentException. The comparison ignores case, and an
        /// empty base means the current directory.
        /// </summary>
        private static string fnCombineInside(string strBaseFolder, string strName)
        {
            string strPath = Path.Combine(strBaseFolder, strName);
            string strBase = Path.GetFullPath(string.IsNullOrEmpty(strBaseFolder) ? "." : strBaseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(strPath).StartsWith(strBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path is outside of its folder: " + strName);
            }
            return strPath;
        }
    }
}
