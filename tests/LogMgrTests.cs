/*
 * Checks LogMgr's NLog loggers by reading what the in-memory target named "memory" captured. Each
 * captured line is pipe-separated and holds the level, logger name, caller, message, the User
 * event property and the exception message, as the first test's expected line shows. logged picks
 * the captured lines that contain a text, so each test searches for text that only it writes.
 */
using LogEx;
using NLog.Targets;
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class LogMgrTests
    {
        private static MemoryTarget memory => NLog.LogManager.Configuration.FindTargetByName<MemoryTarget>("memory");

        private static string[] logged(string text) => memory.Logs.Where(o => o.Contains(text)).ToArray();

        [Fact]
        public void LogsThroughNLogWithCallerAndEventProperty()
        {
            var logger = LogMgr.Get("Tests.Named");
            // Asking twice for the same name gives the same instance.
            Assert.Same(logger, LogMgr.Get("Tests.Named"));
            LogMgr.AddEventProperty("User", "alice");
            logger.Warn(new InvalidOperationException("boom"), "first line");
            var line = Assert.Single(logged("first line"));
            Assert.Equal("Warn|Tests.Named|Tests.LogMgrTests.LogsThroughNLogWithCallerAndEventProperty|first line|alice|boom", line);
        }

        [Fact]
        public void UnnamedLoggerTakesCallingClassAndExceptionAloneKeepsItsMessage()
        {
            // With no name, the logger is named after the calling class, and an exception logged
            // without a message keeps the exception's own message as the entry's text.
            LogMgr.Get().Error(new Exception("lonely exception"));
            var line = Assert.Single(logged("lonely exception|"));
            Assert.StartsWith("Error|Tests.LogMgrTests|", line);
        }

        [Fact]
        public void TraceOutputReachesLoggerOfTracingClass()
        {
            // LogMgr is used before tracing, and the test then expects Write and WriteLine to join
            // into one Trace-level entry under this test class's name.
            LogMgr.Get("Tests.Start");
            System.Diagnostics.Trace.Write("traced ");
            System.Diagnostics.Trace.WriteLine("text");
            Assert.StartsWith("Trace|Tests.LogMgrTests|", Assert.Single(logged("traced text")));
        }

        [Fact]
        public void MergeLoggerFoldsRepeatedEntries()
        {
            var target = LogMgr.Get("Tests.Merged");
            var merge = new MergeLogger(1);
            for (int i = 0; i < 3; i++) merge.Log(target, LogLevel.Info, null, "repeated entry");
            merge.Log(target, LogLevel.Info, null, "single entry");
            // The merged lines appear only after the calls return, so the loop waits up to 40 ×
            // 100 ms = 4 seconds for the last entry.
            for (int i = 0; i < 40 && logged("single entry").Length == 0; i++) Thread.Sleep(100);
            // Three equal entries fold into one line ending in [3], the lone entry still gets [1],
            // and the caller field names LogEx.MergeLogger.logLevel rather than this test.
            Assert.Contains("|LogEx.MergeLogger.logLevel|repeated entry  [3]|", Assert.Single(logged("repeated entry")));
            Assert.Contains("single entry  [1]|", Assert.Single(logged("single entry")));
        }
    }
}
