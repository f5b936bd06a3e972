/*
 * Holds a site title and a message for a failure, and can append them as one timestamped line to a
 * shared log file. fnWriteExceptionToFile creates the folder and the file if needed, writes "long
 * date long time-------title-------message" and a newline, and swallows any error so that logging
 * never throws.
 */
using System;
using System.IO;

namespace Quatefen.SharePoint.Exceptions
{
    public class UnableToFormLogCollectionException : Exception
    {
        private readonly string strSiteTitle;
        private readonly string strMessage;

        public UnableToFormLogCollectionException(string strSiteTitle, string strMessage)
        {
            // The values are kept only in these fields and no base constructor receives them, so
            // the inherited Message property gives the default exception text.
            this.strSiteTitle = strSiteTitle;
            this.strMessage = strMessage;
        }

        public void fnWriteExceptionToFile(string strCommonExceptionLogFileName)
        {
            try
            {
                FileInfo fileinfo = new FileInfo(strCommonExceptionLogFileName);

                fileinfo.Directory.Create();

                if (!File.Exists(strCommonExceptionLogFileName))
                {
                    File.Create(strCommonExceptionLogFileName).Dispose();
                }

                string strMessage2Write = string.Format("{0} {1}-------{2}-------{3}{4}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), strSiteTitle, strMessage, Environment.NewLine);

                File.AppendAllText(strCommonExceptionLogFileName, strMessage2Write);
            }
            catch
            {
            }
        }
    }
}
