/*
 * Writes per-site info and exception logs through NLog, and falls back to appending plain lines to
 * shared files. Settings are read once, in the static constructor. A dictionary locked on itself
 * maps each site title to a lazily built pair of loggers. fnLogInfo and fnLogException fetch that
 * pair, building it on first use through fnFormLogCollectionForSite, and pass their own failures
 * one step down: an info failure is logged as an exception, and an exception-log failure goes to
 * the common exceptions file. Each public method catches its own errors, so callers receive no
 * exceptions from logging.
 */
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.Exceptions;
using Quatefen.SharePoint.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using static Quatefen.SharePoint.Common.SpUtilityFunctions;

namespace Quatefen.SharePoint.Common
{
    public static class LogHelper
    {
        /// <summary>
        /// Set from the enable_logging setting, and true when that setting is missing or is not a
        /// valid boolean.
        /// </summary>
        private static bool bEnableLogging;
        /// <summary>
        /// Keyed by site title. Lazy defers building each LogCollection until its Value is first
        /// read, and every access to the dictionary takes a lock on it.
        /// </summary>
        private static Dictionary<string, Lazy<LogCollection>> logCollectionFactory = null;
        private static readonly string strLogDirectory = null;
        private static readonly string strLogArchiveDirectory = null;
        /// <summary>
        /// These names and directories come from web.config through fnReadWebConfigValue, which
        /// returns an empty string for a missing or unreadable key.
        /// </summary>
        private static readonly string strInfoLogFileName = null;
        private static readonly string strExceptionLogFileName = null;
        private static readonly string strCommonInfoLogFileName = null;
        private static readonly string strCommonExceptionLogFileName = null;

        static LogHelper()
        {
            logCollectionFactory = new Dictionary<string, Lazy<LogCollection>>();
            strLogDirectory = fnReadWebConfigValue("log_directory");
            strLogArchiveDirectory = fnReadWebConfigValue("log_archive_directory");
            strInfoLogFileName = fnReadWebConfigValue("info_log_name");
            strExceptionLogFileName = fnReadWebConfigValue("exception_log_name");
            strCommonInfoLogFileName = fnReadWebConfigValue("common_log_info");
            strCommonExceptionLogFileName = fnReadWebConfigValue("common_log_exception");

            if (!bool.TryParse(fnReadWebConfigValue("enable_logging"), out bEnableLogging))
            {
                bEnableLogging = true;
            }
        }

        public static void fnLogInfo(string strSiteTitle, string strMessage, object objObjectToLog = null)
        {
            try
            {
                if (bEnableLogging)
                {
                    LogCollection logCollection = fnGetLogCollectionForSite(strSiteTitle);

                    if (logCollection != null && logCollection.loggerInfo != null)
                    {
                        if (objObjectToLog == null)
                        {
                            logCollection.loggerInfo.Log(LogLevel.Info, strMessage);
                        }
                        else
                        {
                            // {alpha} is an NLog message-template hole, so objObjectToLog is
                            // captured as a named event property as well as rendered into the
                            // text.
                            logCollection.loggerInfo.Info(strMessage + ": {alpha}", objObjectToLog);
                        }
                        // Flushing after each entry pushes the line to its targets at once rather
                        // than leaving it buffered.
                        LogManager.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while logging info is recorded in the same site's exception log.
                fnLogException(strSiteTitle, ex);
            }
        }

        public static void fnLogException(string strSiteTitle, Exception ex)
        {
            try
            {
                if (bEnableLogging)
                {
                    LogCollection logCollection = fnGetLogCollectionForSite(strSiteTitle);

                    if (logCollection != null &&  logCollection.loggerException != null)
                    {
                        // The full ToString text, including the stack trace, is written at Info
                        // level on the exception logger.
                        logCollection.loggerException.Info(ex.ToString());
                        LogManager.Flush();
                    }
                }
            }
            catch (Exception excp)
            {
                // The site log could not take the entry, so it goes to the shared exceptions file
                // instead, with the site title.
                fnWriteCommonExceptionsToFile_WithSiteTitle("Error while trying to log exception.", strSiteTitle, excp);
            }
        }

        public static bool fnFormLogCollectionForSite(string strSiteTitle)
        {
            try
            {
                Logger logger_Info = null;
                Logger logger_Exception = null;

                // Paths and file names are the same for every site; the site name and date are this site's, carried by
                // its own loggers as event properties.
                string strSiteName = "NoSiteName";
                GlobalDiagnosticsContext.Set("log_directory", strLogDirectory);
                if (!string.IsNullOrEmpty(strSiteTitle))
                {
                    strSiteName = strSiteTitle;
                }
                // In cultures whose short date uses slashes, these become underscores so the value
                // can sit in a path. The date is fixed when the loggers are formed, so a cached
                // collection keeps that day's date until it is removed and formed again.
                string strDate = DateTime.Now.ToShortDateString().Replace("/", "_");
                GlobalDiagnosticsContext.Set("info_log_name", strInfoLogFileName);
                GlobalDiagnosticsContext.Set("exception_log_name", strExceptionLogFileName);
                GlobalDiagnosticsContext.Set("archive_directory", strLogArchiveDirectory);

                // Both loggers are looked up by fixed name. WithProperty returns a new logger that
                // attaches site_name and date to every event, so each site gets its own instances
                // over the shared configuration.
                logger_Info = LogManager.GetLogger("Logger_Info").WithProperty("site_name", strSiteName).WithProperty("date", strDate);
                logger_Exception = LogManager.GetLogger("Logger_Exception").WithProperty("site_name", strSiteName).WithProperty("date", strDate);

                if (logger_Info == null || logger_Exception == null)
                {
                    return false;
                }

                // The lambda only captures the two loggers already built, so deferring it is
                // cheap. Readers force creation by reading Value while they hold the dictionary
                // lock.
                Lazy<LogCollection> lzInstance = new Lazy<LogCollection>(() => {
                    return new LogCollection(logger_Info, logger_Exception);
                    });
                lock (logCollectionFactory)
                {
                    // An existing entry wins: forming a second time for a title keeps the first
                    // pair, drops the new one and still returns true. A null title makes the
                    // dictionary throw, and the catch turns that into false.
                    if (!logCollectionFactory.ContainsKey(strSiteTitle))
                    {
                        logCollectionFactory.Add(strSiteTitle, lzInstance);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void fnRemoveLogCollectionForSite(string strSiteTitle)
        {
            try
            {
                lock (logCollectionFactory)
                {
                    if (logCollectionFactory.TryGetValue(strSiteTitle, out Lazy<LogCollection> lz))
                    {
                        // Reading Value builds the collection if it was never built, and the entry
                        // is removed only when that yields a non-null value.
                        if (lz != null && lz.Value != null)
                        {
                            logCollectionFactory.Remove(strSiteTitle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                fnWriteCommonExceptionsToFile_WithSiteTitle("Unable to remove Log Collection.", strSiteTitle, ex);
            }
        }

        /// <summary>
        /// Appends one line to the common info file with long date and time, the site title when
        /// given, the method name and the message, separated by seven dashes. For example, method
        /// Save and message done without a title give "&lt;date&gt;
        /// &lt;time&gt;-------Save-------done".
        /// </summary>
        public static void fnWriteCommonInfoToFile(string strMethodName, string strMessage, string strSiteTitle = "")
        {
            try
            {
                FileInfo fileInfo = new FileInfo(strCommonInfoLogFileName);
                // Creates any missing folders on the path; if the folder already exists this does
                // nothing.
                fileInfo.Directory.Create();

                if (!File.Exists(strCommonInfoLogFileName))
                {
                    // Dispose releases the handle from File.Create at once, so the append below
                    // can open the file.
                    File.Create(strCommonInfoLogFileName).Dispose();
                }
                string strToWriteInFile = string.Empty;
                DateTime dtNow = DateTime.Now;
                if(!string.IsNullOrEmpty(strSiteTitle))
                {
                    strToWriteInFile = string.Format("{0} {1}-------{2}-------{3}-------{4}{5}", dtNow.ToLongDateString(), dtNow.ToLongTimeString(), strSiteTitle, strMethodName, strMessage, "\n");
                }
                else
                {
                    strToWriteInFile = string.Format("{0} {1}-------{2}-------{3}{4}", dtNow.ToLongDateString(), dtNow.ToLongTimeString(), strMethodName, strMessage, "\n");
                }
                File.AppendAllText(strCommonInfoLogFileName, strToWriteInFile);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Uses the same seven-dash layout as the info writer, but the exception text comes before
        /// the message.
        /// </summary>
        public static void fnWriteCommonExceptionsToFile_WithoutSiteTitle(string strMessage, Exception ex)
        {
            try
            {
                new FileInfo(strCommonExceptionLogFileName).Directory.Create();
                if (!File.Exists(strCommonExceptionLogFileName))
                {
                    File.Create(strCommonExceptionLogFileName).Dispose();
                }
                string strToWriteInFile = string.Empty;
                DateTime dtNow = DateTime.Now;
                strToWriteInFile = string.Format("{0} {1}-------{2}-------{3}{4}", dtNow.ToLongDateString(), dtNow.ToLongTimeString(), ex.ToString(), strMessage, "\n");
                File.AppendAllText(strCommonExceptionLogFileName, strToWriteInFile);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        public static void fnWriteCommonExceptionsToFile_WithSiteTitle(string strMessage, string strSiteTitle, Exception ex)
        {
            try
            {
                new FileInfo(strCommonExceptionLogFileName).Directory.Create();
                if (!File.Exists(strCommonExceptionLogFileName))
                {
                    File.Create(strCommonExceptionLogFileName).Dispose();
                }
                string strToWriteInFile = string.Empty;
                DateTime dtNow = DateTime.Now;
                // This writer separates its fields with eight dashes, where the other two writers
                // use seven.
                strToWriteInFile = string.Format("{0} {1}--------{2}--------{3}--------{4}{5}", dtNow.ToLongDateString(), dtNow.ToLongTimeString(), strSiteTitle, ex.ToString(), strMessage, "\n");
                File.AppendAllText(strCommonExceptionLogFileName, strToWriteInFile);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Returns the site's LogCollection, forming it on first request, or null when forming
        /// fails or any error occurs.
        /// </summary>
        private static LogCollection fnGetLogCollectionForSite(string strSiteTitle)
        {
            try
            {
                lock (logCollectionFactory)
                {
                    //if there is no entry of specific siteTitle in dictionary then try to form the logCollection again
                    if (!logCollectionFactory.TryGetValue(strSiteTitle, out Lazy<LogCollection> lz))
                    {
                        // The dictionary lock is already held here. Monitor locks are reentrant,
                        // so the nested lock in fnFormLogCollectionForSite does not block.
                        if (!fnFormLogCollectionForSite(strSiteTitle))
                        {
                            throw new UnableToFormLogCollectionException(strSiteTitle, "Tried to fetch LogCollection from Dictionary, but couldn't find. Then tried to form LogCollection using site name which raised an exception.");
                        }
                    }

                    //if the returned instance is null then get the instance from the dictionary without checking whether site title exists in dictionary or not
                    if (lz == null)
                    {
                        // After a successful form, lz is still null from the failed lookup above,
                        // so the new entry is read here.
                        logCollectionFactory.TryGetValue(strSiteTitle, out lz);
                    }

                    // Reading Value inside the lock means each site's collection is built by only
                    // one thread.
                    return lz.Value;
                }
            }
            catch (UnableToFormLogCollectionException excp)
            {
                // The site log does not exist, so the failure is written to the common exceptions
                // file.
                excp.fnWriteExceptionToFile(strCommonExceptionLogFileName);
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
