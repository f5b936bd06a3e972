using NLog;

namespace Quatefen.SharePoint.Models
{
    /// <summary>
    /// The pair of NLog loggers that LogHelper writes one site's information and exceptions to.
    /// </summary>
    public class LogCollection
    {
        public readonly Logger loggerInfo;
        public readonly Logger loggerException;

        public LogCollection(Logger loggerInfo, Logger loggerException)
        {
            this.loggerInfo = loggerInfo;
            this.loggerException = loggerException;
        }
    }
}
