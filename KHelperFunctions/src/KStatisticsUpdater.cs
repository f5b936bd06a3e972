using System;
using System.IO;

namespace KHelperFunctions
{
    /// <summary>
    /// this public class is used to update the upload usage statistics
    /// updates itself on the each day
    /// </summary>
    public class KStatisticsUpdater
    {
        //the statistics is to be placed in the directory
        string m_strStatisticsFolder;

        /// <summary>
        /// Static, so the lock serializes the read and rewrite of the day's counts from every
        /// instance, and two uploads at once both count.
        /// </summary>
        public static object m_toLock = new object();
        private FileStream m_oFileStream;
        private StreamWriter m_oStreamWriter;
        public KStatisticsUpdater(string strStatisticsFolder)
        {
            m_strStatisticsFolder = strStatisticsFolder;
            m_oFileStream = null;
            m_oStreamWriter = null;
        }


        ~KStatisticsUpdater()
        {
            if(m_oStreamWriter != null)
            {
               
                m_oStreamWriter = null;
            }
        }

        /// <summary>
        /// this function must be called when a valid upload has been done
        /// </summary>
        /// <param name="nNewBytesUploaded">the new amout of bytes uploaded</param>
        /// <param name="nNewFileIncrement">the new incremental files to detect</param>
        public void fnUpdateStatistics(long nNewBytesUploaded, long nNewFileIncrement)
        {
            try
            {
                if (!Directory.Exists(m_strStatisticsFolder)) { Directory.CreateDirectory(m_strStatisticsFolder); }

                lock(m_toLock)
                {
                    long nTotalNumberOfFilesUploaded = 0;
                    long nTotalNumberOfBytesUploaded = 0;
                    //find out in the statistics folder the current day's statistics data
                    string strTodaysFile = Path.Combine(m_strStatisticsFolder, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".csv");
                    // One file per UTC day; the first upload of the day starts from the given
                    // increments.
                    if (!File.Exists(strTodaysFile))
                    {
                        //this day has not been recorded yet
                        nTotalNumberOfFilesUploaded = nNewFileIncrement;
                        nTotalNumberOfBytesUploaded = nNewBytesUploaded;
                    }
                    else
                    {
                        string[] strLines = File.ReadAllLines(strTodaysFile);
                        // The file must hold the file count on line 1 and the byte count on line 2;
                        // fewer lines throw and the update is only logged.
                        string strFileCount = strLines[0];
                        string strBytesCount = strLines[1];
                        nTotalNumberOfFilesUploaded = Convert.ToInt64(strFileCount);
                        nTotalNumberOfBytesUploaded = Convert.ToInt64(strBytesCount);
                        //now increment 
                        nTotalNumberOfFilesUploaded = nTotalNumberOfFilesUploaded + nNewFileIncrement;
                        nTotalNumberOfBytesUploaded = nTotalNumberOfBytesUploaded + nNewBytesUploaded;
                    }
                    if (m_oFileStream == null)
                    {
                        // FileMode.Create truncates, so the two lines replace the old totals, e.g.
                        // "3" and "1200" become "4" and "1700" after a 500-byte upload.
                        m_oFileStream = new FileStream(strTodaysFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        m_oStreamWriter = new StreamWriter(m_oFileStream) { AutoFlush = true };

                    }
                    //re-write the statistics
                    m_oStreamWriter.WriteLine(nTotalNumberOfFilesUploaded.ToString());
                    m_oStreamWriter.WriteLine(nTotalNumberOfBytesUploaded.ToString());
                    // Closed after each write so the next update reopens and rewrites the file.
                    m_oFileStream.Close();
                    m_oFileStream = null;
                    m_oStreamWriter = null;
                }
               
            }
            catch (Exception e)
            {

                // Errors are only logged, so a failed update never fails the upload.
                KHelper.fnCaptureInfoToLogs(("ERROR: " + e.Message));
            }
        }

        /// <summary>
        /// this function reads the statistics data by calculating the past date as necessary
        /// </summary>
        /// <param name="nDay">how many days has to pass</param>
        public string fnReadStatistics(int nDay)
        {
            string strRetVal = "";
            try
            {
                //calculate the final date
                DateTime dtFinalDate = DateTime.UtcNow.Subtract(new TimeSpan(nDay, 0, 0, 0));
                string strStatisticsFile = Path.Combine(m_strStatisticsFolder, dtFinalDate.ToString("yyyy-MM-dd") + ".csv");
                // A day with no file, or an unreadable one, reports zero files and zero bytes.
                string strFileD = "0";
                string strBytesD = "0";
                if (File.Exists(strStatisticsFile))
                {
                    try
                    {
                        string[] strLines = File.ReadAllLines(strStatisticsFile);
                        strFileD = strLines[0];
                        strBytesD = strLines[1];
                    }
                    catch (Exception)
                    {
                    }
                }
                //formulate the return XML
                strRetVal = "<stat>";
                strRetVal += ("<day>" + dtFinalDate.ToString("yyyy-MM-dd") + "</day>");
                strRetVal += "<total_files_uploaded>" + strFileD + "</total_files_uploaded>";
                strRetVal += "<total_bytes_uploaded>" + strBytesD + "</total_bytes_uploaded>";
                strRetVal += "</stat>";
            }
            catch (Exception)
            {
            }
            // Returns an empty string if building the XML fails.
            return strRetVal;
        }
    }
}
