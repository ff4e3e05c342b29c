using System;
using System.Text;

namespace log4net.Extension
{
    /// <summary>
    /// Use the <see cref="IDisposable"/> to log method exits.
    /// </summary>
    public class ExitLogger : IDisposable
    {
        /// <summary>
        /// The fields below are set once by the constructor; the internal setters let them be
        /// changed before disposal.
        /// </summary>
        private ILog _logger;
        private string _name;
        private log4net.Core.Level _level;
        private object[] _parameters;

        /// <summary>
        /// Create a new exit logger.
        /// </summary>
        /// <param name="logger">Log4Net logger object to use for logging.</param>
        /// <param name="level">Log4Net level to logs messages.</param>
        /// <param name="name">Name to log on exit, usually method name.</param>
        /// <param name="parameters">Parameter values to log on exit.</param>
        internal ExitLogger(ILog logger, log4net.Core.Level level, string name, object[] parameters = null)
        {
            // The logger, level and name are only stored here; nothing is written until Dispose.
            Logger = logger;
            Name = name;
            Level = level;
            Parameters = parameters;
        }

        /// <summary>
        /// Automatically used with using () statement to log method exits.
        /// </summary>
        public void Dispose()
        {
            // The message is assembled when Dispose runs, so it reflects the prefix and formatting
            // actions configured at that moment, not at construction.
            StringBuilder msg = new StringBuilder("");
            // If a custom formatting action throws, the finally block still logs whatever was
            // appended so far, and the exception then propagates out of Dispose.
            try
            {
                // With the default actions, a name "Save" and parameters {1, "x"} give "<Save 1
                // x".
                LoggerExtension.MsgPrefixAction.Invoke(msg, Level, LoggerExtension.ExitPrefix, Name);
                LoggerExtension.MsgParametersAction.Invoke(msg, Level, Parameters);
            }
            finally
            {
                LoggerExtension.DoLog(Logger, Level, msg);
            }
        }

        /// <summary>
        /// Gets or sets the Log4Net logger used for this logger.
        /// </summary>
        internal ILog Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Gets or sets the name used by this logger.
        /// </summary>
        internal string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the log level used by this logger.
        /// </summary>
        internal log4net.Core.Level Level
        {
            get { return _level; }
            set { _level = value; }
        }

        /// <summary>
        /// Gets or sets the parameters used by this logger.
        /// </summary>
        internal object[] Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
    }
}
