/*
 * Wraps single calls to the .NET file and directory APIs so that no exception reaches the caller.
 * Each method clears m_strError and performs one System.IO operation on the path it is given. On
 * an exception it writes a line to the DBFileManager module log through KHelper, copies the
 * message into m_strError and returns a failure value: an empty string, null or false. Because
 * m_strError is one field reset at the start of every call, it describes only the most recent call
 * on this instance.
 */
using System;
using System.IO;
using System.Management;
using MySql.Data.MySqlClient;
using ConfigReader;

namespace KHelperFunctions
{
    /// <summary>
    /// File manager
    /// </summary>
    public class DBFileManager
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
        /// Contructor
        /// </summary>
        public DBFileManager()
        {
            m_strError = "";
        }

        /// <summary>
        /// Read text file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public string ReadAllText(string strFilename, string strMailDataFolder, string strIdentity)
        {
            // An empty string is returned both for an empty file and for a failed read, so callers
            // tell the two apart by checking m_strError afterwards.
            string strText = "";
            m_strError = "";
            try
            {
                strText = System.IO.File.ReadAllText(strFilename);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllText of file " + strFilename + ", Exception : " + exp.Message, "DBFileManager");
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
        public byte[] ReadAllBytes(string strFilename, string strMailDataFolder, string strIdentity)
        {
            // Starts as null so that a failed read returns null, while an empty file returns a
            // zero-length array.
            byte[] arrBytes = null;
            m_strError = "";
            try
            {
                arrBytes = System.IO.File.ReadAllBytes(strFilename);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllBytes of file " + strFilename + ", Exception : " + exp.Message, "DBFileManager");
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
        public Boolean WriteAllText(string strFilename, string strMailDataFolder, string strIdentity, string strText)
        {
            // Starts true and is set to false only in the catch, so success means only that no
            // exception was raised.
            Boolean bValue = true;
            Boolean bNewRecord = false;
            m_strError = "";

            try
            {
                // Creates the file or overwrites an existing one entirely; a missing folder makes
                // this throw, so the call returns false.
                System.IO.File.WriteAllText(strFilename,strText);
            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("WriteAllText, Exception : " + exp.Message + ", File : " + strFilename, "DBFileManager");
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
        public Boolean WriteAllBytes(string strFilename, string strMailDataFolder, string strIdentity, Byte[] arrBytes)
        {
            Boolean bValue = true;
            Boolean bNewRecord = false;
            m_strError = "";

            try
            {
                // A null array makes WriteAllBytes throw, which is caught here and reported as
                // false.
                System.IO.File.WriteAllBytes(strFilename, arrBytes);
            }
            catch (Exception exp)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to WriteAllBytes : " + strFilename + " , Exception : " + exp.Message, "DBFileManager");
                m_strError = exp.Message;
                bValue = false;
            }
            return bValue;
        }

        public Boolean FileExists(string strFilename, string strMailDataFolder, string strIdentity)
        {
            Boolean bValue = false;
            m_strError = "";
            
            try
            {
                // File.Exists returns false rather than throwing for a missing file, a null or
                // malformed path, or a path it may not read, so a false result does not say which
                // of these applied.
                bValue = System.IO.File.Exists(strFilename);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                bValue = false;
                KHelper.fnCaptureLogsToModuleFile("WriteAllExists : " + strFilename + ", Exception :" + exp.Message, "DBFileManager");  
            }
            
            return bValue;
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public Boolean FileDelete(string strFilename, string strMailDataFolder, string strIdentity)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                // File.Delete does not throw when the file is already absent, so this returns true
                // in that case; a missing parent folder or a locked file makes it return false.
                System.IO.File.Delete(strFilename);
                
            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + exp.Message, "DBFileManager");
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Check if a directory exists
        /// </summary>
        /// <param name="strDirectoryName"></param>
        /// <returns></returns>
        public Boolean DirectoryExists(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                // Like File.Exists, this reports false for inaccessible or invalid paths as well
                // as for missing ones.
                bValue = System.IO.Directory.Exists(strDirectoryName);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryExists : " + strDirectoryName + ", Exception : " + exp.Message, "DBFileManager");
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Create directory
        /// </summary>
        /// <param name="strDirectoryName"></param>
        /// <returns></returns>
        public Boolean DirectoryCreate(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                // CreateDirectory builds every missing folder along the path and succeeds if the
                // folder already exists, so repeated calls return true.
                System.IO.Directory.CreateDirectory(strDirectoryName);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryCreate : " + strDirectoryName + ", Exception : " + exp.Message, "DBFileManager");
                bValue = false;
            }
            return bValue;
        }

        /// <summary>
        /// Delete Direcotry
        /// </summary>
        /// <param name="strDirectoryName"></param>
        /// <returns></returns>
        public Boolean DirectoryDelete(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            Boolean bValue = true;
            m_strError = "";
            try
            {
                // The true argument deletes the folder together with all its files and subfolders;
                // a folder that is absent makes this throw, so the call returns false.
                System.IO.Directory.Delete(strDirectoryName,true);

            }
            catch (Exception exp)
            {
                m_strError = exp.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryExists : " + strDirectoryName + ", Exception : " + exp.Message, "DBFileManager");
                bValue = false;
            }
            return bValue;
        }
            
        
    } // Class End
} // NameSpace End
