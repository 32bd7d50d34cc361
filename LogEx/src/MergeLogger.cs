/*
 * Collects log entries per target logger and writes them later from one background thread, folding
 * identical entries into one line tagged with their count. Log files each entry under its LogMgr
 * in a shared dictionary and starts the worker if none is running. The worker sleeps for the
 * delay, groups each logger's pending list by level, message and exception text, clears the list,
 * and writes one entry per group through the level-switching logLevel overloads. After ten rounds
 * in a row with nothing to write, the worker empties the dictionary and clears its thread field,
 * so the next Log call starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace LogEx
{
    /// <summary>
    /// 合并日志
    /// </summary>
    public class MergeLogger
    {
        /// <summary>
        /// One pending entry; when its group is written, Message is rewritten in place with the
        /// repeat count.
        /// </summary>
        private class LogInfo
        {
            public LogLevel Level;
            public string Message;
            public Exception Exception;
        }
        private class LogInfoComparer : IEqualityComparer<LogInfo>
        {
            /// <summary>
            /// Two entries count as equal when their level, message and exception text match.
            /// </summary>
            public bool Equals(LogInfo x, LogInfo y)
            {
                return x?.Level == y?.Level && x?.Message == y?.Message
                    && x?.Exception?.Message == y?.Exception?.Message && x?.Exception?.StackTrace == y?.Exception?.StackTrace;
            }

            public int GetHashCode(LogInfo obj)
            {
                if (obj == null)
                    return 0;
                // Hashes the level name, message, exception message and stack trace joined as one
                // string, where null parts add nothing. Example: Info with "disk full" and no
                // exception hashes the text "Infodisk full", so every such entry lands in one
                // group.
                return (obj.Level.ToString() + obj.Message + obj.Exception?.Message + obj.Exception?.StackTrace).GetHashCode();
            }
        }

        /// <summary>
        /// Milliseconds for Thread.Sleep; the constructor stores seconds times 1000.
        /// </summary>
        private int delayMillisec;          ///多久写一次log
        /// <summary>
        /// Receives the worker's own failures and is kept apart from the merged loggers.
        /// </summary>
        private LogMgr logger;             ///本对象的日志输出 (不能用本对象输出，所以记录到LogOutEx)
        /// <summary>
        /// Stays null while no worker runs, which is what Log tests before starting one.
        /// </summary>
        private Thread thread;             ///用于延迟
        private static LogInfoComparer logInfoComparer = new LogInfoComparer();
        /// <summary>
        /// Holds pending entries per target logger; the dictionary is locked for key changes and
        /// each list is locked for adds and drains.
        /// </summary>
        private Dictionary<LogMgr, List<LogInfo>> loggers = new Dictionary<LogMgr, List<LogInfo>>();
        /// <summary>
        /// 实例化输出器, 内部使用一个延迟写，多次执行输出合并到一个输出，输出的内容放在外层LogOutEx的Log下
        /// </summary>
        /// <param name="delaySec">延迟时间(单位秒)</param>
        public MergeLogger(int delaySec = 60)
        {
            // Example: the default 60 becomes 60000, one minute between rounds.
            delayMillisec = delaySec * 1000;
            logger = LogMgr.Get("LogEx.LogOutEx");
        }
        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="logger">输出日志对象</param>
        /// <param name="logLevel">日志生成</param>
        /// <param name="exception">日志异常（可以null）</param>
        /// <param name="msg">日志内容</param>
        public void Log(LogMgr logger, LogLevel logLevel, Exception exception, string msg)
        {
            List<LogInfo> infoList;
            LogInfo info = new LogInfo { Level = logLevel, Message = msg, Exception = exception };
            // Gets or creates the list, adds the entry and tests the worker all under the dictionary
            // lock, which the worker also holds when it stops, so an entry is never left behind by
            // a stopping worker and only one worker starts.
            lock (loggers)
            {
                if (loggers.ContainsKey(logger))
                    infoList = loggers[logger];
                else
                    loggers.Add(logger, infoList = new List<LogInfo>());
                // The worker holds this same lock while grouping and clearing, so an add waits for a
                // drain and is not lost by Clear.
                lock (infoList)
                {
                    infoList.Add(info);
                }
                ///上面已经把日志记录到loggers
                if (thread == null)
                {
                    // Starts the worker on first use and again after an earlier worker has stopped for
                    // idleness.
                    thread = new Thread(threadWork);
                    thread.Start();
                }
            }
        }
        /// <summary>
        /// 线程的工作
        /// </summary>
        private void threadWork()
        {
            // Counts consecutive rounds with nothing written; any round that writes resets it to
            // zero.
            int n = 0;
            do
            {
                Thread.Sleep(delayMillisec);
                try
                {
                    LogMgr[] lms;
                    // Copies the keys under the lock so the foreach does not run over a dictionary
                    // that Log may extend.
                    lock (loggers) lms = loggers.Keys.ToArray();
                    bool haveLog = false;
                    foreach (var lm in lms)
                    {
                        List<LogInfo> list;
                        lock (loggers) list = loggers[lm];
                        if (list.Count > 0)
                        {//进来
                            haveLog = true;
                            List<LogInfo> merged = new List<LogInfo>();
                            lock (list)
                            {
                                // Keeps the first entry of each group of equal entries and appends
                                // the group size. Example: three identical Warn entries become one Warn
                                // entry whose text ends in "  [3]", and a lone entry gets "  [1]".
                                foreach (var g in list.GroupBy(o => o, logInfoComparer))
                                {
                                    var item = g.First();
                                    item.Message = item.Message + "  [" + g.Count() + "]";
                                    merged.Add(item);
                                }
                                // Clears inside the lock, so entries added after grouping wait and
                                // are not dropped.
                                list.Clear(); //gc
                            }
                            if (merged?.Count > 0)
                                foreach (LogInfo info in merged)
                                {
                                    // Writing happens outside the list lock, so callers of Log are
                                    // not held while output runs.
                                    logOut(lm, info);
                                }
                        }
                    }
                    if (!haveLog) n++; else n = 0;
                }
                catch (Exception ex)
                {
                    // A failed round is logged here and leaves n unchanged.
                    logger.Warn(ex);
                }
                // With the default delay the worker stops after ten idle minutes, unless an entry
                // came in since the last round; clearing drops the empty lists, and the null thread
                // lets Log start a fresh worker.
                if (n >= 10)
                    lock (loggers)
                        if (loggers.Values.Any(o => o.Count > 0))
                            n = 0;
                        else
                        {
                            loggers.Clear(); //gc
                            thread = null;
                        }
            } while (n < 10);
        }
        /// <summary>
        /// 记录到日志
        /// </summary>
        /// <param name="logger">记录到对象</param>
        /// <param name="logInfo">日志内容</param>
        private static void logOut(LogMgr logger, LogInfo logInfo)
        {
            // Picks the overload by which parts are set. Messages coming from the worker are never
            // null, because concatenation turns a null message into the count suffix alone, so
            // those entries take the first or third branch.
            if (logInfo.Message != null && logInfo.Exception != null)
            {
                logLevel(logger, logInfo.Level, logInfo.Exception, logInfo.Message);
            }
            else if (logInfo.Exception != null)
            {
                logLevel(logger, logInfo.Level, logInfo.Exception);
            }
            else
            {
                logLevel(logger, logInfo.Level, logInfo.Message);
            }
        }
        /// <summary>
        /// 调用对是日志记录
        /// </summary>
        /// <param name="logger">日志输出对象</param>
        /// <param name="level">日志生成</param>
        /// <param name="exception">日志异常（可以null）</param>
        /// <param name="message">日志内容</param>
        private static void logLevel(LogMgr logger, LogLevel level,
            Exception exception, string message)
        {
            // Maps the level onto the matching LogMgr call with exception and message; a level
            // outside these six writes nothing.
            switch (level)
            {
                case LogLevel.Trace:
                    logger.Trace(exception, message);
                    break;
                case LogLevel.Debug:
                    logger.Debug(exception, message);
                    break;
                case LogLevel.Info:
                    logger.Info(exception, message);
                    break;
                case LogLevel.Warn:
                    logger.Warn(exception, message);
                    break;
                case LogLevel.Error:
                    logger.Error(exception, message);
                    break;
                case LogLevel.Fatal:
                    logger.Fatal(exception, message);
                    break;
            }
        }
        /// <summary>
        /// 调用对是日志记录
        /// </summary>
        /// <param name="logger">日志输出对象</param>
        /// <param name="level">日志生成</param>
        /// <param name="exception">日志异常（可以null）</param>
        private static void logLevel(LogMgr logger, LogLevel level,
            Exception exception)
        {
            // Same mapping for an exception without text.
            switch (level)
            {
                case LogLevel.Trace:
                    logger.Trace(exception);
                    break;
                case LogLevel.Debug:
                    logger.Debug(exception);
                    break;
                case LogLevel.Info:
                    logger.Info(exception);
                    break;
                case LogLevel.Warn:
                    logger.Warn(exception);
                    break;
                case LogLevel.Error:
                    logger.Error(exception);
                    break;
                case LogLevel.Fatal:
                    logger.Fatal(exception);
                    break;
            }
        }
        /// <summary>
        /// 调用对是日志记录
        /// </summary>
        /// <param name="logger">日志输出对象</param>
        /// <param name="level">日志生成</param>
        /// <param name="message">日志内容</param>
        private static void logLevel(LogMgr logger, LogLevel level, string message)
        {
            // Same mapping for text alone.
            switch (level)
            {
                case LogLevel.Trace:
                    logger.Trace(message);
                    break;
                case LogLevel.Debug:
                    logger.Debug(message);
                    break;
                case LogLevel.Info:
                    logger.Info(message);
                    break;
                case LogLevel.Warn:
                    logger.Warn(message);
                    break;
                case LogLevel.Error:
                    logger.Error(message);
                    break;
                case LogLevel.Fatal:
                    logger.Fatal(message);
                    break;
            }
        }
    }
}
