using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace log4net.Extension.Example
{
    /// <summary>
    /// Short example program that calls each extension method of the library once and logs to the console.
    /// </summary>
    public class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Configures log4net to write to the console, then runs each example.
        /// </summary>
        public static void Main()
        {
            var appender = new ConsoleAppender { Layout = new PatternLayout("%date %-5level %logger - %message%newline") };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), appender);

            DebugBlock();
            BlockWithParameters(2, 3);
            EntryAndExitAtDebug();
            EntryAndExitWithParameters("request");
            CustomPrefixAction();
        }

        /// <summary>
        /// Logs the entry and exit of this method at Debug.
        /// </summary>
        private static void DebugBlock()
        {
            using (Log.LogBlock())
            {
                // ... the work of the block.
            }
        }

        /// <summary>
        /// Logs the entry with its parameters and the exit with the result, at Info.
        /// </summary>
        private static int BlockWithParameters(int a, int b)
        {
            var result = new object[1];
            using (Log.LogBlock(Level.Info, new object[] { a, b }, result))
            {
                result[0] = a + b;
                return a + b;
            }
        }

        /// <summary>
        /// Logs the entry and the exit separately, at Debug.
        /// </summary>
        private static void EntryAndExitAtDebug()
        {
            Log.DebugEntry();
            using (Log.DebugExit())
            {
                // ... the work of the method.
            }
        }

        /// <summary>
        /// Logs the entry and the exit separately with parameters, at Info.
        /// </summary>
        private static void EntryAndExitWithParameters(string request)
        {
            Log.LogEntry(Level.Info, new object[] { request });
            using (Log.LogExit(Level.Info, new object[] { "response" }))
            {
                // ... the work of the method.
            }
        }

        /// <summary>
        /// Logs a block with a custom prefix action, then restores the default one.
        /// </summary>
        private static void CustomPrefixAction()
        {
            LoggerExtension.MsgPrefixAction = (msg, level, prefix, name) => msg.Append(prefix).Append(" [").Append(name).Append("]");
            try
            {
                using (Log.LogBlock())
                {
                }
            }
            finally
            {
                LoggerExtension.MsgPrefixAction = LoggerExtension.MakeFullPrefix;
            }
        }
    }
}
