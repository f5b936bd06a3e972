using System;

namespace KHelperFunctions
{
    /// <summary>
    /// Static helper that sends a message to the site's rolling log file and to syslog; it never
    /// throws, so callers can log from inside their own catch blocks.
    /// </summary>
    class FileLog
    {
        /// <summary>
        /// Severity codes passed as nSeverity; the default of 4 in both methods is INFO.
        /// </summary>
        public static int ERROR = 1;      //Application Level Errors
        public static int INFO = 4;       //System Information
        public static int WARNING = 2;  //Application Level Warnings

        /// <summary>
        /// Function to write log in the log file and, when enabled, in syslog
        /// </summary>
        /// <param name="strMessage"></param>
        /// <param name="nSeverity"></param>
        /// <param name="bAuditable"></param>
        /// <param name="siteName"></param>
        /// <param name="bSyslogRequired">
        /// boolean variable to skip logging to syslog
        /// </param>
        /// <returns></returns>
        public static string fnLogToFile(string strMessage, int nSeverity = 4, bool bAuditable = false, bool bSyslogRequired = true, string siteName = "")
        {
            // Declared outside the try so the configured path is still returned when writing the
            // log fails.
            string logFilePath = "";
            try
            {
                //check if syslogs are enabled or not
                bool bSyslogEnabled = false;
                bool enableLogging = false;
                string strLogFilePath = "";

                // Each setting is read twice, once for the null check and once for the value; a
                // missing setting keeps the default of false or empty.
                if (ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", siteName) != null)
                {
                    // A value that is not "true" or "false" makes Convert.ToBoolean throw, and the
                    // catch below then drops the message silently.
                    enableLogging = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", siteName));
                }

                if (ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", siteName) != null)
                {
                    strLogFilePath = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", siteName);
                    logFilePath = strLogFilePath;
                }

                if (ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", siteName) != null)
                {
                    bSyslogEnabled = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", siteName));
                }

                // when logging is enabled and a log file path is set, 
                // log the message in the log file.
                if (enableLogging && !String.IsNullOrEmpty(strLogFilePath))
                {
                    KEventLogger oKEventLogger = new KEventLogger(strLogFilePath);
                    // Rolls the file at 2048 KB and keeps up to 100 backups, so one log can hold
                    // about 2048 KB x 101, roughly 202 MB.
                    oKEventLogger.FileSizeInKb = 2048;
                    oKEventLogger.NoOfBackups = 100;
                    oKEventLogger.fnLogMsg(strMessage, nSeverity, false, null);

                }
                // Syslog needs both the site setting and the caller's flag, and it does not depend
                // on enablelogging or on a file path being set.
                if (bSyslogEnabled && bSyslogRequired)
                {                    
                    SysLogger.fnLog(strMessage, nSeverity, bAuditable);
                }
            }
            catch (Exception)
            {
                // do nothing since we do not want any errors to be thrown when 
                // logging some message.
            }
            return logFilePath;
        }
        /// <summary>
        /// Writes straight to the given file without reading any site settings; an empty or null
        /// name writes nothing.
        /// </summary>
        public static void fnLogToSpecificFile(string strMessage, string strFileName, int nSeverity = 4)
        {
            string strLogFilePath = strFileName;
            try
            {

                // when a log file path is given, 
                // log the message in that file.
                if (!String.IsNullOrEmpty(strLogFilePath))
                {
                    KEventLogger oKEventLogger = new KEventLogger(strLogFilePath);
                    oKEventLogger.FileSizeInKb = 2048;
                    oKEventLogger.NoOfBackups = 100;
                    oKEventLogger.fnLogMsg(strMessage, nSeverity, false, null);

                }

            }
            catch (Exception)
            {
                // do nothing since we do not want any errors to be thrown when 
                // logging some message.
            }
        }
    }
}
