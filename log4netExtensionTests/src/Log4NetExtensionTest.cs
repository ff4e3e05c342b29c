/*
 * Tests a static logging helper, LoggerExtension, against a log4net in-memory appender. Each test
 * empties the captured events, calls one helper, and checks the exact rendered text and level of
 * what was logged. Setup attaches one MemoryAppender to the root logger once for the fixture, so
 * all tests read the same appender, and MakeLogger must run first in each test to empty it. Entry
 * helpers log at once, while exit helpers and LogBlock return a disposable whose Dispose writes
 * the exit line. Tests that swap a static prefix or message-building delegate put the default back
 * afterwards, because those settings are shared by every test.
 */
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using NUnit.Framework;

namespace log4net.Extension.Tests
{
    [TestFixture]
    public class Log4NetExtensionTest
    {
        /// <summary>
        /// Shared by every test and filled by any logger in the repository, because it hangs on the
        /// root logger. It is emptied only by MakeLogger.
        /// </summary>
        private MemoryAppender Appender { get; set; }

        /// <summary>
        /// TestFixtureSetUp runs once before the fixture's tests, so the appender and the
        /// repository settings made here last across all of them.
        /// </summary>
        [TestFixtureSetUp]
        public void Setup()
        {
            Appender = new MemoryAppender();

            // The default repository is cast to Hierarchy to reach its Root logger, where the
            // appender is attached.
            var rep = (Hierarchy)LogManager.GetRepository();

            // Attaching to the root lets events from the fixture's own logger reach this appender
            // through additivity, with no per-logger setup.
            rep.Root.AddAppender(Appender);

            var layout = new PatternLayout { ConversionPattern = "%m%n" };
            Appender.Layout = layout;
            // ActivateOptions applies the layout assigned just above. log4net appenders expect
            // this call after their options change.
            Appender.ActivateOptions();
            // An unconfigured Hierarchy treats every level as disabled, so without this flag no
            // event would reach the appender.
            rep.Configured = true;
        }

        #region LogBlock

        [Test]
        public void LogBlockNoParam()
        {
            var logger = MakeLogger();
            var testCtx = TestContext.CurrentContext;

            // The function name passed equals the NUnit test name, so the expected text can be
            // built from TestContext, e.g. EntryPrefix + "LogBlockNoParam".
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            using (LoggerExtension.LogBlock(logger, "LogBlockNoParam"))
            {
                // Checking inside the block shows that the entry line is written when LogBlock
                // returns and the exit line is not yet written, since AssertLogEntry requires
                // exactly one event.
                AssertLogEntry(entry, "DEBUG");
            }
            var exit = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            // After Dispose there must be exactly two events, entry then exit, both at DEBUG, the
            // level used when no level is passed.
            AssertLogBlock(entry, exit, "DEBUG");
        }

        [Test]
        public void LogBlockWithNameParam()
        {
            var logger = MakeLogger();

            var entry = LoggerExtension.EntryPrefix + "test";
            using (LoggerExtension.LogBlock(logger, "test"))
            {
                AssertLogEntry(entry, "DEBUG");
            }
            var exit = LoggerExtension.ExitPrefix + "test";
            AssertLogBlock(entry, exit, "DEBUG");
        }

        [Test]
        public void LogBlockInfoWithoutParam()
        {
            var logger = MakeLogger();
            var testCtx = TestContext.CurrentContext;

            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            // With an explicit Level.Info, both lines carry that level's DisplayName instead of
            // DEBUG.
            using (LoggerExtension.LogBlock(logger, Level.Info, "LogBlockInfoWithoutParam"))
            {
                AssertLogEntry(entry, Level.Info.DisplayName);
            }
            var exit = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            AssertLogBlock(entry, exit, Level.Info.DisplayName);
        }

        [Test]
        public void LogBlockInfoWithParam()
        {
            var logger = MakeLogger();

            var entry = LoggerExtension.EntryPrefix + "test";
            using (LoggerExtension.LogBlock(logger, Level.Info, "test"))
            {
                AssertLogEntry(entry, Level.Info.DisplayName);
            }
            var exit = LoggerExtension.ExitPrefix + "test";
            AssertLogBlock(entry, exit, Level.Info.DisplayName);
        }

        [Test]
        public void LogBlockWithException()
        {
            var logger = MakeLogger();
            var testCtx = TestContext.CurrentContext;

            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            try
            {
                // The exception leaves the using block, so Dispose still runs and writes the exit
                // line during unwinding.
                using (LoggerExtension.LogBlock(logger, "LogBlockWithException"))
                {
                    throw new System.ApplicationException("test");
                }
            }
            catch (System.ApplicationException)
            {
                var exit = LoggerExtension.ExitPrefix + testCtx.Test.Name;
                // The assertions sit in the catch so that they run after Dispose has already
                // logged the exit line.
                AssertLogBlock(entry, exit, "DEBUG");
            }
        }


        [Test]
        public void LogBlockInfoWithParameters()
        {
            var logger = MakeLogger();

            var parameterArray = new object[] { "test", };
            var testCtx = TestContext.CurrentContext;

            // Entry parameters follow the function name after a space. One "test" element gives
            // EntryPrefix + "LogBlockInfoWithParameters test".
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name + " test";
            using (LoggerExtension.LogBlock(logger, Level.Info, parameterArray, "LogBlockInfoWithParameters"))
            {
                AssertLogEntry(entry, Level.Info.DisplayName);
            }
            // Only an entry array was passed, so the exit line carries no parameter text.
            var exit = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            AssertLogBlock(entry, exit, Level.Info.DisplayName);
        }
        [Test]
        public void LogBlockInfoWithEntryExitParameters()
        {
            var logger = MakeLogger();

            var parameterArray = new object[] { "test", };
            var testCtx = TestContext.CurrentContext;

            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name + " test";
            // The same array serves as both entry and exit parameters, so both lines end in "
            // test".
            using (LoggerExtension.LogBlock(logger, Level.Info, parameterArray, parameterArray, "LogBlockInfoWithEntryExitParameters"))
            {
                AssertLogEntry(entry, Level.Info.DisplayName);
            }
            var exit = LoggerExtension.ExitPrefix + testCtx.Test.Name + " test";
            AssertLogBlock(entry, exit, Level.Info.DisplayName);
        }

        #endregion LogBlock

        #region DebugEntry

        [Test]
        public void DebugEntryNoParam()
        {
            var logger = MakeLogger();

            // DebugEntry logs at DEBUG straight away and returns nothing to dispose.
            LoggerExtension.DebugEntry(logger, "DebugEntryNoParam");

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, "DEBUG");
        }
        [Test]
        public void DebugEntryCustomPrefix()
        {
            var logger = MakeLogger();

            var prefix = LoggerExtension.EntryPrefix;
            // EntryPrefix is static and shared. It is saved and then restored so that later tests
            // build their expected text from the default.
            LoggerExtension.EntryPrefix = "dd";
            LoggerExtension.DebugEntry(logger, "DebugEntryCustomPrefix");
            LoggerExtension.EntryPrefix = prefix;

            var testCtx = TestContext.CurrentContext;
            var entry = "dd" + testCtx.Test.Name;
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugEntryCustomMsgPrefixAction()
        {
            var logger = MakeLogger();


            // The custom action replaces the whole prefix-and-name part. The message is exactly
            // "dd", which shows that the default MakeFullPrefix is what joins prefix and name, and
            // that nothing more is appended when no parameters are given.
            LoggerExtension.MsgPrefixAction = (builder, level, prefix, functionName) => builder.Append("dd");

            LoggerExtension.DebugEntry(logger, "DebugEntryCustomMsgPrefixAction");
            // Puts back the default builder so later tests see the normal prefix and name.
            LoggerExtension.MsgPrefixAction = LoggerExtension.MakeFullPrefix;

            const string entry = "dd";
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugEntryNullParam()
        {
            var logger = MakeLogger();

            // A null function name adds no text, so the message is the bare EntryPrefix.
            LoggerExtension.DebugEntry(logger, null);

            var entry = LoggerExtension.EntryPrefix;
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugEntryWithParam()
        {
            var logger = MakeLogger();

            LoggerExtension.DebugEntry(logger, "xx");

            var entry = LoggerExtension.EntryPrefix + "xx";
            AssertLogEntry(entry, "DEBUG");
        }

        #endregion DebugEntry

        #region DebugExit

        [Test]
        public void DebugExitNoParam()
        {
            var logger = MakeLogger();

            // DebugExit writes nothing when it is created. The single-event check after the empty
            // block shows that the exit line comes from Dispose.
            using (LoggerExtension.DebugExit(logger, "DebugExitNoParam"))
            {
            }
            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugExitCustomExitPrefix()
        {
            var logger = MakeLogger();

            const string customPrefix = "dd";
            var prefix = LoggerExtension.ExitPrefix;
            // ExitPrefix is shared static state, saved here and restored after the block has
            // disposed.
            LoggerExtension.ExitPrefix = customPrefix;
            using (LoggerExtension.DebugExit(logger, "DebugExitCustomExitPrefix"))
            {
            }
            LoggerExtension.ExitPrefix = prefix;

            var testCtx = TestContext.CurrentContext;
            var entry = customPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugExitNullParam()
        {
            var logger = MakeLogger();

            using (LoggerExtension.DebugExit(logger, null))
            {
            }
            var entry = LoggerExtension.ExitPrefix;
            AssertLogEntry(entry, "DEBUG");
        }

        [Test]
        public void DebugExitWithParam()
        {
            var logger = MakeLogger();

            using (LoggerExtension.DebugExit(logger, "xx"))
            {
            }
            var entry = LoggerExtension.ExitPrefix + "xx";
            AssertLogEntry(entry, "DEBUG");
        }

        #endregion DebugExit

        #region LogEntry

        [Test]
        public void LogEntryNoParam()
        {
            var logger = MakeLogger();

            // LogEntry works like DebugEntry but at the given level, here INFO.
            LoggerExtension.LogEntry(logger, Level.Info, "LogEntryNoParam");
            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogEntryCustomName()
        {
            var logger = MakeLogger();

            LoggerExtension.LogEntry(logger, Level.Info, "xx");

            var entry = LoggerExtension.EntryPrefix + "xx";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogExitNoParam()
        {
            var logger = MakeLogger();

            // LogExit logs at the given level, and only when the returned object is disposed.
            using (LoggerExtension.LogExit(logger, Level.Info, "LogExitNoParam"))
            {
            }

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogEntryWithParam()
        {
            var logger = MakeLogger();
            var parameterArray = new object[] { "test", };
            LoggerExtension.LogEntry(logger, Level.Info, parameterArray, "LogEntryWithParam");

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name + " test";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogEntryWithNullParam()
        {
            var logger = MakeLogger();

            // A null parameter array adds no text, not even the separating space.
            LoggerExtension.LogEntry(logger, Level.Info, null, "LogEntryWithNullParam");

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogEntryWithCustomParam()
        {
            var logger = MakeLogger();

            var parameterArray = new object[] { "xx", };

            // The action ignores its parameters and appends " test". The message shows " test"
            // rather than " xx", which proves that this delegate builds the parameter part.
            LoggerExtension.MsgParametersAction = (builder, level, parameters) => { builder.Append(" "); builder.Append("test"); };
            LoggerExtension.LogEntry(logger, Level.Info, parameterArray, "LogEntryWithCustomParam");
            LoggerExtension.MsgParametersAction = LoggerExtension.MakeParameterString;

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.EntryPrefix + testCtx.Test.Name + " test";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }
        [Test]
        public void LogEntryCustomMsgPrefixAction()
        {
            var logger = MakeLogger();

            // The replaced prefix action yields exactly "xx", so the default prefix and function
            // name are both absent.
            LoggerExtension.MsgPrefixAction = (builder, level, prefix, functionName) => builder.Append("xx");

            LoggerExtension.LogEntry(logger, Level.Info, "LogEntryCustomMsgPrefixAction");
            LoggerExtension.MsgPrefixAction = LoggerExtension.MakeFullPrefix;

            const string entry = "xx";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }
        #endregion LogEntry

        #region LogExit

        [Test]
        public void LogExitCustomName()
        {
            var logger = MakeLogger();

            using (LoggerExtension.LogExit(logger, Level.Info, "xx"))
            {
            }

            var entry = LoggerExtension.ExitPrefix + "xx";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogExitWithNullParam()
        {
            var logger = MakeLogger();

            // A null parameter array leaves the exit line as ExitPrefix plus the name alone.
            using (LoggerExtension.LogExit(logger, Level.Info, null, "LogExitWithNullParam"))
            {
            }

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.ExitPrefix + testCtx.Test.Name;
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogExitWithCustomParam()
        {
            var logger = MakeLogger();

            var parameterArray = new object[] { "xx", };

            // The swapped delegate takes effect when Dispose at the end of the using builds the
            // exit line, so the delegate must stay in place until the block closes.
            LoggerExtension.MsgParametersAction = (builder, level, parameters) => { builder.Append(" "); builder.Append("test"); };
            using (LoggerExtension.LogExit(logger, Level.Info, parameterArray, "LogExitWithCustomParam"))
            {
            }
            LoggerExtension.MsgParametersAction = LoggerExtension.MakeParameterString;

            var testCtx = TestContext.CurrentContext;
            var entry = LoggerExtension.ExitPrefix + testCtx.Test.Name + " test";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void LogExitCustomMsgPrefixAction()
        {
            var logger = MakeLogger();

            // The prefix delegate is swapped before LogExit and restored only after the block
            // closes, because the exit line is built during Dispose.
            LoggerExtension.MsgPrefixAction = (builder, level, prefix, functionName) => builder.Append("xx");

            using (LoggerExtension.LogExit(logger, Level.Info, "LogExitCustomMsgPrefixAction"))
            {
            }
            LoggerExtension.MsgPrefixAction = LoggerExtension.MakeFullPrefix;

            const string entry = "xx";
            AssertLogEntry(entry, Level.Info.DisplayName);
        }

        [Test]
        public void CustomParamActionThrows()
        {
            // A failing parameter action lets the exception out of LogEntry and of Dispose, and
            // both still log the partial line.
            LoggerExtension.MsgParametersAction = (builder, level, parameters) => { throw new System.ApplicationException("test"); };
            try
            {
                var logger = MakeLogger();
                // A single-element array is passed so the parameter action is invoked.
                Assert.Throws<System.ApplicationException>(() => LoggerExtension.LogEntry(logger, Level.Info, new object[] { "xx" }, "xx"));
                AssertLogEntry(LoggerExtension.EntryPrefix + "xx", Level.Info.DisplayName);

                // A fresh MakeLogger empties the appender, so the entry event from the first half
                // does not count toward the next single-event check.
                logger = MakeLogger();
                // LogExit itself is called outside Assert.Throws, so creating the exit object must
                // not throw. The action fails only when Dispose builds the line.
                var exitLogger = LoggerExtension.LogExit(logger, Level.Info, new object[] { "xx" }, "xx");
                Assert.Throws<System.ApplicationException>(() => exitLogger.Dispose());
                AssertLogEntry(LoggerExtension.ExitPrefix + "xx", Level.Info.DisplayName);
            }
            finally
            {
                // The finally restores the default parameter builder even when an assertion above
                // fails.
                LoggerExtension.MsgParametersAction = LoggerExtension.MakeParameterString;
            }
        }
        #endregion LogExit

        [Test]
        public void EventCarriesLoggerNameAndTime()
        {
            var logger = MakeLogger();

            LoggerExtension.DebugEntry(logger, "xx");

            var log = Appender.GetEvents();
            Assert.AreEqual(1, log.Length);
            // The event's logger name equals the name of the logger that was passed in, so the
            // helper logs through that logger.
            Assert.AreEqual(logger.Logger.Name, log[0].LoggerName);
            // The timestamp only has to fall within one minute of now, which leaves room for slow
            // test runs.
            Assert.That(log[0].TimeStampUtc, Is.EqualTo(System.DateTime.UtcNow).Within(System.TimeSpan.FromMinutes(1)));
        }

        #region Assert

        /// <summary>
        /// Requires exactly one captured event, so any extra or missing log call fails the test.
        /// The level defaults to DEBUG.
        /// </summary>
        public void AssertLogEntry(string expected, string expectedLevel = "DEBUG")
        {
            var log = Appender.GetEvents();
            Assert.AreEqual(1, log.Length);
            AssertLogEntry(expected, expectedLevel, log[0]);
        }
        /// <summary>
        /// Requires exactly two events, in order: the entry line first, then the exit line, both at
        /// the same level.
        /// </summary>
        public void AssertLogBlock(string expectedEntry, string expectedExit, string expectedLevel = "DEBUG")
        {
            var log = Appender.GetEvents();
            Assert.AreEqual(2, log.Length);
            AssertLogEntry(expectedEntry, expectedLevel, log[0]);
            AssertLogEntry(expectedExit, expectedLevel, log[1]);
        }

        public void AssertLogEntry(string expected, string expectedLevel, LoggingEvent entry)
        {
            // RenderedMessage is the event's message text, not the layout output, so the %n
            // newline from Setup never appears in it.
            Assert.AreEqual(expected, entry.RenderedMessage);
            Assert.AreEqual(expectedLevel, entry.Level.DisplayName);
        }

        #endregion Assert
        /// <summary>
        /// Every test calls this first, so the captured events come only from that test. The logger
        /// is named after the fixture type.
        /// </summary>
        private ILog MakeLogger()
        {
            Appender.Clear();
            return LogManager.GetLogger(GetType());
        }
    }
}
