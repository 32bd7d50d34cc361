using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LogEx
{
    /// <summary>
    /// One logger per name, writing through NLog. Each log method calls NLog directly, so the
    /// callsite renderer finds its caller right after the single LogMgr frame.
    /// </summary>
    public class LogMgr
    {
        private static readonly Dictionary<string, LogMgr> loggers = new Dictionary<string, LogMgr>();
        private readonly NLog.Logger logger;

        static LogMgr()
        {
            XMLConfig.Init();
            System.Diagnostics.Trace.Listeners.Add(new TraceListener());
        }
        private LogMgr(string name)
        {
            logger = NLog.LogManager.GetLogger(name);
        }
        /// <summary>
        /// Without a name the logger is named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogMgr Get(string name = null)
        {
            if (name == null)
                name = new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType?.FullName ?? typeof(LogMgr).FullName;
            lock (loggers)
            {
                if (!loggers.TryGetValue(name, out var logMgr))
                    loggers.Add(name, logMgr = new LogMgr(name));
                return logMgr;
            }
        }
        /// <summary>
        /// Sets a value that the event-property filter stamps onto every later log event naming it.
        /// </summary>
        public static void AddEventProperty(string key, object value)
        {
            NLogExFilter.AddEventProperty(key, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(Exception exception, string message) { logger.Trace(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(Exception exception) { logger.Trace(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(string message) { logger.Trace(message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Exception exception, string message) { logger.Debug(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Exception exception) { logger.Debug(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(string message) { logger.Debug(message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(Exception exception, string message) { logger.Info(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(Exception exception) { logger.Info(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(string message) { logger.Info(message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(Exception exception, string message) { logger.Warn(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(Exception exception) { logger.Warn(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(string message) { logger.Warn(message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Exception exception, string message) { logger.Error(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Exception exception) { logger.Error(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(string message) { logger.Error(message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(Exception exception, string message) { logger.Fatal(exception, message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(Exception exception) { logger.Fatal(exception, exception?.Message); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(string message) { logger.Fatal(message); }
    }

    internal static class XMLConfig
    {
        /// <summary>
        /// Set once a host was found and the current configuration was handled; later Init calls
        /// then return at once.
        /// </summary>
        private static bool inited = false;
        private static Dictionary<ConfigXmlDocument, bool> configs;
        private static NLog.Logger _logger;
        private static object lock_obj = new object();
        /// <summary>
        /// Created on first use; a failure leaves it null, which is why every call site uses ?. on
        /// it.
        /// </summary>
        private static NLog.ILogger logger { get { if (_logger != null) return _logger; try { _logger = NLog.LogManager.GetLogger(typeof(XMLConfig).FullName); } catch { } return _logger; } }

        /// <summary>
        /// Normalized base address from getHost, always with a scheme and a trailing slash; empty
        /// means no host was found yet.
        /// </summary>
        private static string SerHost;
        public static void Init()
        {
            if (inited) return;
            try
            {
                // Takes over NLog's built-in callsite name, so existing ${callsite} layouts render
                // through the subclass below.
                NLog.LayoutRenderers.LayoutRenderer.Register<NLogEx.CallSiteExLayoutRenderer>(NLogEx.CallSiteExLayoutRenderer.Name);
            }
            catch (Exception e)
            {
                logger?.Warn(e);
            }
            try
            {
                lock (lock_obj)
                {
                    // Only the host lookup is locked; a host found by an earlier call is kept.
                    if (string.IsNullOrEmpty(SerHost))
                        SerHost = getHost();
                }
            }
            catch (Exception e)
            {
                logger?.Warn(e);
            }
            // Without a host nothing is decoded and inited stays false, so a later Init tries the
            // lookup again.
            if (string.IsNullOrEmpty(SerHost)) return;
            try
            {
                var xmlConfig = NLog.LogManager.Configuration as NLog.Config.XmlLoggingConfiguration;
                if (xmlConfig != null)
                {
                    // Decoding runs first so that a decoded CommandText containing
                    // event-properties references is seen by the filter scan.
                    decodeXml(xmlConfig);
                    loggingRulesEx(xmlConfig);
                }
                // Marked done even when the configuration is not XML-based, so the handler below
                // is attached only once.
                inited = true;
                // A reload brings a new configuration object with coded values again, so the
                // handler repeats both steps on it.
                NLog.LogManager.ConfigurationChanged += new EventHandler<NLog.Config.LoggingConfigurationChangedEventArgs>(LogManager_ConfigurationChanged);
            }
            catch (Exception e)
            {
                logger?.Warn(e);
            }
        }
        /// <summary>
        /// Returns null when the assembly file is missing; throws when the file exists but cannot
        /// be loaded or its Host value is empty.
        /// </summary>
        private static string getHost()
        {
            //直接读静态文件
            string fname = "ConstConfig.dll"; string typename = "ConstConfig"; string memname = "ServiceConfig";
            // Looks relative to the current directory first, then beside this library's own
            // assembly.
            if (!File.Exists(fname))
            {
                var thp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                fname = Path.Combine(thp, fname);
                if (!File.Exists(fname)) return null;
            }
            string fpath = Path.GetFullPath(fname);

            Assembly assemb = null;
            try
            {
                assemb = Assembly.LoadFile(fpath);
            }
            catch
            {
                // Falls back to loading the raw bytes, then to Assembly.UnsafeLoadFrom, which is
                // looked up by reflection so that its absence just leaves assemb null.
                try
                {
                    assemb = Assembly.Load(File.ReadAllBytes(fpath));
                }
                catch
                {
                    try
                    {
                        var fn = typeof(Assembly).GetMethod("UnsafeLoadFrom", BindingFlags.Static | BindingFlags.Public);
                        if (fn != null)
                        {
                            assemb = fn.Invoke(null, new object[] { fpath }) as Assembly;
                        }
                    }
                    catch
                    { }
                }
                // Rethrows the original LoadFile exception when no fallback produced an assembly.
                if (assemb == null) throw;
            }

            // Reads the public static Host field of the type ConstConfig.ServiceConfig.
            var thetype = assemb?.GetType(typename + "." + memname);
            var finfo = thetype?.GetFields(BindingFlags.Static | BindingFlags.Public)?.FirstOrDefault(o => o.Name == "Host");
            string sval = (string)finfo.GetValue(null);
            if (string.IsNullOrEmpty(sval)) throw new Exception("没找到Host的配置！");

            var urlPos = sval.IndexOf("://");
            if (urlPos <= 0 || sval.Substring(0, urlPos).Contains("/"))
            {
                sval = "http://" + sval;
            }
            // The trailing slash lets decodeXml join SerHost with the rest of a BASEURI/ address
            // without a missing separator.
            if (!sval.EndsWith("/")) sval = sval + "/";

            return sval;
        }

        /// <summary>
        /// Works in two passes: first it maps each target to the distinct event property names its
        /// layouts reference, then it gives each rule a filter built from the names of all its
        /// targets.
        /// </summary>
        private static void loggingRulesEx(NLog.Config.XmlLoggingConfiguration config)
        {
            if (config == null || config.AllTargets == null) return;
            Dictionary<NLog.Targets.Target, string[]> eventNames = new Dictionary<NLog.Targets.Target, string[]>();
            foreach (var tg in config.AllTargets)
            {
                List<NLog.Layouts.Layout> layouts = getLayouts(tg);
                List<string> evts = new List<string>();
                foreach (var lt in layouts)
                {
                    // Only plain \w+ names match, so a reference with options such as item= is not
                    // picked up.
                    var ms = System.Text.RegularExpressions.Regex.Matches(lt.ToString(), @"\$\{event-properties:\w+\}");
                    foreach (System.Text.RegularExpressions.Match m in ms)
                    {
                        // Strips the 19-character "${event-properties:" prefix and the closing
                        // brace, so "${event-properties:UserId}" gives "UserId".
                        string s = m.Value.Substring(19, m.Value.Length - 20);
                        if (!evts.Contains(s)) evts.Add(s);
                    }
                }
                if (evts.Count > 0)
                {
                    eventNames.Add(tg, evts.ToArray());
                }
            }
            foreach (var rule in config.LoggingRules)
            {
                // Names are concatenated across the rule's targets, so one name can appear here
                // more than once.
                List<string> evts = new List<string>();
                foreach (var tg in rule.Targets)
                {
                    if (eventNames.ContainsKey(tg))
                    {
                        evts.AddRange(eventNames[tg]);
                    }
                }
                if (evts.Count > 0)
                {
                    Type type = typeof(NLogExFilter);
                    // Skips rules that already carry an NLogExFilter, so repeated runs after
                    // reloads do not stack filters.
                    if (!rule.Filters.Any(o => type.IsInstanceOfType(o)))
                    {
                        rule.Filters.Add(NLogExFilter.GetInst(evts));
                    }
                }
            }
        }
        /// <summary>
        /// Indexed properties and throwing getters end here as null instead of aborting the layout
        /// scan.
        /// </summary>
        private static object getValue(object source, PropertyInfo proInfo, object[] index = null)
        {
            try
            {
                return proInfo.GetValue(source, index);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks public instance properties by reflection, collecting Layout values directly and
        /// descending into NLog-namespace objects and collections; descent stops once level reaches
        /// 5. Returns null for a null, non-class or string object.
        /// </summary>
        private static List<NLog.Layouts.Layout> getLayouts(object obj, int level = 0)
        {
            Type type = obj?.GetType();
            if (type == null || !type.IsClass || type.Equals(typeof(string))) return null;
            List<NLog.Layouts.Layout> layouts = new List<NLog.Layouts.Layout>();
            foreach (var proInfo in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (proInfo.PropertyType.Equals(typeof(NLog.Layouts.Layout)) || proInfo.PropertyType.IsSubclassOf(typeof(NLog.Layouts.Layout)))
                {
                    NLog.Layouts.Layout layout = getValue(obj, proInfo, null) as NLog.Layouts.Layout;
                    if (layout != null)
                        layouts.Add(layout);
                }
                else if (level < 5 && (proInfo.PropertyType.IsClass || proInfo.PropertyType.IsInterface) && !proInfo.PropertyType.Equals(typeof(string)))
                {
                    var ob = getValue(obj, proInfo, null);
                    if (ob != null)
                    {
                        // Collections are scanned item by item: Layout items are taken,
                        // NLog-namespace items are walked, and all others are ignored.
                        var ienum = ob as System.Collections.IEnumerable;
                        if (ienum != null)
                        {
                            foreach (object o in ienum)
                            {
                                if (o == null) continue;
                                NLog.Layouts.Layout layout = o as NLog.Layouts.Layout;
                                if (layout != null) layouts.Add(layout);
                                else if (o.GetType().FullName.StartsWith("NLog"))
                                {
                                    var lts = getLayouts(o, level + 1);
                                    if (lts?.Count > 0) layouts.AddRange(lts);
                                }
                            }
                        }
                        else if (proInfo.PropertyType.FullName.StartsWith("NLog"))
                        {
                            // A single nested object is followed only when the property's declared
                            // type is in the NLog namespace.
                            var lts = getLayouts(ob, level + 1);
                            if (lts?.Count > 0) layouts.AddRange(lts);
                        }
                    }
                }
            }
            return layouts;
        }

        private static bool isCoded(this string strVal)
        {
            return strVal?.StartsWith("code://code?", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        /// <summary>
        /// Returns the text after the 12-character prefix, or the input unchanged when the prefix
        /// is absent.
        /// </summary>
        private static string codedValue(this string strVal)
        {
            return strVal?.StartsWith("code://code?", StringComparison.OrdinalIgnoreCase) == true ? strVal.Substring(12) : strVal;
        }
        /// <summary>
        /// Replaces coded values in place on the live targets. A failure inside a database target,
        /// or while building a web service Uri, is logged and the loop goes on; any other failure
        /// ends the loop for the remaining targets.
        /// </summary>
        private static void decodeXml(NLog.Config.XmlLoggingConfiguration config)
        {
            if (config == null || config.AllTargets == null) return;
            try
            {
                foreach (NLog.Targets.Target tg in config.AllTargets)
                {
                    var dbTarget = tg as NLog.Targets.DatabaseTarget;
                    if (dbTarget != null)
                    {
                        try
                        {
                            // Only a SimpleLayout exposes the configured text as OriginalText; the
                            // decoded string goes back through NLog's string-to-Layout conversion,
                            // so it is parsed as a layout again.
                            var sLay = dbTarget.ConnectionString as NLog.Layouts.SimpleLayout;
                            if (sLay != null)
                            {
                                if (isCoded(sLay.OriginalText))
                                {
                                    dbTarget.ConnectionString = Decode(codedValue(sLay.OriginalText));
                                }
                            }
                            sLay = dbTarget.CommandText as NLog.Layouts.SimpleLayout;
                            if (sLay != null)
                            {
                                if (isCoded(sLay.OriginalText))
                                {
                                    dbTarget.CommandText = Decode(codedValue(sLay.OriginalText));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger?.Warn(e);
                        }
                        // A database target is never also treated as a web service target.
                        continue;
                    }
                    var wsTarget = tg as NLog.Targets.WebServiceTarget;
                    if (wsTarget != null)
                    {
                        if (isCoded(wsTarget.Url.OriginalString))
                        {
                            string urlStr = Decode(codedValue(wsTarget.Url.OriginalString));
                            if (urlStr.StartsWith("BASEURI/"))
                            {
                                urlStr = SerHost + urlStr.Substring(8);
                            }
                            try
                            {
                                // An invalid address is logged and the previous Url stays in
                                // place.
                                wsTarget.Url = new Uri(urlStr);
                            }
                            catch (Exception e)
                            {
                                logger?.Warn(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Warn(e);
            }

            if (configs?.Count > 0)
            {
                foreach (var kv in configs)
                {
                    if (!kv.Value) continue;
                    try
                    {
                        kv.Key.Save(kv.Key.Filename);
                    }
                    catch (Exception e)
                    {
                        logger?.Warn(e);
                    }
                }
                configs = null;
            }
        }

        /// <summary>
        /// Runs the same two steps as Init on the newly active configuration; a null or non-XML
        /// configuration passes through both without changes.
        /// </summary>
        private static void LogManager_ConfigurationChanged(object sender, NLog.Config.LoggingConfigurationChangedEventArgs e)
        {
            var xmlConfig = NLog.LogManager.Configuration as NLog.Config.XmlLoggingConfiguration;
            try
            {
                decodeXml(xmlConfig);
                loggingRulesEx(xmlConfig);
            }
            catch (Exception ex)
            {
                logger?.Warn(ex);
            }
        }
        /// <summary>
        /// The input must be valid Base64; otherwise the FormatException reaches the caller's
        /// catch.
        /// </summary>
        private static string Decode(string str)
        {
            byte[] bs = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(bs);
        }
    }
}
namespace NLogEx
{
    [NLog.LayoutRenderers.LayoutRenderer("callsite")]
    [NLog.Config.ThreadAgnostic]
    [NLog.Config.ThreadSafe]
    public class CallSiteExLayoutRenderer : NLog.LayoutRenderers.CallSiteLayoutRenderer
    {
        internal const string Name = "callsite";
        protected override void Append(System.Text.StringBuilder builder, NLog.LogEventInfo logEvent)
        {
            try
            {
                // Takes the stack captured when the event was logged, so a target that renders
                // later on another thread still sees it; without one, the live stack less its three
                // innermost frames. Then searches outward for the first frame whose method is
                // declared by LogEx.LogMgr.
                var sts = logEvent.StackTrace ?? new System.Diagnostics.StackTrace(3);
                var sfs = sts.GetFrames();
                var sf = sfs?.FirstOrDefault(o => { try { return typeof(LogEx.LogMgr).Equals(o.GetMethod().DeclaringType); } catch { return false; } });
                if (sf != null)
                {
                    // The frame just after that one is its caller, and that caller's file, line,
                    // type and method replace the event's caller information.
                    int index = Array.IndexOf(sfs, sf);
                    string className = "", methodName = "", path = ""; int line = 0;
                    // When LogMgr's frame is the outermost one there is no caller frame, and the
                    // event is left unchanged.
                    if (index >= 0 && index + 1 < sfs.Length)
                    {
                        var stackFrame = sfs[index + 1];
                        if (stackFrame != null)
                        {
                            // Each part is read on its own, so one missing part does not block the
                            // others; parts that could not be read stay empty or zero.
                            try { path = stackFrame.GetFileName(); } catch { }
                            try { line = stackFrame.GetFileLineNumber(); } catch { }
                            System.Reflection.MethodBase method = null;
                            try { method = stackFrame.GetMethod(); } catch { }
                            try { className = method.DeclaringType.FullName; } catch { }
                            try { methodName = method.Name; } catch { }
                            logEvent.SetCallerInfo(className, methodName, path, line);
                        }
                    }
                }
            }
            catch { }
            // Always renders through the base class, which formats whatever caller information the
            // event now holds; without a LogMgr frame that is NLog's own value.
            base.Append(builder, logEvent);
        }
    }
}
