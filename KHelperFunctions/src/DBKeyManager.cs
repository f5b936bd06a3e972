/*
 * Handles key files on disk and their database records. The constructor reads a MySQL connection
 * string and a base folder from the configuration. The file methods catch exceptions, log them to
 * the DBKeyManager module, store the message in m_strError and return an empty string, null or
 * false. LatestFile picks the one login's timestamped text file in a given folder whose name
 * carries the newest time. DeleteEmail removes every database row for an email address.
 */
using System;
using System.Linq;
using System.IO;
using System.Management;
using MySql.Data.MySqlClient;
using ConfigReader;
using System.Text.RegularExpressions;

namespace KHelperFunctions
{
    /// <summary>
    /// allp manager
    /// </summary>
    public class DBKeyManager
    {
        /// <summary>
        /// Database Connection String
        /// </summary>
        private string m_strConnectionString = "";
        /// <summary>
        /// Last error
        /// </summary>
        public string m_strError = "";
        /// <summary>
        /// Key Base path
        /// </summary>
        public string m_strKeyBasePath = "";

        /// <summary>
        /// Contructor
        /// </summary>
        public DBKeyManager()
        {
            m_strError = "";
            m_strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
            m_strKeyBasePath = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder", "");
            // The folder is lowercased and given a trailing backslash, so a setting of D:\Keys
            // becomes d:\keys\ and a file name can be appended directly.
            m_strKeyBasePath = m_strKeyBasePath.ToLower();
            if (!m_strKeyBasePath.EndsWith("\\"))
            {
                m_strKeyBasePath = m_strKeyBasePath + "\\";
            }
        }


        /// <summary>
        /// Read text file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public string ReadAllText(string strFilename)
        {
            string strText = "";
            m_strError = "";
            try
            {
                // An empty string comes back both for an empty file and for a failed read;
                // m_strError tells the two apart.
                strText = System.IO.File.ReadAllText(strFilename);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllText of file " + strFilename + ", Exception : " + exp.Message, "DBKeyManager");
                m_strError = exp.Message;
                strText = "";
            }
            finally
            {
                
            }
            return strText;
        }


        /// <summary>
        /// Read all bytes
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public byte[] ReadAllBytes(string strFilename)
        {
            byte[] arrBytes = null;
            m_strError = "";
            try
            {
                // Failure yields null, which differs from the zero-length array an empty file
                // gives.
                arrBytes = System.IO.File.ReadAllBytes(strFilename);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllBytes of file " + strFilename + ", Exception : " + exp.Message, "DBKeyManager");
                m_strError = exp.Message;
                arrBytes = null;
            }
            finally
            {
                
            }
            return arrBytes;
        }


        /// <summary>
        /// Write text to file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <param name="strText"></param>
        /// <returns></returns>
        public Boolean WriteAllText(string strFilename, string strText)
        {
            Boolean bValue = true;
            Boolean bNewRecord = false;
            m_strError = "";

            try
            {
                // Overwrites any existing file; a missing folder makes the call return false.
                System.IO.File.WriteAllText(strFilename,strText);
            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("WriteAllText, Exception : " + exp.Message + ", File : " + strFilename, "DBKeyManager");
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Write Bytes to File
        /// </summary>
        /// <param name="strFilename"></param>
        /// <param name="arrBytes"></param>
        /// <returns></returns>
        public Boolean WriteAllBytes(string strFilename, Byte[] arrBytes)
        {
            Boolean bValue = true;
            Boolean bNewRecord = false;
            m_strError = "";

            try
            {
                // A null array throws inside WriteAllBytes and is reported as false.
                System.IO.File.WriteAllBytes(strFilename, arrBytes);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to WriteAllBytes : " + strFilename + " , Exception : " + exp.Message, "DBKeyManager");
                m_strError = exp.Message;
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Check if a file exist
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public Boolean FileExists(string strFilename)
        {
            Boolean bValue = false;
            m_strError = "";
            
            try
            {
                // File.Exists returns false rather than throwing for a missing, invalid or
                // unreadable path.
                bValue = System.IO.File.Exists(strFilename);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                bValue = false;
                KHelper.fnCaptureLogsToModuleFile("FileExists : " + strFilename + ", Exception :" + exp.Message, "DBKeyManager");  
            }
            
            return bValue;
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public Boolean FileDelete(string strFilename)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                
                // Deleting a file that is already gone does not throw, so the call still returns
                // true.
                System.IO.File.Delete(strFilename);
                
            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + exp.Message, "DBKeyManager");
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Move file to the given path
        /// </summary>
        /// <param name="strSrcFilename"></param>
        /// <param name="strDestFilename"></param>
        /// <returns></returns>
        public Boolean FileMove(string strSrcFilename, string strDestFilename)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {

                // Fails and returns false when the destination already exists or the source is
                // missing; on failure the source stays where it was.
                System.IO.File.Move(strSrcFilename,strDestFilename);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("FileMove : " + strSrcFilename + ", Exception : " + exp.Message, "DBKeyManager");
                bValue = false;
            }

            return bValue;
        } // FileMove

        /// <summary>
        /// Copy file to given path
        /// </summary>
        /// <param name="strSrcFilename"></param>
        /// <param name="strDestFilename"></param>
        /// <returns></returns>
        public Boolean FileCopy(string strSrcFilename, string strDestFilename)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {

                // The two-argument Copy never overwrites: an existing destination throws, and the
                // call returns false.
                System.IO.File.Copy(strSrcFilename, strDestFilename);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("FileCopy : " + strSrcFilename + ", Exception : " + exp.Message, "DBKeyManager");
                bValue = false;
            }

            return bValue;
        } // FileCopy

        /// <summary>
        /// Get the latest myallp file
        /// </summary>
        /// <param name="strLoginId"></param>
        /// <returns></returns>
        public string LatestFile(string strLoginId, string strKeyBasePath, int nType = 0)
        {
            string strLatestFile = "";
            MySqlDataReader myReader = null;
            string strFilename = "";
            MySqlCommand mySqlCommand = null;
            m_strError = "";

            try
            {
                // A missing folder makes GetFiles throw, and the catch then returns an empty
                // string.
                DirectoryInfo di = new DirectoryInfo(strKeyBasePath);
                // The unescaped dot before "txt" matches any character.
                Regex reg = new Regex("^" + Regex.Escape(strLoginId) + "_DECRYPT_[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}.txt$", RegexOptions.IgnoreCase);
                // Keeps only names made of the login id, then _DECRYPT_, then six
                // underscore-separated digit groups for year, month, day, hour, minute and second,
                // compared without regard to case; Regex.Escape makes characters such as a dot or
                // plus in the login id match literally.
                var fileList = di.GetFiles("*.txt").Where(path => reg.IsMatch(path.Name)).ToList();
                // Starting at DateTime.MinValue lets the first parsed name always win; with no
                // matching files the loop never runs and the result stays an empty string.
                DateTime dtMax = System.DateTime.MinValue;
                foreach (FileInfo fi in fileList)
                {
                    string strdt = "";
                    string strfileName = fi.Name;

                    // Takes the first timestamp-shaped run in the name and parses it in the same
                    // field order that the filter requires.
                    Regex r = new Regex(@"[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}");
                    Match m = r.Match(strfileName);
                    if ((null != m) && (null != m.Value))
                    {
                        strdt = m.Value.ToString();                                                                       
                        if (!string.IsNullOrEmpty(strdt))
                        {
                            // ParseExact rejects impossible values such as a month of 13; that
                            // exception leaves the loop, so one such name makes the whole call
                            // return an empty string even when other files are valid.
                            DateTime aNewDateTime = DateTime.ParseExact(strdt, "yyyy_MM_dd_HH_mm_ss", null);
                            // The strict comparison keeps the first file seen when two names carry
                            // the same time; of two files differing only in the seconds field, the
                            // one with the larger seconds value is returned as a full path.
                            if (aNewDateTime > dtMax)
                            {
                                strLatestFile = fi.FullName;
                                dtMax = aNewDateTime;
                            }
                        }                            
                    }
                }
            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                strLatestFile = "";
                KHelper.fnCaptureLogsToModuleFile("LatestFile : " + strLoginId + ", Exception :" + exp.Message, "DBKeyManager");
            }

            // This info log runs after success and after failure alike, and records either the
            // path or the empty result.
            KHelper.fnCaptureInfoToLogs("LatestFile : Before return finel strLatestFile = " + strLatestFile);
            return strLatestFile;
        }

        /// <summary>
        /// Delete files for this email
        /// </summary>
        /// <param name="strEmail"></param>
        /// <returns></returns>
        public Boolean DeleteEmail(string strEmail)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                using (MySqlConnection conn = new MySqlConnection(m_strConnectionString))
                {
                    conn.Open();

                    using (MySqlCommand cmd = new MySqlCommand())
                    {
                        // The email is bound as a parameter instead of being joined into the query
                        // text, and every row with that email is removed.
                        String strDeleteQuery = "delete from keyfiles where email=@email";
                        cmd.Parameters.AddWithValue("@email", strEmail);
                        cmd.Connection = conn;
                        cmd.CommandText = strDeleteQuery;
                        // The affected row count is not examined, so an email with no rows still
                        // returns true; the using blocks dispose the command and the connection
                        // even when this throws.
                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("DeleteEmail : " + strEmail + ", Exception : " + exp.Message, "DBKeyManager");
                bValue = false;
            }
            return bValue;
        }
    } // Class End
} // NameSpace End
