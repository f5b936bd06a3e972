/*
 * Appends timestamped, severity-tagged lines to a text log and rolls the file over once it reaches
 * a size limit. Two write paths share the same size check: fnLogMsg appends per call and moves a
 * full log into a dated backup folder, while fnLog keeps one stream open and rotates into numbered
 * Backup files beside the log. All instances serialize writes through one static lock, and backup
 * counts live in a static dictionary keyed by log path, so separate instances writing the same
 * file share them. NoOfBackups and FileSizeInKb should be set before the first write, as both
 * start at zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace KHelperFunctions
{
	public class KEventLogger
	{
		/// <summary>
		/// Size limit in KB; a file at or above 1024 times this many bytes is rolled over after the
		/// write, so at 0 every write rolls it over.
		/// </summary>
		private int m_nFileSizeinKB;

		// log level severity
		public static int ERROR = 1;
		/// <summary>
		/// With ERROR, these values match Error, Warning and Information in EventLogEntryType,
		/// which LogEvent casts the severity to; any other severity is written to the file as Info.
		/// </summary>
		public static int WARNING = 2;
		public static int INFORMATION = 4;

		private int m_nNoOfBackups;

		private string m_strLogFilePath;

		//added for performance improvement to keep the filestream open always
		private FileStream m_oFileStream;

		private StreamWriter m_oStreamWriter;

		/// <summary>
		/// One lock for every instance and every path in the process; the static backup counters
		/// are only read and written while it is held.
		/// </summary>
		public static object m_toLock = new object();

		// backup count of each log file, kept across the instances that write to it (FileLog makes one per write)
		private static Dictionary<string, int> m_tdictBackUpCounters = new Dictionary<string, int>();

		/// <summary>
		/// Reads 0 until the current LogFilePath has an entry, and switches to another entry if
		/// LogFilePath is changed.
		/// </summary>
		private int m_tnBackUpCounter
		{
			get { int nCounter; m_tdictBackUpCounters.TryGetValue(this.m_strLogFilePath, out nCounter); return nCounter; }
			set { m_tdictBackUpCounters[this.m_strLogFilePath] = value; }
		}

		public KEventLogger(string strLogFilePath)
		{
			this.m_strLogFilePath = strLogFilePath;
			this.m_oFileStream = null;
			this.m_oStreamWriter = null;
		}

		~KEventLogger()
		{
			if (null != this.m_oStreamWriter)
			{
				this.m_oStreamWriter = null;
			}
		}

		/// <summary>
		/// Appends one line of thread id, UTC time with milliseconds, severity and message through
		/// File.AppendAllText, so no handle stays open between calls, then rolls the file into the
		/// backup folder once it reaches the limit. Errors are rethrown to the caller.
		/// </summary>
		public void fnLogMsg(string strMessage, int nSeverity, bool bLogEvent = false, Exception objExcp = null)
		{
			FileInfo oFileInfo = null;
			string strSeverityText = "Info";
			try
			{
				lock (m_toLock)
				{
					string strLogLine = Thread.CurrentThread.ManagedThreadId + "  ";
					strLogLine = strLogLine + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "  ";
					if (nSeverity == ERROR) strSeverityText = "Error";
					if (nSeverity == WARNING) strSeverityText = "Warning";
					strLogLine = strLogLine + strSeverityText + "  ";
					if (null != objExcp)
					{
						strMessage = strMessage + " Stack Trace = " + objExcp.StackTrace;
					}
					strLogLine = strLogLine + strMessage + "   \r\n";                    
					File.AppendAllText(this.m_strLogFilePath, strLogLine);

					if (bLogEvent)
					{
						LogEvent(strMessage, nSeverity);
					}

					oFileInfo = new FileInfo(this.m_strLogFilePath);
					long nMaxLength = this.fnGetMaxLengthOfFile();
					// E.g. FileSizeInKb 100 gives a limit of 102400, so a file of 102400 bytes or
					// more is moved.
					if (!(nMaxLength > oFileInfo.Length))
					{
                        fnCreateTimeBasedBackup(oFileInfo);
					}
				}
			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
				oFileInfo = null;
			}
		}

		private void fnCreateTimeBasedBackup(FileInfo oFileInfo)
		{
			try
			{
				// Every dot in the path becomes an underscore: logs\app.log gives
				// logs\app_log_backup.
				string backupFolder = this.m_strLogFilePath.Replace(".", "_") + "_backup";
				// At the limit only the NoOfBackups-1 newest backups are kept, making room for the
				// move below; with 3, the two newest stay and the move brings the count back to 3.
				if (m_tnBackUpCounter == m_nNoOfBackups)
				{
					var directory = new DirectoryInfo(backupFolder);
					var files = directory.GetFiles()
						.OrderByDescending(x => x.LastWriteTime)
						.Skip(m_nNoOfBackups - 1);
					foreach (var file in files)
						file.Delete();
					m_tnBackUpCounter--;
				}
				else
				{
					if (!Directory.Exists(backupFolder))
					{
						Directory.CreateDirectory(backupFolder);
					}
				}

				var FileNameWithoutExtension = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss.fff", CultureInfo.InvariantCulture);
				var newFilename = backupFolder + "\\" + FileNameWithoutExtension + ".log";

				oFileInfo.MoveTo(newFilename);
				m_tnBackUpCounter++;

			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
			}
		}

        /// <summary>
        /// Returns 1 on success and -1 if the event log write throws; the error is not passed on.
        /// </summary>
        private int LogEvent(string strEventText, int nLevel)
        {
            int result = 1;
            try
            {
                using (EventLog eventLog = new EventLog())
                {
                    eventLog.Source = "Application";
                    strEventText = "Quatefen : " + strEventText;
                    eventLog.WriteEntry(strEventText, (EventLogEntryType)nLevel);
                }
            }
            catch (Exception ex)
            {
                result = -1;
                string message = ex.Message;
            }
            return result;
        }

        public static int LogEventStatic(string strEventText, int nLevel)
        {
            int result = 1;
            try
            {
                using (EventLog eventLog = new EventLog())
                {
                    eventLog.Source = "Application";
                    strEventText = "Quatefen : " + strEventText;
                    eventLog.WriteEntry(strEventText, (EventLogEntryType)nLevel);
                }
            }
            catch (Exception ex)
            {
                result = -1;
                string message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Writes the same fields as fnLogMsg through a stream kept open between calls, with local
        /// time from DateTime.ToString() plus the unpadded millisecond count, e.g. 7 ms gives :7.
        /// AutoFlush puts each write in the file, so the length check below includes this line.
        /// </summary>
        public void fnLog(string strMessage, int nSeverity, bool bLogEvent = false, Exception objExcp = null)
		{
			FileInfo oFileInfo = null;
			string strSeverityText = "Info";
			try
			{
				lock (m_toLock)
				{
					//This code was written for performance improvement of logging module 
					if (null == this.m_oFileStream)
					{
						this.m_oFileStream = new FileStream(this.m_strLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
						this.m_oStreamWriter = new StreamWriter(m_oFileStream);
						this.m_oStreamWriter.AutoFlush = true;
					}

					m_oStreamWriter.Write(Thread.CurrentThread.ManagedThreadId + "  ");
					DateTime dtNow = DateTime.Now;
					m_oStreamWriter.Write(dtNow.ToString() + ":" + dtNow.Millisecond.ToString() + "  ");
					if (nSeverity == ERROR) strSeverityText = "Error";
					if (nSeverity == WARNING) strSeverityText = "Warning";
					m_oStreamWriter.Write(strSeverityText + "  ");
					if (null != objExcp)
					{
						strMessage = strMessage + " Stack Trace = " + objExcp.StackTrace;
					}
					m_oStreamWriter.Write(strMessage);
					m_oStreamWriter.WriteLine("   ");

					if (bLogEvent)
					{
						LogEvent(strMessage, nSeverity);
					}

					oFileInfo = new FileInfo(this.m_strLogFilePath);
					long nMaxLength = this.fnGetMaxLengthOfFile();
					if (!(nMaxLength > oFileInfo.Length))
					{
						//we have created new objects so we're disposing the existing fo=stream/streamwriter object     
						m_oFileStream.Close();
						// Nulling both makes the next call open a new stream on the fresh file;
						// the handle is closed first because fnGetBackup copies and then deletes
						// the file.
						m_oFileStream = null;
						m_oStreamWriter = null;

						this.fnGetBackup(oFileInfo);
					}
				}
			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
				oFileInfo = null;
			}
		}

		/// <summary>
		/// Below the limit the counter is raised and the log copied to the path plus
		/// Backup&lt;n&gt;.txt, e.g. app.logBackup1.txt, replacing any file of that name, then
		/// deleted; at the limit the numbered set is shifted instead.
		/// </summary>
		private void fnGetBackup(FileInfo oFileInfo)
		{
			try
			{
				if (m_tnBackUpCounter == m_nNoOfBackups)
				{
					this.fnReArrangeBackUpfiles(oFileInfo);
				}
				else
				{
					//incrementing the counter for  backup file name
					m_tnBackUpCounter++;
					string strBackupFilename = this.m_strLogFilePath + "Backup" + m_tnBackUpCounter + ".txt";
					if (File.Exists(strBackupFilename))
					{
						File.Delete(strBackupFilename);
					}
					oFileInfo.CopyTo(strBackupFilename);
					oFileInfo.Delete();
				}
			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
			}
		}

		/// <summary>
		/// With NoOfBackups 3: Backup2 overwrites Backup1, Backup3 overwrites Backup2, the log is
		/// copied to Backup3 and deleted, so the oldest content is dropped and the counter ends at
		/// 3, equal to the limit again.
		/// </summary>
		private void fnReArrangeBackUpfiles(FileInfo oFileInfo)
		{
			try
			{
				m_tnBackUpCounter = 1;
				for (; m_tnBackUpCounter < m_nNoOfBackups; m_tnBackUpCounter++)
				{
					File.Copy(this.m_strLogFilePath + "Backup" + (m_tnBackUpCounter + 1) + ".txt", this.m_strLogFilePath + "Backup" + m_tnBackUpCounter + ".txt", true);
				}
				File.Copy(this.m_strLogFilePath, this.m_strLogFilePath + "Backup" + m_tnBackUpCounter + ".txt", true);
				oFileInfo.Delete();
			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
			}
		}

		private long fnGetMaxLengthOfFile()
		{
			try
			{
				return 1024 * this.m_nFileSizeinKB;
			}
			catch (Exception exp)
			{
				throw;
			}
			finally
			{
			}
		}

		public int NoOfBackups
		{
			get { return this.m_nNoOfBackups; }
			set { this.m_nNoOfBackups = value; }
		}

		public int FileSizeInKb
		{
			get { return this.m_nFileSizeinKB; }
			set { this.m_nFileSizeinKB = value; }
		}

		public string LogFilePath
		{
			get { return this.m_strLogFilePath; }
			set { this.m_strLogFilePath = value; }
		}
	}
}
