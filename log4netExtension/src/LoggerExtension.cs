using System;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Core;
using System.Text;

namespace log4net.Extension
{
    /// <summary>
    /// Some extension library on top of log4net to log method entry and exits.
    /// </summary>
    public static class LoggerExtension
    {
        private static string _entryPrefix;
        private static string _exitPrefix;
        private static Action<StringBuilder, log4net.Core.Level, string, string> _msgPrefixAction;
        private static Action<StringBuilder, log4net.Core.Level, object[]> _msgParametersAction;

        /// <summary>
        /// Initializes the <see cref="LoggerExtension"/> class.
        /// </summary>
        static LoggerExtension()
        {
            // These are process-wide static defaults; changing them affects every logger and
            // thread, including ExitLoggers created but not yet disposed.
            EntryPrefix = ">";
            ExitPrefix = "<";
            // If either action is set to null, every entry and exit call fails with a
            // NullReferenceException, after its finally block has logged an empty message.
            MsgPrefixAction = MakeFullPrefix;
            MsgParametersAction = MakeParameterString;
        }

        /// <summary>
        /// Logs the start and end of a code block, such as a method or critical section.
        /// method and failure to dispose the returned object will result
        /// in unpredictable values.
        /// </summary>
        /// <example>
        /// <code>
        /// using (LogBlock()) {
        ///     ... code block for method or critical section.
        /// }
        /// </code>
        /// </example>
        /// <param name="logger"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public static ExitLogger LogBlock(this ILog logger, [CallerMemberName] string methodName = null)
        {
            // The entry is logged immediately; the exit is logged only when the returned
            // ExitLogger is disposed, so it must be disposed, normally by a using block.
            DoLog(logger, log4net.Core.Level.Debug, methodName);
            // No exit parameters are passed, so the exit message is just the prefix and method
            // name, for example "<Save".
            return LogBlockExit(logger, log4net.Core.Level.Debug, methodName, null);
        }

        /// <summary>
        /// Logs the start and end of a code block, such as a method or critical section.
        /// </summary>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level">The Log4Net level to log the block entry and exit..</param>
        /// <param name="methodName">Automatically resolves to the method name.  Usually there is no reason to override this value.</param>
        /// <returns></returns>
        public static ExitLogger LogBlock(this ILog logger, log4net.Core.Level level, [CallerMemberName] string methodName = null)
        {
            DoLog(logger, level, methodName);
            return LogBlockExit(logger, level, methodName);
        }

        /// <summary>
        /// Logs the start and end of a code block, such as a method or critical section. Must call the
        /// <see cref="ExitLogger.Dispose"/> method in order to log the exit.  It is recommended to NOT use
        /// method and failure to dispose the returned object will result
        /// in unpredictable values.
        /// </summary>
        /// <example>
        /// <code>
        /// using (LogBlock()) {
        ///     ... code block for method or critical section.
        /// }
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level">The Log4Net level to log the block entry and exit..</param>
        /// <param name="entryParameters">Parameter values logs during the method entry.</param>
        /// <param name="methodName">Automatically resolves to the method name.  Usually there is no reason to override this value.</param>
        /// <returns></returns>
        public static ExitLogger LogBlock(this ILog logger, log4net.Core.Level level, object[] entryParameters, [CallerMemberName] string methodName = null)
        {
            // Entry parameters are only formatted into the entry message; the exit message carries
            // no parameters.
            LogEntry(logger, level, entryParameters, methodName);

            return LogBlockExit(logger, level, methodName);
        }

        /// <summary>
        /// Logs the start and end of a code block, such as a method or critical section.
        /// </summary>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level">The Log4Net level to log the block entry and exit..</param>
        /// <param name="entryParameters">Parameter values logs during the method entry.</param>
        /// <param name="exitParameters">Parameter values logs during the method exit.</param>
        /// <param name="methodName">Automatically resolves to the method name.  Usually there is no reason to override this value.</param>
        /// <returns></returns>
        public static ExitLogger LogBlock(this ILog logger, log4net.Core.Level level, object[] entryParameters, object[] exitParameters, [CallerMemberName] string methodName = null)
        {
            LogEntry(logger, level, entryParameters, methodName);

            // Exit parameters are captured when the block starts; for a value to appear at exit,
            // the array must hold the object or later be refilled by the caller.
            return LogBlockExit(logger, level, methodName, exitParameters);
        }

        /// <summary>
        /// Logs a debug entry message using the <see cref="log4net.Core.Level.Debug"/> level.
        /// </summary>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="methodName">Automatically resolves to the method name.  Usually there is no reason to override this value.</param>
        public static void DebugEntry(this ILog logger, [CallerMemberName] string methodName = null)
        {
            // This writes only the entry line; no exit is logged unless the caller also disposes
            // an ExitLogger.
            DoLog(logger, log4net.Core.Level.Debug, methodName);
        }

        /// <summary>
        /// Logs an exit message using the <see cref="log4net.Core.Level.Debug"/> level.
        /// </summary>
        /// <example>
        /// <code>
        /// using (this.DebugExit()) {
        ///     ... code block to log
        /// }
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="methodName">Automatically resolves to the method name.  Usually there is no reason to override this value.</param>
        public static ExitLogger DebugExit(this ILog logger, [CallerMemberName] string methodName = null)
        {
            // Despite the name, nothing is logged until the returned object is disposed.
            return LogBlockExit(logger, log4net.Core.Level.Debug, methodName);
        }

        /// <summary>
        /// Logs an entry message
        /// </summary>
        /// <example>
        /// <code>
        /// using (LogBlock(Level.Debug, new object[]{request}, new object[]{response})) {
        ///     ... code block to log
        /// }
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level"></param>
        /// <param name="parameters"></param>
        /// <param name="methodName"></param>
        public static void LogEntry(this ILog logger, log4net.Core.Level level, object[] parameters, [CallerMemberName] string methodName = null)
        {
            StringBuilder msg = new StringBuilder("");
            try
            {
                // The prefix goes first and the parameters are appended after it; a custom
                // MsgParametersAction receives a builder that already holds the prefix.
                MsgPrefixAction(msg, level, EntryPrefix, methodName);
                MsgParametersAction(msg, level, parameters);
            }
            finally
            {
                // This logs in the finally block, so a failing custom action still produces a
                // partial entry line.
                DoLog(logger, level, msg);
            }
        }

        /// <summary>
        /// Logs an exit message.
        /// </summary>
        /// <example>
        /// <code>
        /// using (LogExit(Level.Debug, new object[]{response})) {
        ///     this.DebugEntry();
        ///     ... code block to log
        /// }
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level"></param>
        /// <param name="parameters"></param>
        /// <param name="methodName"></param>
        public static ExitLogger LogExit(this ILog logger, log4net.Core.Level level, object[] parameters, [CallerMemberName] string methodName = null)
        {
            // This call logs nothing by itself; the exit line is written only on Dispose.
            return new ExitLogger(logger, level, methodName, parameters);
        }

        /// <summary>
        /// Logs an entry message.
        /// </summary>
        /// <example>
        /// <code>
        /// Can't use using statement but do this....
        /// log.LogEntry(Level.Debug);
        /// ... do work
        /// log.LogExit(Level.Debug);
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level"></param>
        /// <param name="methodName"></param>
        public static void LogEntry(this ILog logger, log4net.Core.Level level, [CallerMemberName] string methodName = null)
        {
            DoLog(logger, level, methodName);
        }

        /// <summary>
        /// Logs an exit message.
        /// </summary>
        /// <example>
        /// <code>
        /// Can't use using statement but do this....
        /// log.LogEntry(Level.Debug);
        /// ... do work
        /// log.LogExit(Level.Debug);
        /// </code>
        /// </example>
        /// <param name="logger">Log4Net logger to use for logging.</param>
        /// <param name="level"></param>
        /// <param name="methodName"></param>
        public static ExitLogger LogExit(this ILog logger, log4net.Core.Level level, [CallerMemberName] string methodName = null)
        {
            // Same as above, with a null parameter array, so the exit message has no parameter
            // part.
            return new ExitLogger(logger, level, methodName);
        }

        /// <summary>
        /// Gets or sets a prefix to prepend to messages logged during method entry - default is ">".
        /// </summary>
        public static string EntryPrefix
        {
            get { return _entryPrefix; }
            set { _entryPrefix = value; }
        }
        /// <summary>
        /// Gets or sets a prefix to prepend to messages logged during method exit - default is "&lt;".
        /// </summary>
        public static string ExitPrefix
        {
            get { return _exitPrefix; }
            set { _exitPrefix = value; }
        }
        /// <summary>
        /// Gets or sets a function which is charged with preparing the entry or exit message prefix.
        /// </summary>
        public static Action<StringBuilder, log4net.Core.Level, string, string> MsgPrefixAction
        {
            get { return _msgPrefixAction; }
            set { _msgPrefixAction = value; }
        }
        /// <summary>
        /// Gets or sets a function which is charged with preparing the entry or exit parameters part of the message.
        /// </summary>
        public static Action<StringBuilder, log4net.Core.Level, object[]> MsgParametersAction
        {
            get { return _msgParametersAction; }
            set { _msgParametersAction = value; }
        }

        /// <summary>
        /// Default action for preparing the message paremeter strings for logging.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="level"></param>
        /// <param name="parameters"></param>
        public static void MakeParameterString(StringBuilder result, log4net.Core.Level level, object[] parameters)
        {
            // A null array adds nothing; an empty array also adds nothing.
            if (parameters == null)
                return;

            foreach (var param in parameters)
            {
                result.Append(" ");
                // Each value is preceded by one space, so {1, null, "a"} appends " 1  a", because
                // a null element is appended as nothing.
                result.Append(param);
            }
        }

        /// <summary>
        /// Default action for preparing the entry or exit message prefix.  This is the default operation.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="level"></param>
        /// <param name="prefix"></param>
        /// <param name="methodName"></param>
        public static void MakeFullPrefix(StringBuilder result, log4net.Core.Level level, string prefix, string methodName)
        {
            // There is no separator between prefix and name, so ">" and "Save" give ">Save". A
            // null prefix or name simply appends nothing.
            result.Append(prefix);
            result.Append(methodName);
        }

        /// <summary>
        /// Performs the actual Log4Net log action based on logger, level, and msg.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="level"></param>
        /// <param name="msg"></param>
        internal static void DoLog(ILog logger, log4net.Core.Level level, StringBuilder msg)
        {
            // The event is built and handed to the underlying logger directly rather than through
            // ILog.Debug and the like, so any Level value can be used, including custom ones.
            LoggingEvent forcedEvent = new LoggingEvent(new LoggingEventData
            {
                Level = level,
                LoggerName = logger.Logger.Name,
                TimeStampUtc = DateTime.UtcNow,
                Message = msg.ToString()
            });
            // This passes the event straight to Logger.Log without an IsEnabledFor check for the
            // level.
            logger.Logger.Log(forcedEvent);
        }

        /// <summary>
        /// Log block entry.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="level"></param>
        /// <param name="methodName"></param>
        private static void DoLog(ILog logger, log4net.Core.Level level, string methodName)
        {
            StringBuilder msg = new StringBuilder("");
            try
            {
                // This overload formats only the entry prefix and method name, with no parameters.
                MsgPrefixAction(msg, level, EntryPrefix, methodName);
            }
            finally
            {
                // As in the other builders, the finally block logs any partial message even if a
                // custom prefix action throws.
                DoLog(logger, level, msg);
            }
        }
        #region Private

        /// <summary>
        /// Builds an IDisposable to log the method exit.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="methodName"></param>
        /// <param name="level"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private static ExitLogger LogBlockExit(ILog logger, log4net.Core.Level level, string methodName, object[] parameters = null)
        {
            return new ExitLogger(logger, level, methodName, parameters);
        }
        #endregion Private
    }
}
