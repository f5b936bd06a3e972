using log4net;
using log4net.Config;
using log4net.Repository;
using System;
using System.IO;

namespace KHelperFunctions
{
    /// <summary>
    /// static class that allows for syslog writing
    /// NOTES:
    /// Configuration requires Log4Net reference
    /// UDP syslog appending is available
    /// File output is the default out. (edit /bin/Log4Net.config.xml to revert back to UDP.)
    /// Syslog is configured to look for a file for config. if c:\QuatefenAppliances\Log4Net.config.xml has not been edited. syslog falls back to hardcoded settings and set off stdout
    /// Audit can be set to true to write special audit output
    /// </summary>
    public class SysLogger
    {
        /// <summary>
        /// All writes go through this single logger name, so the log4net configuration must define
        /// a logger or root appenders that receive it.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("Quatefen");
        private static bool bInitialized = false;

        /// <summary>
        /// Initializes the syslog, creates initial log file
        /// </summary>
        public static void fnInitialize()
        {
            string strAppliancedir = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
            if (!string.IsNullOrEmpty(strAppliancedir))
            {
                // A trailing backslash is added so the config file name is appended inside the
                // folder rather than onto its last name.
                if (!strAppliancedir.EndsWith("\\")) { strAppliancedir += "\\"; }
                string strConfigFilePath = strAppliancedir + "Log4Net.config.xml";
                if (File.Exists(strConfigFilePath))
                {
                    // ConfigureAndWatch reloads the settings whenever the file changes, so edits
                    // take effect without a restart.
                    XmlConfigurator.ConfigureAndWatch(new FileInfo(strConfigFilePath));
                    FileLog.fnLogToFile("Syslog Initialized From File:" + strConfigFilePath, FileLog.INFO, false, false, "");

                }
                else
                {
                    // Falls back to the configuration in the application's own config file when
                    // the folder has no Log4Net.config.xml.
                    XmlConfigurator.Configure();
                    FileLog.fnLogToFile("Syslog Initialized", FileLog.INFO, false, false, "");
                }
            }
            else
            {
                XmlConfigurator.Configure();
            }
            // Set after configuring so every later log call skips initialization; the flag is not
            // locked, so two first calls at once can both configure.
            bInitialized = true;
        }

     
        
        /// <summary>
        /// high level function 
        /// </summary>
        /// <param name="strMessage"></param>
        /// <param name="nSeverity"></param>
        /// <param name="bIsAudit"></param>
        public static void fnLog(string strMessage, int nSeverity = 4, bool bIsAudit = false)
        {
            string strFinalMessage = strMessage;
            fnSysLog(strFinalMessage, nSeverity);

            if (bIsAudit)
            {
                // The repository's RemoteSyslogAppender, wherever it stands; with none, the message
                // is written once only.
                var appender = Array.Find(logger.Logger.Repository.GetAppenders(), a => a is log4net.Appender.RemoteSyslogAppender) as log4net.Appender.RemoteSyslogAppender;
                if (appender != null)
                {
                    // log4net appends under the appender's own lock, so while this holds it no other
                    // call's message is written under the Audit facility.
                    lock (appender)
                    {
                        var originalFacility = appender.Facility;
                        // The facility is switched only for the second write, so an audit message is
                        // logged twice, once under the normal facility and once under Audit.
                        appender.Facility = log4net.Appender.RemoteSyslogAppender.SyslogFacility.Audit;
                        fnSysLog(strFinalMessage, nSeverity);
                        // Restored right after so later non-audit messages keep the configured facility.
                        appender.Facility = originalFacility;
                    }
                }
            }
            
        }



        /// <summary>
        /// low level function, you can use this to do special thins
        /// </summary>
        /// <param name="strFinalMessage"></param>
        /// <param name="nSeverity"></param>
        private static void fnSysLog(string strFinalMessage, int nSeverity = 4)
        {
            if (!bInitialized) { fnInitialize(); }

            // Only severities 1, 2 and 4 are written; any other value is dropped silently.
            switch (nSeverity)
            {
                case 1: { logger.Error(strFinalMessage); break; }
                case 2: { logger.Warn(strFinalMessage); break; }
                case 4: { logger.Info(strFinalMessage); break; }
            }
        }
    }
}
